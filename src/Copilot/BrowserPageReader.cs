using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using Syrinix.Services.Anywhere;
using UiText = Assets.UiText;

namespace Copilot;

/// <summary>Perceives the active browser window through UI Automation and acts on it — links, buttons,
/// fields — by element id. No screenshots, no vision: the accessibility tree already names what
/// is interactive, so the agent works from a small, exact list.</summary>
internal sealed class BrowserPageReader
{
    /// <summary>Process names of the browsers this reader drives.</summary>
    public static readonly HashSet<string> BrowserProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        UiText.BrowserProcess1(), UiText.BrowserProcess2(), UiText.BrowserProcess3(), UiText.BrowserProcess4(),
        UiText.BrowserProcess5(), UiText.BrowserProcess6(), UiText.BrowserProcess7(), UiText.BrowserProcess8(),
        UiText.BrowserProcess9(), UiText.BrowserProcess10(), UiText.BrowserProcess11(), UiText.BrowserProcess12(),
        UiText.BrowserProcess13(),
    };

    public nint Window { get; private set; }

    public PageState? Last { get; private set; }

    public static bool IsBrowserWindow(nint h) => h != 0 && BrowserProcessNames.Contains(ScreenContextReader.GetProcessName(h));

    /// <summary>The window the copilot's browser tools target: the explicitly chosen one if it is
    /// still alive, else whichever browser you are using now, else the first one found.</summary>
    public nint ResolveWindow(nint foreground)
    {
        if (Window != 0 && WindowNative.IsWindow(Window))
            return Window;
        if (IsBrowserWindow(foreground))
            return Window = foreground;
        return Window = FirstBrowserWindow();
    }

    private static nint FirstBrowserWindow()
    {
        nint r = 0;
        _ = EnumWindows((h, _) =>
        {
            if (!IsWindowVisible(h) || WindowNative.GetWindowTitle(h).Length == 0 || WindowNative.GetWindowProcessId(h) == Environment.ProcessId)
                return true;
            if (!IsBrowserWindow(h))
                return true;
            var cls = WindowNative.GetWindowClassName(h);
            if (cls != UiText.BrowserWindowClass1() && cls != UiText.BrowserWindowClass2())
                return true;
            r = h;
            return false;
        }, 0);
        return r;
    }

    /// <summary>Every open browser window, for picking the window to drive.</summary>
    private static List<nint> AllBrowserWindows()
    {
        var all = new List<nint>();
        _ = EnumWindows((h, _) =>
        {
            if (IsWindowVisible(h) && WindowNative.GetWindowTitle(h).Length > 0 && IsBrowserWindow(h))
            {
                var cls = WindowNative.GetWindowClassName(h);
                if (cls == UiText.BrowserWindowClass1() || cls == UiText.BrowserWindowClass2())
                    all.Add(h);
            }
            return true;
        }, 0);
        return all;
    }

    [DllImport("user32.dll")] private static extern bool EnumWindows(WindowEnumProc p, nint l);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint h);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint h, int cmd);
    private delegate bool WindowEnumProc(nint h, nint l);

    /// <summary>Restores and raises the target window, reporting whether it came to the front.</summary>
    private async Task<bool> FocusWindowAsync()
    {
        if (Window == 0 || !WindowNative.IsWindow(Window))
            return false;
        if (IsIconic(Window))
            ShowWindow(Window, 9);
        return await WindowNative.WaitForForegroundWindowAsync(Window);
    }

    private static CacheRequest BuildCache()
    {
        var c = new CacheRequest { TreeScope = TreeScope.Element };
        c.Add(AutomationElement.NameProperty);
        c.Add(AutomationElement.ControlTypeProperty);
        c.Add(AutomationElement.IsOffscreenProperty);
        c.Add(AutomationElement.BoundingRectangleProperty);
        c.Add(AutomationElement.IsEnabledProperty);
        c.Add(AutomationElement.IsPasswordProperty);
        c.Add(AutomationElement.HelpTextProperty);
        c.Add(AutomationElement.IsKeyboardFocusableProperty);
        c.Add(ValuePattern.ValueProperty);
        c.Add(ValuePattern.IsReadOnlyProperty);
        c.Add(SelectionItemPattern.IsSelectedProperty);
        c.Add(TogglePattern.ToggleStateProperty);
        c.Add(ExpandCollapsePattern.ExpandCollapseStateProperty);
        return c;
    }

    private static T? Cached<T>(AutomationElement e, AutomationProperty p) where T : class
    {
        try { return e.GetCachedPropertyValue(p, true) as T; } catch { return null; }
    }

    /// <summary>A cached property, null for "this element doesn't support it" — UIA hands back a
    /// sentinel rather than throwing for an unsupported property, so raw values must be checked.</summary>
    private static object? Raw(AutomationElement e, AutomationProperty p)
    {
        try { var v = e.GetCachedPropertyValue(p, true); return ReferenceEquals(v, AutomationElement.NotSupported) ? null : v; }
        catch { return null; }
    }

    private static readonly ControlType[] Actionable =
    {
        ControlType.Hyperlink, ControlType.Button, ControlType.SplitButton, ControlType.Edit, ControlType.ComboBox,
        ControlType.CheckBox, ControlType.RadioButton, ControlType.MenuItem, ControlType.TabItem,
        ControlType.ListItem, ControlType.DataItem, ControlType.TreeItem, ControlType.Slider, ControlType.Spinner,
    };

    /// <summary>A snapshot of the open browser windows and their tabs, for the model to pick from
    /// or switch between.</summary>
    public Task<List<BrowserTab>> GetTabsAsync() => ScreenContextReader.RunOnUi(ListTabsOnUi, 9000, new List<BrowserTab>());

    /// <summary>The open tabs as text, grouped by window.</summary>
    public async Task<string> ListTabsAsync()
    {
        var tabs = await GetTabsAsync();
        if (tabs.Count == 0)
            return Window == 0 ? UiText.NoBrowserOpen() : UiText.NoTabsFound();
        var sb = new StringBuilder($"{tabs.Count}{UiText.TabsHeader()}");
        nint current = 0;
        int windowNo = 0;
        foreach (var tab in tabs)
        {
            if (tab.Window != current)
            {
                current = tab.Window;
                windowNo++;
                sb.Append($"{UiText.WindowLead()}{windowNo}{UiText.CountSeparator()}{ScreenContextReader.GetProcessName(tab.Window)}{(tab.Window == Window ? UiText.CurrentWindowMark() : "")}{UiText.HeaderEnd()}");
            }
            sb.Append($"{UiText.TabLead()}{tab.Index}] {tab.Title}{(tab.Active ? UiText.ActiveTabMark() : "")}{UiText.LineBreak()}");
        }
        return sb.ToString();
    }

    /// <summary>Switches to a tab given by its number or by words from its title.</summary>
    public async Task<string> SwitchTabAsync(string query)
    {
        var tabs = await GetTabsAsync();
        if (tabs.Count == 0)
            return UiText.NoTabsToSwitch();
        BrowserTab? target = int.TryParse(query.Trim().TrimStart('[', '#').TrimEnd(']'), out var number)
            ? tabs.FirstOrDefault(t => t.Index == number)
            : null;
        if (target == null)
        {
            var words = query.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            target = tabs
                .Select(t => (Tab: t, Score: words.Count(w => t.Title.Contains(w, StringComparison.OrdinalIgnoreCase))))
                .Where(x => x.Score > 0)
                .OrderByDescending(x => x.Score)
                .Select(x => x.Tab)
                .FirstOrDefault();
        }
        if (target == null)
            return UiText.TabNotFoundLead() + query + UiText.TabNotFoundList() + string.Join(UiText.LineBreak(), tabs.Select(t => $"[{t.Index}] {t.Title}"));
        var tab = target;
        Window = tab.Window;
        await FocusWindowAsync();
        var selected = await ScreenContextReader.RunOnUi(() =>
        {
            if (tab.Element.TryGetCurrentPattern(SelectionItemPattern.Pattern, out var sel)) { ((SelectionItemPattern)sel).Select(); return true; }
            if (tab.Element.TryGetCurrentPattern(InvokePattern.Pattern, out var inv)) { ((InvokePattern)inv).Invoke(); return true; }
            return false;
        }, 3000, false);
        if (!selected)
        {
            var r = tab.Element.Cached.BoundingRectangle;
            NativeMethods.ClickAt((int)(r.Left + r.Width / 2), (int)(r.Top + r.Height / 2), false);
        }
        await WaitForPageSettleAsync(WindowNative.GetWindowTitle(Window), 4000);
        var title = tab.Title;
        var state = await CapturePageAsync();
        return UiText.SwitchedLead() + title + UiText.SwitchedTail() + FormatPageState(state, 90, 3500);
    }

    /// <summary>Opens an address (or a search for the text) in the target browser, starting one if
    /// none is open.</summary>
    public async Task<string> NavigateAsync(string url, bool newTab)
    {
        url = url.Trim();
        if (url.Length == 0)
            return UiText.NoAddressGiven();
        var normalized = NormalizeUrl(url);
        if (Window == 0 || !WindowNative.IsWindow(Window))
        {
            Window = 0;
            var before = AllBrowserWindows().ToHashSet();
            Process.Start(new ProcessStartInfo(normalized ?? UiText.SearchUrlPrefix() + Uri.EscapeDataString(url)) { UseShellExecute = true });
            for (int i = 0; i < 40 && Window == 0; i++)
            {
                await Task.Delay(250);
                var foreground = WindowNative.GetForegroundRootWindow();
                if (IsBrowserWindow(foreground))
                    Window = foreground;
                else
                {
                    var fresh = AllBrowserWindows().FirstOrDefault(h => !before.Contains(h));
                    if (fresh != 0)
                        Window = fresh;
                }
            }
            if (Window == 0)
                return UiText.BrowserNotOpened();
            await WaitForPageSettleAsync("", 12000);
            return FormatPageState(await CapturePageAsync(), 90, 3500);
        }
        if (!await FocusWindowAsync())
            return UiText.NoBrowserWindow();
        if (newTab)
        {
            NativeMethods.ParseKeyCombo(UiText.NewTabKeys());
            await Task.Delay(400);
        }
        var title = WindowNative.GetWindowTitle(Window);
        NativeMethods.ParseKeyCombo(UiText.AddressBarKeys());
        await Task.Delay(120);
        NativeMethods.ParseKeyCombo(UiText.SelectAllKeys());
        NativeMethods.TypeText(normalized ?? url);
        await Task.Delay(80);
        NativeMethods.ParseKeyCombo(UiText.SubmitKey());
        await WaitForPageSettleAsync(title, 15000);
        return FormatPageState(await CapturePageAsync(), 90, 3500);
    }

    /// <summary>The text as an address, or null when it doesn't look like one.</summary>
    public static string? NormalizeUrl(string text)
    {
        text = text.Trim();
        if (Uri.TryCreate(text, UriKind.Absolute, out var uri))
        {
            var scheme = uri.Scheme;
            if (scheme == UiText.UrlScheme1() || scheme == UiText.UrlScheme2() || scheme == UiText.UrlScheme3())
                return uri.AbsoluteUri;
        }
        if (!text.Contains(' ') && Regex.IsMatch(text, UiText.BareAddressPattern()))
            return UiText.BareAddressPrefix() + text;
        if (Regex.IsMatch(text, UiText.HostAddressPattern()))
            return UiText.HostAddressPrefix() + text;
        return null;
    }

    /// <summary>Sends the given keys to the page, waits for it to settle and describes it.</summary>
    public async Task<string> DescribePageAsync(string query, bool activate = true)
    {
        if (!await FocusWindowAsync())
            return UiText.NoBrowserWindow();
        var title = WindowNative.GetWindowTitle(Window);
        var error = NativeMethods.ParseKeyCombo(query);
        if (error != null)
            return error;
        if (activate)
            await WaitForPageSettleAsync(title, query.Contains(UiText.SubmitKey(), StringComparison.OrdinalIgnoreCase) || query.StartsWith(UiText.NavigationKeyPrefix()) || query == UiText.NavigationKey() ? 8000 : 1200);
        return FormatPageState(await CapturePageAsync(), 90, 3500);
    }

    /// <summary>Scrolls the page with the mouse wheel over its centre.</summary>
    public async Task<string> ScrollPageAsync(bool up, int steps = 1)
    {
        if (!await FocusWindowAsync())
            return UiText.NoBrowserWindow();
        if (WindowNative.GetWindowRect(Window, out var rect))
            NativeMethods.ScrollWheel(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2 + 60, (up ? -1 : 1) * 6 * Math.Clamp(steps, 1, 10));
        await Task.Delay(450);
        return FormatPageState(await CapturePageAsync(), 90, 3500);
    }

    /// <summary>Waits until the page stops loading and its title has held still for a moment.</summary>
    public async Task WaitForPageSettleAsync(string initialTitle, int timeoutMs)
    {
        var sw = Stopwatch.StartNew();
        var lastTitle = "";
        long changedAt = 0;
        await Task.Delay(250);
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            var title = WindowNative.GetWindowTitle(Window);
            var loading = await ScreenContextReader.RunOnUi(() => IsLoading(Window), 1500, false);
            if (title != lastTitle)
            {
                lastTitle = title;
                changedAt = sw.ElapsedMilliseconds;
            }
            var busyTitle = Regex.IsMatch(title, UiText.LoadingTitlePattern(), RegexOptions.IgnoreCase);
            var moved = (title != initialTitle || initialTitle.Length == 0) && !busyTitle;
            if (!loading && !busyTitle && sw.ElapsedMilliseconds - changedAt > (moved ? 500 : 900) && sw.ElapsedMilliseconds > 600)
                break;
            await Task.Delay(200);
        }
    }

    /// <summary>Whether the browser shows its stop-loading button.</summary>
    private static bool IsLoading(nint window)
    {
        try
        {
            return AutomationElement.FromHandle(window).FindFirst(TreeScope.Descendants, new AndCondition(
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button),
                new OrCondition(
                    new PropertyCondition(AutomationElement.NameProperty, UiText.LoadingButtonName1()),
                    new PropertyCondition(AutomationElement.NameProperty, UiText.LoadingButtonName2()),
                    new PropertyCondition(AutomationElement.NameProperty, UiText.LoadingButtonName3()),
                    new PropertyCondition(AutomationElement.NameProperty, UiText.LoadingButtonName4())))) != null;
        }
        catch
        {
            return false;
        }
    }

    private List<BrowserTab> ListTabsOnUi()
    {
        var list = new List<BrowserTab>();
        var wins = AllBrowserWindows();
        if (Window != 0) // surface the window we last drove first, so its tabs lead the list
        {
            wins.Remove(Window);
            wins.Insert(0, Window);
        }
        foreach (var win in wins.Take(6))
        {
            try
            {
                var cache = BuildCache();
                using (cache.Activate())
                {
                    var root = AutomationElement.FromHandle(win).GetUpdatedCache(cache);
                    // Tab strips live a few levels down in the browser's own chrome; page
                    // documents are skipped, as their content holds no tabs.
                    var walker = TreeWalker.ControlViewWalker;
                    var q = new Stack<(AutomationElement E, int Depth)>();
                    q.Push((root, 0));
                    int visited = 0;
                    var sw = Stopwatch.StartNew();
                    while (q.Count > 0 && visited++ < 2500 && sw.ElapsedMilliseconds < 2500)
                    {
                        var (e, depth) = q.Pop();
                        ControlType t;
                        try { t = e.Cached.ControlType; } catch { continue; }
                        if (t == ControlType.Document) continue;
                        if (t == ControlType.TabItem)
                        {
                            var title = NativeMethods.CollapseAndTruncate(e.Cached.Name, 160);
                            var active = Raw(e, SelectionItemPattern.IsSelectedProperty) is true;
                            if (title.Length > 0)
                                list.Add(new BrowserTab(list.Count + 1, win, title, active, e));
                            continue; // a tab item has nothing worth recursing into
                        }
                        if (depth > 14) continue;
                        var kids = new List<AutomationElement>();
                        try { var c = walker.GetFirstChild(e, cache); while (c != null && kids.Count < 300) { kids.Add(c); c = walker.GetNextSibling(c, cache); } } catch { }
                        for (int i = kids.Count - 1; i >= 0; i--) q.Push((kids[i], depth + 1));
                    }
                }
            }
            catch { }
        }
        return list;
    }

    /// <summary>Captures the target browser window — up to 600 actionable elements plus reading text.</summary>
    public Task<PageState> CapturePageAsync() => ScreenContextReader.RunOnUi(() => Capture(Window), 9000, new PageState { Window = Window }).ContinueWith(t => Last = t.Result, TaskScheduler.Default);

    private static PageState Capture(nint window)
    {
        var st = new PageState { Window = window, Browser = ScreenContextReader.GetProcessName(window), Title = WindowNative.GetWindowTitle(window) };
        var root = AutomationElement.FromHandle(window);
        var cr = BuildCache();
        AutomationElement? web = null;
        double area = 0;
        var viewport = Rect.Empty;
        using (cr.Activate())
        {
            root = root.GetUpdatedCache(cr);
            var walker = TreeWalker.ControlViewWalker;
            // A stack carrying each element's depth: the browser's chrome is walked to a bounded
            // depth, picking up the address bar and the largest visible web document.
            var q = new Stack<(AutomationElement E, int Depth)>();
            q.Push((root, 0));
            int visited = 0;
            var sw = Stopwatch.StartNew();
            while (q.Count > 0 && visited++ < 2500 && sw.ElapsedMilliseconds < 2500)
            {
                var (e, depth) = q.Pop();
                ControlType t;
                try { t = e.Cached.ControlType; } catch { continue; }
                if (t == ControlType.Document)
                {
                    try
                    {
                        if (e.Cached.IsOffscreen) continue;
                        var r = e.Cached.BoundingRectangle;
                        var a = r.IsEmpty ? 0 : r.Width * r.Height;
                        if (a > area) { area = a; web = e; }
                    }
                    catch { }
                    continue; // a web document holds thousands of nodes; find it, don't enumerate it
                }
                if (t == ControlType.Edit && st.Url.Length == 0)
                {
                    var v = Cached<string>(e, ValuePattern.ValueProperty);
                    if (v != null && v.Length > 2 && !v.Contains(' ') && (v.Contains('.') || v.Contains(':') || v.Contains('/'))) st.Url = v;
                }
                if (depth <= 16)
                {
                    var kids = new List<AutomationElement>();
                    try
                    {
                        var c = walker.GetFirstChild(e, cr);
                        while (c != null && kids.Count < 300) { kids.Add(c); c = walker.GetNextSibling(c, cr); }
                    }
                    catch { }
                    for (int i = kids.Count - 1; i >= 0; i--) q.Push((kids[i], depth + 1));
                }
            }
            if (web == null) return st;
            try { viewport = web.Cached.BoundingRectangle; } catch { viewport = Rect.Empty; }
            var stack = new Stack<AutomationElement>();
            stack.Push(web);
            int n = 0;
            sw.Restart();
            var elements = new List<PageElement>();
            var text = new StringBuilder();
            while (stack.Count > 0 && n++ < 9000 && sw.ElapsedMilliseconds < 5000)
            {
                var e = stack.Pop();
                ControlType ct;
                string name;
                bool offscreen;
                Rect rect;
                try
                {
                    ct = e.Cached.ControlType;
                    name = NativeMethods.CollapseAndTruncate(e.Cached.Name, 140);
                    rect = e.Cached.BoundingRectangle;
                    offscreen = e.Cached.IsOffscreen || rect.IsEmpty || (!viewport.IsEmpty && !viewport.IntersectsWith(rect));
                }
                catch { continue; }
                if (Actionable.Contains(ct) && (name.Length > 0 || ct == ControlType.Edit || ct == ControlType.ComboBox))
                {
                    bool enabled = true, password = false;
                    try { enabled = e.Cached.IsEnabled; password = e.Cached.IsPassword; } catch { }
                    if (enabled)
                    {
                        string? value = Cached<string>(e, ValuePattern.ValueProperty);
                        var ro = Raw(e, ValuePattern.IsReadOnlyProperty);
                        bool readOnly = ro is bool b && b;
                        string? href = ct == ControlType.Hyperlink && value != null && value.Length > 0 &&
                                       (value.StartsWith(UiText.UrlScheme1()) || value.StartsWith(UiText.AltLinkPrefix())) ? value : null;
                        bool input = (ct == ControlType.Edit || ct == ControlType.ComboBox) && !readOnly;
                        var label = name;
                        if (label.Length == 0) { try { label = NativeMethods.CollapseAndTruncate(e.Cached.HelpText, 80); } catch { } }
                        // A nameless field falls back to its help text, which often carries the
                        // visible label or placeholder.
                        string? state = input && !password ? (value != null && value.Length > 0 ? NativeMethods.CollapseAndTruncate(value, 120) : null)
                            : ct == ControlType.CheckBox ? (Raw(e, TogglePattern.ToggleStateProperty) is ToggleState s ? (s == ToggleState.On ? "[x]" : "[ ]") : null)
                            : ct == ControlType.RadioButton || ct == ControlType.TabItem ? (Raw(e, SelectionItemPattern.IsSelectedProperty) is true ? "[selected]" : null)
                            : ct == ControlType.ComboBox ? NativeMethods.CollapseAndTruncate(value, 80) : null;
                        if (elements.Count < 600)
                            elements.Add(new PageElement(0, RoleOf(ct), label, state, href, rect, offscreen, input, password, e));
                    }
                    if (ct == ControlType.Hyperlink) continue; // a link's text child is the same name again
                    if (ct == ControlType.Button) continue;
                }
                // A focusable nested document is a scrollable region of its own.
                else if (ct == ControlType.Document && e != web)
                {
                    bool focusable = false;
                    try { focusable = e.Cached.IsKeyboardFocusable; } catch { }
                    if (focusable && elements.Count < 600)
                        elements.Add(new PageElement(0, "region", name.Length > 0 ? name : "scrollable page area", null, null, rect, offscreen, true, false, e));
                }
                else if (!offscreen && ct == ControlType.Text && name.Length > 0 && text.Length < 6000)
                    text.Append(name).Append('\n');
                var kids = new List<AutomationElement>();
                try
                {
                    var c = walker.GetFirstChild(e, cr);
                    while (c != null && kids.Count < 400) { kids.Add(c); c = walker.GetNextSibling(c, cr); }
                }
                catch { }
                for (int i = kids.Count - 1; i >= 0; i--) stack.Push(kids[i]);
            }
            var ordered = elements
                .Where(x => !x.Offscreen)
                .OrderBy(x => Math.Round(x.Box.Top / 8))
                .ThenBy(x => x.Box.Left)
                .ToList();
            st.Below = elements.Count(x => x.Offscreen && !viewport.IsEmpty && x.Box.Top >= viewport.Bottom);
            st.Above = elements.Count(x => x.Offscreen && !viewport.IsEmpty && x.Box.Bottom <= viewport.Top);
            var offs = elements
                .Where(x => x.Offscreen)
                .OrderBy(x => !x.Box.IsEmpty ? x.Box.Top : double.MaxValue)
                .ToList();
            int idx = 0;
            foreach (var x in ordered.Concat(offs)) st.Elements.Add(x with { Id = ++idx });
            st.VisibleText = text.ToString();
        }

        // The web document's TextPattern exposes the rendered text for what's on screen; it
        // replaces the collected text items whenever it yields anything substantial.
        try
        {
            if (web!.TryGetCurrentPattern(TextPattern.Pattern, out var p))
            {
                var sb = new StringBuilder();
                foreach (var r in ((TextPattern)p).GetVisibleRanges())
                {
                    sb.Append(r.GetText(8000 - sb.Length)).Append('\n');
                    if (sb.Length >= 8000) break;
                }
                if (sb.Length > 40) st.VisibleText = ScreenContextReader.NormalizeText(sb.ToString(), 8000);
            }
        }
        catch { }
        return st;
    }

    private static string RoleOf(ControlType t)
    {
        if (t == ControlType.Hyperlink) return "link";
        if (t == ControlType.Button || t == ControlType.SplitButton) return "button";
        if (t == ControlType.Edit) return "field";
        if (t == ControlType.ComboBox) return "dropdown";
        if (t == ControlType.CheckBox) return "checkbox";
        if (t == ControlType.RadioButton) return "radio";
        if (t == ControlType.MenuItem) return "menuitem";
        if (t == ControlType.TabItem) return "tab";
        if (t == ControlType.ListItem) return "item";
        if (t == ControlType.DataItem) return "row";
        if (t == ControlType.TreeItem) return "node";
        if (t == ControlType.Slider) return "slider";
        if (t == ControlType.Spinner) return "spinner";
        return "control";
    }

    /// <summary>A terse, numbered view of the interactive elements the model can act on.</summary>
    public static string FormatPageState(PageState s, int max = 90, int textMax = 3500)
    {
        var sb = new StringBuilder();
        sb.Append("PAGE \"").Append(s.Title).Append('"').Append(s.Url.Length > 0 ? " — " + s.Url : "").Append('\n');
        if (s.Elements.Count == 0)
            sb.Append("(no visible interactive elements — the window may not be the web view yet, or the page is still loading)\n");
        else
        {
            var shown = s.Elements.Where(x => !x.Offscreen).Take(max).ToList();
            sb.Append("Interactive elements — [n] is the id to pass to page_click / page_type / key_press / page_hover / page_dom / page_eval (for inputs and text areas, a page_click focuses the element and beats Tab navigation):\n");
            foreach (var e in shown) sb.Append(DescribeElement(e)).Append('\n');
            var extra = s.Elements.Count(x => x.Offscreen);
            if (s.Elements.Count(x => !x.Offscreen) > shown.Count) sb.Append($"{UiText.MoreLead()}{s.Elements.Count(x => !x.Offscreen) - shown.Count}{UiText.MoreTail()}");
            if (extra > 0) sb.Append($"{UiText.OffscreenLead()}{extra}{UiText.OffscreenBelowLabel()}{s.Below}{UiText.OffscreenAboveLabel()}{s.Above}{UiText.OffscreenTail()}");
        }
        if (s.VisibleText.Length > 0) sb.Append("Reading content:\n").Append(NativeMethods.Truncate(s.VisibleText, textMax)).Append('\n');
        return sb.ToString();
    }

    private static string DescribeElement(PageElement e)
    {
        var sb = new StringBuilder($"[{e.Id}] {e.Role} \"{e.Name}\"");
        if (e.Password) sb.Append(" (password)");
        else if (e.Value is { Length: > 0 } v) sb.Append(" = \"").Append(v).Append('"');
        if (e.Url is { } u) sb.Append(" → ").Append(NativeMethods.Truncate(u, 120));
        return sb.ToString();
    }

    /// <summary>Every element of the last capture, including those scrolled out of view.</summary>
    public string DescribeElements(int max = 250)
    {
        var state = Last;
        if (state == null)
            return UiText.NoPageCaptured();
        var sb = new StringBuilder($"{UiText.ElementsLead()}{state.Elements.Count}{UiText.ElementsShowingLabel()}{Math.Min(max, state.Elements.Count)}{UiText.HeaderEnd()}");
        foreach (var e in state.Elements.Take(max))
            sb.Append(DescribeElement(e)).Append(e.Offscreen ? UiText.OffscreenMark() : "").Append('\n');
        return sb.ToString();
    }

    /// <summary>An element of the last capture by its id, its exact name, or the best match of its words.</summary>
    public PageElement? FindElement(string reference)
    {
        var state = Last;
        if (state == null)
            return null;
        var key = reference.Trim().TrimStart('[', '#').TrimEnd(']');
        if (int.TryParse(key, out var id))
            return state.Elements.FirstOrDefault(x => x.Id == id);
        var exact = state.Elements.FirstOrDefault(x => x.Name.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (exact != null)
            return exact;
        var words = key.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return state.Elements
            .Select(x => (Element: x, Score: words.Count(w => x.Name.Contains(w, StringComparison.OrdinalIgnoreCase)) * 10 - (x.Offscreen ? 1 : 0)))
            .Where(x => x.Score >= 10 * Math.Max(1, words.Length / 2 + (words.Length > 1 ? 1 : 0)) - 1)
            .OrderByDescending(x => x.Score)
            .Select(x => x.Element)
            .FirstOrDefault();
    }

    /// <summary>Invokes the element, falling back to a mouse click on its centre, then describes the page.</summary>
    public async Task<string> ActivateElementAsync(PageElement element)
    {
        var titleBefore = WindowNative.GetWindowTitle(Window);
        var result = await ScreenContextReader.RunOnUi(() => InvokeElement(element), 4000, UiText.ActivateTimedOut());
        if (result == UiText.NeedsClick())
        {
            if (!await FocusWindowAsync())
                return UiText.NoBrowserWindow();
            var box = await ScreenContextReader.RunOnUi(() => element.Element.Current.BoundingRectangle, 2000, element.Box);
            if (box.IsEmpty)
                return UiText.NoElementPosition();
            NativeMethods.ClickAt((int)(box.Left + box.Width / 2), (int)(box.Top + box.Height / 2), false);
        }
        var role = element.Role;
        var navigates = role == "link" || role == "button" || role == "row" || role == "item";
        await WaitForPageSettleAsync(titleBefore, navigates ? 8000 : 1500);
        var foreground = WindowNative.GetForegroundRootWindow();
        var movedWindow = foreground != Window && IsBrowserWindow(foreground) && WindowNative.GetWindowProcessId(foreground) != Environment.ProcessId;
        if (movedWindow)
        {
            Window = foreground;
            await WaitForPageSettleAsync("", 6000);
        }
        var summary = $"{UiText.ActivatedLead()}{element.Role} \"{element.Name}{UiText.QuoteClose()}{(movedWindow ? UiText.NewWindowNote() : "")}{UiText.LineBreak()}";
        var state = await CapturePageAsync();
        return summary + FormatPageState(state, 90, 3500);
    }

    private static string InvokeElement(PageElement element)
    {
        try
        {
            if (element.Element.TryGetCurrentPattern(InvokePattern.Pattern, out var p)) { ((InvokePattern)p).Invoke(); return "Invoked."; }
            if (element.Element.TryGetCurrentPattern(TogglePattern.Pattern, out var t)) { ((TogglePattern)t).Toggle(); return "Toggled."; }
            if (element.Element.TryGetCurrentPattern(SelectionItemPattern.Pattern, out var s)) { ((SelectionItemPattern)s).Select(); return "Selected."; }
            if (element.Element.TryGetCurrentPattern(ExpandCollapsePattern.Pattern, out var x))
            {
                var xp = (ExpandCollapsePattern)x;
                if (xp.Current.ExpandCollapseState == ExpandCollapseState.Expanded) xp.Collapse(); else xp.Expand();
                return UiText.ExpandToggled();
            }
            // Scroll an off-screen element into view so the click that follows lands.
            if (element.Element.TryGetCurrentPattern(ScrollItemPattern.Pattern, out var sc)) ((ScrollItemPattern)sc).ScrollIntoView();
        }
        catch { }
        return UiText.NeedsClick();
    }

    /// <summary>Focuses an input and types into it, optionally submitting with Enter.</summary>
    public async Task<string> TypeIntoElementAsync(PageElement element, string text, bool submit)
    {
        if (element.Password) return "Refused: that's a password field.";
        if (!await FocusWindowAsync())
            return UiText.NoBrowserWindow();
        if (!await ScreenContextReader.RunOnUi(() => ScrollAndFocus(element), 3000, false))
        {
            var box = element.Box;
            if (box.IsEmpty)
                return UiText.CannotFocusField();
            NativeMethods.ClickAt((int)(box.Left + box.Width / 2), (int)(box.Top + box.Height / 2), false);
        }
        await Task.Delay(120);
        if (element.Role != "region")
        {
            NativeMethods.ParseKeyCombo(UiText.SelectAllKeys());
            await Task.Delay(40);
        }
        if (!NativeMethods.TypeText(text) && !await ScreenContextReader.RunOnUi(() => SetValueText(element, text), 2000, false))
            return UiText.TypingFailed();
        var titleBefore = WindowNative.GetWindowTitle(Window);
        if (submit)
        {
            await Task.Delay(120);
            NativeMethods.ParseKeyCombo(UiText.SubmitKey());
        }
        await WaitForPageSettleAsync(titleBefore, submit ? 8000 : 700);
        var summary = $"{UiText.TypedLead()}{element.Role} \"{element.Name}\"{(submit ? UiText.SubmittedNote() : "")}{UiText.TypedTail()}";
        var state = await CapturePageAsync();
        return summary + FormatPageState(state, 90, 3500);
    }

    private static bool ScrollAndFocus(PageElement element)
    {
        try
        {
            if (element.Element.TryGetCurrentPattern(ScrollItemPattern.Pattern, out var sc)) ((ScrollItemPattern)sc).ScrollIntoView();
            element.Element.SetFocus();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool SetValueText(PageElement element, string text)
    {
        if (!element.Element.TryGetCurrentPattern(ValuePattern.Pattern, out var p)) return false;
        ((ValuePattern)p).SetValue(text);
        return true;
    }

    /// <summary>The rendered text of the target window, cut to the given length.</summary>
    public async Task<string> ReadVisibleTextAsync(int maxLength = 40000)
    {
        var result = await ScreenReader.ReadAutomationTextAsync(Window, true, 9000);
        return NativeMethods.Truncate(result.Item1 ?? "", maxLength);
    }

    /// <summary>The page's tables (rows as text) whose content holds every word of the query.</summary>
    public Task<string> SearchTablesAsync(string query) => ScreenContextReader.RunOnUi(() => BuildTableText(query), 12000, UiText.TablesTimedOut());

    private string BuildTableText(string query)
    {
        var root = AutomationElement.FromHandle(Window);
        AutomationElement? web = null;
        double area = 0;
        foreach (AutomationElement e in root.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Document)))
        {
            try
            {
                if (e.Current.IsOffscreen) continue;
                var r = e.Current.BoundingRectangle;
                if (!r.IsEmpty && r.Width * r.Height > area) { area = r.Width * r.Height; web = e; }
            }
            catch { }
        }
        if (web == null)
            return UiText.NoPageDocument();
        var tables = web.FindAll(TreeScope.Descendants, new OrCondition(
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Table),
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.DataGrid)));
        var words = query.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var sb = new StringBuilder();
        int seen = 0, matched = 0;
        var sw = Stopwatch.StartNew();
        foreach (AutomationElement table in tables)
        {
            seen++;
            if (sb.Length > 30000) break;
            if (sw.ElapsedMilliseconds > 8000) break;
            if (!table.TryGetCurrentPattern(GridPattern.Pattern, out var p)) continue;
            var grid = (GridPattern)p;
            int rows = Math.Min(grid.Current.RowCount, 80);
            int cols = Math.Min(grid.Current.ColumnCount, 16);
            if (rows == 0 || cols == 0) continue;
            var rowsText = new StringBuilder();
            for (int row = 0; row < rows; row++)
            {
                var cells = new List<string>();
                for (int col = 0; col < cols; col++)
                {
                    var cell = "";
                    try
                    {
                        var item = grid.GetItem(row, col);
                        cell = item.Current.Name;
                        if (string.IsNullOrWhiteSpace(cell) && item.TryGetCurrentPattern(TextPattern.Pattern, out var tp))
                            cell = ((TextPattern)tp).DocumentRange.GetText(200);
                    }
                    catch { }
                    cells.Add(NativeMethods.CollapseAndTruncate(cell, 80).Replace(UiText.CellBreak(), UiText.AltLinkPrefix()));
                }
                rowsText.Append(UiText.RowStart()).Append(string.Join(UiText.CellSeparator(), cells)).Append(UiText.RowEnd());
            }
            var tableText = rowsText.ToString();
            if (words.Length == 0 || words.All(w => tableText.Contains(w, StringComparison.OrdinalIgnoreCase)))
            {
                var name = "";
                try { name = NativeMethods.CollapseAndTruncate(table.Current.Name, 120); } catch { }
                var more = grid.Current.RowCount <= rows ? "" : $"{UiText.FirstRowsLabel()}{rows}";
                sb.Append($"{UiText.TableLead()}{seen}{(name.Length > 0 ? " — " + name : "")}{UiText.CountSeparator()}{grid.Current.RowCount}{UiText.RowsByLabel()}{grid.Current.ColumnCount}{UiText.ColumnsLabel()}{more}{UiText.HeaderEnd()}")
                    .Append(tableText).Append('\n');
                matched++;
            }
        }
        if (matched != 0)
            return sb.ToString();
        if (seen != 0)
            return $"{UiText.NoTableMatchLead()}{seen}{UiText.NoTableMatchMiddle()}{query}{UiText.QuoteClose()}";
        return UiText.NoTables();
    }

    /// <summary>Lines of the rendered text holding every word of the query, each with its surroundings.</summary>
    public async Task<string> FindInPageAsync(string query)
    {
        var lines = (await ReadVisibleTextAsync(400000)).Split('\n');
        var hits = new List<string>();
        var words = query.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < lines.Length && hits.Count < 25; i++)
        {
            var line = lines[i];
            if (words.All(w => line.Contains(w, StringComparison.OrdinalIgnoreCase)))
            {
                hits.Add(string.Join(UiText.ContextJoin(), lines.Skip(Math.Max(0, i - 2)).Take(12).Select(l => NativeMethods.CollapseAndTruncate(l, 160)).Where(l => l.Length > 0)));
                i += 6;
            }
        }
        return hits.Count != 0
            ? $"{hits.Count}{UiText.MatchesHeader()}" + string.Join(UiText.MatchSeparator(), hits)
            : "\"" + query + UiText.NotFoundTail();
    }
}
