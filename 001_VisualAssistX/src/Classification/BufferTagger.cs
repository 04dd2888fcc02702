/*
 * Colors identifiers in a text buffer with classification tags the core chooses. GetTags splits
 * each requested span into identifier tokens and skips tokens inside comments or strings, as the
 * buffer's other classifiers report them. It asks the core only about tokens the cache has no
 * entry for, and caches each answer by absolute position. Buffer edits shift or drop cached
 * entries and queue the edited lines; content type, settings and reclassify events empty the cache
 * and queue the whole buffer. Queued spans come back through WorkQueue as TagsChanged, so the
 * editor asks for tags again, and Init must be called to hook these events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.VisualStudio.Language.StandardClassification;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist.Classification
{
    #region Buffer Tagger

    /// <summary>Colors the identifiers of a buffer by the classification the core gives each of them.</summary>
    internal class BufferTagger : ITagger<ColorTag>, IDisposable
    {
        #region Data

        /// <summary>
        /// Identifiers longer than this are skipped whole and never sent to the core.
        /// </summary>
        private const int MaxTokenLength = 50;

        protected ITextBuffer m_Buffer;
        protected ClassifierProviderBase m_Provider;
        protected ITagAggregator<IClassificationTag> m_ViewTagAggregator;
        protected WorkQueue m_WorkQueue;

        /// <summary>
        /// Holds one entry per token already asked about, including tokens the core left
        /// unclassified, until an edit or a reclassify drops it.
        /// </summary>
        private readonly SpanFinder m_SpanFinder = new SpanFinder();
        /// <summary>
        /// Built without a view, so its ClearReclassify always drops every entry.
        /// </summary>
        private readonly TagCache<CachedTag> m_Cache = new TagCache<CachedTag>(null);
        /// <summary>
        /// Count of holders; Dispose detaches only when it falls to zero or below.
        /// </summary>
        private int m_RefCount;
        private bool m_Disposed;
        /// <summary>
        /// True while GetCommentsAndStrings queries the aggregator; ColorTag is a
        /// ClassificationTag, so that query can reach this tagger again, and GetTags then returns
        /// nothing instead of recursing.
        /// </summary>
        private bool m_InAggregator;

        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        #endregion Data

        #region Construction

        public BufferTagger(ITextBuffer buffer, ClassifierProviderBase provider, int flags)
        {
            m_Buffer = buffer;
            m_Provider = provider;
            // The queue captures the current thread's synchronization context, so queued spans are
            // raised as TagsChanged on the thread that built the tagger.
            m_WorkQueue = new WorkQueue(RaiseTagsChanged);
        }

        public void Init()
        {
            m_Buffer.Changed += OnBufferChanged;
            m_Buffer.ContentTypeChanged += OnContentTypeChanged;
            VaManagedService.Get().Settings.OnSettingsChanged += OnSettingsChanged;
            VaManagedService.Get().Reclassify += OnReclassify;
            // Only C# buffers get an aggregator; other buffers are tagged without the comment and
            // string filter.
            CreateAggregator();
        }

        public bool IsDisposed() => m_Disposed;

        public int ReferenceCount() => m_RefCount;

        public void SetRefCount(int count) => m_RefCount = count;

        // each tag aggregator that asked for this tagger disposes it when it is done
        public void Dispose()
        {
            // With SetRefCount(2), the first Dispose leaves 1 and the second leaves 0 and
            // detaches; later calls go negative and Detach returns at once.
            if (--m_RefCount <= 0)
                Detach();
        }

        protected virtual void Detach()
        {
            if (m_Disposed)
                return;
            m_Disposed = true;

            // A run already posted finds the queue empty, and RaiseTagsChanged also checks
            // m_Disposed.
            m_WorkQueue.ClearPending();
            m_Buffer.Changed -= OnBufferChanged;
            m_Buffer.ContentTypeChanged -= OnContentTypeChanged;
            VaManagedService.Get().Settings.OnSettingsChanged -= OnSettingsChanged;
            VaManagedService.Get().Reclassify -= OnReclassify;
            m_ViewTagAggregator?.Dispose();
            m_ViewTagAggregator = null;
            // Removes the entry keyed by the provider's TaggerType from the buffer's properties.
            GetProperties()?.RemoveProperty(m_Provider.TaggerType);
            m_Cache.DisposeResources();
        }

        #endregion Construction

        #region Tagging

        public IEnumerable<ITagSpan<ColorTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            // Returns nothing after Detach and during the nested aggregator query.
            if (m_Disposed || m_InAggregator || spans.Count == 0 || !HasView())
                yield break;

            VaManagedService core = VaManagedService.Get();
            // C/C++ buffers use the C++ identifier rules ('$' allowed, ASCII only); other buffers
            // allow '@' verbatim names.
            bool cpp = m_Buffer.ContentType.IsOfType("C/C++");
            List<SnapshotSpan> commentsAndStrings = GetCommentsAndStrings(spans);

            foreach (SnapshotSpan span in spans)
            {
                string text = span.GetText();
                for (int i = 0; i < text.Length;)
                {
                    bool found = m_SpanFinder.GetTokenExtent(text, out Span token, cpp, i, MaxTokenLength);
                    // Always moves forward: at a non-identifier character the extent is empty and
                    // i grows by one, and after a token i jumps to its end; for "a bc", i goes 0,
                    // 1, 2, 4.
                    i = Math.Max(i + 1, token.End);
                    if (!found)
                        continue;

                    // Token offsets are relative to the span's text; adding span.Start makes them
                    // buffer positions, which is how the cache keys them.
                    SnapshotSpan tokenSpan = new SnapshotSpan(span.Snapshot, span.Start + token.Start, token.Length);
                    if (commentsAndStrings.Any(s => s.IntersectsWith(tokenSpan)))
                        continue;

                    // A hit needs the same start and end, so an entry for a token that has since
                    // changed length is not reused.
                    CachedTag cached = GetTag(tokenSpan.Start, tokenSpan.Start, tokenSpan.End);
                    if (cached == null)
                    {
                        // A null answer is cached as well, as a CachedTag with no tag, so the core
                        // is not asked again about unclassified names.
                        string name = core.GetTokenClassification(text.Substring(token.Start, token.Length));
                        cached = new CachedTag(name != null ? m_Provider.GetOrCreateTag(name) : null);
                        // With delta 0 this drops any entries that overlap the token and then
                        // inserts it, which keeps the cache sorted and free of overlaps.
                        UpdateTag(tokenSpan.Start, tokenSpan.End, 0, cached);
                    }

                    if (cached.Tag != null)
                        yield return new TagSpan<ColorTag>(tokenSpan, cached.Tag);
                }
            }
        }

        // identifiers in comments and strings, as the view's other classifiers find them, are not colored
        private List<SnapshotSpan> GetCommentsAndStrings(NormalizedSnapshotSpanCollection spans)
        {
            var result = new List<SnapshotSpan>();
            if (m_ViewTagAggregator == null)
                return result;

            m_InAggregator = true;
            try
            {
                foreach (IMappingTagSpan<IClassificationTag> tag in m_ViewTagAggregator.GetTags(spans))
                {
                    var type = tag.Tag.ClassificationType;
                    // IsOfType also matches classification types that derive from these.
                    if (type.IsOfType(PredefinedClassificationTypeNames.Comment) || type.IsOfType(PredefinedClassificationTypeNames.String))
                        result.AddRange(tag.Span.GetSpans(spans[0].Snapshot));
                }
            }
            finally
            {
                // Reset in finally, so an exception from another tagger cannot leave GetTags
                // silenced.
                m_InAggregator = false;
            }
            return result;
        }

        protected virtual void UpdateTag(int start, int end, int delta, CachedTag classification)
        {
            m_Cache.ReclassifyAll(start, end, delta, classification);
        }

        protected virtual CachedTag GetTag(int pos, int start, int end)
        {
            m_Cache.GetClassificationsByPosition(pos, start, end, out CachedTag classification);
            return classification;
        }

        private void RetagAll()
        {
            ITextSnapshot snapshot = m_Buffer.CurrentSnapshot;
            // Covers the whole current snapshot, e.g. [0, 1200) for a 1200-character buffer.
            m_WorkQueue.Enqueue(new SnapshotSpan(snapshot, 0, snapshot.Length));
        }

        private void RaiseTagsChanged(SnapshotSpan span)
        {
            // The span may come from an older snapshot if the buffer changed while it waited;
            // EdgeInclusive maps it to current positions and lets it grow with text inserted at
            // its edges.
            if (!m_Disposed)
                TagsChanged?.Invoke(this, new SnapshotSpanEventArgs(span.TranslateTo(m_Buffer.CurrentSnapshot, SpanTrackingMode.EdgeInclusive)));
        }

        #endregion Tagging

        #region Event Handlers

        private void OnBufferChanged(object sender, TextContentChangedEventArgs e)
        {
            // last change first, so that the positions of the earlier ones still hold
            foreach (ITextChange change in e.Changes.Reverse())
                UpdateTag(change.OldPosition, change.OldEnd, change.Delta, null);

            // Re-tags from the start of the first changed line to the end of the last one in the
            // new snapshot, so tokens split or joined by the edit are found again.
            ITextSnapshotLine first = e.After.GetLineFromPosition(e.Changes[0].NewPosition);
            ITextSnapshotLine last = e.After.GetLineFromPosition(e.Changes[e.Changes.Count - 1].NewEnd);
            m_WorkQueue.Enqueue(new SnapshotSpan(first.Start, last.End));
        }

        protected virtual void OnContentTypeChanged(object subject, ContentTypeChangedEventArgs args)
        {
            m_WorkQueue.ClearPending();
            // Both the C++ flag and the aggregator depend on the content type, so every cached
            // answer is dropped.
            m_Cache.ClearReclassify(false, "OnContentTypeChanged");
            m_ViewTagAggregator?.Dispose();
            m_ViewTagAggregator = null;
            // Recreated here because CreateAggregator makes one only for C#.
            CreateAggregator();
            RetagAll();
        }

        protected virtual void OnSettingsChanged(object subject, EventArgs e)
        {
            // Drops every cached answer and queues the whole buffer, so each token is asked about
            // again.
            m_Cache.ClearReclassify(false, "OnSettingsChanged");
            RetagAll();
        }

        protected virtual void OnReclassify(object subject, ReclassifyEventArgs e)
        {
            m_Cache.ClearReclassify(false, "OnReclassify");
            RetagAll();
        }

        #endregion Event Handlers

        #region Accessors

        protected virtual bool HasView() => m_Buffer != null;

        protected virtual Microsoft.VisualStudio.Utilities.PropertyCollection GetProperties() => m_Buffer?.Properties;

        // the buffer's counterpart of the view's aggregator: the other classifiers of the buffer
        protected virtual void CreateAggregator()
        {
            // Does nothing while an aggregator exists, so the content type handler disposes it and
            // sets it to null first.
            if (m_ViewTagAggregator == null && m_Buffer != null && ContentTypeHelper.IsCSharp(m_Buffer.ContentType))
                m_ViewTagAggregator = m_Provider.BufferTagAggregatorFactory.CreateTagAggregator<IClassificationTag>(m_Buffer);
        }

        #endregion Accessors
    }

    #endregion Buffer Tagger

    #region Work Queue

    /// <summary>Spans waiting to be re-tagged, handed on together on the thread that made the queue.</summary>
    internal sealed class WorkQueue
    {
        private readonly Action<SnapshotSpan> m_Work;
        /// <summary>
        /// Read when the queue is made, on the constructing thread; it is null on threads without a
        /// context, and then work runs at once on the enqueuing thread.
        /// </summary>
        private readonly SynchronizationContext m_Context = SynchronizationContext.Current;
        private readonly List<SnapshotSpan> m_Pending = new List<SnapshotSpan>();

        internal WorkQueue(Action<SnapshotSpan> work)
        {
            m_Work = work;
        }

        internal void Enqueue(SnapshotSpan span)
        {
            bool first;
            lock (m_Pending)
            {
                // Only the span that finds the queue empty posts a run; spans added before that
                // run are handled by it, so a burst of edits costs one post.
                first = m_Pending.Count == 0;
                m_Pending.Add(span);
            }

            if (!first)
                return;
            if (m_Context != null)
                m_Context.Post(_ => RunPending(), null);
            else
                RunPending();
        }

        internal void ClearPending()
        {
            lock (m_Pending)
                m_Pending.Clear();
        }

        private void RunPending()
        {
            SnapshotSpan[] work;
            lock (m_Pending)
            {
                // Copied and cleared under the lock and then run outside it, so a callback can
                // enqueue again, and its span starts a new post.
                work = m_Pending.ToArray();
                m_Pending.Clear();
            }
            foreach (SnapshotSpan span in work)
                m_Work(span);
        }
    }

    #endregion Work Queue
}
