/*
 * Declares DPI queries for a WPF visual: the resolution and its scale factor, as a vector or one
 * axis at a time.
 */
using System.Windows;
using System.Windows.Media;

namespace DradaVia.VisualAssist.MEF
{
	public interface IVaDpiHelper
	{
		Vector GetDpi(Visual visual);
		Vector GetDpiScale(Visual visual);
		double GetDpiScaleX(Visual visual);
		double GetDpiScaleY(Visual visual);
		double GetDpiX(Visual visual);
		double GetDpiY(Visual visual);
	}
}
