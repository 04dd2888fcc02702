using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using DradaVia.VisualAssist;
using Microsoft.VisualStudio.Text;
using Xunit;

namespace VisualAssist.Tests
{
    public class QuickInfoTests
    {
        static SnapshotPoint At(ITextSnapshot snapshot, int position) => new SnapshotPoint(snapshot, position);

        // The C++ project system's "Strings" type, where the line counter finds the macro-expansion label.
        static readonly Lazy<Type> s_vcStrings = new Lazy<Type>(() =>
        {
            // This defines a run-only assembly named Microsoft.VisualStudio.VC in the test
            // AppDomain. Its public Strings type has a static QuickInfo_MacroExpandsTo returning
            // "Expands to:". Lazy builds it at most once per process.
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Microsoft.VisualStudio.VC"), AssemblyBuilderAccess.Run);
            TypeBuilder strings = assembly.DefineDynamicModule("VC").DefineType("Strings", TypeAttributes.Public);
            MethodBuilder getter = strings.DefineMethod("get_QuickInfo_MacroExpandsTo", MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.SpecialName, typeof(string), Type.EmptyTypes);
            ILGenerator il = getter.GetILGenerator();
            il.Emit(OpCodes.Ldstr, "Expands to:");
            il.Emit(OpCodes.Ret);
            strings.DefineProperty("QuickInfo_MacroExpandsTo", PropertyAttributes.None, typeof(string), null).SetGetMethod(getter);
            return strings.CreateType();
        });

        [Fact]
        public void WordAtTheCaretIsTheIdentifierItTouches()
        {
            ITextSnapshot snapshot = TextDoubles.Snapshot("int count = max_value;\n\nfoo");

            // "count" spans 4..9. Position 6 lies inside it, and 9, the space just after it, still
            // touches it.
            Assert.Equal("count", QuickInfoUtils.GetWordAtPosition(At(snapshot, 6), out int start, out int length));
            Assert.Equal((4, 5), (start, length));
            Assert.Equal("count", QuickInfoUtils.GetWordAt(At(snapshot, 9)));
            Assert.Equal("max_value", QuickInfoUtils.GetWordAt(At(snapshot, 12)));

            // Position 10 is '=', so no word is found and both out values are -1.
            Assert.Null(QuickInfoUtils.GetWordAtPosition(At(snapshot, 10), out start, out length));
            Assert.Equal((-1, -1), (start, length));
            // Position 23 is the empty second line, and "foo" starts at 24.
            Assert.Null(QuickInfoUtils.GetWordAt(At(snapshot, 23)));
            Assert.Equal("foo", QuickInfoUtils.GetWordAt(At(snapshot, 24)));
        }

        [Fact]
        public void MacroExpansionSubstitutesTheArgumentsOfTheUse()
        {
            ITextBuffer buffer = TextDoubles.Buffer("int m = MAX(x, f(y, z));\nint n = LIMIT;");
            ITextSnapshot snapshot = buffer.CurrentSnapshot;

            // Position 9 lies inside "MAX". Arguments split only at top-level commas, so f(y, z)
            // stays one argument. The expansion is computed when the returned delegate is called.
            var max = EnhancedMacroResolver.prepareClangMacroExpansion("#define MAX(a, b) ((a) > (b) ? (a) : (b))", At(snapshot, 9), buffer);
            Assert.Equal("((x) > (f(y, z)) ? (x) : (f(y, z)))", max());

            // Position 34 lies inside LIMIT on the second line, which starts at 25. The
            // backslash-newline continuation is joined and the leading blanks dropped.
            var limit = EnhancedMacroResolver.prepareClangMacroExpansion("#define LIMIT \\\n  (16 * 1024)", At(snapshot, 34), buffer);
            Assert.Equal("(16 * 1024)", limit());

            // When the parameter count differs from the use's arguments, the body comes back
            // unsubstituted.
            var wrongArity = EnhancedMacroResolver.prepareClangMacroExpansion("#define MAX(a) (a)", At(snapshot, 9), buffer);
            Assert.Equal("(a)", wrongArity());

            // Text that is not a #define gives null, not a delegate.
            Assert.Null(EnhancedMacroResolver.prepareClangMacroExpansion("int count", At(snapshot, 4), buffer));
        }

        [Fact]
        public void QuickInfoLinesCountEachTextLineOnce()
        {
            const string text = "int count\n\nExpands to: 16\n// the count";
            Assert.Equal(2, AdornmentHelpers.CountQuickInfoLines(text));

            // The count must stay 2 after the Strings type exists, for a list holding the text and
            // for the text itself.
            Assert.NotNull(s_vcStrings.Value);

            Assert.Equal(2, AdornmentHelpers.CountQuickInfoLines(new List<object> { text }));
            Assert.Equal(2, AdornmentHelpers.CountQuickInfoLines(text));
        }
    }
}
