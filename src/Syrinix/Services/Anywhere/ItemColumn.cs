namespace Syrinix.Services.Anywhere
{
  /// <summary>
  /// Example may be omitted; records compare by value across all four members.
  /// </summary>
  public sealed record ItemColumn(string Key, string Label, string Type, string Example = "");
}
