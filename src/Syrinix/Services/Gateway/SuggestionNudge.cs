using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Syrinix.Services.Anywhere;
using Copilot;

namespace Syrinix.Services.Gateway
{
    // Borderless, topmost popup window. Never activates, so the focused
    // target keeps focus.
    internal sealed class SuggestionNudge : System.Windows.Window
    {
        public Analysis Analysis { get; private set; }
        public CopilotTask Task { get; private set; }
        public event Action<Analysis, Suggestion> ActionChosen;
        public event Action<Analysis> AnalysisDismissed;

        public event Action<CopilotTask, string> TaskNudgeChosen;

        private readonly System.Windows.Controls.StackPanel _stack = new StackPanel();
        private readonly System.Windows.Threading.DispatcherTimer _hideTimer =
            new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(14) };

        private System.Windows.Media.Brush _textPrimary = System.Windows.Media.Brushes.White;
        private System.Windows.Media.Brush _textSecondary = System.Windows.Media.Brushes.Gray;
        private System.Windows.Media.Brush _panel = System.Windows.Media.Brushes.Black;
        private System.Windows.Media.Brush _rowFill = System.Windows.Media.Brushes.DimGray;
        private System.Windows.Media.Brush _frame = System.Windows.Media.Brushes.Gray;
        private readonly System.Windows.Media.Brush _accent = new System.Windows.Media.LinearGradientBrush(
            System.Windows.Media.Color.FromRgb(0xE5, 0x37, 0x0C), System.Windows.Media.Color.FromRgb(0xFF, 0x59, 0x26), 30);
        private bool _lightPopup = true;

        public SuggestionNudge()
        {
            WindowStyle = WindowStyle.None;
            // AllowsTransparency requires WindowStyle None and must be set before the window is
            // first shown.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            Topmost = true;
            ShowActivated = false;          // never steal focus
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.Height;
            Width = 372;
            Title = Assets.UiText.PopupTitle();
            // Start far off-screen so the first Show, which is needed for layout, is never visible
            // at a default position.
            Left = -20000; Top = -20000;

            // The outer margin leaves room for the drop shadow, which would otherwise be clipped
            // at the transparent window's edge.
            Border card = new Border
            {
                CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 10, 10, 10),
                Margin = new Thickness(10),
                Child = _stack,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 18, ShadowDepth = 3, Opacity = 0.35, Direction = 270
                }
            };
            Content = card;

            // The extended styles and the hook need the HWND, which first exists here.
            SourceInitialized += (_, _) =>
            {
                IntPtr h = new WindowInteropHelper(this).Handle;
                // WS_EX_NOACTIVATE + WS_EX_TOOLWINDOW
                int ex = GetWindowLong(h, GWL_EXSTYLE) | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
                SetWindowLong(h, GWL_EXSTYLE, ex);
                // Without this hook a click would still activate the window and take focus from
                // the target.
                HwndSource.FromHwnd(h)?.AddHook((IntPtr hw, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
                {
                    // WM_MOUSEACTIVATE -> MA_NOACTIVATE
                    if (msg == WM_MOUSEACTIVATE) { handled = true; return new IntPtr(MA_NOACTIVATE); }
                    return IntPtr.Zero;
                });
            };

            // The timer keeps repeating. While the pointer is over the popup, a tick does nothing
            // and the check runs again one interval later.
            _hideTimer.Tick += (_, _) => { if (!IsMouseOver) FadeOut(); };
            MouseEnter += (_, _) => _hideTimer.Stop();
            // Leaving restarts the whole interval rather than resuming the remaining time.
            MouseLeave += (_, _) => { _hideTimer.Stop(); _hideTimer.Start(); };
        }

        private void ApplyTheme(bool light)
        {
            _lightPopup = light;
            _textPrimary = new SolidColorBrush(light ? System.Windows.Media.Color.FromRgb(
                238,241,248) : System.Windows.Media.Color.FromRgb(21,24,34));
            _textSecondary = new SolidColorBrush(light ? System.Windows.Media.Color.FromRgb(
                154,163,184) : System.Windows.Media.Color.FromRgb(93,102,120));
            _panel = new SolidColorBrush(light ? System.Windows.Media.Color.FromArgb(247,18,23,38) : System.Windows.Media.Color.FromArgb(250,255,255,255));
            _rowFill = new SolidColorBrush(light ? System.Windows.Media.Color.FromRgb(35,42,62) : System.Windows.Media.Color.FromRgb(238,240,248));
            _frame = new SolidColorBrush(light ? System.Windows.Media.Color.FromRgb(46,54,77) : System.Windows.Media.Color.FromRgb(218,222,234));
            // This relies on Content still being the card set in the constructor.
            Border b = (Border)Content;
            b.Background = _panel;
            b.BorderBrush = _frame;
        }

        /// <summary>
        /// Unmatched kinds, including null, fall back to the fourth action label.
        /// </summary>
        private static string ActionLabel(string kind)
        {
            if (kind == Assets.UiText.SuggestionKind1()) return Assets.UiText.SuggestionAction1();
            if (kind == Assets.UiText.SuggestionKind2()) return Assets.UiText.SuggestionAction2();
            if (kind == Assets.UiText.SuggestionKind3()) return Assets.UiText.SuggestionAction3();
            if (kind == Assets.UiText.SuggestionKind4()) return Assets.UiText.SuggestionAction4();
            if (kind == Assets.UiText.SuggestionKind5()) return Assets.UiText.SuggestionAction5();
            if (kind == Assets.UiText.SuggestionKind6()) return Assets.UiText.SuggestionAction6();
            if (kind == Assets.UiText.SuggestionKind7()) return Assets.UiText.SuggestionAction7();
            if (kind == Assets.UiText.SuggestionKind8()) return Assets.UiText.SuggestionAction8();
            if (kind == Assets.UiText.SuggestionKind9()) return Assets.UiText.SuggestionAction9();
            if (kind == Assets.UiText.SuggestionKind10()) return Assets.UiText.SuggestionAction10();
            if (kind == Assets.UiText.SuggestionKind11()) return Assets.UiText.SuggestionAction11();
            if (kind == Assets.UiText.SuggestionKind12()) return Assets.UiText.SuggestionAction12();
            if (kind == Assets.UiText.SuggestionKind13()) return Assets.UiText.SuggestionAction13();
            if (kind == Assets.UiText.SuggestionKind14()) return Assets.UiText.SuggestionAction14();
            if (kind == Assets.UiText.SuggestionKind15()) return Assets.UiText.SuggestionAction15();
            if (kind == Assets.UiText.SuggestionKind16()) return Assets.UiText.SuggestionAction16();
            return Assets.UiText.SuggestionAction4();
        }

        private TextBlock Txt(string s, double size, Brush fg, FontWeight? w = null, bool wrap = false)
        {
            return new TextBlock
            {
                Text = s,
                FontSize = size,
                Foreground = fg,
                FontWeight = w ?? FontWeights.Normal,
                FontFamily=new FontFamily(Assets.UiText.FontInterface()),
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap
            };
        }

        private Grid Header(string text, string sub, Action onDismiss)
        {
            Grid row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var mark = ImageLoader.CreateLogoElement(24, _lightPopup, false);
            mark.VerticalAlignment = VerticalAlignment.Top;
            row.Children.Add(mark);

            StackPanel title = new StackPanel { Margin = new Thickness(9, 0, 6, 0) };
            title.Children.Add(Txt(text, 12.5, _textPrimary, FontWeights.SemiBold));
            if (!string.IsNullOrEmpty(sub))
            {
                TextBlock s = Txt(sub, 11.5, _textSecondary, null, true);
                // This caps the wrapped subtitle at roughly two lines at this font size.
                s.MaxHeight = 32;
                title.Children.Add(s);
            }
            Grid.SetColumn(title, 1);
            row.Children.Add(title);

            var dismiss = new Button
            {
                Content = new TextBlock { Text = Assets.UiText.Dismiss(), FontFamily = new FontFamily(Assets.UiText.FontMono()), FontSize = 10, Foreground = _textSecondary },
                Width = 24, Height = 24,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Top,
                ToolTip = Assets.UiText.DismissTip(),
                Focusable = false,
                Template = QuietTemplate()
            };
            dismiss.Click += (_, _) => onDismiss();
            Grid.SetColumn(dismiss, 2);
            row.Children.Add(dismiss);
            return row;
        }

        // Rounded template without the standard button chrome or pressed state.
        private static ControlTemplate QuietTemplate()
        {
            ControlTemplate t = new ControlTemplate(typeof(Button));
            FrameworkElementFactory fe = new FrameworkElementFactory(typeof(Border));
            // The border takes the button's Background, so the hover fill set in Row and the
            // accent fill on task buttons show through this template.
            fe.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            fe.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
            fe.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            FrameworkElementFactory cp = new FrameworkElementFactory(typeof(ContentPresenter));
            // Stretch lets a row's grid span the full width, which keeps the ready chip at the
            // right edge.
            cp.SetValue(ContentPresenter.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
            cp.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            fe.AppendChild(cp);
            t.VisualTree = fe;
            return t;
        }

        private Button Row(string iconKind, string label, string note, bool primary, Action onClick)
        {
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            g.Children.Add(new TextBlock
            {
                Text = iconKind,
                FontFamily = new FontFamily(Assets.UiText.FontMono()),
                FontSize = 14,
                Foreground = _accent,
                VerticalAlignment = VerticalAlignment.Center
            });

            StackPanel text = new StackPanel();
            text.Children.Add(Txt(label, 13.0, _textPrimary, FontWeights.Medium));
            if (!string.IsNullOrEmpty(note))
                text.Children.Add(Txt(note, 11.2, _textSecondary));
            Grid.SetColumn(text, 1);
            g.Children.Add(text);

            if (primary)
            {
                Border chip = new Border
                {
                    Background = _accent, CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(6, 1, 6, 2),
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = Txt(Assets.UiText.StatusReady(), 10.5, Brushes.White, FontWeights.SemiBold)
                };
                Grid.SetColumn(chip, 2);
                g.Children.Add(chip);
            }

            Button b = new Button
            {
                Content = g,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(6, 6, 8, 6),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                Cursor = System.Windows.Input.Cursors.Hand, Focusable = false,
                Template = QuietTemplate()
            };
            b.MouseEnter += (_, _) => b.Background = _rowFill;
            b.MouseLeave += (_, _) => b.Background = Brushes.Transparent;
            b.Click += (_, _) => onClick();
            return b;
        }

        public void ShowAnalysis(Analysis a, bool light, string title)
        {
            Analysis = a;
            // Clearing the other mode lets RefreshAnalysis tell that an analysis, not a task, is
            // on screen.
            Task = null;
            // ApplyTheme must run before the rows are built, because Header and Row copy the
            // brushes and logo variant current at build time.
            ApplyTheme(light);
            _stack.Children.Clear();
            _stack.Children.Add(Header(Assets.UiText.SuggestionTitle(), a.Situation, () =>
            {
                FadeOut();
                AnalysisDismissed?.Invoke(a);
            }));

            // At most three suggestions are shown. An empty list leaves only the header and the
            // footer.
            foreach (Suggestion s in a.Suggestions.Take(3))
            {
                // The ready chip appears only for prepared suggestions whose status is one of the
                // two ready values.
                _stack.Children.Add(Row(ActionLabel(s.Kind), s.Title, s.Why,
                    s.Prepared && (s.Status == Assets.UiText.StatusReady() || s.Status == Assets.UiText.StatusPrepared()),
                    () => { FadeOut(); ActionChosen?.Invoke(a, s); }));
            }

            TextBlock t = Txt(title + Assets.UiText.FooterSuffix(), 10.8, _textSecondary);
            t.Margin = new Thickness(6, 6, 0, 0);
            _stack.Children.Add(t);

            PlaceNear(a.Context.Hwnd, 14);
        }

        // Redraws the analysis that is on screen; does nothing while a task is shown or the popup is hidden.
        public void RefreshAnalysis(bool light, string title)
        {
            // Read once so the null check and the redraw use the same instance.
            Analysis current = Analysis;
            if (current != null && IsVisible && Task == null) ShowAnalysis(current, light, title);
        }

        public void ShowTask(CopilotTask t, bool light)
        {
            Task = t;
            Analysis = null;
            // As in ShowAnalysis, the theme is applied before building so new elements pick up the
            // new brushes.
            ApplyTheme(light);
            _stack.Children.Clear();
            _stack.Children.Add(Header(Assets.UiText.TaskTitle(), t.Due.HasValue ? CopilotService.FormatDay(t.Due.Value) : null,
                () => { FadeOut(); }));
            TextBlock body = Txt(t.Text, 13.5, _textPrimary, FontWeights.Medium, wrap: true);
            body.Margin = new Thickness(4, 0, 4, 8);
            _stack.Children.Add(body);

            StackPanel actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            foreach ((string labelText, string choice) in new (string Label, string Choice)[]
            {
                (Assets.UiText.Later(), Assets.UiText.ChoiceLater()),
                (Assets.UiText.Send(), Assets.UiText.ChoiceSend())
            })
            {
                Button button = new Button
                {
                    Content = Txt(labelText, 12.5, choice == Assets.UiText.ChoiceSend() ? System.Windows.Media.Brushes.White : _textPrimary, FontWeights.SemiBold),
                    Padding = new Thickness(12, 5, 12, 6),
                    Margin = new Thickness(6, 0, 0, 0),
                    Background = choice == Assets.UiText.ChoiceSend() ? _accent : _rowFill,
                    BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand,
                    Focusable = false,
                    Template = QuietTemplate()
                };
                // choice is a per-iteration variable, so each button sends its own answer.
                button.Click += (_, _) => { FadeOut(); TaskNudgeChosen?.Invoke(t, choice); };
                actions.Children.Add(button);
            }
            _stack.Children.Add(actions);
            // Tasks have no target window, so they go to the foreground window's monitor and stay
            // up for 60 s.
            PlaceNear(WindowNative.GetForegroundRootWindow(), 60);
        }

        // Places the popup at the bottom-right of the work area of the monitor holding the target.
        private void PlaceNear(IntPtr hwnd, int seconds = 14)
        {
            // The window must be shown before it can be measured. A first show starts at opacity 0
            // at the off-screen position, so nothing flashes before it is placed.
            if (!IsVisible) { Opacity = 0; Show(); }
            // With SizeToContent set to Height, the new rows change ActualHeight only after
            // layout, so Top would be computed from the old height without this.
            UpdateLayout();
            WindowNative.NativeRect r;
            // If GetWindowRect fails, the point stays at 0,0 and the popup goes to the monitor
            // holding the screen origin.
            var c = default(WindowNative.NativePoint);
            if (WindowNative.GetWindowRect(hwnd, out r))
            { c.X = r.Left + r.Width/2; c.Y = r.Top + r.Height/2; }
            var area = WindowNative.GetMonitorWorkArea(c);
            var source = PresentationSource.FromVisual(this);
            // The work area comes in device pixels and Left/Top are in DIPs. At 150% scaling M11
            // is about 0.667, so a right edge at 2880 px becomes 1920 DIP and Left = 1920 - 372 -
            // 6 = 1542. Only the horizontal factor is used for both axes.
            double dpiScale = source?.CompositionTarget?.TransformFromDevice.M11 ?? 1.0;
            Left = (area.Right * dpiScale) - ActualWidth - 6;
            Top = (area.Bottom * dpiScale) - ActualHeight - 6;
            // The fade starts from the current opacity, so showing again during a fade-out
            // continues smoothly instead of jumping.
            BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(Opacity, 1, TimeSpan.FromMilliseconds(180)));
            _hideTimer.Interval = TimeSpan.FromSeconds(seconds);
            // Stop then Start restarts the full countdown each time content is shown: 14 s for
            // analyses, 60 s for tasks.
            _hideTimer.Stop(); _hideTimer.Start();
        }

        public void FadeOut()
        {
            _hideTimer.Stop();
            if (!IsVisible) return;
            // The fade starts from the current opacity so it can interrupt a fade-in that is still
            // running.
            var anim = new System.Windows.Media.Animation.DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(140));
            // Hide only if the fade really reached near zero, so a fade-in started in the meantime
            // does not end with a hidden window.
            anim.Completed += (_, _) => { if (Opacity < 0.05) Hide(); };
            BeginAnimation(OpacityProperty, anim);
        }

        private const int WM_MOUSEACTIVATE = 0x0021, MA_NOACTIVATE = 3;
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000, WS_EX_TOOLWINDOW = 0x00000080;
        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr h, int i);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr h, int i, int v);
    }
}
