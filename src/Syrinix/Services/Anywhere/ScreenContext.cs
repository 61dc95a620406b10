using System;
using System.Collections.Generic;
using System.Linq;

namespace Syrinix.Services.Anywhere;

/// <summary>The user's current work surface, captured across ALL apps (not just code).</summary>
public sealed class ScreenContext
{
    public IntPtr Hwnd { get; init; }
    public int Pid { get; init; }
    public string Process { get; init; } = "";
    public string App { get; init; } = "";      // human label: VS Code, Chrome, Word, Slack, Notepad …
    public string Title { get; init; } = "";
    public string Url { get; set; } = "";
    public string Text { get; set; } = "";      // trimmed readable content of the foreground app
    public bool Typing { get; set; }            // last read a focused editable field
    public string? FieldName { get; set; }      // label of the focused control
    public string FieldText { get; set; } = ""; // contents of the focused control (when readable)
    public string? Selection { get; set; }
    public string Source { get; set; } = "ui";  // ui | dom | ocr
    public DateTime Time { get; init; } = DateTime.Now;
    public bool Browser { get; init; }

    // Perception metrics + raw pixels.
    public double ReadMs { get; set; }
    public byte[]? Shot { get; set; }
    public DeepContent? Deep { get; set; }

    /// <summary>Per source + window, so watching Gmail and watching a PDF in the same app stay distinct.</summary>
    public string Key => Process + "|" + Title;

    public bool HasContent => Text.Length >= 40 || Typing || Selection is not null;

    public string Label => App + (Title.Length > 0 && !Title.Equals(App, StringComparison.OrdinalIgnoreCase) ? " — " + Title : "");

    /// <summary>0..1 overlap of two reads — how much the newly read screen is the same screen. Shared
    /// 3-token window anchors let it tolerate the cursor/clock ripples that change every few words.</summary>
    public static double Similarity(string a, string b)
    {
        // Two empty reads count as identical; one empty read against a non-empty one scores 0
        // below.
        if (a.Length == 0 && b.Length == 0) return 1;
        var gramsA = Grams(a);
        var gramsB = Grams(b);
        if (gramsA.Count == 0 || gramsB.Count == 0) return 0;
        int shared = gramsA.Count(gramsB.Contains);
        // Dividing by the larger set keeps a read contained in a longer one below 1: 10 grams
        // inside 20 gives 0.5.
        return (double)shared / Math.Max(gramsA.Count, gramsB.Count);
    }

    private static HashSet<int> Grams(string s)
    {
        var toks = s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var set = new HashSet<int>();
        // The 4000 cap keeps long pages cheap, so tokens past it never affect the score.
        for (int i = 0; i + 2 < toks.Length && set.Count < 4000; i++)
            set.Add(HashCode.Combine(toks[i], toks[i + 1], toks[i + 2]));
        int n = toks.Length;
        // One or two tokens give no 3-token window, so the whole text becomes one gram; otherwise
        // short reads always score 0.
        if (n > 0 && n < 3) set.Add(string.Join(' ', toks).GetHashCode());
        return set;
    }
}

/// <summary>One interactable control on screen, with a stable numeric handle, for click-by-number.</summary>
public sealed record UiElement(int Id, string Role, string Name, string Value, System.Windows.Rect Box, System.Windows.Automation.AutomationElement Element, bool Editable);
