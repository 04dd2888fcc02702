using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist
{
	/// <summary>
	/// Underlines the words of code that the core finds misspelled or unrecognized.
	/// </summary>
	[Export(typeof(IViewTaggerProvider))]
	[ContentType("code")]
	[TagType(typeof(VaErrorTag))]
	[TextViewRole(PredefinedTextViewRoles.PrimaryDocument)]
	[TextViewRole(PredefinedTextViewRoles.EmbeddedPeekTextView)]
	sealed class VaErrorTaggerProvider : IViewTaggerProvider
	{
		public ITagger<T> CreateTagger<T>(ITextView textView, ITextBuffer buffer) where T : ITag
		{
			if (textView == null || buffer == null)
				return null;

			VaErrorTagger tagger = new VaErrorTagger(buffer);
			textView.Closed += (sender, e) => tagger.Detach();
			return tagger as ITagger<T>;
		}
	}

	sealed class VaErrorTagger : ITagger<VaErrorTag>
	{
		private readonly ITextBuffer _buffer;

		public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

		internal VaErrorTagger(ITextBuffer buffer)
		{
			_buffer = buffer;
			VaManagedService.Get().Reclassify += _OnReclassify;
		}

		internal void Detach()
		{
			VaManagedService.Get().Reclassify -= _OnReclassify;
		}

		public IEnumerable<ITagSpan<VaErrorTag>> GetTags(NormalizedSnapshotSpanCollection spans)
		{
			VaManagedService core = VaManagedService.Get();
			if (core == null || !core.Settings.VaEnabled)
				yield break;

			int lastLine = -1;
			foreach (SnapshotSpan span in spans)
			{
				ITextSnapshot snapshot = span.Snapshot;
				int endLine = snapshot.GetLineNumberFromPosition(span.End);
				for (int iLine = Math.Max(lastLine + 1, snapshot.GetLineNumberFromPosition(span.Start)); iLine <= endLine; iLine++)
				{
					ITextSnapshotLine line = snapshot.GetLineFromLineNumber(iLine);
					foreach (Match word in QuickInfoUtils.EnumerateWordMatches(line.GetText()))
					{
						SnapshotSpan wordSpan = new SnapshotSpan(line.Start + word.Index, word.Length);
						if (core.IsMisspelledWord(word.Value))
							yield return new TagSpan<VaErrorTag>(wordSpan, new SpellingErrorTag(iLine, word.Value));
						else if (core.IsUnrecognizedSymbol(word.Value))
							yield return new TagSpan<VaErrorTag>(wordSpan, new SyntaxErrorTag(iLine));
					}
					lastLine = iLine;
				}
			}
		}

		// the core's dictionary or ignore list changed
		private void _OnReclassify(object sender, ReclassifyEventArgs e)
		{
			ITextSnapshot snapshot = _buffer.CurrentSnapshot;
			TagsChanged?.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(snapshot, 0, snapshot.Length)));
		}
	}
}
