/*
 * Base of Visual Assist's quick info sources. It holds a property collection, which stores the tip
 * span and content factory under VaQIProperty keys, and it builds a plain text tip from the
 * doxygen comment the core finds at a position.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using VAX_arm64.Interop;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist
{
	abstract class VaQuickInfoSourceBase : IPropertyOwner
	{
		private static readonly Regex s_doxygenCommand = new Regex(@"[@\\](brief|details|param|tparam|returns?|retval|throws|note|see)\b", RegexOptions.Compiled);

		public PropertyCollection Properties { get; } = new PropertyCollection();

		/// <summary>A quick info item of the doxygen comment the core finds at the point; null when there is none.</summary>
		protected async Task<QuickInfoItem> _GetDoxygenQuickInfoItemAsync(SnapshotPoint? triggerPoint)
		{
			if (triggerPoint == null)
				return null;

			// The core is called on the main thread, so the rest of the method runs there.
			await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

			VaManagedService core = VaManagedService.Get();
			if (core == null || !core.ShouldAttemptQuickInfoAugmentation())
				return null;

			int linesFound = 0;
			// linesFound is passed by ref for the core to fill in.
			string comment = core.GetCommentFromPos(triggerPoint.Value.Position, 1, ref linesFound);
			if (string.IsNullOrWhiteSpace(comment) || !s_doxygenCommand.IsMatch(comment))
				return null;

			SnapshotPoint point = triggerPoint.Value;
			// The tip applies to the word at the point, or to an empty span at the point when
			// there is no word; EdgeInclusive lets that empty span grow with typing there.
			ITrackingSpan span = string.IsNullOrEmpty(QuickInfoUtils.GetWordAtPosition(point, out int start, out int length))
				? point.Snapshot.CreateTrackingSpan(point.Position, 0, SpanTrackingMode.EdgeInclusive)
				: point.Snapshot.CreateTrackingSpan(start, length, SpanTrackingMode.EdgeExclusive);
			return new QuickInfoItem(span, AdornmentHelpers.CreatePlainText(comment.Trim()));
		}

		/// <summary>Keeps the tip Visual Assist shows, its span and what makes its content; null for none.</summary>
		protected void SetQuickInfoItemToolTip(ITrackingSpan applicableToSpan, Func<object> contentFactory)
		{
			// Stored in Properties, where each value can be read back by its VaQIProperty key.
			this.SetQuickInfoProperty(VaQIProperty.ToolTipSpan, applicableToSpan);
			this.SetQuickInfoProperty(VaQIProperty.ToolTipContent, contentFactory);
		}
	}
}
