using System.Windows;

namespace VaInstallerNet
{
    /// <summary>A message in markdown; OK answers true, Cancel (IsCancel) false.</summary>
    public partial class MessageDialog : Window
    {
        public MessageDialog()
        {
            InitializeComponent();
        }

        void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
