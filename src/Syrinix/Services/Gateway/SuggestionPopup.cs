/*
 * Shows a topmost, non-activating bar window that presents one Analysis and its suggestions, and
 * reports the user's picks through events. ShowFor stores the analysis, hint and theme, shows the
 * window and calls SetState. SetState rebuilds the whole content tree for the Compact, Expanded or
 * Docked layout, clips the window to a rounded region and centres it at the bottom of the monitor
 * work area. Three dispatcher timers turn mouse hover into state changes: expand on hover,
 * collapse after leaving, and dock when idle. Hide fades the window out and hides it natively only
 * if no new state was set during the fade.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Controls;
using Border = System.Windows.Controls.Border;
using Syrinix.Services.Anywhere;
using Assets;
using Copilot;

namespace Syrinix.Services.Gateway;

// 操作按钮条:轻量自绘按钮(无系统边框/阴影)+ 收起/关闭
internal sealed class SuggestionPopup : Window
{
    /// <summary>
    /// GetWindowLong and SetWindowLong are used as a read-modify-write pair on the extended window
    /// style in OnSourceInitialized.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hwnd, int index, int value);

    /// <summary>
    /// Used only by EnableBlur, with the struct marshalled into unmanaged memory and passed through
    /// CompositionAttributeData.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int SetWindowCompositionAttribute(nint hwnd, ref CompositionAttributeData data);

    /// <summary>
    /// The returned region handle is handed straight to SetWindowRgn in ApplyRoundRegion, which
    /// gives the system ownership of it once the call succeeds.
    /// </summary>
    [DllImport("gdi32.dll")]
    private static extern nint CreateRoundRectRgn(int left, int top, int right, int bottom, int widthEllipse, int heightEllipse);

    [DllImport("user32.dll")]
    private static extern int SetWindowRgn(nint hwnd, nint region, bool redraw);
    private readonly Border _chrome = new Border();
    private readonly ContentControl _content = new ContentControl();
    /// <summary>
    /// Shared by every layout as the chrome's render transform, so ShowFor's slide-in animation
    /// moves whatever content is current.
    /// </summary>
    private readonly TranslateTransform _slide = new TranslateTransform();
    /// <summary>
    /// In Compact state this timer docks the bar rather than hiding it. ShowFor resets it to 16 s,
    /// and OnCollapseTimerTick shortens it to 12 s after an expanded bar collapses.
    /// </summary>
    private readonly DispatcherTimer _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(16) };
    /// <summary>
    /// Hover delay before Compact or Docked turns into Expanded. It keeps ticking while the pointer
    /// rests on the compact primary button.
    /// </summary>
    private readonly DispatcherTimer _expandTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(650) };
    /// <summary>
    /// Delay after the pointer leaves an expanded bar before it falls back to Compact.
    /// </summary>
    private readonly DispatcherTimer _collapseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(650) };
    /// <summary>
    /// Set only while the compact layout is built, and cleared by the other builders.
    /// OnExpandTimerTick reads it so that resting on the main suggestion does not expand the bar.
    /// </summary>
    private Button? _primaryButton;
    /// <summary>
    /// Starts as Hidden, the enum's first value, until ShowFor runs.
    /// </summary>
    private PopupState _state;
    private bool _dark = true;
    // 系统模糊背景是否启用成功,决定玻璃底色的透明度
    private bool _blurEnabled;
    /// <summary>
    /// Zero until OnSourceInitialized. ApplyRoundRegion and EnableBlur depend on it being set.
    /// </summary>
    private nint _hwnd;
    /// <summary>
    /// Footer text shown only in the expanded layout. It is replaced on each ShowFor call.
    /// </summary>
    private string _hint = UiText.Empty;
    /// <summary>
    /// Kept in a field because ApplyRoundRegion needs the same radius the chrome Border uses. This
    /// keeps the native clip and the drawn corners in step.
    /// </summary>
    private double _cornerRadius = 22;
    /// <summary>
    /// These brushes are replaced by ApplyTheme and read when elements are built. Elements that
    /// already exist keep their old brushes until SetState rebuilds the content.
    /// </summary>
    private Brush _textBrush = Brushes.White;
    private Brush _subTextBrush = Brushes.Gray;
    private Brush _mutedBrush = Brushes.Gray;
    private Brush _chipBrush = Brushes.Transparent;
    private Brush _hoverBrush = Brushes.Transparent;
    private Brush _strokeBrush = Brushes.Gray;
    private static readonly Color AccentStart = Color.FromRgb(229, 55, 12);
    private static readonly Color AccentEnd = Color.FromRgb(255, 89, 38);
    /// <summary>
    /// The accent gradient is built once and shared by badges, the docked pill, the first card icon
    /// and quick-action glyphs. It does not change with the theme.
    /// </summary>
    private readonly Brush _accentBrush = new LinearGradientBrush(AccentStart, AccentEnd, 30);
    private static readonly FontFamily TextFont = new FontFamily(UiText.TextFontFamily());
    private static readonly FontFamily SymbolFont = new FontFamily(UiText.SymbolFontFamily());
    /// <summary>
    /// The analysis currently on screen. ShowFor compares it by reference to decide whether an
    /// expanded bar may stay expanded.
    /// </summary>
    public Analysis? Analysis { get; private set; }
    /// <summary>
    /// Raised by Choose after the bar has started to hide. It fires for cards, quick chips and the
    /// compact primary button.
    /// </summary>
    public event Action<Analysis, Suggestion>? SuggestionChosen;
    /// <summary>
    /// Carries one of the three footer action keys from UiText together with the current analysis.
    /// </summary>
    public event Action<Analysis, string>? ActionRequested;
    public event Action<Analysis>? Dismissed;
    public event Action? CloseRequested;

    /// <summary>
    /// The window is borderless, transparent, topmost and not shown in the taskbar. It starts 20000
    /// pixels off-screen so that nothing flashes before PositionNearTarget moves it. SizeToContent
    /// lets each rebuilt layout set the window size, which raises SizeChanged and re-clips and
    /// re-places the window.
    /// </summary>
    public SuggestionPopup()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        Title = UiText.ActionBarTitle();
        Left = -20000;
        Top = -20000;
        UseLayoutRounding = true;
        _chrome.Child = _content;
        _chrome.BorderThickness = new Thickness(1);
        _chrome.RenderTransform = _slide;
        Content = _chrome;
        // Display formatting is inherited by every TextBlock in the bar.
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        // Native setup needs the window handle, so it waits for SourceInitialized instead of
        // running in the constructor.
        SourceInitialized += OnSourceInitialized;
        SizeChanged += OnSizeChanged;
        _hideTimer.Tick += OnHideTimerTick;
        _expandTimer.Tick += OnExpandTimerTick;
        _collapseTimer.Tick += OnCollapseTimerTick;
        MouseEnter += OnMouseEnterBar;
        MouseLeave += OnMouseLeaveBar;
    }

    /// <summary>
    /// Copies an AccentPolicy into unmanaged memory and passes it to SetWindowCompositionAttribute.
    /// It returns true only if that call reports success. Any exception also yields false, which
    /// makes ApplyTheme use a nearly opaque background.
    /// </summary>
    private bool EnableBlur()
    {
        try
        {
            var policy = new AccentPolicy { AccentState = 3 };
            var size = Marshal.SizeOf<AccentPolicy>();
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                // The buffer is freed in the finally block below whether the native call succeeds
                // or throws.
                Marshal.StructureToPtr(policy, buffer, fDeleteOld: false);
                var data = new CompositionAttributeData { AttributeKind = 19, Data = buffer, DataSize = size };
                return SetWindowCompositionAttribute(_hwnd, ref data) != 0;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Clips the native window to a rounded rectangle that matches the chrome, converting
    /// device-independent units to device pixels with the DPI scale. For example, at 150% a
    /// 300.4-wide bar with radius 22 gives width ceil(450.6) = 451, region right 452 and ellipse
    /// diameter 66. It does nothing before the handle exists or before the first layout.
    /// </summary>
    private void ApplyRoundRegion()
    {
        if (_hwnd == IntPtr.Zero || ActualWidth < 1) return;
        var scale = (double)(PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1);
        var width = (int)Math.Ceiling(ActualWidth * scale);
        var height = (int)Math.Ceiling(ActualHeight * scale);
        var cornerDiameter = (int)Math.Round(_cornerRadius * 2 * scale);
        SetWindowRgn(_hwnd, CreateRoundRectRgn(0, 0, width + 1, height + 1, cornerDiameter, cornerDiameter), true);
    }

    /// <summary>
    /// The glass alpha depends on _blurEnabled: 180 for dark and 168 for light when blur is on,
    /// otherwise 242. The second gradient stop adds 14 (dark) or 10 (light) and is capped at 255,
    /// so 242 + 14 = 256 becomes 255. OnSourceInitialized calls this again once the blur result is
    /// known.
    /// </summary>
    private void ApplyTheme(bool dark)
    {
        _dark = dark;
        // 浅色用白色玻璃,深色用深蓝灰玻璃
        var alpha = (byte)(_blurEnabled ? (dark ? 180 : 168) : 242);
        _chrome.Background = new LinearGradientBrush(dark
                ? Color.FromArgb(alpha, 22, 27, 44)
                : Color.FromArgb(alpha, 255, 255, 255),
            dark
                ? Color.FromArgb((byte)Math.Min(255, alpha + 14), 12, 16, 28)
                : Color.FromArgb((byte)Math.Min(255, alpha + 10), 241, 244, 251), 90);
        _chrome.BorderBrush = new LinearGradientBrush(dark
                ? Color.FromArgb(85, 255, 255, 255)
                : Color.FromArgb(255, 255, 255, 255),
            dark ? Color.FromArgb(20, 255, 255, 255) : Color.FromArgb(85, 154, 166, 192), 90);
        _textBrush = new SolidColorBrush(dark ? Color.FromRgb(242, 244, 250) : Color.FromRgb(18, 22, 34));
        _subTextBrush = new SolidColorBrush(dark ? Color.FromRgb(169, 178, 198) : Color.FromRgb(76, 85, 104));
        _mutedBrush = new SolidColorBrush(dark ? Color.FromRgb(125, 135, 156) : Color.FromRgb(119, 128, 146));
        _chipBrush = new SolidColorBrush(dark ? Color.FromArgb(22, 255, 255, 255) : Color.FromArgb(140, 255, 255, 255));
        _hoverBrush = new SolidColorBrush(dark ? Color.FromArgb(44, 255, 255, 255) : Color.FromArgb(230, 255, 255, 255));
        _strokeBrush = new SolidColorBrush(dark ? Color.FromArgb(34, 255, 255, 255) : Color.FromArgb(48, 64, 74, 96));
    }

    /// <summary>
    /// Maps a suggestion kind to a symbol-font glyph by comparing against UiText keys in order.
    /// KindKey06 and any unmatched or null kind give the default icon.
    /// </summary>
    private static string KindIcon(string? kind)
    {
        if (kind == UiText.KindKey01()) return UiText.KindIcon01();
        if (kind == UiText.KindKey02()) return UiText.KindIcon02();
        if (kind == UiText.KindKey03()) return UiText.KindIcon03();
        if (kind == UiText.KindKey04()) return UiText.KindIcon04();
        if (kind == UiText.KindKey05()) return UiText.KindIcon05();
        if (kind == UiText.KindKey06()) return UiText.KindIconDefault();
        if (kind == UiText.KindKey07()) return UiText.KindIcon06();
        if (kind == UiText.KindKey08()) return UiText.KindIcon07();
        if (kind == UiText.KindKey09()) return UiText.KindIcon08();
        if (kind == UiText.KindKey10()) return UiText.KindIcon09();
        if (kind == UiText.KindKey11()) return UiText.KindIcon10();
        if (kind == UiText.KindKey12()) return UiText.KindIcon11();
        if (kind == UiText.KindKey13()) return UiText.KindIcon12();
        if (kind == UiText.KindKey14()) return UiText.KindIcon13();
        if (kind == UiText.KindKey15()) return UiText.KindIcon14();
        if (kind == UiText.KindKey16()) return UiText.KindIcon15();
        if (kind == UiText.KindKey17()) return UiText.KindIcon16();
        if (kind == UiText.KindKey18()) return UiText.KindIcon17();
        return UiText.KindIconDefault();
    }

    /// <summary>
    /// With wrap on, the height is capped to about the given number of lines at a 1.4 line height,
    /// and the overflow is trimmed with an ellipsis. For example, 13.2 pt over 2 lines gives a
    /// MaxHeight of 13.2 × 1.4 × 2 = 36.96.
    /// </summary>
    private TextBlock Text(string text, double size, Brush brush, FontWeight? weight = null, bool wrap = false, int lines = 1)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = size,
            Foreground = brush,
            FontWeight = weight ?? FontWeights.Normal,
            FontFamily = TextFont,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            MaxHeight = wrap ? size * 1.4 * (double)lines : double.PositiveInfinity
        };
    }

    private static TextBlock Glyph(string text, double size, Brush brush)
    {
        return new TextBlock
        {
            Text = text,
            FontFamily = SymbolFont,
            FontSize = size,
            Foreground = brush,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Builds a fresh borderless template for each button. Background, border and padding are
    /// template-bound, so the hover handlers in FlatButton can swap Background directly.
    /// </summary>
    private static ControlTemplate ButtonTemplate(double radius)
    {
        var controlTemplate = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, new TemplateBindingExtension(HorizontalContentAlignmentProperty));
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        controlTemplate.VisualTree = border;
        return controlTemplate;
    }

    /// <summary>
    /// Wraps the content in a templated button that swaps between its resting background and
    /// hoverBg (or the theme hover brush) on mouse enter and leave. Focusable is false so that
    /// clicking does not take keyboard focus into the bar. The stroke brush is captured at creation
    /// time.
    /// </summary>
    private Button FlatButton(UIElement content, Action onClick, double radius = 12, Thickness? padding = null, Brush? bg = null, Brush? hoverBg = null, string? tip = null, bool stroke = false)
    {
        Brush background = bg ?? Brushes.Transparent;
        var button = new Button
        {
            Content = content,
            Background = background,
            BorderThickness = new Thickness(stroke ? 1 : 0),
            BorderBrush = _strokeBrush,
            Padding = padding ?? new Thickness(8, 6, 8, 6),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Cursor = System.Windows.Input.Cursors.Hand,
            Focusable = false,
            Template = ButtonTemplate(radius),
            ToolTip = tip
        };
        button.MouseEnter += delegate { button.Background = hoverBg ?? _hoverBrush; };
        button.MouseLeave += delegate { button.Background = background; };
        button.Click += delegate { onClick(); };
        return button;
    }

    /// <summary>
    /// A 28×28 glyph button with no padding, used for close, collapse and close-all.
    /// </summary>
    private Button IconButton(string glyph, string tip, Action onClick)
    {
        return ActionExtensions.Apply(FlatButton(Glyph(glyph, 11, _subTextBrush), onClick, 10, new Thickness(0), null, null, tip), button =>
        {
            button.Width = 28;
            button.Height = 28;
        });
    }

    /// <summary>
    /// Passes the current theme flag and busy state to the shared logo factory. Callers pass busy
    /// as true when any suggestion in the analysis is running.
    /// </summary>
    private FrameworkElement Logo(double size, bool busy)
    {
        return ImageLoader.CreateLogoElement(size, _dark, busy);
    }

    private Border Badge(string text, bool accent)
    {
        return new Border
        {
            Background = accent ? _accentBrush : _chipBrush,
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(7, 1, 7, 2),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = Text(text, 10.5, accent ? Brushes.White : _subTextBrush, FontWeights.SemiBold)
        };
    }

    private Border Chip(string label, string text)
    {
        var stackPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        stackPanel.Children.Add(ActionExtensions.Apply(Glyph(label, 10.5, _subTextBrush), textBlock => textBlock.Margin = new Thickness(0, 1, 6, 0)));
        stackPanel.Children.Add(Text(text, 11.5, _subTextBrush));
        return new Border
        {
            Background = _chipBrush,
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 3, 9, 4),
            Margin = new Thickness(0, 0, 6, 6),
            BorderBrush = _strokeBrush,
            BorderThickness = new Thickness(1),
            Child = stackPanel
        };
    }

    /// <summary>
    /// Status checks compare against UiText status strings. A suggestion counts as ready only if it
    /// is also Prepared.
    /// </summary>
    private static bool IsRunning(Suggestion suggestion)
    {
        return suggestion.Status == UiText.StatusRunning();
    }

    private static bool IsReady(Suggestion suggestion)
    {
        return suggestion.Prepared && suggestion.Status == UiText.StatusReady();
    }

    /// <summary>
    /// The state is stored first, so Hidden or any other value sticks even when there is no
    /// analysis to build. Otherwise the corner radius, padding and content are rebuilt for the
    /// state. UpdateLayout must run before ApplyRoundRegion and PositionNearTarget so that both
    /// read the new ActualWidth and ActualHeight.
    /// </summary>
    private void SetState(PopupState state)
    {
        _state = state;
        if (!(Analysis is { } analysis)) return;
        _cornerRadius = state switch
        {
            PopupState.Compact => 22,
            PopupState.Docked => 9,
            _ => 20
        };
        _chrome.CornerRadius = new CornerRadius(_cornerRadius);
        _chrome.Padding = state switch
        {
            PopupState.Compact => new Thickness(8, 6, 8, 6),
            PopupState.Docked => new Thickness(0),
            _ => new Thickness(16, 14, 16, 14)
        };
        _content.Content = state switch
        {
            PopupState.Compact => BuildCompact(analysis),
            PopupState.Docked => BuildDocked(analysis),
            _ => BuildExpanded(analysis)
        };
        UpdateLayout();
        ApplyRoundRegion();
        PositionNearTarget();
    }

    /// <summary>
    /// Builds the minimised form: a transparent 180×18 hit area holding a 4-pixel glowing accent
    /// line. Clicking it expands the bar, and hovering over it starts the expand timer through the
    /// window's MouseEnter handler. Its tooltip falls back to the situation text when there is no
    /// top suggestion.
    /// </summary>
    private UIElement BuildDocked(Analysis analysis)
    {
        _primaryButton = null;
        var busy = analysis.All.Any(IsRunning);
        // 最小态:一段扁平发光药丸,鼠标悬停即展开
        var border = new Border
        {
            Width = 180,
            Height = 18,
            Background = Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = UiText.DockedTooltipPrefix() + (analysis.Top?.Title ?? analysis.Situation),
            Child = new Border
            {
                Height = 4,
                Width = 64,
                CornerRadius = new CornerRadius(2),
                Background = _accentBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 3),
                Effect = new DropShadowEffect { Color = AccentEnd, BlurRadius = 10, ShadowDepth = 0, Opacity = 0.8 }
            }
        };
        // 有建议正在执行时,药丸「呼吸加宽」
        if (busy)
        {
            // The animation overrides the 64-pixel width and widens the line from 40 to 120 and
            // back every 0.9 s for as long as this element is shown.
            var pill = (Border)border.Child;
            pill.BeginAnimation(WidthProperty, new DoubleAnimation(40, 120, TimeSpan.FromSeconds(0.9))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            });
        }
        border.MouseLeftButtonUp += OnPillClick;
        return border;
    }

    /// <summary>
    /// The compact row shows the logo, a clickable title for the top suggestion (or the first quick
    /// action), a status badge, at most one fact chip, a "more" button and a close button. With no
    /// suggestion at all, the text shows only the situation and clicking it does nothing.
    /// </summary>
    private UIElement BuildCompact(Analysis analysis)
    {
        // Falls back to the first quick action when the analysis has no top suggestion.
        var top = analysis.Top ?? analysis.Quick.FirstOrDefault();
        var stackPanel = new StackPanel { Orientation = Orientation.Horizontal };
        stackPanel.Children.Add(Logo(28, analysis.All.Any(IsRunning)));
        var textPanel = new StackPanel
        {
            Margin = new Thickness(10, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 420
        };
        if (top != null)
        {
            textPanel.Children.Add(Text(top.Title, 13.5, _textBrush, FontWeights.SemiBold));
            // The second line prefers the situation text and uses the suggestion's reason only
            // when the situation is empty.
            textPanel.Children.Add(Text(analysis.Situation.Length > 0 ? analysis.Situation : top.Why, 11.2, _subTextBrush));
        }
        else
        {
            textPanel.Children.Add(Text(analysis.Situation, 13, _textBrush, FontWeights.Medium));
        }
        // 文字按钮
        var button = FlatButton(textPanel, delegate
        {
            if (top != null)
            {
                Choose(analysis, top);
            }
        }, 14, new Thickness(0, 2, 6, 2), null, null, top == null ? null : UiText.ApplyTooltipPrefix() + top.Title);
        _primaryButton = button;
        stackPanel.Children.Add(button);
        // 状态徽标
        if (top is not null && IsReady(top))
        {
            stackPanel.Children.Add(Badge(UiText.StatusReady(), true));
        }
        else if (top is not null && IsRunning(top))
        {
            stackPanel.Children.Add(Badge(UiText.RunningBadge(), false));
        }
        // 最多再显示 1 个事实标签
        var deep = analysis.Context.Deep;
        var text = deep != null ? deep.Facts.Chips(deep).FirstOrDefault() : null;
        if (text is not null)
        {
            stackPanel.Children.Add(Badge(NativeMethods.CollapseAndTruncate(text, 38), false));
        }
        // Counts every remaining entry beyond the one shown. For example, 3 suggestions and 2
        // quick actions give 4 more. With no suggestions and 2 quick actions it gives 1, and the
        // button appears only when the count is positive.
        var items = analysis.Suggestions.Count - 1 + analysis.Quick.Count;
        if (items > 0)
        {
            var morePanel = new StackPanel { Orientation = Orientation.Horizontal };
            morePanel.Children.Add(Text(UiText.MoreCountPrefix() + $"{items}", 12, _subTextBrush, FontWeights.SemiBold));
            morePanel.Children.Add(ActionExtensions.Apply(Glyph(UiText.MoreGlyph(), 10, _subTextBrush), textBlock => textBlock.Margin = new Thickness(6, 1, 0, 0)));
            stackPanel.Children.Add(ActionExtensions.Apply(FlatButton(morePanel, () => SetState(PopupState.Expanded), 12, new Thickness(10, 5, 10, 5), null, null, UiText.MoreTooltip()), moreButton => moreButton.Margin = new Thickness(6, 0, 0, 0)));
        }
        // Close raises Dismissed for this analysis and then fades the bar out. Close-all in the
        // expanded layout raises CloseRequested instead.
        var closeButton = IconButton(UiText.CloseGlyph(), UiText.CloseTooltip(), delegate
        {
            Dismissed?.Invoke(analysis);
            Hide();
        });
        closeButton.Margin = new Thickness(2, 0, 0, 0);
        stackPanel.Children.Add(closeButton);
        return stackPanel;
    }

    /// <summary>
    /// Builds a fixed 780-wide panel with these parts: a header (logo, app label, situation, and
    /// close-all, collapse and close buttons), optional fact chips, up to four suggestion cards,
    /// quick-action chips, and a footer with a summary button, two action buttons and the hint
    /// text.
    /// </summary>
    private UIElement BuildExpanded(Analysis analysis)
    {
        _primaryButton = null;
        var stackPanel = new StackPanel { Width = 780 };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(Logo(34, analysis.All.Any(IsRunning)));
        var titlePanel = new StackPanel
        {
            Margin = new Thickness(12, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        titlePanel.Children.Add(ActionExtensions.Apply(Text(UiText.AppLabelPrefix() + analysis.Context.App.ToUpperInvariant(), 10.5, _mutedBrush, FontWeights.SemiBold), textBlock => textBlock.Margin = new Thickness(0, 0, 0, 2)));
        titlePanel.Children.Add(Text(analysis.Situation.Length > 0 ? analysis.Situation : UiText.NoSituationText(), 14, _textBrush, FontWeights.SemiBold, true, 2));
        Grid.SetColumn(titlePanel, 1);
        grid.Children.Add(titlePanel);
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Top
        };
        actions.Children.Add(IconButton(UiText.CloseAllGlyph(), UiText.CloseAllTooltip(), delegate
        {
            CloseRequested?.Invoke();
            Hide();
        }));
        actions.Children.Add(IconButton(UiText.CollapseGlyph(), UiText.CollapseTooltip(), () => SetState(PopupState.Compact)));
        actions.Children.Add(IconButton(UiText.CloseGlyph(), UiText.CloseTooltip(), delegate
        {
            Dismissed?.Invoke(analysis);
            Hide();
        }));
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);
        stackPanel.Children.Add(grid);
        var deep = analysis.Context.Deep;
        if (deep != null)
        {
            var texts = deep.Facts.Chips(deep);
            if (texts is not null && texts.Count > 0)
            {
                var wrapPanel = new WrapPanel { Margin = new Thickness(46, 10, 0, 0) };
                foreach (var item in texts)
                {
                    // A chip is labelled as a file when the deep context has a file path and the
                    // chip text starts with the file name. Otherwise it is labelled as a fact.
                    wrapPanel.Children.Add(Chip(deep.FilePath != null && item.StartsWith(deep.FileName) ? UiText.FileChipLabel() : UiText.FactChipLabel(), item));
                }

                stackPanel.Children.Add(wrapPanel);
            }
        }
        // At most four cards are shown. A single card gets one full-width column, and two to four
        // cards get two columns.
        var list = analysis.Suggestions.Take(4).ToList();
        if (list.Count > 0)
        {
            stackPanel.Children.Add(SectionHeader(UiText.SuggestionsHeader()));
            var uniformGrid = new System.Windows.Controls.Primitives.UniformGrid
            {
                Columns = ((list.Count == 1) ? 1 : 2)
            };
            var cardIndex = 0;
            foreach (var suggestion in list)
            {
                uniformGrid.Children.Add(BuildCard(analysis, suggestion, ++cardIndex));
            }

            stackPanel.Children.Add(uniformGrid);
        }
        if (analysis.Quick.Count > 0)
        {
            // The header text is chosen in this order: the special file kind first, then a
            // listing, then the generic quick-actions header.
            stackPanel.Children.Add(SectionHeader(deep?.FileKind == UiText.SpecialFileKind() ? UiText.SpecialFileHeader() : (deep?.Facts.Listing ?? false) ? UiText.ListingHeader() : UiText.QuickActionsHeader()));
            var quickPanel = new WrapPanel();
            foreach (var suggestion in analysis.Quick)
            {
                var chipContent = new StackPanel
                {
                    Orientation = Orientation.Horizontal
                };
                chipContent.Children.Add(ActionExtensions.Apply(Glyph(KindIcon(suggestion.Kind), 12, _accentBrush), textBlock => textBlock.Margin = new Thickness(0, 1, 7, 0)));
                chipContent.Children.Add(ActionExtensions.Apply(Text(suggestion.Title, 12.3, _textBrush, FontWeights.Medium), textBlock => textBlock.MaxWidth = 300));
                if (IsReady(suggestion))
                {
                    chipContent.Children.Add(Badge(UiText.StatusReady(), true));
                }

                quickPanel.Children.Add(ActionExtensions.Apply(FlatButton(chipContent, () => Choose(analysis, suggestion), 11, new Thickness(10, 6, 11, 7), _chipBrush, null, suggestion.Why, true), button => button.Margin = new Thickness(0, 0, 6, 6)));
            }
            stackPanel.Children.Add(quickPanel);
        }
        var footer = new Grid
        {
            Margin = new Thickness(0, 10, 0, 0)
        };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        string summary;
        // When profile data is present, the summary names the profile and its formatted row count.
        // Otherwise it picks the listing or the default summary text.
        if (deep?.Profile is { } profile)
        {
            summary = UiText.ProfileSummaryPrefix() + profile.Name + UiText.ProfileRowsLabel() + profile.Rows.ToString(UiText.RowsFormat()) + UiText.ProfileSummarySuffix();
        }
        else
        {
            summary = deep?.Facts.Listing ?? false ? UiText.ListingSummary() : UiText.DefaultSummary();
        }
        var summaryContent = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        summaryContent.Children.Add(ActionExtensions.Apply(Glyph(UiText.KindIcon13(), 12, _subTextBrush), textBlock => textBlock.Margin = new Thickness(2, 1, 9, 0)));
        summaryContent.Children.Add(Text(summary, 12.5, _subTextBrush));
        // The three footer buttons send their own UiText action key through ActionRequested and do
        // not hide the bar themselves.
        var summaryButton = FlatButton(summaryContent, () => ActionRequested?.Invoke(analysis, UiText.SummaryActionKey()), 12, new Thickness(12, 8, 12, 9), _chipBrush, null, UiText.SummaryTooltip(), true);
        footer.Children.Add(summaryButton);
        var secondContent = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        secondContent.Children.Add(ActionExtensions.Apply(Glyph(UiText.KindIcon12(), 12, _textBrush), textBlock => textBlock.Margin = new Thickness(0, 1, 7, 0)));
        secondContent.Children.Add(Text(UiText.SecondActionLabel(), 12.3, _textBrush, FontWeights.Medium));
        var secondButton = ActionExtensions.Apply(FlatButton(secondContent, () => ActionRequested?.Invoke(analysis, UiText.SecondActionKey()), 12, new Thickness(12, 8, 12, 9), _chipBrush, null, UiText.SecondActionTooltip(), true), button => button.Margin = new Thickness(6, 0, 0, 0));
        Grid.SetColumn(secondButton, 1);
        footer.Children.Add(secondButton);
        var thirdContent = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        thirdContent.Children.Add(ActionExtensions.Apply(Glyph(UiText.ThirdActionGlyph(), 12, _textBrush), textBlock => textBlock.Margin = new Thickness(0, 1, 7, 0)));
        thirdContent.Children.Add(Text(UiText.ThirdActionLabel(), 12.3, _textBrush, FontWeights.Medium));
        var thirdButton = ActionExtensions.Apply(FlatButton(thirdContent, () => ActionRequested?.Invoke(analysis, UiText.ThirdActionKey()), 12, new Thickness(12, 8, 12, 9), _chipBrush, null, UiText.ThirdActionTooltip(), true), button => button.Margin = new Thickness(6, 0, 0, 0));
        Grid.SetColumn(thirdButton, 2);
        footer.Children.Add(thirdButton);
        var hintText = ActionExtensions.Apply(Text(_hint, 11, _mutedBrush), hint =>
        {
            hint.Margin = new Thickness(10, 0, 2, 0);
            hint.VerticalAlignment = VerticalAlignment.Center;
            hint.ToolTip = UiText.HintTooltip();
        });
        Grid.SetColumn(hintText, 3);
        footer.Children.Add(hintText);
        stackPanel.Children.Add(footer);
        return stackPanel;
    }

    private TextBlock SectionHeader(string text)
    {
        var result = Text(text, 10.5, _mutedBrush, FontWeights.SemiBold);
        result.Margin = new Thickness(2, 14, 0, 7);
        return result;
    }

    /// <summary>
    /// Builds one clickable suggestion card. It has an icon tile (accent-filled for the first
    /// card), the title with a ready or running badge on the right, the reason, an italic preview
    /// and a confidence bar. Clicking anywhere on the card calls Choose.
    /// </summary>
    private UIElement BuildCard(Analysis analysis, Suggestion suggestion, int index)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var border = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(9),
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        border.Background = ((index == 1) ? _accentBrush : _chipBrush);
        border.Child = Glyph(KindIcon(suggestion.Kind), 13, (index == 1) ? Brushes.White : _accentBrush);
        grid.Children.Add(border);
        var stackPanel = new StackPanel();
        var dockPanel = new DockPanel();
        if (IsReady(suggestion))
        {
            dockPanel.Children.Add(ActionExtensions.Apply(Badge(UiText.StatusReady(), true), badge => DockPanel.SetDock(badge, Dock.Right)));
        }
        else if (IsRunning(suggestion))
        {
            dockPanel.Children.Add(ActionExtensions.Apply(Badge(UiText.RunningBadge(), false), badge => DockPanel.SetDock(badge, Dock.Right)));
        }

        dockPanel.Children.Add(Text(suggestion.Title, 13.2, _textBrush, FontWeights.SemiBold, true, 2));
        stackPanel.Children.Add(dockPanel);
        if (suggestion.Why.Length > 0)
        {
            stackPanel.Children.Add(ActionExtensions.Apply(Text(suggestion.Why, 11.3, _subTextBrush, null, true, 2), textBlock => textBlock.Margin = new Thickness(0, 2, 0, 0)));
        }

        var text = PreviewText(suggestion);
        if (text.Length > 0)
        {
            stackPanel.Children.Add(new Border
            {
                Margin = new Thickness(0, 7, 0, 0),
                Padding = new Thickness(8, 5, 8, 6),
                CornerRadius = new CornerRadius(8),
                Background = _chipBrush,
                Child = ActionExtensions.Apply(Text(text, 11.3, _subTextBrush, null, true, 3), textBlock => textBlock.FontStyle = FontStyles.Italic)
            });
        }

        var grid2 = new Grid
        {
            Margin = new Thickness(0, 8, 0, 0),
            Height = 3,
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 120,
            ToolTip = suggestion.Confidence.ToString(UiText.ConfidenceFormat()) + UiText.ConfidenceSuffix()
        };
        grid2.Children.Add(new Border
        {
            Background = _strokeBrush,
            CornerRadius = new CornerRadius(2)
        });
        // The bar fill is 120 × confidence, clamped to between 0.05 and 1. For example, a
        // confidence of 0.5 gives 60 pixels, and 0 still shows 6 pixels.
        grid2.Children.Add(new Border
        {
            Background = _accentBrush,
            CornerRadius = new CornerRadius(2),
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 120.0 * Math.Clamp(suggestion.Confidence, 0.05, 1.0)
        });
        stackPanel.Children.Add(grid2);
        Grid.SetColumn(stackPanel, 1);
        grid.Children.Add(stackPanel);
        return ActionExtensions.Apply(FlatButton(grid, delegate
        {
            Choose(analysis, suggestion);
        }, 14, new Thickness(12, 10, 12, 11), _chipBrush, null, suggestion.Why, true), button =>
        {
            // Odd-numbered cards sit in the left column of the two-column grid, so only they get a
            // right margin to form the gap.
            button.Margin = new Thickness(0, 0, (index % 2 == 1) ? 6 : 0, 6);
        });
    }

    /// <summary>
    /// Picks the first preview that applies. Unprepared suggestions show nothing. Next comes an
    /// item list (a pending count, or the count plus the first pick or first item), then the last
    /// run's answer, then the result text if the status is ready or running. Text previews are
    /// cleaned and truncated to 220 characters.
    /// </summary>
    private static string PreviewText(Suggestion suggestion)
    {
        if (!suggestion.Prepared)
        {
            return UiText.Empty;
        }

        var items = suggestion.Items;
        if (items is { Items.Count: > 0 })
        {
            if (!items.Finished)
            {
                return $"{items.Items.Count}{UiText.ItemsCountSuffix()}{items.ItemType}{UiText.ItemsPendingSuffix()}";
            }

            return $"{items.Items.Count}{UiText.ItemsCountSuffix()}{items.ItemType}{UiText.ItemsPickPrefix()}{items.Picks.FirstOrDefault()?.Name ?? items.Items[0].Name}";
        }

        var analystRun = suggestion.Runs.LastOrDefault();
        if (analystRun != null && analystRun.Answer is { Length: > 0 })
        {
            return NativeMethods.CollapseAndTruncate(CleanText(analystRun.Answer), 220);
        }

        if (suggestion.Result.Length > 0
            && (suggestion.Status == UiText.StatusReady() || suggestion.Status == UiText.StatusRunning()))
        {
            return NativeMethods.CollapseAndTruncate(CleanText(suggestion.Result), 220);
        }

        return UiText.Empty;
    }

    /// <summary>
    /// Strips every match of the UiText noise pattern and trims the remaining whitespace.
    /// </summary>
    private static string CleanText(string text)
    {
        return Regex.Replace(text, UiText.NoisePattern(), UiText.Empty).Trim();
    }

    /// <summary>
    /// The fade-out starts before subscribers are told. A handler that calls ShowFor therefore
    /// changes the state away from Hidden, and the fade's completion then leaves the window up.
    /// </summary>
    private void Choose(Analysis analysis, Suggestion suggestion)
    {
        Hide();
        SuggestionChosen?.Invoke(analysis, suggestion);
    }

    /// <summary>
    /// Keeps an expanded bar expanded only when the same analysis object is shown again. A new
    /// analysis, or a docked or hidden bar, comes back as Compact. The theme is applied before
    /// SetState because the builders capture the brushes. A hidden bar is shown at opacity 0 and
    /// then faded in: in 120 ms for quick, otherwise over 200 ms with an 18-pixel slide up.
    /// </summary>
    public void ShowFor(Analysis analysis, bool dark, string hint, bool quick = false)
    {
        var sameAnalysis = ReferenceEquals(Analysis, analysis);
        Analysis = analysis;
        _hint = hint;
        if (dark != _dark || !IsLoaded)
        {
            ApplyTheme(dark);
        }

        var wasHidden = !IsVisible || _state == PopupState.Hidden;
        if (wasHidden)
        {
            Opacity = 0;
            Show();
        }

        SetState(_state == PopupState.Expanded && sameAnalysis ? PopupState.Expanded : PopupState.Compact);
        if (wasHidden && quick)
        {
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120)));
        }
        else if (wasHidden)
        {
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
            _slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(18, 0, TimeSpan.FromMilliseconds(260))
            {
                EasingFunction = new CubicEase
                {
                    EasingMode = EasingMode.EaseOut
                }
            });
        }

        // Restores the 16-second interval that a collapse may have shortened. The timer does not
        // run while the pointer is over the bar, because MouseLeave restarts it.
        _hideTimer.Interval = TimeSpan.FromSeconds(16);
        _hideTimer.Stop();
        if (!IsMouseOver)
        {
            _hideTimer.Start();
        }
    }

    /// <summary>
    /// Rebuilds the current layout in place, for example after suggestion statuses change, but only
    /// while the bar is shown.
    /// </summary>
    public void Refresh()
    {
        if (Analysis != null && IsVisible && _state != PopupState.Hidden)
        {
            SetState(_state);
        }
    }

    public void HideIfNotHovered()
    {
        if (!IsMouseOver)
        {
            Hide();
        }
    }

    /// <summary>
    /// Stops all three timers so that none can change state during or after the fade. If the window
    /// is already invisible it only records Hidden. Otherwise it fades from the current opacity to
    /// 0 over 150 ms, and OnFadeOutCompleted hides the native window.
    /// </summary>
    public new void Hide()
    {
        _hideTimer.Stop();
        _expandTimer.Stop();
        _collapseTimer.Stop();
        if (!IsVisible)
        {
            _state = PopupState.Hidden;
            return;
        }

        _state = PopupState.Hidden;
        var doubleAnimation = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(150));
        doubleAnimation.Completed += OnFadeOutCompleted;
        BeginAnimation(OpacityProperty, doubleAnimation);
    }

    /// <summary>
    /// The target window only chooses the monitor. The bar is centred horizontally on that
    /// monitor's work area and placed 12 units above its bottom edge. Work-area pixels are
    /// converted to device-independent units with TransformFromDevice. If GetWindowRect fails, the
    /// point stays at (0, 0), which selects the monitor at that point.
    /// </summary>
    private void PositionNearTarget()
    {
        if (!IsVisible || Analysis == null) return;
        var analysis = Analysis;
        var point = default(WindowNative.NativePoint);
        if (WindowNative.GetWindowRect(analysis.Context.Hwnd, out var rect))
        {
            point.X = rect.Left + rect.Width / 2;
            point.Y = rect.Top + rect.Height / 2;
        }

        var workArea = WindowNative.GetMonitorWorkArea(point);
        var scale = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice.M11 ?? 1;
        Left = (workArea.Left + (workArea.Right - workArea.Left) / 2.0) * (double)scale - ActualWidth / 2;
        Top = workArea.Bottom * (double)scale - ActualHeight - 12;
    }

    /// <summary>
    /// Adds the tool-window (0x80) and no-activate (0x8000000) extended styles to GWL_EXSTYLE
    /// (-20). This keeps the bar out of Alt+Tab and stops it from taking focus when shown.
    /// </summary>
    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        SetWindowLong(_hwnd, -20, GetWindowLong(_hwnd, -20) | 0x80 | 0x8000000);
        // WM_MOUSEACTIVATE:点击时不激活窗口
        System.Windows.Interop.HwndSource.FromHwnd(_hwnd)?.AddHook(delegate (nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            // Returning MA_NOACTIVATE (3) lets the click through to the buttons without activating
            // the window.
            if (msg == 33)
            {
                handled = true;
                return (nint)3;
            }

            return nint.Zero;
        });
        // Blur is attempted once per handle. The theme is then reapplied so the background alpha
        // matches the result.
        _blurEnabled = EnableBlur();
        ApplyTheme(_dark);
    }

    /// <summary>
    /// Each rebuilt layout resizes the window through SizeToContent, so the clip and the position
    /// are redone here as well.
    /// </summary>
    private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        ApplyRoundRegion();
        PositionNearTarget();
    }

    /// <summary>
    /// Fires once. An idle compact bar shrinks to the docked pill, and expanded or docked bars are
    /// left alone.
    /// </summary>
    private void OnHideTimerTick(object? sender, EventArgs e)
    {
        _hideTimer.Stop();
        if (!IsMouseOver && _state == PopupState.Compact)
        {
            SetState(PopupState.Docked);
        }
    }

    /// <summary>
    /// Keeps ticking while the pointer is over the compact primary button, so the bar expands only
    /// after the pointer moves elsewhere on it. The timer stops as soon as the pointer leaves or
    /// the state is no longer Compact or Docked.
    /// </summary>
    private void OnExpandTimerTick(object? sender, EventArgs e)
    {
        if (!IsMouseOver || (_state != PopupState.Compact && _state != PopupState.Docked))
        {
            _expandTimer.Stop();
            return;
        }

        if (_state == PopupState.Compact && _primaryButton?.IsMouseOver == true)
        {
            return;
        }

        _expandTimer.Stop();
        SetState(PopupState.Expanded);
    }

    /// <summary>
    /// After the collapse, the hide timer restarts with a shorter 12-second interval, so the bar
    /// docks sooner than after a fresh ShowFor.
    /// </summary>
    private void OnCollapseTimerTick(object? sender, EventArgs e)
    {
        _collapseTimer.Stop();
        if (!IsMouseOver && _state == PopupState.Expanded)
        {
            SetState(PopupState.Compact);
            _hideTimer.Interval = TimeSpan.FromSeconds(12);
            _hideTimer.Start();
        }
    }

    /// <summary>
    /// Entering the bar cancels any pending collapse or dock and starts the hover-to-expand
    /// countdown.
    /// </summary>
    private void OnMouseEnterBar(object? sender, System.Windows.Input.MouseEventArgs e)
    {
        _collapseTimer.Stop();
        _hideTimer.Stop();
        _expandTimer.Start();
    }

    /// <summary>
    /// Leaving an expanded bar schedules a collapse, and leaving a compact bar restarts the dock
    /// countdown. A docked bar stays as it is.
    /// </summary>
    private void OnMouseLeaveBar(object? sender, System.Windows.Input.MouseEventArgs e)
    {
        _expandTimer.Stop();
        if (_state == PopupState.Expanded)
        {
            _collapseTimer.Start();
        }
        else if (_state == PopupState.Compact)
        {
            _hideTimer.Start();
        }
    }

    private void OnPillClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        SetState(PopupState.Expanded);
    }

    /// <summary>
    /// Checks the state again because ShowFor or SetState may have run during the 150 ms fade. The
    /// native window is hidden only if the bar is still meant to be hidden.
    /// </summary>
    private void OnFadeOutCompleted(object? sender, EventArgs e)
    {
        if (_state == PopupState.Hidden)
        {
            base.Hide();
        }
    }

    /// <summary>
    /// Layout must match the native accent-policy struct that EnableBlur marshals. Only AccentState
    /// is set, and the other fields stay zero.
    /// </summary>
    private struct AccentPolicy
    {
        public int AccentState;
        public int AccentFlags;
        public int GradientColor;
        public int AnimationId;
    }

    /// <summary>
    /// Hidden means the bar is faded out or not shown. Compact is the single-row bar, Expanded is
    /// the full panel, and Docked is the thin pill left after the bar sits idle in Compact.
    /// </summary>
    private enum PopupState
    {
        Hidden,
        Compact,
        Expanded,
        Docked
    }

    /// <summary>
    /// Passed by reference to SetWindowCompositionAttribute. Data points to the unmanaged
    /// AccentPolicy copy, and DataSize holds that copy's size.
    /// </summary>
    private struct CompositionAttributeData
    {
        public int AttributeKind;
        public nint Data;
        public int DataSize;
    }
}
