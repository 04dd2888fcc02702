using System.Linq;
using DradaVia.VisualAssist.Interop;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using CompletionList = DradaVia.VisualAssist.LanlaRia.CompletionList<Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data.CompletionItemWithHighlight>;
using Moq;
using Xunit;

namespace VisualAssist.Tests
{
    // The rules the presenter answers the core's completion exchange with.
    public class CompletionListTests
    {
        /// <summary>
        /// Items are matched by their display text.
        /// </summary>
        static CompletionList Items(params string[] texts)
        {
            var source = Mock.Of<IAsyncCompletionSource>();
            return new CompletionList(
                texts.Select(t => new CompletionItemWithHighlight(new CompletionItem(t, source))),
                item => item.CompletionItem.DisplayText);
        }

        static CompletionInfoExchangeEventArgs Selection(int index, string text)
        {
            return new CompletionInfoExchangeEventArgs(null, index, CompletionExchange.ItemSoftSelected, text);
        }

        [Fact]
        public void FindItemPrefersTheExactTextThenIgnoresCase()
        {
            var items = Items("Count", "count", "Clear");

            // An exact match wins even when a case-insensitive match comes earlier, so "count"
            // gives 1. With no exact match the first case-insensitive one is taken, so "COUNT"
            // gives 0. No match gives -1.
            Assert.Equal(1, items.FindItem("count"));
            Assert.Equal(0, items.FindItem("COUNT"));
            Assert.Equal(-1, items.FindItem("Capacity"));
        }

        [Fact]
        public void ValidateItemIndexTrustsTheIndexOnlyWhenItsItemHasTheText()
        {
            var items = Items("begin", "Clear", "end");

            // The index is kept when its item has the text, ignoring case. An index that is out of
            // range (7) or points at the wrong item (0) is replaced by a search for the text.
            // Unknown text gives -1.
            Assert.Equal(1, items.ValidateItemIndex(Selection(1, "clear"), false));
            Assert.Equal(1, items.ValidateItemIndex(Selection(7, "Clear"), false));
            Assert.Equal(2, items.ValidateItemIndex(Selection(0, "end"), false));
            Assert.Equal(-1, items.ValidateItemIndex(Selection(-1, "size"), false));
        }
    }
}
