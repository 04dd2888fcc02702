/*
 * Relays completion state between the editor's asynchronous completion session and the managed
 * service's CompletionInfoExchange event, rather than drawing a list of its own. The constructor
 * hooks the text view's Closed and LostAggregateFocus events and subscribes to the service. Open
 * and Update hand each new view model to DoUpdate. OnCompletionInfoExchange answers find-index
 * requests from _items and records the selection that the getter methods later return. When the
 * view closes, the tracked session is dismissed and Dispose removes every handler and cleans up
 * the items. Service and MEF lookups must run on the UI thread.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using DradaVia.VisualAssist.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.ComponentModelHost;

namespace DradaVia.VisualAssist.LanlaRia
{
    internal sealed partial class VaCompletionPresenter : ICompletionPresenter, IDisposable
    {
        /// <summary>
        /// Sink handed in by the provider at construction.
        /// </summary>
        internal LanlaRiaProvider.Sink completionSource;
        private Microsoft.VisualStudio.Text.Editor.ITextView _textView;
        private IVsImageService2 _vsImageService;
        /// <summary>
        /// Item list used by OnCompletionInfoExchange for FindItem and ValidateItemIndex. It is
        /// null until filled, and Dispose sets it back to null.
        /// </summary>
        private CompletionList<CompletionItemWithHighlight> _items;
        private VaProxyCompletionSet16 _completionSet;
        /// <summary>
        /// View model read by GetCompletionItem, so it must be assigned before that method is
        /// called.
        /// </summary>
        private CompletionPresentationViewModel _presentationViewModel;
        private IAsyncCompletionBroker _asyncCompletionBroker;
        /// <summary>
        /// The session SafeCloseSession compares against; only this session is ever dismissed
        /// there.
        /// </summary>
        private IAsyncCompletionSession _asyncCompletionSession;
        /// <summary>
        /// Lazy, so the component model is fetched once on first use, and the check forces that
        /// first use onto the UI thread.
        /// </summary>
        private static readonly Lazy<IComponentModel> s_componentModel = new Lazy<IComponentModel>(() =>
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(s_componentModel));
            return GetService<SComponentModel, IComponentModel>();
        });
        /// <summary>
        /// Selection state written by OnCompletionInfoExchange and read by the getters. It is reset
        /// before every exchange that is not a find request, and -1 and null mean nothing is
        /// selected.
        /// </summary>
        private string _completionText;
        private bool _hardSelection;
        private int _itemIndex;
        private static TInterface GetService<TService, TInterface>() where TInterface : class
        {
            ThreadHelper.ThrowIfNotOnUIThread("GetService");
            return ServiceExtensions.GetService<TService, TInterface>(ServiceProvider.GlobalProvider);
        }
        /// <summary>
        /// Returns default (null) when the component model is unavailable or has no such export.
        /// </summary>
        private static TInterface GetExport<TInterface>() where TInterface : class
        {
            ThreadHelper.ThrowIfNotOnUIThread("GetExport");
            IComponentModel componentModel = VaCompletionPresenter.s_componentModel.Value;
            if (componentModel == null)
                return default;
            var obj = componentModel.DefaultExportProvider.GetExport<TInterface>();
            return obj != null ? obj.Value : default;
        }

        /// <summary>
        /// Yields null rather than an empty sequence when the component model is unavailable,
        /// because of the null-conditional access.
        /// </summary>
        private static IEnumerable<Lazy<TInterface, TMetadata>> GetExports<TInterface, TMetadata>() where TInterface : class
        {
            ThreadHelper.ThrowIfNotOnUIThread("GetExports");
            return s_componentModel.Value?.DefaultExportProvider.GetExports<TInterface, TMetadata>();
        }

        private static TInterface GetMefService<TInterface>() where TInterface : class
        {
            ThreadHelper.ThrowIfNotOnUIThread("GetMefService");
            IComponentModel componentModel = VaCompletionPresenter.s_componentModel.Value;
            return componentModel == null ? default(TInterface) : componentModel.GetService<TInterface>();
        }

        public event EventHandler<CompletionFilterChangedEventArgs> FiltersChanged;

        public event EventHandler<CompletionItemSelectedEventArgs> CompletionItemSelected;

        public event EventHandler<CompletionItemEventArgs> CommitRequested;

        public event EventHandler<CompletionClosedEventArgs> CompletionClosed;

        /// <summary>
        /// Must run on the UI thread. The handlers attached here are the ones Dispose removes. The
        /// service subscription is made only if the service exists at this moment.
        /// </summary>
        public VaCompletionPresenter(Microsoft.VisualStudio.Text.Editor.ITextView textView, LanlaRiaProvider.Sink sink)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            completionSource = sink;

            _textView = textView;

            _vsImageService = GetService<SVsImageService, IVsImageService2>();

            _textView.Closed += OnTextViewClosed;

            _textView.LostAggregateFocus += OnLostAggregateFocus;
            _completionSet = new VaProxyCompletionSet16(this);

            _asyncCompletionBroker = GetMefService<IAsyncCompletionBroker>();

            VaManagedService Service;
            if (VaManagedService.TryGet(out Service))
            {
                Service.CompletionInfoExchange += OnCompletionInfoExchange;
            }
        }

        /// <summary>
        /// Handles two kinds of request. A find request that is not yet handled is answered from
        /// _items, or marked failed when there is no list. Any other request first clears the
        /// recorded selection, so a close or an invalid index leaves nothing stale behind.
        /// </summary>
        private void OnCompletionInfoExchange(object sender, CompletionInfoExchangeEventArgs e)
        {
            try {
                Logger.Log("#VCS CALLED OnCompletionInfoExchange: " + e.Text);
                // Requests that fail this check or are aimed at another view are left untouched
                // and unanswered.
                if (!ContentTypeHelper.Issue(true)) {
                    return;
                }
                if (!e.IsForTextView(_textView)) {
                    return;
                }
                if (e.IsFindIndex && !e.Handled) {
                    if (_items != null) {
                        e.SetResult(_items.FindItem(e.Text));
                    } else {
                        e.Failed = true;
                    }
                } else {
                    _completionText = null;
                    _itemIndex = -1;
                    _hardSelection = false;
                    
                    if (e.IsClosed) {
                        RaiseCompletionClosed(new CompletionClosedEventArgs(_textView));
                    } else {
                        // ValidateItemIndex is skipped when the list is null, which gives -1. The
                        // bounds are checked again below, so an index of 10 in a 10-item list is
                        // never used.
                        int index = _items?.ValidateItemIndex(e, false) ?? -1;
                        Logger.Log("#VCS INDEX OnCompletionInfoExchange: " + index);
                        if (_items != null && e.IsSelection && index >= 0 && index < _items.Count) {
                            CompletionItemWithHighlight item = _items[index];
                            _completionText = item.CompletionItem.DisplayText;
                            _itemIndex = index;
                            _hardSelection = e.IsHardSelected;

                            Logger.Log($"#VCS OnCompletionInfoExchange {index} VA: {e.Text} IDE: {item.CompletionItem.DisplayText}");

                            RaiseCompletionItemSelected(new CompletionItemSelectedEventArgs(item.CompletionItem, false));
                        }
                    }
                }
            }
            catch (Exception ee) {
                e.Failed = true;
                Logger.Log("#VCS ERROR, Func: " + ContentTypeHelper.GetMethodName("OnCompletionInfoExchange") + " Exception: " + ee.Message);
                ContentTypeHelper.ShowError(ee);
            }
        }

        /// <summary>
        /// True only when the tracking span's current text matches expectedText exactly by ordinal
        /// comparison. For example, "Foo" against "foo" gives false. Any exception while mapping
        /// the span also gives false.
        /// </summary>
        static bool ValidateCallback(ITextBuffer textBuffer, ITrackingSpan span, string expectedText) {
            try {
                var currentSpan = span.GetSpan(textBuffer.CurrentSnapshot);
                if (expectedText.Equals(currentSpan.GetText(), StringComparison.Ordinal)) {
                    return true;
                }
            }
            catch (Exception) {}
             
            return false;
        }

        /// <summary>
        /// False when the service is unavailable. IsValidContext additionally requires the
        /// ShouldOverrideDefaultIntellisense state to be non-zero.
        /// </summary>
        bool IsVaEnabled =>  VaManagedService.Get()?.Settings.VaEnabled ?? false;
        bool IsValidContext => VaManagedService.TryGet(out var svc) && svc.Settings.VaEnabled && svc.GetDwordState("ShouldOverrideDefaultIntellisense") != 0;

        #region Implementation of ICompletionPresenter

        /// <summary>
        /// Tells the service that completion is no longer displayed, then raises CompletionClosed.
        /// The session itself is not dismissed here.
        /// </summary>
        public void Close() {
            Logger.Log("#VCS CLOSING");

            if (VaManagedService.TryGet(out VaManagedService service))
            {
                service.VsCompletionChanged(new VsDisplayedChangedArgs(VsChange.NotApplicable, _textView) { IsDisplayed = false });
            }
            RaiseCompletionClosed(new CompletionClosedEventArgs(_textView));
        }

        #endregion


        #region Implementation of IDisposable

        /// <summary>
        /// Clearing the events stops any subscriber from receiving further notifications. After
        /// _items is set to null, later find requests are marked failed.
        /// </summary>
        public void Dispose() {
            FiltersChanged = null;
            CompletionItemSelected = null;
            CommitRequested = null;
            CompletionClosed = null;

            _textView.Closed -= OnTextViewClosed;

            _textView.LostAggregateFocus -= OnLostAggregateFocus;

            VaManagedService svc;
            if (VaManagedService.TryGet(out svc))
            {
                svc.CompletionInfoExchange -= OnCompletionInfoExchange;
            }

            _items?.DoCleanup();
            _items = null;
        }

        #endregion


        /// <summary>
        /// Dismisses the broker's current session for this view only if it is the tracked one and
        /// not already dismissed. A different session is left alone.
        /// </summary>
        private void SafeCloseSession()
        {
            if (_asyncCompletionBroker != null && _textView != null)
            {
                var session = _asyncCompletionBroker.GetSession(_textView);

                if (session != null && session == _asyncCompletionSession)
                {
                    if(!session.IsDismissed)
                        session.Dismiss();
                }
            }
        }

        void OnTextViewClosed(object sender, EventArgs e)
        {
            // The session is dismissed before Dispose clears the events, so subscribers can still
            // hear about the close.
            SafeCloseSession();
            Dispose();
        }

        void OnLostAggregateFocus(object sender, EventArgs e)
        {
            // Cleans up the items but keeps the list, unlike Dispose, so later exchanges can still
            // use it.
            _items?.DoCleanup();
        }

        #region Implementation

        /// <summary>
        /// These return the values recorded by the last valid selection exchange, or null, false
        /// and -1 when there is none.
        /// </summary>
        internal string GetSelectedDisplayText() => _completionText;

        internal bool GetIsHardSelected() => _hardSelection;

        internal int GetSelectedIndex() => _itemIndex;

        /// <summary>
        /// Returns null for an out-of-range index, such as -1 or Items.Length.
        /// </summary>
        internal CompletionItem GetCompletionItem(int index) {
            if (index >= 0 && index < _presentationViewModel.Items.Length) {
                return _presentationViewModel.Items[index].CompletionItem;
            }
            return null;
        }

        internal void RaiseFiltersChanged(CompletionFilterChangedEventArgs args) {
            FiltersChanged?.Invoke(this, args);
        }

        internal void RaiseCompletionItemSelected(CompletionItemSelectedEventArgs args) {
            CompletionItemSelected?.Invoke(this, args);
        }

        internal void RaiseCommitRequested(CompletionItemEventArgs args) {
            CommitRequested?.Invoke(this, args);
        }

        internal void RaiseCompletionClosed(CompletionClosedEventArgs args) {
            CompletionClosed?.Invoke(this, args);
        }

        #endregion

        /// <summary>
        /// True only when both spans map to the same start and length in the snapshot. For example,
        /// two spans covering 10..14 give true, and a null span gives false.
        /// </summary>
        private static bool ValidateSpanAgainstBase(ITrackingSpan span, ITrackingSpan baseSpan, ITextSnapshot snapshot)
        {
            if (span == null || baseSpan == null)
                return false;
            var snapshotSpan = span.GetSpan(snapshot);
            var baseSnapshotSpan = baseSpan.GetSpan(snapshot);
            return snapshotSpan.Start == baseSnapshotSpan.Start && snapshotSpan.Length == baseSnapshotSpan.Length;
        }

        #region ICompletionPresenter members

        /// <summary>
        /// Open and Update differ only in the flag passed to DoUpdate. The result is only logged.
        /// </summary>
        public void Open(IAsyncCompletionSession session, CompletionPresentationViewModel presentation)
        {
            ThreadHelper.ThrowIfNotOnUIThread("Open");
            bool isconsumed = DoUpdate(session, presentation, false);
            Logger.Log($"#VCS ### OPEN ### Items: {presentation.Items.Length} Consumed: {isconsumed}");
        }

        public void Update(IAsyncCompletionSession session, CompletionPresentationViewModel presentation)
        {
            ThreadHelper.ThrowIfNotOnUIThread("Update");
            bool isconsumed = DoUpdate(session, presentation, true);
            Logger.Log($"#VCS ### Update ### Items: {presentation.Items.Length} Consumed: {isconsumed}");
        }
        #endregion

    }
}
