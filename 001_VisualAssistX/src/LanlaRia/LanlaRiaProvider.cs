/*
 * Exports a completion presenter provider for "code" content, ordered before the default
 * presenter, that gives each text view one VaCompletionPresenter. The presenter is stored as a
 * singleton property on the view, so every GetOrCreate call for the same view returns the same
 * instance, and all presenters share the provider's single Sink.
 */
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;

namespace DradaVia.VisualAssist.LanlaRia
{
    [Export(typeof(ICompletionPresenterProvider))]
    [Name(nameof(LanlaRiaProvider))]
    [ContentType("code")]
    [Order(Before = PredefinedCompletionNames.DefaultCompletionPresenter)]
    internal sealed class LanlaRiaProvider : ICompletionPresenterProvider
    {
        /// <summary>What a presenter keeps of the provider that made it.</summary>
        internal sealed class Sink
        {
        }

        private readonly Sink _sink = new Sink();

        /// <summary>
        /// Asks the completion broker for pages of nine results each.
        /// </summary>
        public CompletionPresenterOptions Options { get; } = new CompletionPresenterOptions(resultsPerPage: 9);

        public ICompletionPresenter GetOrCreate(ITextView textView)
        {
            // The factory runs only when the view has no such property yet; later calls return the
            // stored presenter.
            return textView.Properties.GetOrCreateSingletonProperty(() => new VaCompletionPresenter(textView, _sink));
        }
    }

    /// <summary>The completion set Visual Assist sees for the presenter's list.</summary>
    internal sealed class VaProxyCompletionSet16
    {
        private readonly VaCompletionPresenter _presenter;

        internal VaProxyCompletionSet16(VaCompletionPresenter presenter)
        {
            _presenter = presenter;
        }
    }
}
