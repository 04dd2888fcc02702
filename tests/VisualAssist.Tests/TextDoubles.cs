/*
 * Builds Moq doubles of a text snapshot and buffer over a plain string, answering reads and
 * position lookups straight from that string. Snapshot splits the text into line doubles whose
 * start offsets add up as it goes, and the snapshot's own line queries search that same list.
 * Buffer makes its snapshot after the buffer double exists, so the snapshot's TextBuffer points
 * back to it. All wraps the whole snapshot in one span.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using Moq;

namespace VisualAssist.Tests
{
    // Visual Studio's text buffer and snapshot, played over a string whose lines end with '\n'.
    static class TextDoubles
    {
        public static ITextSnapshot Snapshot(string text, ITextBuffer buffer = null)
        {
            var snapshot = new Mock<ITextSnapshot>();
            var lines = new List<ITextSnapshotLine>();
            snapshot.Setup(s => s.Length).Returns(text.Length);
            snapshot.Setup(s => s.TextBuffer).Returns(buffer);
            // The line list is still empty here and is filled by the loop below, so the count is
            // read lazily through a lambda rather than fixed at zero.
            snapshot.Setup(s => s.LineCount).Returns(() => lines.Count);
            // This hands out the list object itself, so the lines added later are visible through
            // it.
            snapshot.Setup(s => s.Lines).Returns(lines);
            snapshot.Setup(s => s.GetText()).Returns(text);
            snapshot.Setup(s => s.GetText(It.IsAny<Span>())).Returns((Span span) => text.Substring(span.Start, span.Length));
            snapshot.Setup(s => s[It.IsAny<int>()]).Returns((int position) => text[position]);
            snapshot.Setup(s => s.GetLineFromLineNumber(It.IsAny<int>())).Returns((int number) => lines[number]);
            // This picks the last line starting at or before the position. With "int x;\n..." the
            // second line starts at 7, so position 7 gives 1 and position 6 gives 0. A position
            // past the end falls on the last line.
            snapshot.Setup(s => s.GetLineNumberFromPosition(It.IsAny<int>())).Returns((int position) => lines.FindLastIndex(l => l.Start.Position <= position));
            snapshot.Setup(s => s.GetLineFromPosition(It.IsAny<int>())).Returns((int position) => lines.Last(l => l.Start.Position <= position));

            int start = 0;
            // A trailing '\n' leaves an empty last line, so "a\n" gives two lines.
            foreach (string lineText in text.Split('\n'))
            {
                // These values are copied for this iteration because the lambdas below run later,
                // after start has moved on.
                int lineStart = start, number = lines.Count;
                var line = new Mock<ITextSnapshotLine>();
                line.Setup(l => l.Snapshot).Returns(snapshot.Object);
                line.Setup(l => l.LineNumber).Returns(number);
                line.Setup(l => l.Start).Returns(() => new SnapshotPoint(snapshot.Object, lineStart));
                line.Setup(l => l.End).Returns(() => new SnapshotPoint(snapshot.Object, lineStart + lineText.Length));
                line.Setup(l => l.Extent).Returns(() => new SnapshotSpan(snapshot.Object, lineStart, lineText.Length));
                line.Setup(l => l.Length).Returns(lineText.Length);
                line.Setup(l => l.GetText()).Returns(lineText);
                lines.Add(line.Object);
                // The +1 steps over the '\n' that Split removed. For "int x;" the next line starts
                // at 6 + 1 = 7.
                start += lineText.Length + 1;
            }
            return snapshot.Object;
        }

        public static ITextBuffer Buffer(string text, string contentType = "code")
        {
            var buffer = new Mock<ITextBuffer>();
            var type = new Mock<IContentType>();
            type.Setup(t => t.TypeName).Returns(contentType);
            // This matches only the buffer's own type name, ignoring case. No base types are
            // considered.
            type.Setup(t => t.IsOfType(It.IsAny<string>())).Returns((string name) => string.Equals(name, contentType, StringComparison.OrdinalIgnoreCase));
            ITextSnapshot snapshot = Snapshot(text, buffer.Object);
            buffer.Setup(b => b.CurrentSnapshot).Returns(snapshot);
            buffer.Setup(b => b.ContentType).Returns(type.Object);
            // Returns with a value gives back this one collection on every call, so properties set
            // through the buffer stay on it.
            buffer.Setup(b => b.Properties).Returns(new PropertyCollection());
            return buffer.Object;
        }

        public static NormalizedSnapshotSpanCollection All(ITextSnapshot snapshot)
        {
            // One span from 0 to Length covers every line.
            return new NormalizedSnapshotSpanCollection(new SnapshotSpan(snapshot, 0, snapshot.Length));
        }
    }
}
