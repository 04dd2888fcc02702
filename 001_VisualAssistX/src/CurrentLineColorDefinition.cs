/*
 * Registers the "VA Current Line" format entry with a light gray foreground over a lighter gray
 * background. Both colors are user-customizable, and the current-line margin reads the foreground
 * color for its border.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist
{
	[Export(typeof(EditorFormatDefinition))]
	[UserVisible(true)]
	[Name("VA Current Line")]
	[Order(After = "High Priority")]
	internal sealed class CurrentLineFormat : EditorFormatDefinition
	{
		internal CurrentLineFormat()
		{
			base.DisplayName = "VA Current Line";
			base.ForegroundColor = Color.FromRgb(192, 192, 192);
			base.BackgroundColor = Color.FromRgb(235, 235, 235);
			base.ForegroundCustomizable = true;
			base.BackgroundCustomizable = true;
		}
	}
}
