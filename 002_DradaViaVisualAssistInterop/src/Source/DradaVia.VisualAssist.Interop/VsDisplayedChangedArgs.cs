/*
 * Event arguments that say which Visual Studio UI change happened in which text view; IsDisplayed
 * is the only settable member and stays false until set.
 */
using Microsoft.VisualStudio.Text.Editor;
using System;

namespace DradaVia.VisualAssist.Interop
{
    public enum VsChange
    {
        NotApplicable,
        SignatureHelp
    }

    public class VsDisplayedChangedArgs : EventArgs
    {
        public VsDisplayedChangedArgs(VsChange change, ITextView textView)
        {
            Change = change;
            TextView = textView;
        }

        public VsChange Change { get; }

        public ITextView TextView { get; }

        public bool IsDisplayed { get; set; }
    }

    public class ReclassifyEventArgs : EventArgs
    {
    }
}
