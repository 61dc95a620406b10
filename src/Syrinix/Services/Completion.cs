namespace Syrinix.Services;

/// <summary>The result of a non-streaming chat completion.</summary>
public sealed record Completion(string Text, string? Reasoning, string? Finish, Timings? Stats,
    string? Error, string? ErrorCode, int Tokens)
{
    public bool Ok => Error == null;
    /// <summary>
    /// True when generation stopped on "length", which can happen even when Ok.
    /// </summary>
    public bool CutOff => Finish == "length";
}
