/*
 * Hosts a Blazor web view in a borderless WPF window that works in two modes. In the plain mode it
 * opens near a screen point or docks to a monitor corner, and it has a compact size and an
 * expanded size. In the glass mode it uses a transparent, blurred backdrop, sits centred at the
 * bottom of the anchor window's monitor and is clipped to rounded corners. Most placement math
 * reads the live native window rectangle and the monitor work area in device pixels. It runs some
 * steps again at Background dispatcher priority so that they see the size that queued layout has
 * applied. The window hands close decisions to its AnywhereController when it loses focus.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Copilot;

namespace Launcher;

public partial class AnywhereWindow : Window
{
    /// <summary>
    /// Flags for WindowNative.SetWindowPos, OR-ed together so that a call can keep the current
    /// size, z-order or activation.
    /// </summary>
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoZOrder = 0x0004;
    private const uint SwpNoActivate = 0x0010;

    private readonly AnywhereController anywhere;
    /// <summary>
    /// Chooses between the large and small sizes. Both the plain sizing and PositionGlass read it.
    /// </summary>
    private bool expanded;
    private bool isGlass;
    /// <summary>
    /// Shared by the background colour logic in ApplyTheme and SetGlass. It starts dark to match
    /// the colour set in the constructor.
    /// </summary>
    private bool isDark = true;
    /// <summary>
    /// The window whose monitor PositionGlass centres on. It is zero until ShowAnchoredTo sets it.
    /// </summary>
    private IntPtr anchorWindow;
    /// <summary>
    /// Requested glass height in device-independent units, which PositionGlass scales to pixels.
    /// Example: 300 at 150% scaling becomes 450 pixels.
    /// </summary>
    private double compactHeight = 300;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int value);

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern int SetWindowCompositionAttribute(
        IntPtr hwnd, ref CompositionAttributeData data);

    [DllImport("dwmapi.dll")]
    private static extern int DwmExtendFrameIntoClientArea(
        IntPtr hwnd, ref FrameMargins margins);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateRoundRectRgn(
        int left, int top, int right, int bottom, int width, int height);

    [DllImport("user32.dll")]
    private static extern int SetWindowRgn(
        IntPtr hwnd, IntPtr region, bool redraw);

    /// <summary>
    /// Native handle, set in SourceInitialized. It stays zero before that, and SetGlass and
    /// PositionGlass return early while it is zero.
    /// </summary>
    public IntPtr Handle { get; private set; }

    internal AnywhereWindow(AnywhereController anywhere)
    {
        this.anywhere = anywhere;
        InitializeComponent();
        blazorView.Services = Syrinix.App.Services;
        // Turns off browser accelerator keys so that the web view does not act on them.
        blazorView.BlazorWebViewInitialized += static (_, e) =>
        {
            e.WebView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
        };
        // Queued at Background priority after the web view initialises. The window hides itself if
        // the controller was closed in the meantime, which undoes the Show at the end of the
        // constructor.
        blazorView.BlazorWebViewInitialized += (_, _) => Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            () =>
            {
                if (!this.anywhere.Open)
                {
                    Hide();
                }
            });
        SourceInitialized += (_, _) =>
        {
            Handle = new WindowInteropHelper(this).Handle;
            // Adds bit 128 to the window's style value at index -20 before the window is used.
            SetWindowLong(Handle, -20, GetWindowLong(Handle, -20) | 128);
            var margin = 2;
            WindowNative.DwmSetWindowAttribute(Handle, 33, ref margin, sizeof(int));
        };
        // When focus leaves a visible, open window, the controller decides whether to close it
        // through CloseIfIdle.
        Deactivated += (_, _) =>
        {
            if (IsVisible && this.anywhere.Open)
            {
                this.anywhere.CloseIfIdle();
            }
        };
        Background = new SolidColorBrush(Color.FromRgb(10, 17, 34));
        // Showing the window at once creates the native handle and runs SourceInitialized, so
        // Handle is set when the constructor returns.
        Show();
    }

    internal event Action<bool>? ThemeChanged;

    internal void ShowAt(WindowNative.NativePoint point)
    {
        if (!IsVisible)
        {
            Show();
        }

        // The expanded size is kept. Only the compact mode is reset to 660 by 620.
        if (!expanded)
        {
            Width = 660;
            Height = 620;
        }

        PlaceNear(point);
        Activate();
        WindowNative.SetForegroundWindow(Handle);
        blazorView.WebView?.Focus();
        // Places the window a second time after queued layout has run, so the placement uses the
        // rectangle of the size that was just set.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            () => PlaceNear(point));
    }

    /// <summary>
    /// Puts the window just below and left of the point, flips it above when it would pass the
    /// work-area bottom, and then clamps it 8 pixels inside the work area. Example: with point
    /// (100, 900), height 620 and work-area bottom 1040, y is 922 first, 922+620 exceeds 1032, so y
    /// becomes 900-620-22 = 258.
    /// </summary>
    private void PlaceNear(WindowNative.NativePoint point)
    {
        if (!WindowNative.GetWindowRect(Handle, out var current))
        {
            return;
        }
        var width = current.Width;
        var height = current.Height;
        var display = WindowNative.GetMonitorWorkArea(point);
        var x = point.X - 40;
        var y = point.Y + 22;
        if (y + height > display.Bottom - 8)
        {
            y = point.Y - height - 22;
        }
        x = Math.Max(display.Left + 8, Math.Min(x, display.Right - width - 8));
        y = Math.Max(display.Top + 8, Math.Min(y, display.Bottom - height - 8));
        WindowNative.SetWindowPos(Handle, IntPtr.Zero, x, y, 0, 0, SwpNoSize | SwpNoZOrder);
    }

    /// <summary>
    /// Moves the window to the top-right of the work area around the centre of the given window, 12
    /// pixels in from each edge, without activating it. If that window's rectangle can't be read,
    /// the point stays (0,0).
    /// </summary>
    internal void DockToWindow(IntPtr window)
    {
        if (!WindowNative.GetWindowRect(Handle, out var current))
        {
            return;
        }

        var state = default(WindowNative.NativePoint);
        if (WindowNative.GetWindowRect(window, out var bounds))
        {
            state.X = bounds.Left + bounds.Width / 2;
            state.Y = bounds.Top + bounds.Height / 2;
        }
        var display = WindowNative.GetMonitorWorkArea(state);
        WindowNative.SetWindowPos(
            Handle,
            IntPtr.Zero,
            display.Right - current.Width - 12,
            display.Top + 12,
            0,
            0,
            SwpNoSize | SwpNoZOrder | SwpNoActivate);
    }

    /// <summary>
    /// Does nothing when the value is unchanged. Glass mode re-lays itself out through
    /// PositionGlass, and plain mode resizes and then clamps its position.
    /// </summary>
    internal void SetExpanded(bool value)
    {
        if (expanded == value)
        {
            return;
        }
        expanded = value;
        if (isGlass)
        {
            PositionGlass();
        }
        else
        {
            var point = default(WindowNative.NativePoint);
            if (WindowNative.GetWindowRect(Handle, out var bounds))
            {
                point.X = bounds.Left + bounds.Width / 2;
                point.Y = bounds.Top + bounds.Height / 2;
            }
            var display = WindowNative.GetMonitorWorkArea(point);
            // TransformFromDevice turns work-area pixels into device-independent units. Example:
            // 1920 pixels at 150% gives 1280, minus 24 is 1256, and the Math.Min caps it to 1040.
            var scale = PresentationSource.FromVisual(this)?.CompositionTarget?
                .TransformFromDevice.M11 ?? 1;
            Width = value
                ? Math.Min(1040, (display.Right - display.Left) * scale - 24)
                : 660;
            Height = value
                ? Math.Min(820, (display.Bottom - display.Top) * scale - 24)
                : 620;
            if (!IsVisible)
            {
                return;
            }
            // Clamping waits for the new size to reach the native window. It keeps the current
            // top-left corner unless the window would pass the work area's 8-pixel margin.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
            {
                if (!WindowNative.GetWindowRect(Handle, out var current))
                {
                    return;
                }
                var x = Math.Max(display.Left + 8,
                    Math.Min(current.Left, display.Right - current.Width - 8));
                var y = Math.Max(display.Top + 8,
                    Math.Min(current.Top, display.Bottom - current.Height - 8));
                WindowNative.SetWindowPos(Handle, IntPtr.Zero, x, y, 0, 0,
                    SwpNoSize | SwpNoZOrder | SwpNoActivate);
            });
        }
    }

    /// <summary>
    /// Shows and focuses the window without moving it, unlike ShowAt.
    /// </summary>
    internal void Reveal( )
    {
        if (!IsVisible)
        {
            Show();
        }

        Activate();
        blazorView.WebView?.Focus();
    }

    internal void Conceal( )
    {
        if (IsVisible)
        {
            base.Hide();
        }
    }

    /// <summary>
    /// Queued through the dispatcher rather than run inline, so BeginDrag runs on the window's
    /// thread after the current work finishes.
    /// </summary>
    internal void QueueDrag( )
    {
        Dispatcher.BeginInvoke(BeginDrag);
    }

    /// <summary>
    /// Changes only the WPF background, and only outside glass mode. Glass colours are set by
    /// SetGlass.
    /// </summary>
    internal void ApplyTheme(bool dark)
    {
        Dispatcher.BeginInvoke(() =>
        {
            isDark = dark;
            if (!isGlass)
            {
                Background = new SolidColorBrush(isDark
                    ? Color.FromRgb(10, 17, 34)
                    : Color.FromRgb(247, 249, 252));
            }
        });
    }

    /// <summary>
    /// Records the theme even before the handle exists, but the mode switch needs a handle. It sets
    /// the composition target, the WPF background, the frame margins, the accent policy and the web
    /// view background so that all of them agree. ThemeChanged fires only when the glass state
    /// actually flips.
    /// </summary>
    internal void SetGlass(bool value, bool dark)
    {
        isDark = dark;
        if (Handle == IntPtr.Zero)
        {
            return;
        }

        var changed = isGlass != value;
        isGlass = value;
        var source = HwndSource.FromHwnd(Handle);
        if (source?.CompositionTarget is { } target)
        {
            target.BackgroundColor = value
                ? System.Windows.Media.Colors.Transparent
                : isDark ? Color.FromRgb(10, 17, 34) : Color.FromRgb(247, 249, 252);
        }
        Background = value
            ? Brushes.Transparent
            : new SolidColorBrush(isDark
                ? Color.FromRgb(10, 17, 34)
                : Color.FromRgb(247, 249, 252));

        // Margins of -1 cover the whole window when glass is on. The default all-zero value is
        // passed when it is off.
        var margin = value
            ? new FrameMargins { Left = -1, Top = -1, Right = -1, Bottom = -1 }
            : default;
        DwmExtendFrameIntoClientArea(Handle, ref margin);

        var data = new AccentPolicy
        {
            AccentState = value ? 3 : 0
        };
        // The accent struct is copied into unmanaged memory for the native call. The finally block
        // frees that memory even if the call throws.
        var size = Marshal.SizeOf(data);
        var pointer = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(data, pointer, false);
            var attributes = new CompositionAttributeData
            {
                Attribute = 19,
                Data = pointer,
                DataSize = size
            };
            SetWindowCompositionAttribute(Handle, ref attributes);
        }
        finally
        {
            Marshal.FreeHGlobal(pointer);
        }

        if (blazorView.WebView is { } webView)
        {
            webView.DefaultBackgroundColor = value
                ? System.Drawing.Color.Transparent
                : isDark ? System.Drawing.Color.FromArgb(10, 17, 34) : System.Drawing.Color.FromArgb(247, 249, 252);
        }

        // Leaving glass clears the rounded clipping region set by PositionGlass.
        if (!value)
        {
            SetWindowRgn(Handle, IntPtr.Zero, true);
        }

        if (changed)
        {
            ThemeChanged?.Invoke(value);
        }
    }

    internal bool IsGlass => isGlass;

    /// <summary>
    /// SetGlass must run before PositionGlass, which returns early unless isGlass is set. The
    /// second PositionGlass at Background priority repeats the layout once queued work has run.
    /// </summary>
    internal void ShowAnchoredTo(IntPtr anchor, bool dark)
    {
        if (!IsVisible)
        {
            Show();
        }

        SetGlass(true, dark);
        this.anchorWindow = anchor;
        PositionGlass();
        Activate();
        WindowNative.SetForegroundWindow(Handle);
        blazorView.WebView?.Focus();
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            PositionGlass);
    }

    /// <summary>
    /// Ignored outside glass mode. Otherwise it stores the height and lays the window out again.
    /// </summary>
    internal void SetContentHeight(double value)
    {
        if (!isGlass)
        {
            return;
        }
        compactHeight = value;
        PositionGlass();
    }

    private void PositionGlass()
    {
        if (!isGlass || Handle == IntPtr.Zero)
        {
            return;
        }

        var point = default(WindowNative.NativePoint);
        if (WindowNative.GetWindowRect(anchorWindow, out var bounds))
        {
            point.X = bounds.Left + bounds.Width / 2;
            point.Y = bounds.Top + bounds.Height / 2;
        }
        var display = WindowNative.GetMonitorWorkArea(point);
        // TransformToDevice scales device-independent sizes up to pixels. Example: at 150%, the
        // expanded width of 1040 becomes 1560 pixels, which is then capped by the work-area width
        // minus 24.
        var scale = PresentationSource.FromVisual(this)?.CompositionTarget?
            .TransformToDevice.M11 ?? 1;
        var availableWidth = display.Right - display.Left - 24;
        var availableHeight = display.Bottom - display.Top - 24;
        var pixelWidth = Math.Min(availableWidth,
            (int)Math.Round((expanded ? 1040 : 812) * scale));
        // Height stays between 120 and 860 units after scaling, and also within the work area less
        // 24. Example: at scale 1.5 the range is 180 to 1290 pixels.
        var pixelHeight = Math.Clamp((int)Math.Round(compactHeight * scale),
            (int)(120 * scale), Math.Min(availableHeight, (int)(860 * scale)));
        var left = display.Left + (display.Right - display.Left - pixelWidth) / 2;
        // The window is centred horizontally and sits 12 scaled units above the work-area bottom.
        var top = display.Bottom - pixelHeight - (int)(12 * scale);
        WindowNative.SetWindowPos(Handle, IntPtr.Zero, left, top, pixelWidth, pixelHeight,
            SwpNoZOrder | SwpNoActivate);

        var corner = (int)Math.Round(40 * scale);
        // Clips the window to a rounded rectangle whose corner size grows with the scale. The
        // extra pixel on each edge covers the full window.
        SetWindowRgn(Handle, CreateRoundRectRgn(0, 0, pixelWidth + 1, pixelHeight + 1, corner, corner), true);
    }

    private void BeginDrag()
    {
        // Releases the mouse capture before sending message 161 with wParam 2 to this window.
        ReleaseCapture();
        SendMessage(Handle, 161, new IntPtr(2), IntPtr.Zero);
    }

    /// <summary>
    /// Marshalled as the payload of SetWindowCompositionAttribute. Only AccentState is set, and the
    /// other fields stay zero.
    /// </summary>
    private struct AccentPolicy
    {
        public int AccentState;
        public int AccentFlags;
        public int GradientColor;
        public int AnimationId;
    }

    private struct FrameMargins
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Field order matters because the struct is passed by reference to the native call.
    /// </summary>
    private struct CompositionAttributeData
    {
        public int Attribute;
        public IntPtr Data;
        public int DataSize;
    }
}
