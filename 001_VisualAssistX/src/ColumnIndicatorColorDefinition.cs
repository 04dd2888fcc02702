/*
 * Registers a MEF-exported editor format entry named "VA Column Indicator", black by default.
 * Users may change its foreground color but not its background.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist
{
	[Export(typeof(EditorFormatDefinition))]
	[UserVisible(true)]
	[Name("VA Column Indicator")]
	[Order(After = "High Priority")]
	internal sealed class ColumnIndicatorFormat : EditorFormatDefinition
	{
		internal ColumnIndicatorFormat()
		{
			base.DisplayName = "VA Column Indicator";
			base.ForegroundColor = Colors.Black;
			base.ForegroundCustomizable = true;
			base.BackgroundCustomizable = false;
		}
	}
}
