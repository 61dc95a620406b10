namespace Syrinix.Services.Anywhere
{
  /// <summary>
  /// Example may be omitted; records compare by value across all four members.
  /// </summary>
  public sealed record ItemColumn(string Key, string Label, string Type, string Example = "")
  {
    /// <summary>The column's kind: the same value as <see cref="Type"/>.</summary>
    public string Kind => Type;
    /// <summary>The column's display name: the same value as <see cref="Label"/>.</summary>
    public string Name => Label;
  }
}
