/*
 * Immutable result of one check: its title, pass flag, blocking flag and detail text.
 */
using System.Net.NetworkInformation;

namespace Syrinix.Services;

public sealed record CheckItem(string Title, bool Ok, bool Blocking, string Detail);
