/*
 * Turns the saved prompt-style settings into four CSS strings for the launcher panel: background,
 * text, rail and shadow. A matching preset supplies the colours; otherwise each custom colour that
 * passes the hex check is used, with a per-colour fallback to the first preset. Text and accent
 * colours are picked by comparing relative luminance with a threshold.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Syrinix.Services;

/// <summary>
/// 启动器面板的渐变样式预设，以及档位/自定义取色 → 界面几何图形色的运算。
/// 纯逻辑、无界面依赖；合法 CSS 才会被写进面板样式。
/// </summary>
public static partial class PromptStyles
{
    /// <summary>渐变预设；Mid 为 null 时只用两色渐变。</summary>
    public sealed record Preset(string Id, string Name, string From, string To, string Solid, string? Mid = null);

    /// <summary>出厂默认预设。</summary>
    public const string Default = "ember";
    /// <summary>自定义：启用任意 #rrggbb 对。</summary>
    public const string Custom = "custom";

    /// <summary>
    /// Only the first entry passes a sixth argument (its Solid value as Mid), making it the only
    /// three-stop gradient; its From and To are also Css's fallback custom colours.
    /// </summary>
    public static readonly Preset[] Presets = new[]
    {
        new Preset(Assets.UiText.aIb(), Assets.UiText.aId(), Assets.UiText.aIE(), Assets.UiText.aIe(), Assets.UiText.aIF(), Assets.UiText.aIF()),
        new Preset(Assets.UiText.aIf(), Assets.UiText.aIG(), Assets.UiText.aIg(), Assets.UiText.aIH(), Assets.UiText.aIh()),
        new Preset(Assets.UiText.aII(), Assets.UiText.aIi(), Assets.UiText.aIJ(), Assets.UiText.aIj(), Assets.UiText.aIK()),
        new Preset(Assets.UiText.aIk(), Assets.UiText.aIL(), Assets.UiText.aIl(), Assets.UiText.aIM(), Assets.UiText.aIm()),
        new Preset(Assets.UiText.aIN(), Assets.UiText.aIn(), Assets.UiText.aIO(), Assets.UiText.aIo(), Assets.UiText.aIP()),
        new Preset(Assets.UiText.aIp(), Assets.UiText.aIQ(), Assets.UiText.aIq(), Assets.UiText.aIR(), Assets.UiText.aIr()),
        new Preset(Assets.UiText.aIS(), Assets.UiText.aIs(), Assets.UiText.aIT(), Assets.UiText.aIt(), Assets.UiText.aIU()),
        new Preset(Assets.UiText.aIu(), Assets.UiText.aIV(), Assets.UiText.aIv(), Assets.UiText.aIW(), Assets.UiText.aIw()),
        new Preset(Assets.UiText.aIX(), Assets.UiText.aIx(), Assets.UiText.aIY(), Assets.UiText.aIy(), Assets.UiText.aIZ()),
        new Preset(Assets.UiText.aIz(), Assets.UiText.aiA(), Assets.UiText.aia(), Assets.UiText.aIB(), Assets.UiText.aiB()),
    };

    /// <summary>供自定义选择的 18 档色板。</summary>
    public static readonly string[] Palette =
    {
        Assets.UiText.aIE(), Assets.UiText.aIF(), Assets.UiText.aIe(), Assets.UiText.aIw(), Assets.UiText.aIW(), Assets.UiText.aIU(), Assets.UiText.aIt(), Assets.UiText.aIr(), Assets.UiText.aIo(),
        Assets.UiText.aIP(), Assets.UiText.aib(), Assets.UiText.aIl(), Assets.UiText.aiC(), Assets.UiText.aIJ(), Assets.UiText.aIH(), Assets.UiText.aIY(), Assets.UiText.aic(), Assets.UiText.aiB(),
    };

    /// <summary>
    /// Css accepts only these angles and uses 135 for any other PromptAngle.
    /// </summary>
    public static readonly (int Deg, string Label)[] Directions =
        { (90, Assets.UiText.aiD()), (135, Assets.UiText.aid()), (180, Assets.UiText.aiE()), (45, Assets.UiText.aie()) };

    /// <summary>
    /// Accepts '#' plus exactly six hex digits in either case; null, three-digit and alpha forms
    /// fail.
    /// </summary>
    public static bool IsHex(string? s) => s != null && CssHex().IsMatch(s);

    [GeneratedRegex("^#[0-9a-fA-F]{6}$")]
    private static partial Regex CssHex();

    public static Preset? Find(string id) => Presets.FirstOrDefault(p => p.Id == id);

    /// <summary>把当前配置的档位/自定义解析成界面用的 CSS 色串。</summary>
    public static (string Gradient, string Text, string Rail, string Shadow) Css(AppSettings s)
    {
        // 仅合法 #rrggbb 才拼进 CSS。
        var p = Find(s.PromptStyle);
        // A matching preset overrides the custom fields entirely; with no match and PromptFrom
        // "#12", from becomes Presets[0].From.
        var from = p?.From ?? (IsHex(s.PromptFrom) ? s.PromptFrom! : Presets[0].From);
        var to = p?.To ?? (IsHex(s.PromptTo) ? s.PromptTo! : Presets[0].To);
        // Without a preset the solid colour is simply from.
        var solid = p?.Solid ?? from;
        // For example PromptAngle 60 is not listed and becomes 135.
        int deg = Directions.Any(d => d.Deg == s.PromptAngle) ? s.PromptAngle : 135;
        // With gradients off the background is the solid colour alone; otherwise it is a linear
        // gradient with two or three stops.
        var gradient = !s.PromptGradient ? solid
            : p?.Mid is { } mid ? $"{Assets.UiText.aIA()}{deg}{Assets.UiText.aIa()}{from}{Assets.UiText.lF()}{mid}{Assets.UiText.px()}{to}{Assets.UiText.CH()}"
            : $"{Assets.UiText.aIA()}{deg}{Assets.UiText.aIa()}{from}{Assets.UiText.lF()}{to}{Assets.UiText.CH()}";

        // Mid is left out of the average; "#000000" and "#ffffff" average to 0.5, above 0.42, so
        // the light-background branch is taken.
        double luma = s.PromptGradient ? (Luma(from) + Luma(to)) / 2 : Luma(solid);
        // Dark backgrounds at or below 0.42 get their own colours, and the first preset gets a
        // different rail colour.
        if (luma <= 0.42)
            return (gradient, Assets.UiText.aIB(), p?.Id == Assets.UiText.aIb() ? Assets.UiText.aIc() : Assets.UiText.aIC(), Assets.UiText.ka());
        return (gradient, Assets.UiText.QS(), Assets.UiText.ka(), Assets.UiText.aID());
    }

    /// <summary>
    /// Channel c (0 red, 1 green, 2 blue) parses the two hex digits after '#' and linearises them
    /// as in sRGB; 0x80 gives 128/255 ≈ 0.502, then ((0.502+0.055)/1.055)^2.4 ≈ 0.216. Luma weights
    /// the three channels to sum to 1, so results run from 0 for black to 1 for white.
    /// </summary>
    private static double Channel(int c, ref string hex)
    {
        double v = int.Parse(hex.AsSpan(1 + 2 * c, 2), System.Globalization.NumberStyles.HexNumber) / 255d;
        return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
    }

    /// <summary>CIE 相对亮度，用来自动挑两侧文字的深浅。</summary>
    public static double Luma(string hex)
        => 0.2126 * Channel(0, ref hex) + 0.7152 * Channel(1, ref hex) + 0.0722 * Channel(2, ref hex);
}
