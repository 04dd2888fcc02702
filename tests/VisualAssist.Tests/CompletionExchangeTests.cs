using System;
using DradaVia.VisualAssist.Interop;
using Xunit;

namespace VisualAssist.Tests
{
    public class CompletionExchangeTests
    {
        static CompletionInfoExchangeEventArgs Exchange(CompletionExchange kind, int index = 0, string text = "item")
        {
            return new CompletionInfoExchangeEventArgs(null, index, kind, text);
        }

        [Fact]
        public void ExchangesAreRequestsOrNotifications()
        {
            // Each kind is either a request or a notification, never both. None is neither.
            var notifications = new[] { CompletionExchange.Started, CompletionExchange.ItemSoftSelected, CompletionExchange.ItemHardSelected, CompletionExchange.Closed };
            var requests = new[] { CompletionExchange.FirstRequest, CompletionExchange.TriggerCompletion, CompletionExchange.ChangeProposal, CompletionExchange.DismissProposal, CompletionExchange.DismissSignatureHelp };

            foreach (var kind in notifications)
                Assert.True(Exchange(kind).IsNotification && !Exchange(kind).IsRequest, kind.ToString());
            foreach (var kind in requests)
                Assert.True(Exchange(kind).IsRequest && !Exchange(kind).IsNotification, kind.ToString());
            Assert.False(Exchange(CompletionExchange.None).IsRequest || Exchange(CompletionExchange.None).IsNotification);
        }

        [Fact]
        public void AnsweredResultIsReadBack()
        {
            var e = Exchange(CompletionExchange.FirstRequest, text: "push_back");
            // No result can be read before an answer is set.
            Assert.False(e.TryGetResult(out int unanswered));

            // Setting a result marks the exchange handled but not failed, with no exception.
            e.SetResult(3);

            Assert.True(e.Handled);
            Assert.False(e.Failed);
            Assert.True(e.TryGetResult(out int index));
            Assert.Equal(3, index);
            Assert.Null(e.GetException());
        }

        [Fact]
        public void AnsweredExceptionFailsTheExchange()
        {
            var e = Exchange(CompletionExchange.FirstRequest);
            var error = new InvalidOperationException("no list");

            e.SetException(error);

            Assert.True(e.Handled);
            Assert.True(e.Failed);
            Assert.Same(error, e.GetException());
            // Once an exception is set, no result can be read, not even as object.
            Assert.False(e.TryGetResult(out object _));
        }

        [Fact]
        public void ResultAskedForInTheWrongTypeIsNotRead()
        {
            var e = Exchange(CompletionExchange.FirstRequest);
            e.SetResult("not an index");

            // A result reads back only as the type it was set as. A failed read leaves the out
            // value at its default, here 0.
            Assert.False(e.TryGetResult(out int index));
            Assert.Equal(0, index);
            Assert.True(e.TryGetResult(out string text));
            Assert.Equal("not an index", text);
        }
    }
}
