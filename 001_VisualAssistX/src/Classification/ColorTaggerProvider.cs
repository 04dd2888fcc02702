/*
 * Creates and hands out colour taggers for C# text buffers and views. CreateTagger first applies
 * an IDE version check, then CreateBufferTagger checks the MEF imports and looks for an existing
 * tagger in the view's or buffer's property collection. If none is stored, it decides from path
 * rules and settings whether to build one, choosing a ViewColorTagger when a view is given and a
 * plain BufferTagger otherwise, then stores and initialises it. Each request that yields a tagger
 * raises its reference count by one. ViewColorTagger ties a tagger to one view through a TagCache
 * that it clears or rebuilds on settings, reclassify and content-type events, and releases when
 * the view closes.
 */
using System;

namespace DradaVia.VisualAssist.Classification
{
    #region ColorTaggerProvider

    [System.ComponentModel.Composition.Export(typeof(Microsoft.VisualStudio.Text.Tagging.IViewTaggerProvider))]
	[System.ComponentModel.Composition.Export(typeof(Microsoft.VisualStudio.Text.Tagging.ITaggerProvider))]
    [Microsoft.VisualStudio.Utilities.ContentType("code")]
	[Microsoft.VisualStudio.Text.Tagging.TagType(typeof(ColorTag))]
	internal sealed class ColorTaggerProvider : ClassifierProviderBase, Microsoft.VisualStudio.Text.Tagging.IViewTaggerProvider, Microsoft.VisualStudio.Text.Tagging.ITaggerProvider
	{
        /// <summary>
        /// This calls the version check declared in this class, which hides the base import check;
        /// CreateBufferTagger still runs the base check itself.
        /// </summary>
        public Microsoft.VisualStudio.Text.Tagging.ITagger<T> CreateTagger<T>(Microsoft.VisualStudio.Text.Editor.ITextView textView, Microsoft.VisualStudio.Text.ITextBuffer buffer) where T : Microsoft.VisualStudio.Text.Tagging.ITag
		{
            return
                AreServicesAvailable() ?
                CreateBufferTagger<T>(textView, buffer) :
                null;
        }

        public Microsoft.VisualStudio.Text.Tagging.ITagger<T> CreateTagger<T>(Microsoft.VisualStudio.Text.ITextBuffer buffer) where T : Microsoft.VisualStudio.Text.Tagging.ITag
		{
            return
                !AreServicesAvailable() ?
                CreateBufferTagger<T>(null, buffer) :
                null;
        }

        /// <summary>
        /// For example, IdeVersion 17 with minor 8 gives false, 17.9 gives true, and 18 with any
        /// minor gives true.
        /// </summary>
        internal new bool AreServicesAvailable()
        {
            DradaVia.VisualAssist.Interop.VaSettings settings = DradaVia.VisualAssist.Interop.VaManagedService.Get().Settings;
            return settings.IdeVersion > 17 || (settings.IdeVersion == 17 && settings.IdeVersionMinor >= 9);
        }

        #region Creation

        Microsoft.VisualStudio.Text.Tagging.ITagger<T> CreateBufferTagger<T>(Microsoft.VisualStudio.Text.Editor.ITextView textView, Microsoft.VisualStudio.Text.ITextBuffer buffer) where T : Microsoft.VisualStudio.Text.Tagging.ITag
        {
            if (buffer == null || !base.AreServicesAvailable())
                return null;

            BufferTagger classifier = null;

            // A view's collection is preferred, so each view gets its own tagger; a request
            // without a view falls back to the buffer's collection.
            Microsoft.VisualStudio.Utilities.PropertyCollection properties = textView?.Properties ?? buffer.Properties;

            if (properties == null)
                return null;

            if (properties.ContainsProperty(TaggerType))
            {
                classifier = properties.GetProperty(TaggerType) as BufferTagger;
                // A stored tagger that is already disposed is not replaced here; the request
                // yields null.
                if (classifier != null && classifier.IsDisposed())
                    return null;
            }

            if (classifier == null && DradaVia.VisualAssist.ContentTypeHelper.IsCSharp(buffer.ContentType))
            {
                Microsoft.VisualStudio.Text.ITextDocument textDocument;
                // Taggers are built only for buffers backed by a text document, and a buffer that
                // is not that document's own TextBuffer is rejected.
                DocumentFactory.TryGetTextDocument(buffer, out textDocument);
                if (textDocument != null)
                {
					if (textDocument.TextBuffer != buffer)
						return null;

					int shouldColor = 0;

					// Paths matched by FileTypeRules are coloured regardless of settings;
					// otherwise the settings service returns a code, and only 1, or 3 for a C#
					// buffer, leads to a tagger.
					if (DradaVia.VisualAssist.Classification.FileTypeRules.FilterPathName(textDocument.FilePath))
					{
						shouldColor = 1;
					}
					else
					{
						shouldColor = SettingsService.ShouldColor(textDocument.FilePath);
					}

                    if (1 == shouldColor ||
                        (3 == shouldColor && buffer != null && DradaVia.VisualAssist.ContentTypeHelper.IsCSharp(buffer.ContentType)))
					{
						int flags = 0;
                        // For paths containing .htm or .asp after the first character, CSS buffers
                        // get no tagger and JavaScript buffers pass a non-zero flags value to the
                        // tagger.
                        if ((textDocument.FilePath.IndexOf(".htm", StringComparison.OrdinalIgnoreCase) > 0) || (textDocument.FilePath.IndexOf(".asp", StringComparison.OrdinalIgnoreCase) > 0))
						{
							if (buffer.ContentType.TypeName.Equals("CSS", StringComparison.OrdinalIgnoreCase))
								return null;

							if (buffer.ContentType.TypeName.Equals("javascript", StringComparison.OrdinalIgnoreCase))
							{
								flags = 30720;
							}
						}

						if (textView != null)
						{
							classifier = new ViewColorTagger(textView, buffer, this, flags);
						}
						else
						{
							classifier = new BufferTagger(buffer, this, flags);
						}
						// The tagger is registered before Init runs, so the next request for the
						// same view or buffer finds it instead of building another.
						properties.AddProperty(TaggerType, classifier);
						classifier.Init();
					}
                }
            }

            if (classifier != null)
            {
                // Both newly built and reused taggers are counted, so the count grows each time
                // the tagger is handed out.
                classifier.SetRefCount(classifier.ReferenceCount() + 1);
            }

            return classifier as Microsoft.VisualStudio.Text.Tagging.ITagger<T>;
        }

        #endregion Creation
    };

    #endregion ColorTaggerProvider

    #region Classifier

    /// <summary>
    /// Extends BufferTagger with per-view state: the view reference, two view event subscriptions,
    /// and a TagCache that serves UpdateTag and GetTag.
    /// </summary>
    internal class ViewColorTagger : BufferTagger
	{
        #region Data

        private Microsoft.VisualStudio.Text.Editor.ITextView m_TextView;

        private TagCache<CachedTag> classificationBins;

        #endregion Data

        #region Construction

        public ViewColorTagger(Microsoft.VisualStudio.Text.Editor.ITextView textView, Microsoft.VisualStudio.Text.ITextBuffer buffer, ClassifierProviderBase classifierProvider, int flags) :
            base(buffer, classifierProvider, flags)
        {
            // The constructor subscribes to view events, so it must run on the UI thread; the
            // check throws when it is called from any other thread.
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(".ctor");
            m_TextView = textView;
            m_TextView.Closed += new EventHandler(OnTextViewClosed);
            m_TextView.LostAggregateFocus += new EventHandler(OnViewFocusChanged);
			classificationBins = new TagCache<CachedTag>(textView);
		}

        #endregion Construction

        #region Support Functions

        #region Destruction

        /// <summary>
        /// Runs the base teardown first, then releases the cache and unsubscribes both view
        /// handlers. The null checks let it run again after the view has already been cleared.
        /// </summary>
        protected override void Detach()
        {
            base.Detach();

            classificationBins?.DisposeResources();
            classificationBins = null;

            if (m_TextView != null)
            {
                m_TextView.Closed -= new EventHandler(OnTextViewClosed);
                m_TextView.LostAggregateFocus -= new EventHandler(OnViewFocusChanged);
                m_TextView = null;
            }
        }

        #endregion Destruction

        #region Event Handlers

		protected override void OnContentTypeChanged(object subject, Microsoft.VisualStudio.Text.ContentTypeChangedEventArgs args)
		{
            // A content-type change discards every cached classification, because the cache was
            // filled under the old type.
            classificationBins?.DisposeResources();
            classificationBins = new TagCache<CachedTag>(m_TextView);

			base.OnContentTypeChanged(subject, args);
		}

		void OnTextViewClosed(object subject, EventArgs e)
        {
            Detach();
        }

        void OnViewFocusChanged(object subject, EventArgs e)
        {
			// Losing focus drops queued work that has not yet started.
			m_WorkQueue.ClearPending();
		}

        protected override void UpdateTag(int start, int end, int delta, CachedTag classification)
        {
            classificationBins.ReclassifyAll(start, end, delta, classification);
        }

        protected override CachedTag GetTag(int pos, int start, int end)
        {
			CachedTag classification;
			classificationBins.GetClassificationsByPosition(pos, start, end, out classification);
			return classification;
		}

        protected override void OnSettingsChanged(object subject, EventArgs e)
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(OnSettingsChanged));
			m_WorkQueue.ClearPending();

            // Pending work and the cache are cleared first, then the base handler carries on with
            // the settings change.
            classificationBins.ClearReclassify(false, "OnSettingsChanged");
            base.OnSettingsChanged(subject, e);
        }

        protected override void OnReclassify(object subject, DradaVia.VisualAssist.Interop.ReclassifyEventArgs e)
        {
            classificationBins.ClearReclassify(false, "OnReclassify");
            base.OnReclassify(subject, e);
        }

        #endregion Event Handlers

        #region Accessors

		/// <summary>
		/// This also requires the view to be attached, so after Detach it returns false.
		/// </summary>
		protected override bool HasView()
        {
            return
                m_TextView != null &&
                base.HasView();
        }

        protected override Microsoft.VisualStudio.Utilities.PropertyCollection GetProperties()
        {
            return m_TextView?.Properties;
        }

		#endregion Accessors
		#endregion Support Functions

		#region CreateAggregator

		protected override void CreateAggregator()
		{
			// The aggregator is created at most once, and only while the buffer and view are
			// attached and the buffer is C#.
			if (m_ViewTagAggregator == null && m_Buffer != null && m_TextView != null && DradaVia.VisualAssist.ContentTypeHelper.IsCSharp(m_Buffer.ContentType))
			{
				m_ViewTagAggregator = m_Provider.ViewTagAggregatorFactory.CreateTagAggregator<Microsoft.VisualStudio.Text.Tagging.IClassificationTag>(m_TextView);
			}
		}

		#endregion CreateAggregator
	};

    #endregion Classifier
}
