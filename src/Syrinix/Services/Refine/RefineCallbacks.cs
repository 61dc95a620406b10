using System;

namespace Syrinix.Services.Refine;

/// <summary>Everything the worker reports back, in one piece instead of a row of lambdas. Engine events fire off the model thread, so a view that touches the DOM installs these through InvokeAsync; nothing here calls user code directly, and a Live that throws is caught by the worker rather than by whoever constructed this.</summary>
public sealed class RefineCallbacks
{
    /// <summary>Anything visible changed; the view re-reads the version the user is sitting on.</summary>
    public Action? Changed { get; init; }
    /// <summary>A new version was just pinned, so one bubble keeps existing from version to version. Separate from Changed because only this one should migrate a reasoning tray already on screen - Changed also fires while a pass is still going.</summary>
    public Action<string>? Revision { get; init; }
    /// <summary>Composer goes back to stop</summary>
    public Action? Streamed { get; init; }
    /// <summary>(tokens so far, elapsed seconds), ~10/s.</summary>
    public Action<int, double>? Live { get; init; }
}
