/*
 * Drives WorkspaceLoader against doubles of Visual Studio's workspace services, then checks what
 * it hands to the core. Each load is started with a request id. CompletedRequest polls the core's
 * _workspaceCollection until a tuple carrying that id appears. The tuple holds the id, the root,
 * and the encoded project and source list. A shared core field holds the result, so each test uses
 * its own id, letting earlier results from other tests go unmatched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DradaVia.VisualAssist.Interop;
using DradaVia.VisualAssist.SolutionWorkspace;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Workspace;
using Microsoft.VisualStudio.Workspace.Indexing;
using Microsoft.VisualStudio.Workspace.VSIntegration.Contracts;
using Moq;
using Xunit;

namespace VisualAssist.Tests
{
    // Visual Studio's side is played by doubles: its service provider, component model, folder workspace and index.
    public class WorkspaceLoaderTests
    {
        const string Root = @"C:\ws";

        /// <summary>
        /// The loader is expected to reach the workspace through this chain: service provider, then
        /// SComponentModel, then IComponentModel, then IVsFolderWorkspaceService, then
        /// CurrentWorkspace.
        /// </summary>
        static IServiceProvider VisualStudio(IWorkspace currentWorkspace)
        {
            var folderService = new Mock<IVsFolderWorkspaceService>();
            folderService.Setup(s => s.CurrentWorkspace).Returns(currentWorkspace);
            var componentModel = new Mock<IComponentModel>();
            componentModel.Setup(c => c.GetService<IVsFolderWorkspaceService>()).Returns(folderService.Object);
            var serviceProvider = new Mock<IServiceProvider>();
            serviceProvider.Setup(p => p.GetService(typeof(SComponentModel))).Returns(componentModel.Object);
            return serviceProvider.Object;
        }

        static IWorkspace Folder(Dictionary<string, string[]> projects)
        {
            var index = new Mock<IIndexWorkspaceService>();
            index.Setup(i => i.State).Returns(IndexWorkspaceState.Ready);
            index.Setup(i => i.GetFileReferencesAsync(It.IsAny<string>(), false, It.IsAny<CancellationToken>(), null, null, It.IsAny<IEnumerable<int>>()))
                .Returns((string path, bool refresh, CancellationToken token, string context, string target, IEnumerable<int> types) =>
                {
                    // When the requested types include 3, every project key is returned. Otherwise
                    // the answer is the sources listed under the asked-for path, or nothing if
                    // that path is unknown.
                    var found = types.Contains(3) ? projects.Keys.ToArray() : projects.TryGetValue(path, out var sources) ? sources : new string[0];
                    return Task.FromResult<IReadOnlyCollection<FileReferenceResult>>(found.Select(p => new FileReferenceResult(p)).ToList());
                });

            var workspace = new Mock<IWorkspace>();
            workspace.Setup(w => w.Location).Returns(Root);
            // Relative paths are joined to the root with a backslash, so "app\main.cpp" becomes
            // "C:\ws\app\main.cpp".
            workspace.Setup(w => w.MakeRooted(It.IsAny<string>())).Returns((string path) => Root + "\\" + path);
            workspace.Setup(w => w.GetService<IIndexWorkspaceService>()).Returns(index.Object);
            // Every file-context query gets back an empty list.
            workspace.Setup(w => w.GetFileContextsAsync(It.IsAny<string>(), It.IsAny<string>(), It.IsAny<IEnumerable<Guid>>(), It.IsAny<CancellationToken>()))
                .ReturnsAsync(new List<IReadOnlyCollection<FileContext>>());
            return workspace.Object;
        }

        /// <summary>
        /// Polls every 10 ms for up to 10 seconds. It returns null if no result with this id
        /// appears in that time.
        /// </summary>
        static Tuple<int, string, string> CompletedRequest(int requestId)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 10000)
            {
                var completed = VaManagedService.Get()._workspaceCollection;
                if (completed?.Item1 == requestId)
                    return completed;
                Thread.Sleep(10);
            }
            return null;
        }

        [Fact]
        public void ProjectsAndTheirSourcesReachTheCore()
        {
            var workspace = Folder(new Dictionary<string, string[]>
            {
                { @"app\app.vcxproj", new[] { @"app\main.cpp", @"app\view.h" } },
                { @"lib\lib.vcxproj", new[] { @"lib\lib.cpp", @"lib\a;b.cpp" } },
            });
            var loader = new WorkspaceLoader();

            Assert.True(loader.StartWorkspaceLoad(VisualStudio(workspace), 41, Root, true));

            var completed = CompletedRequest(41);
            Assert.NotNull(completed);
            Assert.Equal(Root, completed.Item2);
            // Each project is written as ";PROJ:" and each of its sources as ";SRC:", all as
            // rooted paths. The ';' inside "a;b.cpp" is expected to come out as ":::".
            Assert.Equal(@";PROJ:C:\ws\app\app.vcxproj;SRC:C:\ws\app\main.cpp;SRC:C:\ws\app\view.h;PROJ:C:\ws\lib\lib.vcxproj;SRC:C:\ws\lib\lib.cpp;SRC:C:\ws\lib\a:::b.cpp", completed.Item3);
            loader.Dispose();
        }

        [Fact]
        public void AskingForAProjectContextDuringALoadDoesNotHoldBackTheNextLoad()
        {
            var workspace = Folder(new Dictionary<string, string[]> { { @"app\app.vcxproj", new string[0] } });
            // The index starts out as Updating. It only turns Ready after the second load has been
            // started, so the project-context call is made while the index is not ready.
            var state = IndexWorkspaceState.Updating;
            Mock.Get(workspace.GetService<IIndexWorkspaceService>()).Setup(i => i.State).Returns(() => state);
            var loader = new WorkspaceLoader();

            Assert.True(loader.StartWorkspaceLoad(VisualStudio(workspace), 43, Root, false));
            // This call runs in the background and is never awaited. The 200 ms sleep gives it
            // time to be under way before the next load starts.
            Task.Run(() => loader.GetProjectContext(43, Root + @"\app\app.vcxproj"));
            Thread.Sleep(200);
            var nextLoad = Task.Run(() => loader.StartWorkspaceLoad(VisualStudio(workspace), 44, Root, false));
            // The second start is given 2 seconds. Its outcome is recorded before the index turns
            // Ready.
            bool nextLoadStarted = nextLoad.Wait(2000);
            // Turning the index Ready lets the pending work finish, so request 44 can complete.
            state = IndexWorkspaceState.Ready;

            Assert.True(nextLoadStarted);
            Assert.NotNull(CompletedRequest(44));
            loader.Dispose();
        }

        [Fact]
        public void WithoutAFolderWorkspaceTheLoadFails()
        {
            var loader = new WorkspaceLoader();

            // A null current workspace still gives a started load.
            Assert.True(loader.StartWorkspaceLoad(VisualStudio(null), 42, Root, true));

            var completed = CompletedRequest(42);
            Assert.NotNull(completed);
            // With no folder workspace, the test expects "-" as the whole result.
            Assert.Equal("-", completed.Item3);
            loader.Dispose();
        }
    }
}
