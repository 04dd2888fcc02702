/*
 * Bridges a native host and a WPF user interface running in the same process. The host calls
 * HandShake with the address of its function table. If no WPF application exists, HandShake starts
 * one on its own STA thread and waits for it to start, then returns the address of a managed table
 * whose entries point at TryGetValue and SetValue. The host then drives the interface by calling
 * TryGetValue with a command name and arguments; the call is marshalled onto the application's
 * dispatcher thread and handled by TryGetValueImpl. MainWindow.Current and its item collection are
 * the state shared with those commands, so most commands do nothing until the main window has
 * registered itself.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace VaInstallerNet
{
    class Loader
    {
        /// <summary>
        /// Application object created on the background UI thread by HandShake; it stays null when
        /// an Application already existed in the process.
        /// </summary>
        static App _app;

        /// <summary>
        /// Function table supplied by the native host, copied from the address passed to HandShake;
        /// MainWindow reads IsValid, TryGetValue and SetValue from it.
        /// </summary>
        internal static NativeFunctions NativeSide;
        /// <summary>
        /// Holds the managed table whose delegates are marshalled to the host as function pointers.
        /// Keeping it in a static field keeps those delegates reachable, so the garbage collector
        /// does not collect them while the host still holds the pointers.
        /// </summary>
        static NativeFunctions _nativeFuncs;

        /// <summary>
        /// Calls each host entry point with zero or null arguments; with a null name TryGetValue
        /// matches no command and reports false, and SetValue does nothing.
        /// </summary>
        static void AvoidFadeOut()
        {
            HandShake(0);

            TryGetValue(null, null, out _);
            SetValue(null, null);
        }

        /// <summary>
        /// Entry point the host calls to run a named command; it returns whether the command was
        /// recognised and accepted, with the result in value. It may be called from any thread.
        /// Except for "Running", the work runs on the application's dispatcher thread and the
        /// caller blocks until it finishes, so "ShowMainWindow" returns only after the window
        /// closes.
        /// </summary>
        [STAThread]
        static bool TryGetValue(string name, object args, out object value)
        {
            bool ret;
            // Answered without touching the dispatcher so the host can poll it from any thread;
            // the method returns true, and value carries whether the dispatcher exists and is not
            // shutting down.
            if (name == "Running")
            {
                ret = Application.Current != null && Application.Current.Dispatcher != null && !Application.Current.Dispatcher.HasShutdownStarted;
                value = ret;
                return true;
            }

            // Once the dispatcher is gone or shutting down no command can run, so every other name
            // fails with a null value.
            if (Application.Current == null || Application.Current.Dispatcher == null || Application.Current.Dispatcher.HasShutdownStarted)
            {
                value = null;
                return false;
            }

            Dispatcher dispatcher = Application.Current.Dispatcher;
            // On the dispatcher thread the command runs directly without going through Invoke.
            if (dispatcher.CheckAccess())
            {
                return TryGetValueImpl(name, args, out value);
            }
            else
            {
                bool result = false;
                object valueResult = null;
                // Invoke is synchronous, so result and valueResult are filled before they are read
                // below; they stay false and null when the command is rejected.
                dispatcher.Invoke(new Action(() =>
                {
                    object localValue;
                    if (TryGetValueImpl(name, args, out localValue))
                    {
                        valueResult = localValue;
                        result = true;
                    }
                }));
                value = valueResult;
                return result;
            }
        }

        /// <summary>
        /// Runs one command on the UI thread. Each case checks the argument shape it needs and
        /// returns false with a null value when the shape does not match; unknown names also return
        /// false.
        /// </summary>
        static bool TryGetValueImpl(string name, object args, out object value)
        {
            switch (name)
            {
                // Shows the main window modally; the host receives 1 when the dialog result is
                // true and 2 for false or null, for example when Cancel is pressed.
                case "ShowMainWindow":
                    value = new MainWindow().ShowDialog() == true ? 1 : 2;
                    return true;

                // Expects a single argument, used as the item name, and requires a registered main
                // window.
                case "AddLoadItem":
                    if (MainWindow.Current != null && (args is object[] addArgs) && addArgs.Length == 1)
                    {
                        // The result is the index the new item will have, read before Add: with
                        // two items already listed it is 2, which the host then passes to
                        // SetItemState, SetItemText and SetItemNote.
                        value = MainWindow.CurrentItems.Count;
                        MainWindow.CurrentItems.Add(new ItemModel
                        {
                            ExeForIcon = null,
                            Name = addArgs[0].ToString(),
                            Note = null,
                            IsChecked = null,
                            Loading = true,
                            ThreeState = true,
                            CornerRadius = 11,
                        }
                        );
                        return true;
                    }
                    value = null;
                    return false;

                // Expects an int index and a bool; an index at or past the item count is rejected.
                case "SetItemState":
                    if (MainWindow.Current != null && args is object[] stateArgs && stateArgs.Length == 2
                     && stateArgs[0] is int stateIndex && stateArgs[1] is bool isChecked && MainWindow.CurrentItems.Count > stateIndex)
                    {
                        var item = MainWindow.CurrentItems[stateIndex];
                        // While installing, a false state is shown as the indeterminate null state
                        // rather than unchecked. Outside installation, or for true, the item
                        // becomes a plain two-state check box with the given value. In both
                        // branches the loading indicator is cleared.
                        if (!isChecked && MainWindow.Current.Installing)
                        {
                            item.ThreeState = true;
                            item.Loading = false;
                            item.IsChecked = null;
                        }
                        else
                        {
                            item.ThreeState = false;
                            item.Loading = false;
                            item.IsChecked = isChecked;
                        }
                        value = true;
                        return true;
                    }
                    value = null;
                    return false;

                // Expects an int and a string. The indexes -1, -2 and -3 address the status2,
                // status and action text blocks instead of an item. An item index at or past the
                // count is ignored, but the call still reports success.
                case "SetItemText":
                    if (MainWindow.Current != null && args is object[] textArgs && textArgs.Length == 2
                        && textArgs[0] is int textIndex && textArgs[1] is string text)
                    {
                        if (textIndex == -1)
                        {
                            MainWindow.Current.status2.Text = text;
                        }
                        else if (textIndex == -2)
                        {
                            MainWindow.Current.status.Text = text;
                        }
                        else if (textIndex == -3)
                        {
                            MainWindow.Current.action.Text = text;
                            MainWindow.Current.actionDots.Visibility = Visibility.Collapsed;
                        }
                        else if (MainWindow.CurrentItems.Count > textIndex)
                            MainWindow.CurrentItems[textIndex].Name = text;
                        value = true;
                        return true;
                    }
                    value = null;
                    return false;

                // Reports success for any two-element argument array; the note is written only
                // when the index is an int within range and the note is a string.
                case "SetItemNote":
                    if (MainWindow.Current != null && args is object[] noteArgs && noteArgs.Length == 2)
                    {
                        if (noteArgs[0] is int noteIndex && noteArgs[1] is string note
                            && MainWindow.CurrentItems.Count > noteIndex)
                        {
                            MainWindow.CurrentItems[noteIndex].Note = note;
                        }
                        value = true;
                        return true;
                    }
                    value = null;
                    return false;

                // OnSuccess and OnFail differ only in the status2 message. Both end the progress
                // display and turn Cancel into the default Close button, styled like the Install
                // button, so Enter closes the window. They report success even when no main window
                // is registered.
                case "OnSuccess":
                    var window = MainWindow.Current;
                    if (window != null)
                    {
                        window.action.Text = "Done.";
                        window.actionDots.Visibility = Visibility.Collapsed;
                        window.status2.Text = "Installation complete.";
                        window.InstallButton.IsDefault = false;
                        window.CancelButton.Content = "Close";
                        window.CancelButton.Style = window.InstallButton.Style;
                        window.CancelButton.IsCancel = false;
                        window.CancelButton.IsDefault = true;
                    }
                    value = true;
                    return true;

                case "OnFail":
                    window = MainWindow.Current;
                    if (window != null)
                    {
                        window.action.Text = "Done.";
                        window.actionDots.Visibility = Visibility.Collapsed;
                        window.status2.Text = "Installation failed.";
                        window.InstallButton.IsDefault = false;
                        window.CancelButton.Content = "Close";
                        window.CancelButton.Style = window.InstallButton.Style;
                        window.CancelButton.IsCancel = false;
                        window.CancelButton.IsDefault = true;
                    }
                    value = true;
                    return true;

                // Shows a message dialog and returns 1 when its result is true, otherwise 2. The
                // seven arguments are width, height, cancel text, OK text, title, message and
                // bottom status; any other argument shape shows the dialog with its defaults.
                case "ShowMarkdownDialog":
                    var dialog = new MessageDialog();
                    if (args is object[] dialogArgs && dialogArgs.Length == 7)
                    {
                        // A null or empty button text hides that button; otherwise the argument
                        // object itself becomes the button content.
                        if (string.IsNullOrEmpty(dialogArgs[2]?.ToString()))
                            dialog.cancelButton.Visibility = Visibility.Collapsed;
                        else
                            dialog.cancelButton.Content = dialogArgs[2];
                        if (string.IsNullOrEmpty(dialogArgs[3]?.ToString()))
                            dialog.okButton.Visibility = Visibility.Collapsed;
                        else
                            dialog.okButton.Content = dialogArgs[3];

                        string title = dialogArgs[4].ToString();
                        // A title starting with a bracketed letter selects an icon: "[w]Update"
                        // shows the warning icon and leaves the title "Update". The prefix is
                        // removed for any letter, even one with no icon, and a title of exactly
                        // three characters such as "[W]" is kept as it is.
                        if (title.Length > 3 && title[0] == '[' && title[2] == ']')
                        {
                            switch (title[1])
                            {
                                case 'W':
                                case 'w':
                                    dialog.icon.Content = IconLoader.LoadWarningIcon();
                                    dialog.icon.Visibility = Visibility.Visible;
                                    break;
                                case 'I':
                                case 'i':
                                    dialog.icon.Content = IconLoader.LoadInformationIcon();
                                    dialog.icon.Visibility = Visibility.Visible;
                                    break;
                                case 'E':
                                case 'e':
                                    dialog.icon.Content = IconLoader.LoadErrorIcon();
                                    dialog.icon.Visibility = Visibility.Visible;
                                    break;
                            }
                            title = title.Substring(3);
                        }
                        dialog.Title = title;

                        // The dialog appears in the taskbar only when there is no main window to
                        // own it.
                        dialog.Owner = MainWindow.Current;
                        dialog.ShowInTaskbar = dialog.Owner == null;

                        // Code spans in the markdown use this font, so it must be set before the
                        // Apply calls.
                        MarkdownText.titlesFontFamily = dialog.message.FontFamily;
                        MarkdownText.Apply(dialog.title, title);
                        MarkdownText.Apply(dialog.message, dialogArgs[5].ToString());
                        MarkdownText.Apply(dialog.bottomStatus, dialogArgs[6].ToString());

                        // A size of -1 means sized to content. With both -1 the dialog fits its
                        // content between 460 and 780 wide and up to 600 high. With only width -1
                        // the height is fixed and the width fits the content. With only height -1
                        // the width is fixed and the message wraps at that width; otherwise both
                        // are fixed.
                        double w = Convert.ToDouble(dialogArgs[0]);
                        double h = Convert.ToDouble(dialogArgs[1]);

                        if (w == -1 && h == -1)
                        {
                            dialog.message.MaxWidth = 520;
                            dialog.MinWidth = 460;
                            dialog.MaxWidth = 780;
                            dialog.MaxHeight = 600;
                            dialog.SizeToContent = SizeToContent.WidthAndHeight;
                        }
                        else if (w == -1)
                        {
                            dialog.message.MaxWidth = 520;
                            dialog.MinWidth = 460;
                            dialog.MaxWidth = 780;
                            dialog.Height = h;
                            dialog.SizeToContent = SizeToContent.Width;
                        }
                        else if (h == -1)
                        {
                            dialog.message.MaxWidth = w;
                            dialog.Width = w;
                            dialog.SizeToContent = SizeToContent.Height;
                        }
                        else
                        {
                            dialog.Width = w;
                            dialog.Height = h;
                        }

                    }

                    // Without an owner or valid arguments the dialog still shows modally with its
                    // default layout.
                    value = dialog.ShowDialog() == true ? 1 : 2;
                    return true;
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Host-to-managed value channel exposed through the table returned by HandShake; values
        /// sent here are accepted and ignored.
        /// </summary>
        [STAThread]
        static void SetValue(string name, object value)
        {
        }

        /// <summary>
        /// Connects the host and the managed side; funcs is the address of the host's
        /// NativeFunctions structure. Returns the address of a newly allocated managed
        /// NativeFunctions structure, or 0 when no application is available or the host table is
        /// not valid.
        /// </summary>
        [STAThread]
        static long HandShake(long funcs)
        {
            // Makes WPF resolve application resources, such as the XAML of App and the windows,
            // against this assembly rather than the process entry assembly.
            if (Application.ResourceAssembly == null)
                Application.ResourceAssembly = typeof(Loader).Assembly;
            if (Application.Current == null)
            {
                // Runs the application on a dedicated thread because Run blocks for the life of
                // the message loop. HandShake waits on appReady until the Startup event fires, so
                // Application.Current is set by the time the wait ends.
                using (var appReady = new ManualResetEventSlim(false))
                {
                    var appThread = new Thread(() =>
                    {
                        _app = new App();
                        _app.InitializeComponent();
                        _app.AutoOpenWindow = false;
                        _app.Startup += (x, y) => appReady.Set();
                        _app.Run();
                    });
                    // WPF requires an STA thread; as a background thread it does not keep the
                    // process alive after the host's own threads end.
                    appThread.SetApartmentState(ApartmentState.STA);
                    appThread.IsBackground = true;
                    appThread.Start();
                    appReady.Wait();
                }
            }
            if (Application.Current != null)
            {
                // Copies the host's function table out of unmanaged memory at funcs.
                NativeSide = (NativeFunctions)Marshal.PtrToStructure(new IntPtr(funcs), typeof(NativeFunctions));

                if (NativeSide.IsValid)
                {
                    // Function pointers for these delegates are written into CoTaskMem memory, and
                    // that memory's address goes back to the host as a 64-bit integer.
                    _nativeFuncs = new NativeFunctions()
                    {
                        TryGetValue = TryGetValue,
                        SetValue = SetValue
                    };
                    var pointer = Marshal.AllocCoTaskMem(Marshal.SizeOf(_nativeFuncs));
                    Marshal.StructureToPtr(_nativeFuncs, pointer, false);
                    return pointer.ToInt64();
                }
            }

            return 0;
        }
    }
}
