/*
 * Starts an asynchronous collection of a solution's projects and reports the result back to the
 * managed service as one semicolon-delimited string. StartWorkspaceLoad creates and initializes a
 * new workspace provider, swaps it in for the previous one and stores the pending task under
 * _lock. A continuation on the thread pool serializes the collected paths and reports them by
 * request id. GetProjectContext later reads the same stored task, waits for it and looks up one
 * project's context handle.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Xml.Serialization;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist.SolutionWorkspace
{
    class WorkspaceLoader : IDisposable
    {
        /// <summary>
        /// Guards _workspace and _getWorkspaceTask, which StartWorkspaceLoad writes and interop
        /// callers of GetProjectContext read.
        /// </summary>
        private object _lock = new object();

        /// <summary>
        /// Chosen on the first load and reused for every later workspace instance.
        /// </summary>
        private Type _workspaceType = null;
        private ISolutionWorkspace _workspace = null;
        /// <summary>
        /// Replaced by each load; GetProjectContext checks its request id so answers for an older
        /// request return 0.
        /// </summary>
        private Task<WorkspaceSource> _getWorkspaceTask = null;


        internal bool StartWorkspaceLoad(System.IServiceProvider serviceProvider, int requestId, string workspaceFileOrPath, bool getSourceFiles)
        {
            lock (_lock)
            {
                // Cleared before anything else so a start that fails leaves no task from the
                // previous request behind.
                _getWorkspaceTask = null;
            }

            if (!EnsureCorrectLifetimeForWorkspace())
            {
                return false; // error!
            }

            try
            {
                // The "as" cast gives null if the type does not implement ISolutionWorkspace, and
                // the method then returns false.
                var workspace = Activator.CreateInstance(_workspaceType) as ISolutionWorkspace;
                if (workspace!=null)
                {
                    workspace.Init(serviceProvider);

                    lock (_lock)
                    {
                        // The old workspace is disposed only after the new one is initialized, and
                        // the swap happens under the lock.
                        _workspace?.Dispose();
                        _workspace = workspace;
                    }

                    Task<WorkspaceSource> t = workspace.GetWorkspaceProjectsAsync(requestId, workspaceFileOrPath, getSourceFiles);
                    lock (_lock)
                    {
                        _getWorkspaceTask = t;
                    }

                    t.ContinueWith(task => // execute this continuation on a task thread pool thread
                    {
                        // A project "C:\a;b.vcxproj" with source "x.cpp" gives
                        // ";PROJ:C:\a:::b.vcxproj;SRC:x.cpp"; every entry starts with ';'.
                        string data = "";
                        if (!task.Result._failed)
                        {
                            try
                            {
                                foreach (var projectSource in task.Result._projectSource)
                                {
                                    string projectFilePath = projectSource._projectFilePath.Replace(";", ":::"); // ';' is our delim so replace in the text if it exists
                                    data += ";PROJ:" + projectFilePath;

                                    if (getSourceFiles && projectSource._sourceFilePaths!=null)
                                    {
                                        foreach (var sourceFilePath in projectSource._sourceFilePaths)
                                        {
                                            data += ";SRC:" + sourceFilePath.Replace(";", ":::");
                                        }

                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // Whatever data was built before the exception is still reported
                                // below.
                                string err = "ERROR: VaMef Exception Caught (SW.Ga):\n" + e.Message + "\nCallstack:\n" + e.StackTrace + "\n";
                                var svcE = VaManagedService.Get();
                                if (svcE != null)
                                {
                                    svcE.WriteToLog(err);
                                }
                            }
                        }
                        else
                        {
                            // "-" tells the receiver the collection failed.
                            data = "-";
                        }


                        var svc = VaManagedService.Get();
                        if (svc != null)
                        {
                            // Completion is reported for success and failure alike, keyed by the
                            // request id.
                            svc.AyncWorkspaceCollectionComplete(requestId, task.Result._workspaceFileOrPath, data);
                        }

                    }, TaskScheduler.Default); // Use the default task thread pool.

                    return true; // say we did it..
                }
            }
            catch (Exception e)
            {
                string err = "ERROR: VaMef Exception Caught (SW.G):\n" + e.Message + "\nCallstack:\n" + e.StackTrace + "\n";
                var svc = VaManagedService.Get();
                if (svc != null)
                {
                    svc.WriteToLog(err);
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true on both branches; it only fills in _workspaceType on the first call.
        /// </summary>
        private bool EnsureCorrectLifetimeForWorkspace()
        {
            if (_workspaceType != null)
            {
                return true; // do nothing..
            }

            _workspaceType = typeof(SolutionWorkspaceProvider);

            return true;
        }

        // public for interop calls
        public System.Int64 GetProjectContext(int requestId, string projectFilePath)
        {
            Task<WorkspaceSource> getWorkspaceTask;
            lock (_lock)
            {
                getWorkspaceTask = _getWorkspaceTask;
            }
            // Result blocks the interop caller until the load task finishes.
            WorkspaceSource workspaceSource = getWorkspaceTask.Result;
            if (workspaceSource._requestId != requestId)
                {
                    return 0; // do nothing as we were too late..
                }

            foreach (var projectSource in workspaceSource._projectSource)
            {
                // Case-insensitive comparison; the first matching project wins.
                if (string.Compare(projectSource._projectFilePath, projectFilePath, true)==0)
                {
                    // The native handle is widened to 64 bits for interop; 0 means not found or
                    // the wrong request.
                    return projectSource._projectContext.ToInt64();
                }
            } // next project

            return 0;
        }

        public void Dispose()
        {
            if (_workspace != null)
            {
                _workspace.Dispose();
                // Nulling the field makes a second Dispose call do nothing.
                _workspace = null;
            }
        }
    }
}
