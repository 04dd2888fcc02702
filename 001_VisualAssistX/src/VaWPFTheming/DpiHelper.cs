/*
 * Reads the DPI of a WPF visual, either as pixels per inch or as a scale factor relative to 96,
 * setting any axis not asked for to 0.
 */
using System.Windows;
using System.Windows.Media;

namespace VaWPFTheming
{
	public static class DpiHelper
	{
		public static Vector GetDpi(Visual visual, bool x, bool y)
		{
			DpiScale dpi = VisualTreeHelper.GetDpi(visual);
			return new Vector(x ? dpi.PixelsPerInchX : 0, y ? dpi.PixelsPerInchY : 0);
		}

		public static Vector GetDpiScale(Visual visual, bool x, bool y)
		{
			DpiScale dpi = VisualTreeHelper.GetDpi(visual);
			return new Vector(x ? dpi.DpiScaleX : 0, y ? dpi.DpiScaleY : 0);
		}
	}
}
