/*
 * Checks once whether the index of the current folder workspace is ready. With no factory,
 * workspace or index service the result is Failed. An index that is not yet ready gives Retry
 * after a 100 ms pause, so a caller that loops on Retry polls no more than ten times a second.
 */
using System.Threading.Tasks;
using Microsoft.VisualStudio.Workspace;
using Microsoft.VisualStudio.Workspace.Indexing;

namespace DradaVia.VisualAssist.SolutionWorkspace
{
    internal sealed partial class SolutionWorkspaceProvider
    {
        private const int RetryDelayMilliseconds = 100;

        /// <summary>Failed without a folder workspace; Retry, after a pause, until its index is ready; then Ready.</summary>
        private async Task<IndexReadiness> WaitForWorkspaceAsync()
        {
            IWorkspace workspace = _workspaceFactory?.CurrentWorkspace;
            IIndexWorkspaceService indexer = workspace != null ? WorkspaceServiceHelper.GetIndexWorkspaceService(workspace) : null;
            if (indexer == null)
                return IndexReadiness.Failed;

            if (indexer.State == IndexWorkspaceState.Ready)
                return IndexReadiness.Ready;

            await Task.Delay(RetryDelayMilliseconds);
            return IndexReadiness.Retry;
        }
    }
}
