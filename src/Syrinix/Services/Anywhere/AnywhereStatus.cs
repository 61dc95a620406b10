/*
 * Holds plain data for browser pages read through UI Automation, each tab and element keeping its
 * AutomationElement.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;

namespace Syrinix.Services.Anywhere;

/// <summary>One browser tab.</summary>
public sealed record BrowserTab(int Index, nint Window, string Title, bool Active, AutomationElement Element);

/// <summary>One page element.</summary>
public sealed record PageElement(int Id, string Role, string Name, string Value, string Url,
                                 Rect Box, bool Offscreen, bool Editable, bool Password,
                                 AutomationElement Element);

/// <summary>A browser page and its elements.</summary>
public sealed class PageState {
    /// <summary>
    /// Window and Browser are init-only, fixed at creation, while Title, Url and VisibleText can
    /// change later.
    /// </summary>
    public nint   Window       { get; init; }
    public string Browser      { get; init; } = "";
    public string Title        { get; set; } = "";
    public string Url          { get; set; } = "";
    /// <summary>
    /// Get-only and created empty, so callers add to this one list rather than replace it.
    /// </summary>
    public List<PageElement> Elements { get; } = [];
    public string VisibleText  { get; set; } = "";
    public int Above { get; set; }
    public int Below { get; set; }
}
