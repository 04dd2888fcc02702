using DradaVia.VisualAssist.Interop;
using System;
using System.Collections.Generic;

namespace DradaVia.VisualAssist.LanlaRia
{
    /// <summary>The items of a completion presentation, found by their display text.</summary>
    internal sealed class CompletionList<T>
    {
        private readonly List<T> _items;
        private readonly Func<T, string> _getText;

        internal CompletionList(IEnumerable<T> items, Func<T, string> getText)
        {
            _items = new List<T>(items);
            _getText = getText;
        }

        public int Count => _items.Count;

        public T this[int index] => _items[index];

        /// <summary>The index of the item whose text is text, matched exactly, else ignoring case; -1 when there is none.</summary>
        public int FindItem(string text)
        {
            int index = _items.FindIndex(item => string.Equals(_getText(item), text, StringComparison.Ordinal));
            return index >= 0 ? index : _items.FindIndex(item => string.Equals(_getText(item), text, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The index the exchange names when its item has the exchange's text, else the item found by that text, else -1.</summary>
        public int ValidateItemIndex(CompletionInfoExchangeEventArgs e, bool matchCase)
        {
            int index = e.Index;
            StringComparison comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            if (index >= 0 && index < _items.Count && string.Equals(_getText(_items[index]), e.Text, comparison))
                return index;
            return FindItem(e.Text);
        }

        public void DoCleanup()
        {
            _items.Clear();
        }
    }
}
