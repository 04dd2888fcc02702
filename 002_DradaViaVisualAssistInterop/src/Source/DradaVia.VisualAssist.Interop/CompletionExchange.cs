namespace DradaVia.VisualAssist.Interop
{
    public enum CompletionExchange
    {
        None = 0,

        // notifications
        Started = 1,
        ItemSoftSelected = 2,
        ItemHardSelected = 3,
        Closed = 4,

        // requests
        FirstRequest = 5,
        TriggerCompletion = 6,
        ChangeProposal = 7,
        DismissProposal = 8,
        DismissSignatureHelp = 9
    }
}
