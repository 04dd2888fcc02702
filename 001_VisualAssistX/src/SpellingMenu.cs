/*
 * A context menu for a misspelled word that has been tagged in the editor. It lists spelling
 * suggestions, then "add to dictionary" and "ignore all" items. The menu is also the ICommand of
 * every item, and each item's CommandParameter selects the action: a suggestion index of 0 or
 * more, or one of two negative sentinels. When AST is enabled, each item's header is written to
 * the test log.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist
{
	internal class SpellingContextMenu : ContextMenu, ICommand
	{
		/// <summary>
		/// The sentinels are negative so they cannot collide with suggestion indices, which start
		/// at 0.
		/// </summary>
		private const int _cAddToDictIdx = -1;

		private const int _cIgnoreAllIdx = -2;

		private readonly string _mMisspelledWord;

		private readonly IMappingTagSpan<VaErrorTag> _mSpan;

		private readonly string[] _mReplacementWords;

		public event EventHandler CanExecuteChanged;

		public SpellingContextMenu(string misspelledWord, IMappingTagSpan<VaErrorTag> mappingTagSpan)
		{
			base.Style = (Style)TryFindResource("EditorContextMenu");
			Style itemStyle = (Style)TryFindResource("EditorContextMenuItem");
			bool isAstEnabled = VaManagedService.Get().IsAstEnabled();
			_mMisspelledWord = misspelledWord;
			_mSpan = mappingTagSpan;
			_mReplacementWords = VaManagedService.Get().GetSpellingSuggestions(misspelledWord);
			// A null suggestion list leaves only the two fixed items; the separator is added only
			// when there is at least one suggestion.
			if (_mReplacementWords != null)
			{
				for (int i = 0; i < _mReplacementWords.Length; i++)
				{
					string word = _mReplacementWords[i];
					Items.Add(new MenuItem
					{
						Style = itemStyle,
						Header = word,
						Command = this,
						CommandParameter = i,
						InputGestureText = ""
					});
					if (isAstEnabled)
					{
						VaManagedService.Get().WriteToTestLog("Menuitem: " + word);
					}
				}
				if (_mReplacementWords.Length != 0)
				{
					Items.Add(new Separator());
					if (isAstEnabled)
					{
						VaManagedService.Get().WriteToTestLog("Menuitem: ");
					}
				}
			}
			Items.Add(new MenuItem
			{
				Style = itemStyle,
				Header = "_Add word to dictionary",
				Command = this,
				CommandParameter = _cAddToDictIdx
			});
			Items.Add(new MenuItem
			{
				Style = itemStyle,
				Header = "_Ignore all occurrences",
				Command = this,
				CommandParameter = _cIgnoreAllIdx
			});
			if (isAstEnabled)
			{
				// One log write covers both fixed items, joined with CRLF in the same "Menuitem: "
				// format.
				VaManagedService.Get().WriteToTestLog("Menuitem: _Add word to dictionary\r\nMenuitem: _Ignore all occurrences");
			}
		}

		/// <summary>
		/// Always executable; CanExecuteChanged is never raised.
		/// </summary>
		public bool CanExecute(object parameter)
		{
			return true;
		}

		public void Execute(object parameter)
		{
			// Parameters that are not ints are ignored.
			if (!(parameter is int index))
			{
				return;
			}
			switch (index)
			{
			case _cIgnoreAllIdx:
				VaManagedService.Get().IgnoreMisspelledWord(_mMisspelledWord);
				break;
			// Any other int is taken as an index into the suggestions; e.g. 2 writes the third
			// suggestion over each span of the tag, mapped to its anchor buffer.
			default:
			{
				ITextBuffer anchorBuffer = _mSpan.Span.AnchorBuffer;
				NormalizedSnapshotSpanCollection spans = _mSpan.Span.GetSpans(anchorBuffer);
				foreach (SnapshotSpan span in spans)
				{
					anchorBuffer.Replace(span.Span, _mReplacementWords[index]);
				}
				break;
			}
			case _cAddToDictIdx:
				VaManagedService.Get().AddWordToDictionary(_mMisspelledWord);
				break;
			}
		}
	}
}
