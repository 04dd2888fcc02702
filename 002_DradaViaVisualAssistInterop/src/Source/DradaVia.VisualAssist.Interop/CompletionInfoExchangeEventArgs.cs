/*
 * Carries one completion exchange between an editor view and whoever handles it. The constructor
 * records the native text view adapter, an index, the exchange kind, the text and a stopwatch
 * timestamp. Query properties classify the exchange by comparing its CompletionExchange value with
 * FirstRequest and with specific members. A handler answers with SetResult or SetException, each
 * of which sets Handled and Failed together, and the caller reads the answer back through
 * TryGetResult or GetException. Boolean members are marshalled as one-byte values.
 */
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace DradaVia.VisualAssist.Interop
{
    public class CompletionInfoExchangeEventArgs : EventArgs
    {
        int _index;
        /// <summary>
        /// Holds either the handler's result or, when _failed is set by SetException, the
        /// exception; GetException and TryGetResult both rely on that pairing.
        /// </summary>
        object _result;
        CompletionExchange _exchange;
        string _text;
        Microsoft.VisualStudio.TextManager.Interop.IVsTextView _textViewAdapter;
        ITextView _textView;
        /// <summary>
        /// Raw Stopwatch ticks rather than TimeSpan ticks; ElapsedSinceCreated converts them using
        /// Stopwatch.Frequency.
        /// </summary>
        Int64 _createdTime;
        bool _failed;
        bool _handled;

        public CompletionInfoExchangeEventArgs(Microsoft.VisualStudio.TextManager.Interop.IVsTextView textView, int index,
            CompletionExchange state, string text)
        {
            _index = index;
            _exchange = state;
            _text = text;
            _textViewAdapter = textView;
            _textView = null;
            _createdTime = System.Diagnostics.Stopwatch.GetTimestamp();
            _failed = false;
        }

        public Microsoft.VisualStudio.TextManager.Interop.IVsTextView TextViewAdapter { get { return _textViewAdapter; } }

        public ITextView GetTextView()
        {
            // The WPF view is resolved lazily on first use and then cached in _textView.
            ITextView result = _textView;
            if (result == null)
            {
                // When the MEF service can't be obtained, the method returns null and caches
                // nothing, so a later call tries again.
                if (Services.TryGetMEFService(out Microsoft.VisualStudio.Editor.IVsEditorAdaptersFactoryService service))
                {
                    result = service.GetWpfTextView(_textViewAdapter);
                    _textView = result as IWpfTextView;
                }
            }

            GC.KeepAlive(this);
            return result;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsForTextView(ITextView view)
        {
            // Compares by reference against the lazily resolved view, so two null views count as
            // equal.
            return GetTextView() == view;
        }

        public TimeSpan ElapsedSinceCreated
        {
            get
            {
                // Multiplying before dividing keeps sub-tick precision; for example, with a
                // Frequency of 3,000,000, a difference of 3,000,000 gives 10,000,000 TimeSpan
                // ticks, which is one second.
                Int64 elapsed = ((Stopwatch.GetTimestamp() - _createdTime) * TimeSpan.TicksPerSecond)
                        / Stopwatch.Frequency;

                var result = new TimeSpan(elapsed);
                GC.KeepAlive(this);
                return result;
            }
        }

        public bool Handled { [return: MarshalAs(UnmanagedType.U1)] get { return _handled; } [param: MarshalAs(UnmanagedType.U1)] set { _handled = value; } }
        public bool Failed { [return: MarshalAs(UnmanagedType.U1)] get { return _failed; } [param: MarshalAs(UnmanagedType.U1)] set { _failed = value; } }

        public string Text { get { return _text; } }


        #region query methods

        /// <summary>
        /// This relies on the enum's numeric order: FirstRequest and every later value are
        /// requests, and values strictly between None and FirstRequest are notifications, so None
        /// is neither.
        /// </summary>
        public bool IsRequest { [return: MarshalAs(UnmanagedType.U1)] get { return _exchange >= CompletionExchange.FirstRequest; } }
        public bool IsNotification { [return: MarshalAs(UnmanagedType.U1)] get { return _exchange > CompletionExchange.None && _exchange < CompletionExchange.FirstRequest; } }

        public bool IsClosed { [return: MarshalAs(UnmanagedType.U1)] get { return (_exchange == CompletionExchange.Closed); } }

        /// <summary>
        /// The FirstRequest value itself doubles as the find-index request.
        /// </summary>
        public bool IsFindIndex { [return: MarshalAs(UnmanagedType.U1)] get { return (_exchange == CompletionExchange.FirstRequest); } }
        public bool IsCompletionTrigger { [return: MarshalAs(UnmanagedType.U1)] get { return (_exchange == CompletionExchange.TriggerCompletion); } }
        public bool IsProposalChangeRequest { [return: MarshalAs(UnmanagedType.U1)] get { return (_exchange == CompletionExchange.ChangeProposal); } }
        public bool IsProposalDismissRequest { [return: MarshalAs(UnmanagedType.U1)] get { return (_exchange == CompletionExchange.DismissProposal); } }
        public bool IsSignatureHelpDismissRequest { [return: MarshalAs(UnmanagedType.U1)] get { return (_exchange == CompletionExchange.DismissSignatureHelp); } }
        public bool IsStart { [return: MarshalAs(UnmanagedType.U1)] get { return (_exchange == CompletionExchange.Started); } }
        public bool IsSoftSelected { [return: MarshalAs(UnmanagedType.U1)] get { return (_exchange == CompletionExchange.ItemSoftSelected); } }
        public bool IsHardSelected { [return: MarshalAs(UnmanagedType.U1)] get { return (_exchange == CompletionExchange.ItemHardSelected); } }

        public bool IsSelection { [return: MarshalAs(UnmanagedType.U1)] get { return (IsSoftSelected || IsHardSelected); } }
        #endregion

        #region  event accessors

        public int Index { get { return _index; } }

        public CompletionExchange Exchange { get { return _exchange; } }
        #endregion

        #region response methods

        /// <summary>
        /// Clears Failed, so a result set after SetException replaces the earlier error.
        /// </summary>
        public void SetResult<TResult>(TResult result)
        {
            _result = result;
            _handled = true;
            _failed = false;
        }

        public void SetException(Exception exception)
        {
            _result = exception;
            _handled = true;
            _failed = true;
        }

        public Exception GetException()
        {
            // Only a failed exchange yields an exception; a successful or unanswered one gives
            // null.
            if (_failed)
                return (Exception)_result;
            else
                return null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool TryGetResult<TResult>(out TResult value)
        {
            // Returns false when the exchange is unhandled, has failed, or holds a value that
            // can't be cast to TResult; a null result gives default(TResult) and true.
            if (!_failed && _handled)
            {
                try
                {
                    if (_result != null)
                        value = (TResult)_result;
                    else
                        value = default(TResult);

                    return true;

                }
                catch (InvalidCastException)
                {
                }
            }
            // Reached on every failure path, including a caught InvalidCastException, so the out
            // parameter is always assigned.
            value = default(TResult);
            return false;

        }

        #endregion
    }
}
