/*
 * Turns a chosen sampling preset into request parameters and a display summary. Values resolves
 * the preset, and for the balanced preset whether thinking mode is on, into one tuple. IsGreedy,
 * Apply and Summary all read that tuple, so they agree with each other. Apply writes only the
 * parameters that differ from their neutral values into a JSON request body, and Summary lists the
 * same ones as text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Syrinix.Services;

// Sampling controls - how the model picks each next token.
public sealed class SamplingOptions
{
    public const string Precise = "precise", Balanced = "balanced", Creative = "creative", Custom = "custom";

    // Preset inventory: (value, label, tooltip).
    public static readonly (string Value, string Label, string Tip)[] Presets =
    {
        (Precise,  "精确", "temperature 0 · 贪心解码，同提示可复现（代码 / 推理 / 数学 / JSON）"),
        (Balanced, "平衡", "temperature 1.0 · 采样兜底开，vLLM 默认（常规对话）"),
        (Creative, "创意", "temperature 0.7 · presence 0.8（写作 / 头脑风暴）"),
        (Custom,   "自定义", "完全手调下方参数"),
    };

    // Keys the request builder writes.
    public static readonly string[] RequestKeys = { "temperature", "top_p", "top_k", "min_p", "presence_penalty", "frequency_penalty", "repetition_penalty", "seed", "max_tokens" };

    /// <summary>
    /// Only the custom preset reads the numeric properties and Seed below; the other presets use
    /// the fixed tuples in Values.
    /// </summary>
    public string Preset { get; set; } = Precise;
    public double Temperature { get; set; } = 0.7;
    public double TopP { get; set; } = 0.8;
    public int TopK { get; set; } = 20;
    public double MinP { get; set; } = 0.0;
    public double PresencePenalty { get; set; } = 0.0;
    public double FrequencyPenalty { get; set; } = 0.0;
    public double RepetitionPenalty { get; set; } = 1.0;
    public int? Seed { get; set; }

    /// <summary>
    /// This is a shallow copy, but every property is a value type or an immutable string, so the
    /// copy can be changed without affecting the original.
    /// </summary>
    public SamplingOptions Clone() => (SamplingOptions)MemberwiseClone();

    /// <summary>
    /// Balanced is the only preset whose values depend on thinking: it uses 0.6/0.95 with thinking
    /// and 0.7/0.8 without.
    /// </summary>
    public (double t, double p, int k, double mp, double pres, double freq, double rep) Values(bool thinking) =>
        Preset switch
        {
            Balanced => thinking ? (0.6, 0.95, 20, 0, 0, 0, 1) : (0.7, 0.8, 20, 0, 0, 0, 1),
            Creative => (1.0, 0.95, 0, 0.05, 0.3, 0, 1),
            Custom   => (Temperature, TopP, TopK, MinP, PresencePenalty, FrequencyPenalty, RepetitionPenalty),
            _        => (0, 1, 0, 0, 0, 0, 1), // precise and unknown presets -> greedy decode
        };

    public bool IsGreedy(bool thinking)
    {
        var (t, p, k, mp, pres, freq, rep) = Values(thinking);
        // Greedy means sampling is off (temperature at or below 0, or top_k of 1) and no penalty
        // is active; top_p and min_p are not checked, so a custom preset with t=0 and top_p 0.5
        // still counts as greedy.
        return (t <= 0 || k == 1) && pres == 0 && freq == 0 && rep == 1;
    }

    public void Apply(JsonObject body, bool thinking)
    {
        if (IsGreedy(thinking)) { body["temperature"] = 0.0; return; } // send only temperature 0
        var (t, p, k, mp, pres, freq, rep) = Values(thinking);
        // Each optional key is written only when it differs from its neutral value (top_p 1, top_k
        // 0, min_p 0, penalties 0, repetition 1). For example, Creative sends temperature 1, top_p
        // 0.95, min_p 0.05 and presence 0.3.
        body["temperature"] = Math.Round(t, 3);
        if (p < 1) body["top_p"] = Math.Round(p, 3);
        if (k > 0) body["top_k"] = k;
        if (mp > 0) body["min_p"] = Math.Round(mp, 3);
        if (pres != 0) body["presence_penalty"] = Math.Round(pres, 2);
        if (freq != 0) body["frequency_penalty"] = Math.Round(freq, 2);
        if (rep != 1) body["repetition_penalty"] = Math.Round(rep, 3);
        if (Preset == Custom && Seed is int sd) body["seed"] = sd;
    }

    /// <summary>
    /// When no preset matches, FirstOrDefault yields the default tuple, whose Label is null, so the
    /// name falls back to the precise label.
    /// </summary>
    [JsonIgnore] public string Name => Presets.FirstOrDefault(p => p.Value == Preset).Label ?? "精确";

    public string Summary(bool thinking)
    {
        if (IsGreedy(thinking)) return "temp 0";
        var (t, p, k, mp, pres, freq, rep) = Values(thinking);
        var parts = new List<string> { "temp " + F(t) };
        if (p < 1) parts.Add("top_p " + F(p));
        if (k > 0) parts.Add("top_k " + k);
        if (mp > 0) parts.Add("min_p " + F(mp));
        if (pres != 0) parts.Add("presence " + F(pres));
        if (freq != 0) parts.Add("frequency " + F(freq));
        if (rep != 1) parts.Add("repetition " + F(rep));
        if (Preset == Custom && Seed is int sd) parts.Add("seed " + sd);
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Uses up to two decimals and the invariant culture, so 0.95 gives "0.95" and 1.0 gives "1"
    /// under any locale.
    /// </summary>
    private static string F(double d) => d.ToString("0.##", CultureInfo.InvariantCulture);
}
