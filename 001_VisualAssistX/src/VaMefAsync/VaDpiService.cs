/*
 * Exports a MEF implementation of the DPI helper interface in which every method forwards to
 * VaWPFTheming.DpiHelper and returns either its whole vector or one axis of it.
 */
using System.ComponentModel.Composition;
using System.ComponentModel.Design;
using System.Windows;
using System.Windows.Media;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using DradaVia.VisualAssist.MEF;

namespace DradaVia.VisualAssist
{
    [Export(typeof(MEF.IVaDpiHelper))]
    public class VaDpiHelper : MEF.IVaDpiHelper
    {
        /// <summary>
        /// Passes both flags as true and returns the helper's two-axis vector unchanged.
        /// </summary>
        public Vector GetDpi(Visual visual)
        {
            return VaWPFTheming.DpiHelper.GetDpi(visual, true, true);
        }

        public Vector GetDpiScale(Visual visual)
        {
            return VaWPFTheming.DpiHelper.GetDpiScale(visual, true, true);
        }

        /// <summary>
        /// Sets only the first flag and reads X; the Y variants instead set only the second flag
        /// and read Y.
        /// </summary>
        public double GetDpiScaleX(Visual visual)
        {
            return VaWPFTheming.DpiHelper.GetDpiScale(visual, true, false).X;
        }

        public double GetDpiScaleY(Visual visual)
        {
            return VaWPFTheming.DpiHelper.GetDpiScale(visual, false, true).Y;
        }

        public double GetDpiX(Visual visual)
        {
            return VaWPFTheming.DpiHelper.GetDpi(visual, true, false).X;
        }

        public double GetDpiY(Visual visual)
        {
            return VaWPFTheming.DpiHelper.GetDpi(visual, false, true).Y;
        }
    }
}
