using System.Collections.Generic;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;

namespace DradaVia.VisualAssist.Classification
{
    /// <summary>The tags found for the tokens of a view's buffer, by position, kept up to date across edits.</summary>
    internal sealed class TagCache<T> where T : class
    {
        /// <summary>
        /// One tag over [Start, End). Entries are kept sorted by Start and never overlap, which
        /// FirstEndingAtOrAfter depends on.
        /// </summary>
        private struct Entry
        {
            internal int Start;
            internal int End;
            internal T Tag;
        }

        private ITextView m_View;
        private readonly List<Entry> m_Entries = new List<Entry>();

        internal TagCache(ITextView view)
        {
            m_View = view;
        }

        internal void DisposeResources()
        {
            // This is the same lock that every other access to the list takes.
            lock (m_Entries)
                m_Entries.Clear();
            m_View = null;
        }

        /// <summary>
        /// The range [start, end) now spans [start, end + delta), and what follows it moves by delta.
        /// Tags touching the range are dropped; tag, when not null, is kept for the new range.
        /// </summary>
        internal void ReclassifyAll(int start, int end, int delta, T tag)
        {
            lock (m_Entries)
            {
                // This removes every entry from the first one ending at or after start through the
                // last one starting at or before end, so entries that only touch the range go too.
                // For range [10, 20), both [5, 10) and [20, 25) are dropped.
                int index = FirstEndingAtOrAfter(start);
                int count = 0;
                while (index + count < m_Entries.Count && m_Entries[index + count].Start <= end)
                    count++;
                m_Entries.RemoveRange(index, count);

                // Only entries after the removed ones move. Those before index end before start
                // and stay put.
                for (int i = index; delta != 0 && i < m_Entries.Count; i++)
                {
                    Entry moved = m_Entries[i];
                    moved.Start += delta;
                    moved.End += delta;
                    m_Entries[i] = moved;
                }

                // Inserting at index keeps the list sorted, because earlier entries end before
                // start and later ones now begin after end + delta.
                if (tag != null)
                    m_Entries.Insert(index, new Entry { Start = start, End = end + delta, Tag = tag });
            }
        }

        /// <summary>The tag kept for the token [start, end) that holds pos; false when there is none.</summary>
        internal bool GetClassificationsByPosition(int pos, int start, int end, out T tag)
        {
            lock (m_Entries)
            {
                // Searching for pos + 1 finds the first entry with End > pos, the only one that
                // can hold pos. For pos 7, [3, 7) is skipped and [7, 9) is found.
                int index = FirstEndingAtOrAfter(pos + 1);
                if (index < m_Entries.Count && m_Entries[index].Start <= pos && m_Entries[index].Start == start && m_Entries[index].End == end)
                {
                    tag = m_Entries[index].Tag;
                    return true;
                }
            }
            tag = null;
            return false;
        }

        // the kept tags are sorted and do not overlap, so their ends are sorted too
        private int FirstEndingAtOrAfter(int position)
        {
            int low = 0, high = m_Entries.Count;
            while (low < high)
            {
                int middle = (low + high) / 2;
                if (m_Entries[middle].End < position)
                    low = middle + 1;
                else
                    high = middle;
            }
            return low;
        }

        /// <summary>Drops the kept tags so that they are found again: all of them, or those the view shows.</summary>
        internal void ClearReclassify(bool visibleOnly, string reason)
        {
            lock (m_Entries)
            {
                // With no view, as after DisposeResources, or with no formatted lines, every entry
                // is dropped.
                if (visibleOnly && m_View?.TextViewLines != null)
                {
                    Span visible = m_View.TextViewLines.FormattedSpan.Span;
                    // Entries that only touch the visible span at an edge are kept.
                    m_Entries.RemoveAll(e => e.Start < visible.End && e.End > visible.Start);
                }
                else
                    m_Entries.Clear();
            }
        }
    }
}
