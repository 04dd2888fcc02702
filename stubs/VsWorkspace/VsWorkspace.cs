// Stand-in for Visual Studio 2022's Open Folder workspace API (Microsoft.VisualStudio.Workspace, its indexing service and
// its VS integration contracts) and for the C++ project system's project-context types (Microsoft.VisualStudio.VC).
// No served package has them as the extension uses them; this holds only the members the extension uses, and Visual Studio
// supplies the real ones.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Workspace.Indexing;

namespace Microsoft.VisualStudio.Workspace
{
    /// <summary>An opened folder.</summary>
    public interface IWorkspace
    {
        string Location { get; }

        string MakeRooted(string relativePath);

        T GetService<T>() where T : class;

        /// <summary>The contexts of the given types that the workspace's providers give for a file, a group a provider.</summary>
        Task<IReadOnlyCollection<IReadOnlyCollection<FileContext>>> GetFileContextsAsync<T>(string filePath, T contextData, IEnumerable<Guid> fileContextTypes, CancellationToken cancellationToken);
    }

    public class FileContext
    {
        public FileContext(object context)
        {
            Context = context;
        }

        public object Context { get; }
    }

    public class FileReferenceResult
    {
        public FileReferenceResult(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public class PropertyChangedEventArgs<T> : EventArgs
    {
        private readonly T[] _properties;

        public PropertyChangedEventArgs(params T[] properties)
        {
            _properties = properties;
        }

        public bool HasProperty(T property) => _properties.Contains(property);
    }

    public static class WorkspaceServiceHelper
    {
        public static IIndexWorkspaceService GetIndexWorkspaceService(IWorkspace workspace) => workspace.GetService<IIndexWorkspaceService>();
    }
}

namespace Microsoft.VisualStudio.Workspace.Indexing
{
    public enum IndexWorkspaceState
    {
        None = 0,
        Updating = 1,
        ContentReady = 2,
        Ready = 3
    }

    public enum IndexWorkspaceProperties
    {
        State
    }

    /// <summary>The workspace's index of its files and of the references between them.</summary>
    public interface IIndexWorkspaceService
    {
        IndexWorkspaceState State { get; }

        event AsyncEventHandler<PropertyChangedEventArgs<IndexWorkspaceProperties>> OnPropertyChanged;

        Task<IReadOnlyCollection<FileReferenceResult>> GetFileReferencesAsync(string filePath, bool refresh, CancellationToken cancellationToken,
            string context, string target, IEnumerable<int> referenceTypes);
    }
}

namespace Microsoft.VisualStudio.Workspace.VSIntegration.Contracts
{
    public interface IVsWorkspaceFactory
    {
        IWorkspace CurrentWorkspace { get; }
    }

    /// <summary>The folder workspace Visual Studio has open.</summary>
    public interface IVsFolderWorkspaceService : IVsWorkspaceFactory
    {
    }
}

namespace Microsoft.VisualStudio.VC
{
    public static class NativeProjectContext
    {
        public static readonly Guid ContextTypeGuid = new Guid("3A7D9C0E-5B14-4F2A-8E61-0C9F4B27D6A8");
    }

    /// <summary>A C++ project's context in an open folder.</summary>
    public interface IProjectContext
    {
        string ProjectFilePath { get; }
        string DisplayName { get; }
        string ProjectDirectory { get; }
    }
}
