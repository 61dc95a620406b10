// Stand-in for the WPF glue of BlazorWebView (the unserved package), written on the served packages' public API.
using WindowsDispatcher = System.Windows.Threading.Dispatcher;

namespace Microsoft.AspNetCore.Components.WebView.Wpf;

/// <summary>A Blazor <see cref="Dispatcher"/> that runs work on a WPF UI thread.</summary>
internal sealed class WpfDispatcher : Dispatcher
{
    private readonly WindowsDispatcher _dispatcher;

    public WpfDispatcher(WindowsDispatcher dispatcher)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    public override bool CheckAccess() => _dispatcher.CheckAccess();

    public override Task InvokeAsync(Action workItem)
    {
        if (!CheckAccess())
        {
            return _dispatcher.InvokeAsync(workItem).Task;
        }
        try
        {
            workItem();
            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            return Task.FromException(ex);
        }
    }

    public override Task InvokeAsync(Func<Task> workItem)
    {
        if (!CheckAccess())
        {
            return _dispatcher.InvokeAsync(workItem).Task.Unwrap();
        }
        try
        {
            return workItem();
        }
        catch (Exception ex)
        {
            return Task.FromException(ex);
        }
    }

    public override Task<TResult> InvokeAsync<TResult>(Func<TResult> workItem)
    {
        if (!CheckAccess())
        {
            return _dispatcher.InvokeAsync(workItem).Task;
        }
        try
        {
            return Task.FromResult(workItem());
        }
        catch (Exception ex)
        {
            return Task.FromException<TResult>(ex);
        }
    }

    public override Task<TResult> InvokeAsync<TResult>(Func<Task<TResult>> workItem)
    {
        if (!CheckAccess())
        {
            return _dispatcher.InvokeAsync(workItem).Task.Unwrap();
        }
        try
        {
            return workItem();
        }
        catch (Exception ex)
        {
            return Task.FromException<TResult>(ex);
        }
    }
}
