/*
 * Defines a ContentControl that frames installer dialogs with a title and a subtitle, both
 * dependency properties, defaulting to "Visual Assist Setup" and an empty string. The static
 * constructor points DefaultStyleKey at this type, so WPF looks up its template in the generic
 * theme dictionary, which the assembly's ThemeInfo places in this assembly. SetDarkTheme sets
 * background and foreground as local values and adds a CheckBox style to the control's resources.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace VaInstallerNet
{
    /// <summary>The installer's frame: a title and subtitle above the dialog's content; its look is in Themes/Generic.xaml.</summary>
    public class BaseDialog : ContentControl
    {
        public static readonly DependencyProperty DialogTitleProperty =
            DependencyProperty.Register(nameof(DialogTitle), typeof(string), typeof(BaseDialog), new PropertyMetadata("Visual Assist Setup"));

        public static readonly DependencyProperty DialogSubtitleProperty =
            DependencyProperty.Register(nameof(DialogSubtitle), typeof(string), typeof(BaseDialog), new PropertyMetadata(""));

        static BaseDialog()
        {
            // Without this override the control would take ContentControl's style and show neither
            // title nor subtitle.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BaseDialog), new FrameworkPropertyMetadata(typeof(BaseDialog)));
        }

        public string DialogTitle
        {
            get => (string)GetValue(DialogTitleProperty);
            set => SetValue(DialogTitleProperty, value);
        }

        public string DialogSubtitle
        {
            get => (string)GetValue(DialogSubtitleProperty);
            set => SetValue(DialogSubtitleProperty, value);
        }

        public void SetDarkTheme()
        {
            Background = new SolidColorBrush(Color.FromRgb(0x1F, 0x1F, 0x1F));
            Foreground = new SolidColorBrush(Color.FromRgb(0xF1, 0xF1, 0xF1));

            var checkBoxStyle = new Style(typeof(CheckBox));
            // Copies the light foreground just assigned; the style is keyed by type, so it applies
            // to every CheckBox inside this control without an explicit style.
            checkBoxStyle.Setters.Add(new Setter(ForegroundProperty, Foreground));
            Resources[typeof(CheckBox)] = checkBoxStyle;
        }
    }
}
