using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using DradaVia.VisualAssist.Classification;
using DradaVia.VisualAssist.Interop;
using Microsoft.VisualStudio.Language.StandardClassification;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Tagging;
using Moq;
using Xunit;

namespace VisualAssist.Tests
{
    public class ColoringTests
    {
        static ClassifierProviderBase Provider()
        {
            var registry = new Mock<IClassificationTypeRegistryService>();
            // Each classification type the registry hands out carries the name it was asked for,
            // so the tags below compare as plain strings such as "type".
            registry.Setup(r => r.GetClassificationType(It.IsAny<string>())).Returns((string name) =>
                Mock.Of<IClassificationType>(t => t.Classification == name));
            // Visual Studio's other classifiers, as the buffer's tag aggregator reports them: each string literal is a string
            var aggregator = new Mock<ITagAggregator<IClassificationTag>>();
            // Every double-quoted run anywhere in the snapshot is reported as a string, so the
            // expected tags below hold nothing from inside "\"Label\"".
            aggregator.Setup(a => a.GetTags(It.IsAny<NormalizedSnapshotSpanCollection>())).Returns((NormalizedSnapshotSpanCollection spans) =>
                Regex.Matches(spans[0].Snapshot.GetText(), "\"[^\"]*\"").Cast<System.Text.RegularExpressions.Match>().Select(m => StringTag(new SnapshotSpan(spans[0].Snapshot, m.Index, m.Length))));
            var aggregators = new Mock<IBufferTagAggregatorFactoryService>();
            aggregators.Setup(f => f.CreateTagAggregator<IClassificationTag>(It.IsAny<ITextBuffer>())).Returns(aggregator.Object);
            return new ClassifierProviderBase { ClassificationRegistry = registry.Object, BufferTagAggregatorFactory = aggregators.Object };
        }

        static IMappingTagSpan<IClassificationTag> StringTag(SnapshotSpan span)
        {
            var type = Mock.Of<IClassificationType>(t => t.IsOfType(PredefinedClassificationTypeNames.String));
            var mapping = Mock.Of<IMappingSpan>(m => m.GetSpans(It.IsAny<ITextSnapshot>()) == new NormalizedSnapshotSpanCollection(span));
            return Mock.Of<IMappingTagSpan<IClassificationTag>>(t => t.Tag == new ClassificationTag(type) && t.Span == mapping);
        }

        [Fact]
        public void BufferTaggerColorsTheTokensTheCoreClassifies()
        {
            ITextBuffer buffer = TextDoubles.Buffer("Widget w = MAX_SIZE;\nreturn @Widget + \"Label\";", "CSharp");
            var tagger = new BufferTagger(buffer, Provider(), 0);
            tagger.Init();
            var changed = new ManualResetEventSlim();
            tagger.TagsChanged += (s, e) => changed.Set();

            var tags = tagger.GetTags(TextDoubles.All(buffer.CurrentSnapshot))
                .Select(t => (t.Span.GetText(), t.Tag.ClassificationType.Classification)).ToList();

            // MAX_SIZE comes out as a preprocessor keyword and @Widget keeps its '@' as one token.
            // The identifier "w" and the keyword "return" get no tag.
            Assert.Equal(new[] { ("Widget", "type"), ("MAX_SIZE", "preprocessor keyword"), ("@Widget", "type") }, tags);

            // TagsChanged is awaited for up to 5 s rather than checked at once, so it may be
            // raised on another thread after the settings change.
            VaManagedService.Get().Settings.FireSettingsChanged();
            Assert.True(changed.Wait(5000));
            tagger.SetRefCount(1);
            tagger.Dispose();
            Assert.True(tagger.IsDisposed());
        }

        [Fact]
        public void TokenExtentsFollowTheLanguage()
        {
            // With true a leading '$' belongs to the token and a leading '@' gives null. With
            // false it is the other way round. A leading digit or space gives null either way.
            Assert.Equal("MAX_SIZE", ClassifierProviderBase.GetSpanText("MAX_SIZE + 1", true));
            Assert.Equal("$tmp", ClassifierProviderBase.GetSpanText("$tmp->x", true));
            Assert.Null(ClassifierProviderBase.GetSpanText("$tmp", false));
            Assert.Equal("@class", ClassifierProviderBase.GetSpanText("@class.Name", false));
            Assert.Null(ClassifierProviderBase.GetSpanText("@class", true));
            Assert.Equal("größe", ClassifierProviderBase.GetSpanText("größe = 1", false));
            Assert.Null(ClassifierProviderBase.GetSpanText("9lives", false));
            Assert.Null(ClassifierProviderBase.GetSpanText(" x", true));
        }

        [Fact]
        public void TokensLongerThanTheBoundAreNotFound()
        {
            // Fifty characters is the longest token found. A 51st letter gives null, and so does
            // "@" plus 50, so the '@' counts toward the bound.
            string longest = new string('a', 50);

            Assert.Equal(longest, ClassifierProviderBase.GetSpanText(longest + "(", true));
            Assert.Null(ClassifierProviderBase.GetSpanText(longest + "b", true));
            Assert.Null(ClassifierProviderBase.GetSpanText("@" + longest, false));
        }

        [Fact]
        public void FilesNoProjectHoldsAreAlwaysColored()
        {
            // A file under a Temp MetadataAsSource folder and a generated .g.i.cs under obj give
            // true, while an ordinary source file gives false. Null gives false rather than
            // throwing.
            Assert.True(FileTypeRules.FilterPathName(@"C:\Users\me\AppData\Local\Temp\MetadataAsSource\a1\String.cs"));
            Assert.True(FileTypeRules.FilterPathName(@"C:\src\App\obj\Debug\MainWindow.g.i.cs"));
            Assert.False(FileTypeRules.FilterPathName(@"C:\src\App\MainWindow.xaml.cs"));
            Assert.False(FileTypeRules.FilterPathName(null));
        }

        [Fact]
        public void TagCacheFollowsEditsAroundTheTagsItKeeps()
        {
            var cache = new TagCache<string>(null);
            cache.ReclassifyAll(4, 10, 0, "Widget");
            cache.ReclassifyAll(11, 12, 0, "w");

            // A lookup must give the stored start and end exactly. 4..8 lies inside "Widget" but
            // still gives false.
            Assert.True(cache.GetClassificationsByPosition(7, 4, 10, out string tag));
            Assert.Equal("Widget", tag);
            Assert.False(cache.GetClassificationsByPosition(7, 4, 8, out tag));

            // Inserting two characters at 0 moves "Widget" from 4..10 to 6..12 and "w" from 11..12
            // to 13..14. The old extents no longer match.
            cache.ReclassifyAll(0, 0, 2, null);         // two characters typed before both
            Assert.False(cache.GetClassificationsByPosition(7, 4, 10, out tag));
            Assert.True(cache.GetClassificationsByPosition(6, 6, 12, out tag));
            Assert.True(cache.GetClassificationsByPosition(13, 13, 14, out tag));

            // Deleting the character at 8 drops "Widget", whose extent the edit touches, and
            // shifts "w" back by one to 12..13.
            cache.ReclassifyAll(8, 9, -1, null);        // a character deleted inside "Widget"
            Assert.False(cache.GetClassificationsByPosition(6, 6, 12, out tag));
            Assert.True(cache.GetClassificationsByPosition(12, 12, 13, out tag));
            Assert.Equal("w", tag);

            // Every kept tag is dropped, whatever its position.
            cache.ClearReclassify(false, "test");
            Assert.False(cache.GetClassificationsByPosition(12, 12, 13, out tag));
        }
    }
}
