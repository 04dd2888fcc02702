/*
 * Builds and applies macro expansions for quick info tips. prepareClangMacroExpansion parses a
 * #define out of the tip text and returns a callback, and doClangMacroExpansion later runs that
 * callback and appends the result to the tip buffer. Object-like macros yield their body.
 * Function-like ones read the arguments of the use at the trigger from the current buffer text and
 * substitute them for the parameter names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;

namespace DradaVia.VisualAssist
{
	/// <summary>Adds to a macro's tip what the macro expands to where it is used.</summary>
	static class EnhancedMacroResolver
	{
		private static readonly Regex s_define = new Regex(@"^\s*#\s*define\s+(?<name>\w+)(?<params>\([^)]*\))?[ \t]*(?<body>.*)$", RegexOptions.Singleline);

		/// <summary>When the definition is a macro's, a late callback that expands the macro used at the trigger; else null.</summary>
		internal static Func<string> prepareClangMacroExpansion(string origMessage, SnapshotPoint? trigger, ITextBuffer textBuffer)
		{
			// Backslash line continuations are joined first, so a multi-line #define parses as
			// one.
			Match define = string.IsNullOrWhiteSpace(origMessage) ? Match.Empty : s_define.Match(origMessage.Replace("\\\r\n", " ").Replace("\\\n", " "));
			if (!define.Success || trigger == null)
				return null;

			string name = define.Groups["name"].Value;
			string body = define.Groups["body"].Value.Trim();
			// '(a, b)' gives [a, b] and '()' gives an empty array, while an object-like macro gets
			// null.
			string[] parameters = define.Groups["params"].Success
				? define.Groups["params"].Value.Trim('(', ')').Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray()
				: null;
			int position = trigger.Value.Position;

			return () =>
			{
				if (parameters == null)
					return body;

				// The buffer is read when the callback runs, not when the callback was made.
				string text = textBuffer.CurrentSnapshot.GetText();
				List<string> arguments = ReadArguments(text, position, name);
				if (arguments == null || arguments.Count != parameters.Length)
					return body;

				// Replaces whole words that name a parameter: with body ((a)>(b)?(a):(b)) and use
				// MAX(x, y+1), the result is ((x)>(y+1)?(x):(y+1)).
				return Regex.Replace(body, @"\b\w+\b", m =>
				{
					int index = Array.IndexOf(parameters, m.Value);
					return index >= 0 ? arguments[index] : m.Value;
				});
			};
		}

		/// <summary>Appends the expansion the callback yields to the tip buffer.</summary>
		internal static void doClangMacroExpansion(Func<string> lateCallback, IAsyncQuickInfoSession session, IList<object> quickInfoContent, ITextBuffer msgBuffer, string origMessage)
		{
			if (lateCallback == null || msgBuffer == null || session?.State == QuickInfoSessionState.Dismissed)
				return;

			string expansion = lateCallback();
			if (string.IsNullOrWhiteSpace(expansion) || expansion == origMessage)
				return;

			string label = AdornmentHelpers.LookupResourceStrings("QuickInfo_MacroExpandsTo").FirstOrDefault() ?? AdornmentHelpers.MacroExpandsToFallbackLabel;
			msgBuffer.Insert(msgBuffer.CurrentSnapshot.Length, Environment.NewLine + label + " " + expansion);
		}

		// the arguments of the use of macro name around position, split at the commas outside parentheses
		private static List<string> ReadArguments(string text, int position, string name)
		{
			int start = position;
			// The trigger may fall inside the name, so this walks back to the start of the
			// identifier.
			while (start > 0 && (char.IsLetterOrDigit(text[start - 1]) || text[start - 1] == '_'))
				start--;
			if (string.CompareOrdinal(text, start, name, 0, name.Length) != 0)
				return null;

			int i = start + name.Length;
			while (i < text.Length && char.IsWhiteSpace(text[i]))
				i++;
			if (i >= text.Length || text[i] != '(')
				return null;

			var arguments = new List<string>();
			var argument = new StringBuilder();
			// Tracks nesting, so the comma in MAX(f(a, b), c) stays inside the first argument.
			int depth = 0;
			for (i++; i < text.Length; i++)
			{
				char c = text[i];
				if (depth == 0 && (c == ',' || c == ')'))
				{
					arguments.Add(argument.ToString().Trim());
					argument.Clear();
					if (c == ')')
						return arguments.Count == 1 && arguments[0].Length == 0 ? new List<string>() : arguments;
					continue;
				}
				depth += c == '(' ? 1 : c == ')' ? -1 : 0;
				argument.Append(c);
			}
			return null;
		}
	}
}
