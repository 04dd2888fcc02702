/*
 * Turns the Windows stock warning, error and information icons into 32 by 32 WPF Image controls,
 * returned as object, by converting each handle through NativeMethods.FromHIcon.
 */
using System.Drawing;

namespace VaInstallerNet
{
    static class IconLoader
    {
        public static object LoadWarningIcon() => Load(SystemIcons.Warning);

        public static object LoadErrorIcon() => Load(SystemIcons.Error);

        public static object LoadInformationIcon() => Load(SystemIcons.Information);

        static object Load(Icon icon)
        {
            return new System.Windows.Controls.Image { Source = NativeMethods.FromHIcon(icon.Handle), Width = 32, Height = 32 };
        }
    }
}
