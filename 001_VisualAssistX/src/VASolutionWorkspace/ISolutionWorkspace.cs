/*
 * Declares what a solution workspace implementation provides: it is set up with a service
 * provider, then asked asynchronously for the projects under a workspace file or folder, answered
 * as a WorkspaceSource that carries a request id and failure flag.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DradaVia.VisualAssist.SolutionWorkspace
{
    interface ISolutionWorkspace : IDisposable
    {
        void Init(IServiceProvider serviceProvider);

        Task<WorkspaceSource> GetWorkspaceProjectsAsync(int requestId, string workspaceFileOrPath, bool includeSourceFiles);
    }

    /// <summary>The projects of an open folder, as one request found them.</summary>
    public class WorkspaceSource
    {
        public int _requestId;
        public bool _failed;
        public string _workspaceFileOrPath;
        public List<ProjectSource> _projectSource;
    }
}
