/*
 * Hosts a Blazor web view in a WPF window and manages its chrome: it restores the saved size and
 * maximized state, saves them again on close, and matches the background and title bar to a dark
 * or light theme. When the MinimizeToTray setting is on, minimizing or closing hides the window
 * behind a notification-area icon that is built on first use, and only that icon's exit item
 * really closes the window. Static helpers run file dialogs, saves and confirmations on the UI
 * thread through the window held in Current, which also owns each dialog.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Resources;
using System.Windows.Forms;
using Microsoft.Win32;
using Syrinix.Services;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace Syrinix;

public partial class MainWindow
{   
    /// <summary>
    /// Set by the constructor; the static helpers return default results while it is null.
    /// </summary>
    public static MainWindow? Current { get; private set; }
    readonly SettingsService settings;
    bool isDark;
    NotifyIcon? trayIcon;
    /// <summary>Set by the tray menu's exit, so that close is not turned into a hide.</summary>
    bool exiting;
    /// <summary>
    /// Last state other than minimized, so restoring from the tray or saving at close sees
    /// Maximized or Normal rather than Minimized.
    /// </summary>
    WindowState restoreState = WindowState.Normal;
    
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint handle, int attr, ref int value, int size);
    
    public MainWindow(SettingsService cfg, bool startDark)
    {
        Current = this;
        settings = cfg;
        InitializeComponent();
        webView.Services = App.Services;
        // With browser accelerator keys off, WebView2 does not handle its built-in browser
        // shortcuts.
        webView.BlazorWebViewInitialized += (_, e) =>
            e.WebView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;

        isDark = startDark;
        Background = new SolidColorBrush(startDark
            ? System.Windows.Media.Color.FromRgb(7, 7, 8)
            : System.Windows.Media.Color.FromRgb(246, 245, 243));

        // Saved sizes are used only if both are in range; a saved width of 500, for example, fails
        // and the default size stays.
        if (cfg.Value.WindowWidth is > 600 and < 10000
            && cfg.Value.WindowHeight is > 400 and < 10000)
        {
            Width = cfg.Value.WindowWidth!.Value;
            Height = cfg.Value.WindowHeight!.Value;
        }

        if (cfg.Value.WindowMaximized)
            WindowState = restoreState = WindowState.Maximized;

        // The window handle exists only from SourceInitialized on, so the title bar is themed
        // here; earlier UpdateTitleBar calls return early.
        SourceInitialized += (_, _) => UpdateTitleBar();
        StateChanged += (_, _) =>
        {
            if (WindowState != WindowState.Minimized)
            {
                restoreState = WindowState;
                return;
            }
            if (cfg.Value.MinimizeToTray)
                MinimizeToTray();
        };
        Closing += (_, e) => {
            // With MinimizeToTray set, closing hides the window to the tray; only the tray menu's exit closes it.
            if (cfg.Value.MinimizeToTray && !exiting)
            {
                e.Cancel = true;
                MinimizeToTray();
                return;
            }
            // Example: maximized and then minimized leaves restoreState as Maximized, so
            // WindowMaximized is saved as true.
            cfg.Value.WindowMaximized = (WindowState == WindowState.Minimized
                ? restoreState : WindowState) == WindowState.Maximized;
            // When the window is maximized or minimized, its current bounds are not the normal
            // size, so RestoreBounds is used; empty or infinite bounds leave the saved size
            // unchanged.
            Rect b = WindowState == WindowState.Normal
                ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            if (b.Width > 0 && b.Height > 0 && !double.IsInfinity(b.Width))
            {
                cfg.Value.WindowWidth = b.Width;
                cfg.Value.WindowHeight = b.Height;
            }
            cfg.Save();
        };
        Closed += (_, _) =>
        {
            // Hiding and disposing the icon keeps it from staying in the notification area after
            // the window closes.
            if (trayIcon is null) return;
            trayIcon.Visible = false;
            trayIcon.Dispose();
            trayIcon = null;
        };
    }
   
    void MinimizeToTray()
    {
        EnsureTrayIcon();
        trayIcon!.Visible = true;
        Hide();
        // The balloon hint shows once, and the flag is saved at once so it stays off after a
        // restart.
        if (!settings.Value.TrayHintShown)
        {
            trayIcon.ShowBalloonTip(6000, Assets.UiText.bL(), Assets.UiText.bl(),
                ToolTipIcon.Info);
            settings.Value.TrayHintShown = true;
            settings.Save();
        }
    }

    /// <summary>
    /// Dispatcher.Invoke runs the restore synchronously on the UI thread, whatever thread raised
    /// the tray event.
    /// </summary>
    public void Reopen() => Dispatcher.Invoke(RestoreFromTray);

    void EnsureTrayIcon()
    {
        // The icon and its menu are built once and reused; only Visible is toggled afterwards.
        if (trayIcon is not null) return;
        ContextMenuStrip menu = new();
        menu.Items.Add(Assets.UiText.bM(), null!, (_, _) => Reopen());
        menu.Items.Add(new ToolStripSeparator());
        // exiting must be set before Close so the Closing handler lets the close through and saves
        // state.
        menu.Items.Add(Assets.UiText.bm(), null!,
            (_, _) => Dispatcher.Invoke(() => { exiting = true; Close(); }));
        trayIcon = new NotifyIcon
        {
            Icon = LoadTrayIcon(),
            Text = Assets.UiText.bN(),
            ContextMenuStrip = menu
        };
        trayIcon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                Reopen();
            }
        };
        trayIcon.BalloonTipClicked += (_, _) => Reopen();
    }
    
    static System.Drawing.Icon LoadTrayIcon()
    {
        StreamResourceInfo? r = System.Windows.Application.GetResourceStream(
            new Uri(Assets.UiText.bn()));
        // If the resource is missing, the stock application icon is used.
        if (r is null) return System.Drawing.SystemIcons.Application;
        using Stream s = r.Stream;
        return new System.Drawing.Icon(s, SystemInformation.SmallIconSize);
    }

    void RestoreFromTray()
    {
        if (!IsVisible)
            Show();
        if (WindowState == WindowState.Minimized)
            WindowState = restoreState;
        Activate();
        // Setting Topmost and clearing it again raises the window above others without pinning it
        // on top.
        Topmost = true;
        Topmost = false;
        Focus();
        if (trayIcon is not null)
            trayIcon.Visible = false;
    }
    
    public void SetDark(bool value) => Dispatcher.Invoke(() =>
    {
        isDark = value;
        Background = new SolidColorBrush(value
            ? System.Windows.Media.Color.FromRgb(7, 7, 8)
            : System.Windows.Media.Color.FromRgb(246, 245, 243));
        UpdateTitleBar();
    });
    
    void UpdateTitleBar()
    {
        nint h = new WindowInteropHelper(this).Handle;
        if (h == nint.Zero) return;
        int v = isDark ? 1 : 0;
        // If setting attribute 20 returns nonzero, attribute 19 is tried with the same value.
        if (DwmSetWindowAttribute(h, 20, ref v, sizeof(int)) != 0)
            DwmSetWindowAttribute(h, 19, ref v, sizeof(int));
        // DWM colours are 0x00BBGGRR, so these match the backgrounds: 0x080707 is RGB (7,7,8) and
        // 0xF3F5F6 is (246,245,243).
        v = isDark ? 0x080707 : 0xF3F5F6;
        DwmSetWindowAttribute(h, 35, ref v, sizeof(int));
        // On builds before 22000, a loaded window in Normal state has its width changed by one and
        // then set back, so it is laid out again.
        if (System.Environment.OSVersion.Version.Build < 22000
            && IsLoaded && WindowState == WindowState.Normal)
        {
            Width += 1;
            Width -= 1;
        }
    }
    
    /// <summary>
    /// With no window, the task completes at once with default(T), which is null for the dialogs
    /// and false for ConfirmAsync; Background priority lets pending UI work run first.
    /// </summary>
    static Task<T?> InvokeOnUi<T>(Func<T?> show)
    {
        var w = Current;
        return w is null ? Task.FromResult(default(T))
            : w.Dispatcher.InvokeAsync(show,
                System.Windows.Threading.DispatcherPriority.Background).Task;
    }
    
    public static Task<string[]?> PickFilesAsync(string filter) =>
        InvokeOnUi(() =>
        {
            OpenFileDialog d = new()
            {
                Multiselect = true,
                Filter = filter
            };
            return d.ShowDialog(Current) == true ? d.FileNames : null;
        });
    
    public static Task<string?> PickFolderAsync(
        string title = "Add a folder to your knowledge",
        string? initial = null) => InvokeOnUi(() =>
    {
        OpenFolderDialog d = new()
        {
            Title = title
        };
        if (initial is not null && System.IO.Directory.Exists(initial))
            d.InitialDirectory = initial;
        return d.ShowDialog(Current) == true ? d.FolderName : null;
    });
    
    public static Task<string?> SaveTextAsync(string fileName, string filter,
        Func<string, string> content) => InvokeOnUi(() =>
    {
        SaveFileDialog d = new()
        {
            FileName = fileName,
            Filter = filter,
            AddExtension = true
        };
        if (d.ShowDialog(Current) != true) return null;
        // content gets the chosen extension in lowercase, so "notes.MD" gives ".md"; the result is
        // null on cancel, and write errors fault the task.
        File.WriteAllText(d.FileName,
            content(Path.GetExtension(d.FileName).ToLowerInvariant()));
        return d.FileName;
    });
    
    public static Task<string?> SaveBytesAsync(string fileName, string filter,
        Func<string, byte[]> content) => InvokeOnUi(() =>
    {
        SaveFileDialog d = new()
        {
            FileName = fileName,
            Filter = filter,
            AddExtension = true
        };
        if (d.ShowDialog(Current) != true) return null;
        File.WriteAllBytes(d.FileName,
            content(Path.GetExtension(d.FileName).ToLowerInvariant()));
        return d.FileName;
    });
    
    /// <summary>
    /// Only Yes gives true; No, closing the box, or having no window gives false.
    /// </summary>
    public static async Task<bool> ConfirmAsync(string text) =>
        await InvokeOnUi(() => MessageBox.Show(
                Current, text, Assets.UiText.al(),
                MessageBoxButton.YesNo, MessageBoxImage.Warning)
            == MessageBoxResult.Yes) == true;
}
