/*
 * Checks that the error tagger flags a word in a comment only once a close dictionary word exists,
 * and stops flagging it once the word is ignored.
 */
using System.Linq;
using DradaVia.VisualAssist;
using DradaVia.VisualAssist.Interop;
using Microsoft.VisualStudio.Text;
using Xunit;

namespace VisualAssist.Tests
{
    public class UnderlineTests
    {
        [Fact]
        public void NearMissOfADictionaryWordIsUnderlinedUntilIgnored()
        {
            var core = VaManagedService.Get();
            ITextBuffer buffer = TextDoubles.Buffer("int x;\n// the recievers gets it\n");
            var tagger = new VaErrorTagger(buffer);
            int changes = 0;
            tagger.TagsChanged += (s, e) => changes++;
            var lines = TextDoubles.All(buffer.CurrentSnapshot);

            // The test expects no tag while "receivers" is not yet in the dictionary.
            Assert.Empty(tagger.GetTags(lines));

            core.AddWordToDictionary("receivers");
            var tag = Assert.Single(tagger.GetTags(lines));

            var spelling = Assert.IsType<SpellingErrorTag>(tag.Tag);
            Assert.Equal("recievers", spelling.GetWord());
            Assert.Equal(1, spelling.GetLine());
            // The second line starts at 7, right after "int x;\n". Adding "// the " (7 characters)
            // puts "recievers" at 14, with a length of 9.
            Assert.Equal(new Span(14, 9), tag.Span.Span);

            core.IgnoreMisspelledWord("recievers");
            Assert.Empty(tagger.GetTags(lines));
            // Two core changes were made, the add and the ignore, and the test expects one
            // TagsChanged for each.
            Assert.Equal(2, changes);

            tagger.Detach();
        }
    }
}
