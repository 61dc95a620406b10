/*
 * Registers one system-wide hotkey for the process and raises Pressed whenever it fires. Register
 * turns a '+'-joined key string into a modifier mask and virtual-key code through ParseHotKey. It
 * lazily creates a hidden HwndSource whose hook, WndProc, receives the hotkey message, and it
 * records the accepted string in Current. Only one hotkey id exists, so each Register first
 * releases the previous hotkey. Dispose releases the hotkey and then destroys the window, which is
 * otherwise reused across registrations.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Input;
using System.Windows.Interop;
using Assets;

namespace Copilot;

// 全局热键注册：底层调 Win32 RegisterHotKey，字符串来回算 (modifiers, vk) 的坐标位。
internal sealed class HotKeyManager : IDisposable
{
    private const int WmHotKey = 786;
    /// <summary>
    /// Fixed id shared by RegisterHotKey, UnregisterHotKey and the WndProc filter, so at most one
    /// hotkey is live at a time.
    /// </summary>
    private const int HotKeyId = 20624;
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;
    private const uint ModWin = 0x0008;
    /// <summary>
    /// Added to every registration so that holding the keys down does not fire repeatedly.
    /// </summary>
    private const uint ModNoRepeat = 0x4000;

    private HwndSource? source;
    /// <summary>
    /// Guards UnregisterHotKey so it is only called after a successful RegisterHotKey.
    /// </summary>
    private bool registered;
    private string? current;
    private Action? pressed;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    // ===== 公共 API =====

    public string? Current
    {
        get => current;
        private set => current = value;
    }

    public event Action Pressed
    {
        add     // value 是调用端传进来的委托（=要触发的回调）
        {
            Action? observed;
            Action? updated;
            // Lock-free add: combine onto a snapshot and retry if another thread swapped pressed
            // in between, so concurrent subscriptions are not lost.
            do
            {
                observed = pressed;
                updated = observed + value;
            }
            while (!ReferenceEquals(Interlocked.CompareExchange(ref pressed, updated, observed), observed));
        }
        remove
        {
            Action? observed;
            Action? updated;
            // Same compare-and-swap retry as add; removing a handler that was never added leaves
            // the list unchanged.
            do
            {
                observed = pressed;
                updated = observed - value;
            }
            while (!ReferenceEquals(Interlocked.CompareExchange(ref pressed, updated, observed), observed));
        }
    }

    // 注册热键。返回 null 表示成功，返回字符串则是冲突/失败消息。
    public string? Register(string hotKey)
    {
        // Releasing first means a failed parse or registration leaves no hotkey active and Current
        // null, rather than keeping the old hotkey.
        Unregister();
        (uint, uint)? parsed = ParseHotKey(hotKey);
        if (!parsed.HasValue)
            return UiText.atc() + hotKey + UiText.BCz();
        var hotKeyCodes = parsed.Value;
        if (source == null)
            source = CreateSource();
        // On failure registered stays false and the returned message uses the normalized display
        // form from FormatHotKey.
        if (!RegisterHotKey(source.Handle, HotKeyId, hotKeyCodes.Item1 | ModNoRepeat, hotKeyCodes.Item2))
        {
            return FormatHotKey(hotKey) + UiText.BcA();
        }
        registered = true;
        Current = hotKey;
        return null;
    }

    // 释放当前热键（Toggle/归零时也用）
    public void Unregister()
    {
        if (registered && source != null)
            UnregisterHotKey(source.Handle, HotKeyId);
        registered = false;
        Current = null;
    }

    // ===== 内部：WM_HOTKEY 回调 =====
    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Messages with other ids leave handled false so that other hooks still see them.
        if (msg == WmHotKey && wParam.ToInt32() == HotKeyId)
        {
            handled = true;
            pressed?.Invoke();
        }
        return IntPtr.Zero;
    }

    private HwndSource CreateSource()
    {
        // A zero-size window exists only to own the hotkey and receive its messages through
        // WndProc.
        var parameters = new HwndSourceParameters(UiText.Bca())
        {
            ParentWindow = new IntPtr(-3),
            Width = 0,
            Height = 0,
            WindowStyle = 0
        };
        var hwndSource = new HwndSource(parameters);
        hwndSource.AddHook(WndProc);
        return hwndSource;
    }

    // 快捷键字符串 → (modifiers, virtualKey)  的不变量语法解析器。
    //   修饰符按名字识别;字母/数字直接用 (uint)大写;F键通过数字偏移;
    //   其它走 WPF Key enum，靠 VirtualKeyFromKey 换 VK 码。这样不用维护 VK 表。
    public static (uint, uint)? ParseHotKey(string hotkey)
    {
        if (string.IsNullOrWhiteSpace(hotkey))
            return null;
        uint modifiers = 0;
        uint? vk = null;
        // Trimming and dropping empty entries means spaces around parts and doubled '+' separators
        // produce no extra tokens.
        string[] tokens = hotkey.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (string token in tokens)
        {
            string lower = token.ToLowerInvariant();
            if (lower == UiText.BcB() || lower == UiText.Bcb())
            {
                modifiers |= ModControl;
                continue;
            }
            if (lower == UiText.jY())
            {
                modifiers |= ModAlt;
                continue;
            }
            if (lower == UiText.BcD())
            {
                modifiers |= ModShift;
                continue;
            }
            if (lower == UiText.BcC() || lower == UiText.Bcc())
            {
                modifiers |= ModWin;
                continue;
            }
            if (lower == UiText.Bcd())
            {
                vk = 32;
                continue;
            }
            if (token.Length == 1 && char.IsAsciiLetterOrDigit(token[0]))
            {
                // A single letter or digit uses its uppercase character code, so 'a' gives 65.
                vk = char.ToUpperInvariant(token[0]);
                continue;
            }
            if (token.Length is >= 2 and <= 3)
            {
                char c = token[0];
                if ((c == 'F' || c == 'f') && int.TryParse(token.Substring(1), out var value) && value > 0 && value <= 24)
                {
                    // F1 through F24 map to consecutive codes, so F5 gives 112 + 5 - 1 = 116; F0
                    // or F25 fall through to the enum lookup.
                    vk = (uint)(112 + value - 1);
                    continue;
                }
            }
            // Any other name accepted by the WPF Key enum is converted, while a token matching
            // nothing makes the whole string invalid.
            if (Enum.TryParse<Key>(token, ignoreCase: true, out var result) && result != Key.None)
            {
                vk = (uint)KeyInterop.VirtualKeyFromKey(result);
                continue;
            }
            return null;
        }
        // A later main key overwrites an earlier one. Shift alone is not enough: Alt, Control or
        // Win must be present, so shift plus a letter returns null.
        if (!vk.HasValue || (modifiers & (ModAlt | ModControl | ModWin)) == 0)
            return null;
        return (modifiers, vk.Value);
    }

    // 把快捷键字符串规范化成显示用格式（修饰符在前，主键首字母大写）
    public static string FormatHotKey(string hotKey)
    {
        var keyParts = hotKey.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string[] modifierNames = [UiText.BcE(), UiText.Bce(), UiText.BcF(), UiText.Bcf()];
        // Modifiers come out in the fixed order of modifierNames, whatever the input order, and a
        // part equal to UiText.Bcb() also counts as the first name.
        var list = modifierNames.Where(name => keyParts.Any(part =>
            part.Equals(name, StringComparison.OrdinalIgnoreCase)
            || name == UiText.BcE() && part.Equals(UiText.Bcb(), StringComparison.OrdinalIgnoreCase))).ToList();
        // Only the first non-modifier part is kept; input with no such part yields just the
        // modifiers.
        var mainKey = keyParts.FirstOrDefault(part =>
            !modifierNames.Any(name => name.Equals(part, StringComparison.OrdinalIgnoreCase))
            && !part.Equals(UiText.Bcb(), StringComparison.OrdinalIgnoreCase));
        if (mainKey != null)
            list.Add((mainKey.Length == 1) ? mainKey.ToUpperInvariant() : (char.ToUpperInvariant(mainKey[0]) + mainKey.Substring(1)));
        return string.Join(UiText.Bt(), list);
    }

    public void Dispose()
    {
        // Unregister runs before the window is disposed because it needs the still-valid handle.
        Unregister();
        source?.Dispose();
        source = null;
    }
}
