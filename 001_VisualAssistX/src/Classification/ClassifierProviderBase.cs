/*
 * Supplies the shared groundwork for the colour tagger providers: editor services arrive through
 * MEF imports, AreServicesAvailable reports whether the imports it checks were supplied, and each
 * provider instance keeps its own case-insensitive cache of ColorTag objects keyed by
 * classification name. A static helper extracts a token's text using one shared SpanFinder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Language.StandardClassification;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist.Classification
{
    #region Classifier Provider

    internal class ClassifierProviderBase
    {
        #region MEF Imports

        [Import]
        internal ITextDocumentFactoryService DocumentFactory;

        [Import]
        internal IClassificationTypeRegistryService ClassificationRegistry;

        [Import]
        internal IBufferTagAggregatorFactoryService BufferTagAggregatorFactory;

        [Import]
        internal IViewTagAggregatorFactoryService ViewTagAggregatorFactory;

        [Import]
        internal IVsEditorAdaptersFactoryService EditorAdaptersFactory;

        [Import]
        internal IStandardClassificationService StandardClassification;

		[Import]
		internal IClassifierAggregatorService ClassifierAggregator;

		[Import]
        internal IViewClassifierAggregatorService ViewClassifierAggregator;

        [Import]
        internal IClassificationFormatMapService FormatMap;

        #endregion MEF Imports

        #region Accessors

        /// <summary>
        /// True only when each of the eight listed imports is non-null; the derived provider calls
        /// this through base before it builds any tagger.
        /// </summary>
        protected bool AreServicesAvailable()
        {
            return
                DocumentFactory            != null &&
                ClassificationRegistry     != null &&
                BufferTagAggregatorFactory != null &&
                ViewTagAggregatorFactory   != null &&
                EditorAdaptersFactory      != null &&
                StandardClassification     != null &&
                ClassifierAggregator       != null &&
                FormatMap                  != null;
        }

        /// <summary>
        /// Serves as the key under which a created tagger is stored in a view's or buffer's
        /// property collection, so later requests find and reuse it.
        /// </summary>
        internal Type TaggerType = typeof(BufferTagger);

		internal VaManagedService SettingsService = VaManagedService.Get();

        #endregion Accessors

        #region Tools

        private static readonly SpanFinder spanFinder = new SpanFinder();

        /// <summary>
        /// Asks the shared SpanFinder for a token extent within the text; on success it returns
        /// that slice of the text, otherwise null.
        /// </summary>
        internal static string GetSpanText(string text, bool cpp)
        {
            Span extent;

            return
                spanFinder.GetTokenExtent(
                    text,
                    out extent,
                    cpp,
                    0,
                    50) ?
                text.Substring(extent.Start, extent.Length) :
                null;
        }

        #endregion Tools

        #region Classification Types

        /// <summary>
        /// Because case is ignored, "Keyword" and "keyword" resolve to the same ColorTag.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, ColorTag> register = new System.Collections.Generic.Dictionary<string, ColorTag>(System.StringComparer.OrdinalIgnoreCase);

		internal ColorTag GetOrCreateTag(string name)
        {
			// The lock makes the lookup and the insert one step, so concurrent callers get a
			// single ColorTag per name.
			lock (register)
			{
				ColorTag classification;
				if (register.TryGetValue(name, out classification))
				{
					return classification;
				}
				classification = new ColorTag(ClassificationRegistry.GetClassificationType(name), -1, -1);
				register[name] = classification;
				return classification;
			}
		}

        #endregion Classification Types
    }

    #endregion Classifier Provider
}
