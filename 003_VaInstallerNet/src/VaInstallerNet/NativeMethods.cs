/*
 * Turns Windows icons into frozen WPF image sources. GetIcon asks the shell for a file's icon with
 * SHGetFileInfo and passes the returned handle to FromHIcon. FromHIcon builds a BitmapSource from
 * any icon handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VaInstallerNet
{
    static class NativeMethods
    {
        const uint SHGFI_ICON = 0x100;
        const uint SHGFI_LARGEICON = 0x0;
        const uint SHGFI_SMALLICON = 0x1;
        const uint SHGFI_LINKOVERLAY = 0x8000;

        /// <summary>
        /// Sequential Unicode layout with fixed 260- and 80-character buffers, so Marshal.SizeOf
        /// gives the size SHGetFileInfo is told.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);

        [DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>The shell's icon of a file (an IDE's executable); null when the file has none or can't be read.</summary>
        public static ImageSource GetIcon(string path, bool large, bool linkOverlay)
        {
            var info = new SHFILEINFO();
            // For example, large without overlay gives 0x100, and small with overlay gives 0x100 |
            // 0x1 | 0x8000 = 0x8101.
            uint flags = SHGFI_ICON | (large ? SHGFI_LARGEICON : SHGFI_SMALLICON) | (linkOverlay ? SHGFI_LINKOVERLAY : 0);
            try
            {
                // A zero return means the call failed, and a zero hIcon means no icon came back;
                // both give null.
                if (SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf(info), flags) == IntPtr.Zero || info.hIcon == IntPtr.Zero)
                    return null;
                return FromHIcon(info.hIcon);
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                // Runs on every path, including the null return and the catch, and destroys the
                // handle only when the shell filled one in.
                if (info.hIcon != IntPtr.Zero)
                    DestroyIcon(info.hIcon);
            }
        }

        internal static ImageSource FromHIcon(IntPtr hIcon)
        {
            var source = Imaging.CreateBitmapSourceFromHIcon(hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the image immutable and usable from threads other than the one that
            // created it.
            source.Freeze();
            return source;
        }
    }
}
