using System;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Tagging;

namespace DradaVia.VisualAssist.Classification
{
    #region Tags

    /// <summary>A classification the editor colors an identifier with; -1 colors take the classification's format.</summary>
    internal sealed class ColorTag : ClassificationTag
    {
        internal ColorTag(IClassificationType type, int foreground, int background) : base(type)
        {
        }
    }

    /// <summary>What the tagger found for one token: its tag, or null when the core gives it no classification.</summary>
    internal sealed class CachedTag
    {
        internal readonly ColorTag Tag;

        internal CachedTag(ColorTag tag)
        {
            Tag = tag;
        }
    }

    #endregion Tags

    #region Tokens

    internal class SpanFinder
    {
        /// <summary>
        /// The identifier at position; true when there is one and it has at most maxLength characters.
        /// C++ identifiers may hold '$'; elsewhere (C#) an identifier may be verbatim ('@') and use any letter.
        /// </summary>
        internal bool GetTokenExtent(string text, out Span span, bool cpp, int position, int maxLength)
        {
            int start = position;
            // In C#, an '@' at the position is stepped over so the identifier after it is found;
            // it is put back below.
            if (!cpp && start < text.Length && text[start] == '@')
                start++;
            int end = start;
            if (end < text.Length && IsIdentifierChar(text[end], cpp))
            {
                // Widening backward makes a position in the middle of an identifier yield the
                // whole identifier: "foo bar" at 5 gives [4,7).
                while (start > 0 && IsIdentifierChar(text[start - 1], cpp))
                    start--;
                while (end < text.Length && IsIdentifierChar(text[end], cpp))
                    end++;
                if (!cpp && start > 0 && text[start - 1] == '@')
                    start--;
            }

            span = Span.FromBounds(start, end);
            // The digit test looks past an '@', so "1x" and "@1x" are rejected. The span is still
            // set, and callers skip past it.
            return end > start && !char.IsDigit(text[text[start] == '@' ? start + 1 : start]) && span.Length <= maxLength;
        }

        private static bool IsIdentifierChar(char c, bool cpp)
        {
            // C++ accepts only ASCII letters and digits plus '_' and '$'; C# accepts any Unicode
            // letter or digit.
            return cpp ? (c < 128 && char.IsLetterOrDigit(c)) || c == '_' || c == '$' : char.IsLetterOrDigit(c) || c == '_';
        }
    }

    internal static class FileTypeRules
    {
        // files no project holds, so the core does not know them, that are always colored:
        // Visual Studio's metadata-as-source views and the sources the build generates
        private static readonly string[] s_alwaysColoredFolders = { "\\MetadataAsSource\\", "\\DecompilationMetadataAsSourceFileProvider\\" };
        private static readonly string[] s_alwaysColoredEndings = { ".g.cs", ".g.i.cs" };

        /// <summary>
        /// Null or empty gives false. Matching ignores case, so "X.G.I.CS" matches.
        /// </summary>
        internal static bool FilterPathName(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return false;

            foreach (string folder in s_alwaysColoredFolders)
                if (filePath.IndexOf(folder, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            foreach (string ending in s_alwaysColoredEndings)
                if (filePath.EndsWith(ending, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
    }

    #endregion Tokens
}
