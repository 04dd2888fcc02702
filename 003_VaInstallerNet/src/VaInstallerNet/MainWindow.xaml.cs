/*
 * Implements the installer's main window: a list of selectable IDE entries, an install button and
 * status text. Entries come from the host's "IDEs" value or, without a valid host table, from the
 * command-line arguments. Once its handle exists, the window registers itself as Current and
 * reports the handle to the host, which lets Loader's commands update the list and text. Pressing
 * Install sends the selected toggle IDs to the host and switches the window to its progress
 * layout.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace VaInstallerNet
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set only when the host table is valid, and cleared on close; Loader's commands check it
        /// before touching the window.
        /// </summary>
        public static MainWindow Current { get; private set; }
        ObservableCollection<ItemModel> items;
        public static ObservableCollection<ItemModel> CurrentItems => Current?.items;

        /// <summary>
        /// Set when Install is pressed; Loader's SetItemState reads it to show unchecked items as
        /// indeterminate.
        /// </summary>
        public bool Installing
        {
            get;
            set;
        }

        public MainWindow()
        {
            InitializeComponent();
            mainContent.DialogSubtitle = "";

            Title = mainContent.DialogTitle;
            if (Utils.IsSystemDarkTheme()) mainContent.SetDarkTheme();

            // The subtitle shows the product version of the running process's main module, for
            // example "v2.5.0"; when this code is loaded by a host, that module is the host
            // executable.
            using (var process = Process.GetCurrentProcess())
            {
                var info = process.MainModule.FileVersionInfo;
                mainContent.DialogSubtitle = $"v{info.ProductMajorPart}.{info.ProductMinorPart}.{info.ProductBuildPart}";
            }

            items = new ObservableCollection<ItemModel>();
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                //Just to see in the XAML designer
                items.Add(new ItemModel
                {
                    Name = "Default Item Text",
                    Note = "Some note",
                    IsChecked = false
                });
            }
            else
            {
                // offers from vs package, fallback to commandline
                new FocusHandler(this);

                // The host value is a '|'-separated list; the command-line fallback skips argument
                // 0, the executable path. Each entry is exe;name;note;toggleId with the last two
                // optional, and entries with fewer than two fields are skipped. For example,
                // "app.exe;IDE A;;id1" gives an item with an empty note and toggle ID "id1".
                String[] IDEs = null;
                if (Loader.NativeSide.IsValid && Loader.NativeSide.TryGetValue("IDEs", null, out var jsonData))
                {
                    IDEs = (jsonData as string)?.Split('|');
                }
                else
                {
                    var args = Environment.GetCommandLineArgs();
                    IDEs = new string[args.Length - 1];
                    for (int i = 1; i < args.Length; ++i) IDEs[i - 1] = args[i];
                }

                foreach (var ide in IDEs)
                {
                    String[] split = ide.Split(';');
                    if (split.Length < 2) continue;
                    items.Add(new ItemModel()
                    {
                        ExeForIcon = split[0],
                        Name = split[1],
                        Note = split.Length > 2 ? split[2] : null,
                        ToggleId = split.Length > 3 ? split[3] : null,
                        IsChecked = true,
                        Interactive = true,
                        CornerRadius = 4,
                    });
                }
            }

            // Install starts enabled only when there is at least one entry, and every entry starts
            // checked.
            InstallButton.IsEnabled = items.Count > 0;
            VersionsList.ItemsSource = items;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // The window handle exists only from OnSourceInitialized on, so registration happens
            // here rather than in the constructor.
            if (Loader.NativeSide.IsValid)
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                Loader.NativeSide.SetValue("MainHWND", hwnd);
                Current = this;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Tells the host the window handle is gone; Current is cleared only if it still points
            // at this window.
            Loader.NativeSide.SetValue?.Invoke("MainHWND", 0);
            if (Current == this) Current = null;
        }

        void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        void WhatIsNewButton_Click(object sender, RoutedEventArgs e)
        {
            Loader.NativeSide.SetValue?.Invoke("#CMD", "WhatIsNew");
        }

        /// <summary>
        /// Collects the toggle IDs of checked items, joined by ';': checked A ("a"), unchecked B
        /// and checked C ("c") give "a;c". The list is then emptied so the host can fill it with
        /// progress items through AddLoadItem.
        /// </summary>
        void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            Installing = true;
            if (Loader.NativeSide.IsValid)
            {
                var sb = new StringBuilder();
                foreach(var item in items)
                {
                    if (item.IsChecked == true)
                    {
                        if (sb.Length > 0) sb.Append(";");
                        sb.Append(item.ToggleId);
                    }
                }
                items.Clear();

                // The host call runs on its own thread so the UI thread stays free to render and
                // to run the commands Loader dispatches to it during installation.
                new Thread((o) => {
                    Loader.NativeSide.SetValue("Selected", sb.ToString());
                }).Start();
            }
                
            HyperlinkLabel.Text = "Check ";
            Hyperlink.Content = "what's new";
            actionDots.Visibility = Visibility.Visible;
            action.Text = "Installing";
            action.Margin = new Thickness(0, 0, 0, 32);
            InstallButton.Visibility = Visibility.Collapsed;
            status.Visibility = Visibility.Collapsed;
            status2.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Install is enabled while any item is checked; the indeterminate null state does not
        /// count.
        /// </summary>
        void CheckBox_CheckedChanged(object sender, RoutedEventArgs e)
        {
            foreach (var i in items)
            {
                if (i.IsChecked == true)
                {
                    InstallButton.IsEnabled = true;
                    return;
                }
            }
            InstallButton.IsEnabled = false;
        }

        void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // Install's visibility tells the two phases apart: before installing, the link opens
            // the license terms; afterwards it opens the release notes.
            if (InstallButton.Visibility == Visibility.Visible)
                Loader.NativeSide.SetValue?.Invoke("#CMD", "LicenseTerms");
            else
                Loader.NativeSide.SetValue?.Invoke("#CMD", "WhatIsNew");
        }
    }
}
