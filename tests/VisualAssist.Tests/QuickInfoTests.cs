using DradaVia.VisualAssist;
using Microsoft.VisualStudio.Text;
using Xunit;

namespace VisualAssist.Tests
{
    public class QuickInfoTests
    {
        static SnapshotPoint At(ITextSnapshot snapshot, int position) => new SnapshotPoint(snapshot, position);

        [Fact]
        public void WordAtTheCaretIsTheIdentifierItTouches()
        {
            ITextSnapshot snapshot = TextDoubles.Snapshot("int count = max_value;\n\nfoo");

            Assert.Equal("count", QuickInfoUtils.GetWordAtPosition(At(snapshot, 6), out int start, out int length));
            Assert.Equal((4, 5), (start, length));
            Assert.Equal("count", QuickInfoUtils.GetWordAt(At(snapshot, 9)));
            Assert.Equal("max_value", QuickInfoUtils.GetWordAt(At(snapshot, 12)));

            Assert.Null(QuickInfoUtils.GetWordAtPosition(At(snapshot, 10), out start, out length));
            Assert.Equal((-1, -1), (start, length));
            Assert.Null(QuickInfoUtils.GetWordAt(At(snapshot, 23)));
            Assert.Equal("foo", QuickInfoUtils.GetWordAt(At(snapshot, 24)));
        }

        [Fact]
        public void MacroExpansionSubstitutesTheArgumentsOfTheUse()
        {
            ITextBuffer buffer = TextDoubles.Buffer("int m = MAX(x, f(y, z));\nint n = LIMIT;");
            ITextSnapshot snapshot = buffer.CurrentSnapshot;

            var max = EnhancedMacroResolver.prepareClangMacroExpansion("#define MAX(a, b) ((a) > (b) ? (a) : (b))", At(snapshot, 9), buffer);
            Assert.Equal("((x) > (f(y, z)) ? (x) : (f(y, z)))", max());

            var limit = EnhancedMacroResolver.prepareClangMacroExpansion("#define LIMIT \\\n  (16 * 1024)", At(snapshot, 34), buffer);
            Assert.Equal("(16 * 1024)", limit());

            var wrongArity = EnhancedMacroResolver.prepareClangMacroExpansion("#define MAX(a) (a)", At(snapshot, 9), buffer);
            Assert.Equal("(a)", wrongArity());

            Assert.Null(EnhancedMacroResolver.prepareClangMacroExpansion("int count", At(snapshot, 4), buffer));
        }
    }
}
