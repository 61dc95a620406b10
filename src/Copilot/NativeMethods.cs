using System.Runtime.InteropServices;
using System.Text;

namespace Copilot;

/// <summary>Text cutting and the mouse and keyboard input the browser tools send.</summary>
internal static class NativeMethods
{
    [DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll")]
    private static extern void mouse_event(uint flags, int dx, int dy, int data, nint extraInfo);

    private const uint MouseEventLeftDown = 2u;
    private const uint MouseEventRightDown = 8u;
    private const uint MouseEventWheel = 0x800u;

    /// <summary>At most <paramref name="max"/> characters; null gives "".</summary>
    public static string Truncate(string? text, int max)
        => text == null ? "" : text.Length <= max ? text : text[..max];

    /// <summary>Every run of white space (line breaks included) becomes one space, the ends are trimmed, then cut to <paramref name="max"/>.</summary>
    public static string CollapseAndTruncate(string? text, int max)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var b = new StringBuilder(Math.Min(text.Length, max));
        bool space = false;
        foreach (char c in text)
        {
            if (char.IsWhiteSpace(c)) { space = b.Length > 0; continue; }
            if (space) { b.Append(' '); space = false; }
            b.Append(c);
            if (b.Length >= max) break;
        }
        return Truncate(b.ToString(), max);
    }

    /// <summary>Moves the pointer to the screen point and clicks there (right button when <paramref name="right"/>).</summary>
    public static void ClickAt(int x, int y, bool right)
    {
        SetCursorPos(x, y);
        mouse_event(right ? MouseEventRightDown : MouseEventLeftDown, 0, 0, 0, 0);
        mouse_event(right ? WindowNative.MouseEventRightUp : WindowNative.MouseEventLeftUp, 0, 0, 0, 0);
    }

    /// <summary>Turns the wheel over the screen point; positive <paramref name="delta"/> notches scroll down.</summary>
    public static void ScrollWheel(int x, int y, int delta)
    {
        SetCursorPos(x, y);
        // One notch is 120 units; the wheel counts up as positive, so the sign is flipped.
        mouse_event(MouseEventWheel, 0, 0, -delta * 120, 0);
    }

    /// <summary>
    /// Sends a key combination such as "ctrl+l", "enter" or "ctrl+shift+tab"; returns an error
    /// text for a part it does not know (nothing is sent then), else null.
    /// </summary>
    public static string? ParseKeyCombo(string combo)
    {
        var keys = new List<int>();
        foreach (var raw in combo.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var part = raw.ToLowerInvariant();
            int key = part switch
            {
                "ctrl" or "control" => 17, "shift" => 16, "alt" => 18, "win" or "meta" or "cmd" => 91,
                "enter" or "return" => 13, "tab" => 9, "esc" or "escape" => 27, "space" => 32,
                "backspace" => 8, "delete" or "del" => 46, "insert" => 45, "home" => 36, "end" => 35,
                "pageup" or "pgup" => 33, "pagedown" or "pgdn" => 34,
                "left" => 37, "up" => 38, "right" => 39, "down" => 40,
                _ when part.Length == 1 && char.IsAsciiLetterOrDigit(part[0]) => char.ToUpperInvariant(part[0]),
                _ when part.Length is 2 or 3 && part[0] == 'f' && int.TryParse(part[1..], out var f) && f is >= 1 and <= 24 => 111 + f,
                _ => -1,
            };
            if (key < 0) return "Unknown key: " + raw;
            keys.Add(key);
        }
        if (keys.Count == 0) return "No keys given.";
        WindowNative.SendKeyCombo(keys.ToArray());
        return null;
    }

    /// <summary>Types the text into the focused control; false when it could not be sent.</summary>
    public static bool TypeText(string text) => WindowNative.SendUnicodeText(text);
}
