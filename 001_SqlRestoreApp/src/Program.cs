using System.Windows;
using Velopack;

namespace SqlRestore.App;

public static class Program
{
    /// <summary>
    /// WPF needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Velopack runs first: its install/update/uninstall hooks must not load the UI.
        VelopackApp.Build().Run();

        // The App is created by hand because Main is custom, so InitializeComponent must be called
        // to load its resources.
        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
