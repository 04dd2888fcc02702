/*
 * Keeps the presenter in step with Visual Studio's async completion presentation. It stores the
 * session and view model, rebuilds the item list keyed by each item's display text, and on a first
 * presentation, not an update, tells the core that Visual Studio's list is shown.
 */
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist.LanlaRia
{
    internal sealed partial class VaCompletionPresenter
    {
        /// <summary>Follows Visual Studio's completion list; true when Visual Assist takes over its display.</summary>
        private bool DoUpdate(IAsyncCompletionSession session, CompletionPresentationViewModel presentation, bool isUpdate)
        {
            _asyncCompletionSession = session;
            _presentationViewModel = presentation;

            // The old list is emptied before it is replaced.
            _items?.DoCleanup();
            _items = new CompletionList<CompletionItemWithHighlight>(presentation.ItemList, item => item.CompletionItem.DisplayText);

            if (!isUpdate && VaManagedService.TryGet(out VaManagedService service))
            {
                service.VsCompletionChanged(new VsDisplayedChangedArgs(VsChange.NotApplicable, _textView) { IsDisplayed = true });
            }

            return IsValidContext;
        }
    }
}
