/*
 * Builds a WorkspaceSource that lists the projects of the open folder workspace, with their
 * optional source files and COM project contexts, and reports index state changes to
 * VaManagedService. Init must run first to obtain the workspace factory. Each
 * GetWorkspaceProjectsAsync call waits until the workspace is ready or failed, then reads project
 * paths from the index and pairs them with native project contexts. It also installs the current
 * indexer in _indexerService, under _locker, and subscribes OnWorkspacePropertyChanged, so later
 * index state changes are forwarded from a background task.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.VC;
using Microsoft.VisualStudio.Workspace.Indexing;
using Microsoft.VisualStudio.Workspace.VSIntegration;
using Microsoft.VisualStudio.Workspace.VSIntegration.Contracts;
using Microsoft.VisualStudio.Workspace;
using DradaVia.VisualAssist.Interop;

#pragma warning disable VSTHRD010 // Invoke single-threaded types on Main thread
#pragma warning disable VSSDK006 // Check services exist

namespace DradaVia.VisualAssist.SolutionWorkspace
{
    internal sealed partial class SolutionWorkspaceProvider : ISolutionWorkspace, IDisposable
    {
        /// <summary>
        /// Set by Init; used only for the SComponentModel lookup.
        /// </summary>
        IServiceProvider _serviceProvider;
        /// <summary>
        /// Holds the same instance as _workspaceFactory; Dispose clears both.
        /// </summary>
        IVsFolderWorkspaceService _service;
        IVsWorkspaceFactory _workspaceFactory;

        /// <summary>
        /// Guards replacement of _indexerService during a request against reads from the
        /// property-changed handler, which runs on another thread.
        /// </summary>
        private Object _locker = new Object();
        /// <summary>
        /// The indexer whose OnPropertyChanged event currently has OnWorkspacePropertyChanged
        /// attached; null until the first successful request and after Dispose.
        /// </summary>
        IIndexWorkspaceService _indexerService = null;

        /// <summary>
        /// Result of one wait attempt: Retry makes GetWorkspaceProjectsAsync yield and wait again,
        /// Failed ends the request with _failed set, and Ready lets it go on to read the index.
        /// </summary>
        private enum IndexReadiness
        {
            Retry  = 0,
            Ready  = 1,
            Failed = 2
        }

        /// <summary>
        /// If the component model is unavailable, both factory fields stay null and the later
        /// request fails inside its try block, so the failure is only logged.
        /// </summary>
        public void Init(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;

            var componentModel = _serviceProvider.GetService(typeof(SComponentModel)) as IComponentModel;
            if (componentModel != null)
            {
                       _workspaceFactory = _service = componentModel.GetService<IVsFolderWorkspaceService>();
            }
        }

        public async Task<WorkspaceSource> GetWorkspaceProjectsAsync(int requestId, string workspaceFileOrPath, bool includeSourceFiles)
        {
            // Created before the try so that every return path, including failure and caught
            // exceptions, carries the caller's requestId.
            WorkspaceSource ws = new() { _requestId = requestId };

            try
            {
                IndexReadiness res;
                do
                {
                    res = await WaitForWorkspaceAsync();

                    if (res == IndexReadiness.Retry)
                        await Task.Yield();
                }
                while (res == IndexReadiness.Retry);

                if (res == IndexReadiness.Failed)
                {
                    ws._failed = true;
                    return ws;
                }

                // Throwing here lands in the outer catch, which logs the error and returns ws with
                // no projects and _failed still false.
                IWorkspace? workspace = _workspaceFactory.CurrentWorkspace;
                if (workspace == null)
                    throw new System.NullReferenceException();

                IIndexWorkspaceService? indexer = WorkspaceServiceHelper.GetIndexWorkspaceService(workspace);
                // Detaching the previous indexer before storing the new one keeps at most one
                // subscription across repeated requests, even when the same indexer comes back.
                lock (_locker)
                {
                    if (_indexerService != null)
                    {
                        _indexerService.OnPropertyChanged -= OnWorkspacePropertyChanged;
                        _indexerService = null;
                    }
                    _indexerService = indexer;
                 }

                if (indexer == null)
                    throw new System.NullReferenceException();

                // Captured before subscribing so the final check can detect whether the state
                // changed while the request ran.
                IndexWorkspaceState initialState = indexer.State;
                indexer.OnPropertyChanged += OnWorkspacePropertyChanged;

                // Gives the project file paths that the index links to workspaceFileOrPath,
                // possibly with repeats; if none come back, ws is returned without a path or
                // project list.
                var sourcesFromFile = await FileReferencesFromFileAsync(indexer, workspaceFileOrPath);
                if (sourcesFromFile == null)
                {
                    return ws;
                }

                ws._workspaceFileOrPath = workspaceFileOrPath;
                ws._projectSource     = new List<ProjectSource>();

                // Starting from an empty string means the first project path is never treated as a
                // repeat.
                string? lastProjFilePath = "";
                int lastSourceFilesCount = 0;

                foreach (var loopProjFilePath in sourcesFromFile)
                {
                    // Skips a path equal to the previous one when sources are not wanted or the
                    // previous entry already had files; for example, with includeSourceFiles true,
                    // a.vcxproj with 3 files followed by a.vcxproj again skips the second.
                    if (loopProjFilePath == lastProjFilePath && (includeSourceFiles == false || lastSourceFilesCount > 0))
                        continue;

                    // MakeRooted turns the index's path into one rooted at the workspace before it
                    // is stored.
                    ProjectSource projSource = new ProjectSource() { _projectFilePath = workspace.MakeRooted(loopProjFilePath) };

                    if (includeSourceFiles)
                    {
                        var sourceFilesFromFile = await FileReferencesInProjectAsync(indexer, loopProjFilePath);
                        if (sourceFilesFromFile != null)
                        {
                            var sourcesFromProj = new List<string>();

                            foreach (var filename in sourceFilesFromFile)
                                sourcesFromProj.Add(workspace.MakeRooted(filename));

                            projSource._sourceFilePaths = sourcesFromProj;
                        }

                        // If we've got duplicate project sources and 0 source files, just skip the dup.
                        if (loopProjFilePath == lastProjFilePath && lastSourceFilesCount == 0 && projSource._sourceFilePaths.Count == 0)
                            continue;

                        // Remembered so the next iteration can decide whether a repeated path
                        // needs querying again.
                        lastSourceFilesCount = projSource._sourceFilePaths.Count;
                    }

                    ws._projectSource.Add(projSource);

                    lastProjFilePath = loopProjFilePath;
                    projSource = null;
                }
                lastProjFilePath = null;

                // Asks the workspace, from its Location, for every file context of the native
                // project context type; these supply the COM project contexts.
                var enumerator = await workspace.GetFileContextsAsync<string>
                (
                    workspace.Location,
                    string.Empty,
                    new[] { NativeProjectContext.ContextTypeGuid },
                    default
                );

                // Computed once, before the loop: entries added in fallback mode below do not
                // switch later contexts into matching mode.
                bool projectSourcesEmpty = ws._projectSource.Count == 0;

                foreach (var group in enumerator)
                    foreach (var item in group)
                    {
                        // Only contexts that implement IProjectContext are usable; anything else
                        // is ignored silently.
                        if (item.Context is not IProjectContext projctx)
                            continue;

                        if (!projectSourcesEmpty)
                        {
                            bool found = false;
                            foreach (var projSrc in ws._projectSource)
                            {
                                // Matching is case-insensitive and takes only entries that have no
                                // context yet, so repeated paths receive successive contexts in
                                // enumeration order.
                                if (String.Compare(projSrc._projectFilePath, projctx.ProjectFilePath, true) == 0 && projSrc._projectContext == IntPtr.Zero)
                                {
                                    try
                                    {
                                        // GetIUnknownForObject returns an IUnknown pointer with an
                                        // added COM reference, which stays stored in the result.
                                        projSrc._projectContext = Marshal.GetIUnknownForObject(item.Context);
                                        found = true;
                                        break;
                                    }
                                    catch (System.Exception)
                                    {
                                        if (VaManagedService.Get() != null)
                                            VaManagedService.Get().WriteToLog("ERROR: caught exception getting iunknown of projectContext 1");
                                    }
                                }
                            }

                            if (found)
                                continue;
                        }

                        // Fallback mode: when the index listed no projects, every native project
                        // context becomes its own entry.
                        if (projectSourcesEmpty)
                        {
                            try
                            {
                                ProjectSource projSource = new();

                                string path = projctx.ProjectFilePath;
                                // An empty or ";" path is rebuilt from the directory, e.g.
                                // directory dir with display name Foo gives dir\Foo, or just dir
                                // when the name is blank.
                                if (path.Length == 0 || path == ";")
                                {
                                    if (String.IsNullOrWhiteSpace(projctx.DisplayName))
                                        path = projctx.ProjectDirectory;
                                    else
                                        path = System.IO.Path.Combine(projctx.ProjectDirectory, projctx.DisplayName);
                                }

                                if (path.Length == 0)
                                {
                                    if (VaManagedService.Get() != null)
                                        VaManagedService.Get().WriteToLog("ERROR: empty projFilePath from WorkspaceService");

                                    continue;
                                }

                                // Removes one trailing separator, e.g. "x.vcxproj;" becomes
                                // "x.vcxproj".
                                if (path[path.Length - 1] == ';')
                                    path = path.Substring(0, path.Length - 1);

                                projSource._projectFilePath = path;
                                projSource._projectContext  = Marshal.GetIUnknownForObject(item.Context);

                                if (includeSourceFiles)
                                {
                                    var sourceFilesFromFile = await FileReferencesInProjectAsync(indexer, projctx.ProjectFilePath);
                                    if (sourceFilesFromFile != null)
                                    {
                                        var sourcesFromProj = new List<string>();

                                        foreach (var filename in sourceFilesFromFile)
                                            sourcesFromProj.Add(workspace.MakeRooted(filename));

                                        projSource._sourceFilePaths = sourcesFromProj;
                                    }
                                }

                                ws._projectSource.Add(projSource);
                                continue;
                            }
                            catch (System.Exception)
                            {
                                if (VaManagedService.Get() != null)
                                    VaManagedService.Get().WriteToLog("ERROR: caught exception getting iunknown of projectContext 2");

                                continue;
                            }
                        }

                        // Reached in matching mode when no unclaimed entry has this context's
                        // project path.
                        if (VaManagedService.Get() != null)
                            VaManagedService.Get().WriteToLog("ERROR: failed to find projectContext for project");
                    }

                if (initialState == indexer.State && initialState == IndexWorkspaceState.Ready)
                {
                    if (VaManagedService.Get() != null)
                        VaManagedService.Get().OnWorkspacePropertyChanged(-2);    // for the rare case this was updated during request
                }

            }
            catch (System.Exception ex)
            {
                // Projects gathered before the exception remain in ws, which is still returned.
                string? errMsg = 
                    "ERROR: VaMefSW Exception Caught (GSPA):\n" +
                    ex.Message +
                    "\nCallstack:\n" +
                    ex.StackTrace + "\n";

                if (VaManagedService.Get() != null)
                    VaManagedService.Get().WriteToLog(errMsg);
            }

            return ws;
        }

        /// <summary>
        /// Returns only the Path of each reference that the index links to fileName, with type
        /// filter 3; a null result throws, and GetWorkspaceProjectsAsync's catch handles it.
        /// </summary>
        private async Task<IEnumerable<string>?> FileReferencesFromFileAsync(IIndexWorkspaceService? indexer, string fileName)
        {
            var references = await indexer.GetFileReferencesAsync(fileName,
                                                                 false,
                                                                 CancellationToken.None,
                                                                 null,
                                                                 null,
                                                                 new[] { 3 });
            if (references == null)
                throw new System.NullReferenceException();

            return references.Select(r => r.Path);
        }

        /// <summary>
        /// Same query as FileReferencesFromFileAsync but applied to a project file with type filter
        /// 1, giving the source files that the caller roots and stores.
        /// </summary>
        private async Task<IEnumerable<string>?> FileReferencesInProjectAsync(IIndexWorkspaceService? indexer, string ProjFilePath)
        {

            var references = await indexer.GetFileReferencesAsync(ProjFilePath,
                                                                  false,
                                                                  CancellationToken.None,
                                                                  null,
                                                                  null,
                                                                  new[] { 1 });
            if (references == null)
                throw new System.NullReferenceException();

            return references.Select(r => r.Path);
        }

        /// <summary>
        /// Runs on a pool thread and ignores changes that do not touch State; it reads the current
        /// State from whichever indexer is installed now, not from the event arguments, and
        /// forwards only Updating, ContentReady and Ready, as their integer values.
        /// </summary>
        private Task OnWorkspacePropertyChanged(object sender, PropertyChangedEventArgs<IndexWorkspaceProperties> args)
        {
            return Task.Run(() =>
            {
                if (args.HasProperty(IndexWorkspaceProperties.State))
                {
                    IIndexWorkspaceService? indexer;

                    lock (_locker)
                        indexer = _indexerService;

                    if (indexer == null)
                        return;

                    var state = indexer.State;
                    if (state == IndexWorkspaceState.Updating ||
                        state == IndexWorkspaceState.ContentReady ||
                        state == IndexWorkspaceState.Ready)
                    {
                        if (VaManagedService.Get() != null)
                            VaManagedService.Get().OnWorkspacePropertyChanged((int)indexer.State);
                    }
                }
            });
        }

        /// <summary>
        /// Detaches the handler from the installed indexer and drops the factory, so later requests
        /// fail and are logged.
        /// </summary>
        public void Dispose()
        {
            _workspaceFactory = null;
            _service = null;

            if (_indexerService != null)
            {
                _indexerService.OnPropertyChanged -= OnWorkspacePropertyChanged;
                _indexerService = null;
            }
        }
    }
}
