/*
 * Runs an action on a value and returns that value, for chained setup.
 */
using System;

namespace Syrinix.Services.Gateway;

internal static class ActionExtensions
{
    public static T Apply<T>(this T value, Action<T> action)
    {
        action(value);
        return value;
    }
}
