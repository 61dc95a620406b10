/*
 * Holds one logged API call's timing, outcome and token counts as an immutable positional record.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Syrinix.Services;

/// <summary>
/// Record equality compares all eleven positional values.
/// </summary>
public sealed record ApiLogEntry(DateTime Time, string Client, string Method, string Path, int Status, double Ms, int PromptTokens, int CompletionTokens, double TokensPerSecond, bool Stream, string Note);
