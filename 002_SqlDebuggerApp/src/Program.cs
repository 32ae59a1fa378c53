/*
 * Lets Velopack handle its startup hooks, then runs the WPF app and returns its exit code.
 */
using Velopack;
namespace SqlDebugger.App;
public static class Program
{
    [STAThread]
    public static int Main()
    {
        VelopackApp.Build().Run();
        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
