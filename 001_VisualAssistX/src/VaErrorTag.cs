/*
 * Registers two error formats and error types, "VA Syntax Error" and "VA Spelling Error", plus tag
 * classes that carry a line number and, for spelling, the word. A key processor is exported for
 * code views in primary documents and embedded peek views. The provider gives each view a
 * SuggestionKeyProcessor with a VaErrorTag aggregator. On the context-menu (Apps) key, the
 * processor checks whether the caret lies inside a spelling-error span. If it does, the processor
 * swallows both the key-down and key-up, and on key-up opens a SpellingContextMenu at the caret.
 * Closing the view disposes the aggregator.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist
{
	#region Format definition

	/// <summary>
	/// Defines an editor format for the VaSyntaxError type that has a red foreground.
	/// </summary>
	[Export(typeof(EditorFormatDefinition))]
	[Name("VA Syntax Error")]
	[UserVisible(true)]
	class SyntaxErrorFormat : EditorFormatDefinition
	{
		public SyntaxErrorFormat()
		{
			this.ForegroundColor = Colors.Red;
			this.BackgroundCustomizable = false;
			this.DisplayName = "VA Syntax Error";
		}
	}

	/// <summary>
	/// Defines an editor format for the VaSpellingError type that has a red foreground.
	/// </summary>
	[Export(typeof(EditorFormatDefinition))]
	[Name("VA Spelling Error")]
	[UserVisible(true)]
	class SpellingErrorFormat : EditorFormatDefinition
	{
		public SpellingErrorFormat()
		{
			this.ForegroundColor = Colors.Red;
			this.BackgroundCustomizable = false;
			this.DisplayName = "VA Spelling Error";
		}
	}

	/// <summary>
	/// Defines the error types of the VaErrorTag squiggles, drawn with the formats above.
	/// </summary>
	static class VaErrorTypeDefinitions
	{
		/// <summary>
		/// The fields stay null; the editor supplies the definitions through the exports, and each
		/// error type name matches the format definition of the same name.
		/// </summary>
		[Export(typeof(ErrorTypeDefinition))]
		[Name("VA Syntax Error")]
		internal static ErrorTypeDefinition SyntaxErrorType = null;

		[Export(typeof(ErrorTypeDefinition))]
		[Name("VA Spelling Error")]
		internal static ErrorTypeDefinition SpellingErrorType = null;
	}

	#endregion // Format definition

	#region Tag

	/// <summary>
	/// Holds the line number passed in and the word; syntax-error tags store an empty word.
	/// </summary>
	abstract class VaErrorTag : ErrorTag
	{
		private int _iLine;
		protected readonly string word;

		internal VaErrorTag(int iLine, string pName, string errorType) : base(errorType)
		{
			SetLine(iLine);
			word = pName;
		}

		internal VaErrorTag(int iLine, string pName, string errorType, object toolTipContent) : base(errorType, toolTipContent)
		{
			SetLine(iLine);
			word = pName;
		}

		public int GetLine() { return _iLine; }

		private void SetLine(int iLine) { _iLine = iLine; }
	}

	sealed class SyntaxErrorTag : VaErrorTag
	{
		/// <summary>
		/// Every syntax tag shares the same tooltip text.
		/// </summary>
		internal SyntaxErrorTag(int iLine) : base(iLine, "", "VA Syntax Error", "Unrecognized symbol. Alt+G to jump to a guess, see a list of several, or let IntelliSense try.")
		{
		}
	}

	sealed class SpellingErrorTag : VaErrorTag
	{
		internal SpellingErrorTag(int iLine, string pName) : base(iLine, pName, "VA Spelling Error", "Right-click for spelling suggestions from Visual Assist.")
		{
		}

		public string GetWord() { return word; }
	}

	#endregion // Tag

	[TextViewRole(PredefinedTextViewRoles.EmbeddedPeekTextView)]
	[Export(typeof(IKeyProcessorProvider))]
	[ContentType("code")]
	[Name("VaKeyProcessor")]
	[Order]
	[TextViewRole(PredefinedTextViewRoles.PrimaryDocument)]
	sealed class VaKeyProcessorProvider : IKeyProcessorProvider
	{
		// Disable "Field is never assigned to" warning
#pragma warning disable 0649
		[Import] internal IViewTagAggregatorFactoryService TagAggregatorFactory = null;
#pragma warning restore 0649


		/// <summary>
		/// Returns null, so no processor is attached, when the view or the imported aggregator
		/// factory is missing or the aggregator cannot be created.
		/// </summary>
		public KeyProcessor GetAssociatedProcessor(IWpfTextView wpfTextView)
		{
			if (wpfTextView == null || TagAggregatorFactory == null)
				return null;

			ITagAggregator<VaErrorTag> aggregator = TagAggregatorFactory.CreateTagAggregator<VaErrorTag>(wpfTextView);
			if (aggregator == null)
				return null;

			return new SuggestionKeyProcessor(wpfTextView, aggregator);
		}
	}

	sealed class SuggestionKeyProcessor : KeyProcessor
	{
		IWpfTextView _textView;
		private ITagAggregator<VaErrorTag> _aggregator;
		private bool _bContextMenuKeyDown;
		public SuggestionKeyProcessor(IWpfTextView view, ITagAggregator<VaErrorTag> aggregator)
		{
			_textView = view;
			_aggregator = aggregator;
			view.Closed += _TextView_Closed;
		}

		private IMappingTagSpan<VaErrorTag> _FindVaTag()
		{
			// The search is skipped while the view is in layout, closed, has invalid lines or is
			// not visible.
			if (_textView == null || _textView.InLayout || _textView.IsClosed || _textView.TextViewLines == null || !_textView.TextViewLines.IsValid || _textView.VisualElement == null || !_textView.VisualElement.IsVisible)
				return null;

			if (_aggregator == null)
				return null;

			SnapshotPoint caret = _textView.Caret.Position.BufferPosition;
			ITextViewLine line = _textView.GetTextViewLineContainingBufferPosition(caret);
			if (line == null)
				return null;

			// Only spelling tags on the caret's line count; syntax tags are ignored.
			foreach (IMappingTagSpan<VaErrorTag> tagSpan in _aggregator.GetTags(line.ExtentAsMappingSpan))
			{
				if (tagSpan.Tag is SpellingErrorTag)
				{
					NormalizedSnapshotSpanCollection spans = tagSpan.Span.GetSpans(_textView.TextSnapshot);
					// Only the first mapped span is tested, and SnapshotSpan.Contains excludes the
					// end: a span from 10 to 15 matches caret 14 but not caret 15.
					if (spans.Count > 0 && spans[0].Contains(caret))
						return tagSpan;
				}
			}

			return null;
		}

		public override void PreviewKeyDown(KeyEventArgs args)
		{
			// Key-down is consumed only when a spelling tag is under the caret; otherwise the key
			// passes to the base processor.
			if (_IsContextMenuKey(args) && _FindVaTag() != null)
			{
				args.Handled = true;
				_bContextMenuKeyDown = true;
			}
			else
				base.PreviewKeyDown(args);
		}

		public override void PreviewKeyUp(KeyEventArgs args)
		{
			// The flag makes key-up act only when this processor consumed the matching key-down;
			// the tag is looked up again because the caret may have moved.
			if (_IsContextMenuKey(args) && _bContextMenuKeyDown)
			{
				args.Handled = true;
				_bContextMenuKeyDown = false;

				IMappingTagSpan<VaErrorTag> tag = _FindVaTag();

				if (tag != null && _textView.Caret != null)
				{
					// The cast relies on _FindVaTag returning only SpellingErrorTag spans.
					SpellingContextMenu popup = new SpellingContextMenu(((SpellingErrorTag)tag.Tag).GetWord(), tag);
					popup.Placement = PlacementMode.RelativePoint;
					// Caret coordinates are in text space, so the viewport origin is subtracted:
					// Caret.Left 300 with ViewportLeft 100 puts the popup at 200 in the visual
					// element.
					popup.HorizontalOffset = _textView.Caret.Left - _textView.ViewportLeft;
					popup.VerticalOffset = _textView.Caret.Bottom - _textView.ViewportTop;
					popup.PlacementTarget = _textView.VisualElement;
					popup.IsOpen = true;
				}
			}
			else
				base.PreviewKeyUp(args);
		}

		private bool _IsContextMenuKey(KeyEventArgs args)
		{
			return args.Key == System.Windows.Input.Key.Apps;
		}

		private void _TextView_Closed(object sender, EventArgs e)
		{
			// After this handler runs, _textView is null, so _FindVaTag returns null and later
			// context-menu keys pass through.
			if (_textView != null)
			{
				_textView.Closed -= _TextView_Closed;
				_textView = null;
			}
			if (_aggregator != null)
			{
				_aggregator.Dispose();
				_aggregator = null;
			}
		}
	}
}
