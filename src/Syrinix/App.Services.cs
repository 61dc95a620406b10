namespace Syrinix;

// App.Services on its own so MainWindow (and the pages that call its dialogs) build while App.xaml.cs
// waits for the services of later issues; App.OnStartup sets it.
public partial class App
{
    public static IServiceProvider? Services { get; private set; }
}
