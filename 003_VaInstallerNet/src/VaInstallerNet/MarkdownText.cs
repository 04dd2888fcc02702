/*
 * Renders a small markdown subset into the inlines of a WPF TextBlock: lines separated by line
 * breaks, "- " bullets, backtick code spans, and bold or italic marked with asterisks or
 * underscores. Apply splits the text into lines. Parse scans each line, trying a code span and
 * then each emphasis marker, and recurses into marked text with the closing marker as its stop
 * token so emphasis can nest. The shared titlesFontFamily must be set before Apply for code spans
 * to use it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Documents;

namespace VaInstallerNet
{
    public static class MarkdownText
    {
        /// <summary>
        /// Font given to code spans; Loader sets it from the message dialog before rendering.
        /// </summary>
        public static System.Windows.Media.FontFamily titlesFontFamily;

        public static TextBlock Create(string markdown)
        {
            var textBlock = new TextBlock
            {
                TextWrapping = System.Windows.TextWrapping.Wrap
            };
            Apply(textBlock, markdown);
            return textBlock;
        }

        /// <summary>
        /// Replaces the block's content; null or empty markdown leaves it empty. Line endings are
        /// normalised first, and a LineBreak goes between lines but not after the last: "a\n- b"
        /// becomes a, break, "•  ", b.
        /// </summary>
        public static void Apply(TextBlock textBlock, string markdown)
        {
            if (textBlock == null) throw new ArgumentNullException("textBlock");

            textBlock.Inlines.Clear();
            if (string.IsNullOrEmpty(markdown)) return;

            markdown = markdown.Replace("\r\n", "\n").Replace('\r', '\n');
            string[] lines = markdown.Split(new char[] { '\n' });
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                string bulletText;
                if (TryReadBullet(line, out bulletText))
                {
                    textBlock.Inlines.Add(new Run("•  "));
                    AddParsedInlines(textBlock.Inlines, bulletText);
                }
                else
                {
                    AddParsedInlines(textBlock.Inlines, line);
                }

                if (i < lines.Length - 1) textBlock.Inlines.Add(new LineBreak());
            }
        }

        private static void AddParsedInlines(InlineCollection target, string text)
        {
            int index = 0;
            List<Inline> parsed = Parse(text, ref index, null);
            foreach (Inline inline in parsed) target.Add(inline);
        }

        /// <summary>
        /// plainStart marks where unconsumed plain text begins; that text is flushed as a Run
        /// before each recognised element and at the end. With a stopToken, the call returns after
        /// consuming the token, leaving index just past it; if the text ends first, whatever was
        /// gathered is returned.
        /// </summary>
        private static List<Inline> Parse(string text, ref int index, string stopToken)
        {
            List<Inline> result = new List<Inline>();
            int plainStart = index;

            while (index < text.Length)
            {
                if (stopToken != null && StartsWith(text, index, stopToken))
                {
                    AddPlain(result, text, plainStart, index);
                    index += stopToken.Length;
                    return result;
                }

                // Longer markers are tried first, so "***x***" becomes bold italic rather than
                // bold wrapping a stray asterisk.
                if (TryParseCode(text, ref index, result, ref plainStart)) continue;
                if (TryParseStyle(text, ref index, result, ref plainStart, "***", Style.BoldItalic)) continue;
                if (TryParseStyle(text, ref index, result, ref plainStart, "___", Style.BoldItalic)) continue;
                if (TryParseStyle(text, ref index, result, ref plainStart, "**", Style.Bold)) continue;
                if (TryParseStyle(text, ref index, result, ref plainStart, "__", Style.Bold)) continue;
                if (TryParseStyle(text, ref index, result, ref plainStart, "*", Style.Italic)) continue;
                if (TryParseStyle(text, ref index, result, ref plainStart, "_", Style.Italic)) continue;

                // No marker matched, so this character stays part of the current plain run.
                index++;
            }

            AddPlain(result, text, plainStart, index);
            return result;
        }

        /// <summary>
        /// Only opens a span when the same marker occurs again later; "2*3" has no closing asterisk
        /// and stays plain text.
        /// </summary>
        private static bool TryParseStyle(string text, ref int index, List<Inline> result, ref int plainStart, string token, Style style)
        {
            if (!StartsWith(text, index, token)) return false;

            int contentStart = index + token.Length;
            int closing = text.IndexOf(token, contentStart, StringComparison.Ordinal);
            if (closing < 0) return false;

            AddPlain(result, text, plainStart, index);
            index = contentStart;
            List<Inline> children = Parse(text, ref index, token);
            result.Add(Wrap(children, style));
            plainStart = index;
            return true;
        }

        /// <summary>
        /// Code content is copied literally, so markers inside backticks are not parsed.
        /// </summary>
        private static bool TryParseCode(string text, ref int index, List<Inline> result, ref int plainStart)
        {
            if (!StartsWith(text, index, "`")) return false;

            int contentStart = index + 1;
            int closing = text.IndexOf('`', contentStart);
            if (closing < 0) return false;

            AddPlain(result, text, plainStart, index);
            Run runCode = new Run(text.Substring(contentStart, closing - contentStart));
            runCode.FontFamily = titlesFontFamily;
            result.Add(runCode);
            index = closing + 1;
            plainStart = index;
            return true;
        }

        /// <summary>
        /// BoldItalic nests an Italic inside a Bold.
        /// </summary>
        private static Inline Wrap(List<Inline> children, Style style)
        {
            Span span;
            if (style == Style.Bold)
            {
                span = new Bold();
            }
            else if (style == Style.Italic)
            {
                span = new Italic();
            }
            else
            {
                Bold bold = new Bold();
                Italic italic = new Italic();
                bold.Inlines.Add(italic);
                foreach (Inline inline in children) italic.Inlines.Add(inline);
                return bold;
            }

            foreach (Inline inline in children) span.Inlines.Add(inline);
            return span;
        }

        private static void AddPlain(List<Inline> result, string text, int start, int end)
        {
            if (end > start) result.Add(new Run(text.Substring(start, end - start)));
        }

        /// <summary>
        /// Leading whitespace is allowed before "- "; a non-bullet line is returned unchanged,
        /// whitespace included.
        /// </summary>
        private static bool TryReadBullet(string line, out string text)
        {
            string trimmed = line.TrimStart();
            if (trimmed.StartsWith("- "))
            {
                text = trimmed.Substring(2);
                return true;
            }

            text = line;
            return false;
        }

        /// <summary>
        /// Checks bounds before comparing, so a marker near the end of the text never reads past
        /// it.
        /// </summary>
        private static bool StartsWith(string text, int index, string value)
        {
            return index + value.Length <= text.Length && string.CompareOrdinal(text, index, value, 0, value.Length) == 0;
        }

        private enum Style
        {
            Bold,
            Italic,
            BoldItalic
        }
    }
}
