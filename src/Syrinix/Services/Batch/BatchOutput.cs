/*
 * Describes one output field of a batch task, typed by one of the four string constants; Clone
 * copies all four properties.
 */
namespace Syrinix.Services.Batch;

/// <summary>
/// 一个出参字段。
/// </summary>
public sealed class BatchOutput
{
    public const string Text = "text", Number = "number", YesNo = "yesno", Choice = "choice";

    /// <summary>字段名。</summary>
    public string Name { get; set; } = "";
    public string Type { get; set; } = Number;
    /// <summary>类别表，逗号、分号或换行分隔。</summary>
    public string Choices { get; set; } = "";
    /// <summary>字段说明。</summary>
    public string Hint { get; set; } = "";

    /// <summary>
    /// Splits on commas, semicolons and newlines, trims, drops blanks and case-insensitive repeats,
    /// e.g. "A; b,,a" gives A and b.
    /// </summary>
    public List<string> ChoiceList() =>
        [.. Choices.Split([',', ';', '\n']).Select(c => c.Trim()).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)];

    public BatchOutput Clone() => new() { Name = Name, Type = Type, Choices = Choices, Hint = Hint };
}
