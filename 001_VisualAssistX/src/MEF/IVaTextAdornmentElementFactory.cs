/*
 * Declares builders for the parts of rich tip content (text runs, hyperlinks, images, breaks and
 * containers), each returned as object; only CreateViewElement is typed, and it makes a view
 * element that shows a model in a text view.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text.Editor;

namespace DradaVia.VisualAssist.MEF
{
	public interface IVaTextAdornmentElementFactory
	{
		object CreateThematicBreakElement();
		object CreateContainerElement(bool stacked, bool verticalPadding, IEnumerable<object> elements);
		object CreateClassifiedTextElement(IEnumerable<object> runs);
		object CreateClassifiedTextRun(string classificationTypeName, string text, Action navigationAction, string tooltip, bool bold, bool italic, bool underline, bool useClassificationFont, bool useClassificationStyle);
		object CreateHyperlinkElement(string text, string tooltip, Action navigationAction);
		object CreatePlainTextElement(string text);
		TView CreateViewElement<TView>(ITextView textView, object model) where TView : class;
		object CreateImageElement(Guid guid, int id);
	}
}
