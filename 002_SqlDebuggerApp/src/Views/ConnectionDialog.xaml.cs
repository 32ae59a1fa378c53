/*
 * Runs a modal dialog for editing a connection built from a clone of the current one.
 */
using System.Windows;
using SqlDebugger.App.Models;
using SqlDebugger.App.Services;
using SqlDebugger.App.ViewModels;
namespace SqlDebugger.App.Views;
public partial class ConnectionDialog
{
    ConnectionDialog(ConnectionViewModel vm) { InitializeComponent(); Automation.PrepareDialog(this); DataContext = vm; }
    public ConnectionViewModel ViewModel => (ConnectionViewModel)DataContext;

    /// <summary>Shows the dialog; a given <paramref name="error"/> is shown as a failed test. Returns the chosen connection, or null when cancelled.</summary>
    public static ConnectionInfo? Show(Window owner, ConnectionInfo current, AppSettings settings, string? error = null)
    {
        // Forgetting a saved connection from the dialog goes straight to SettingsStore.Forget on
        // the shared settings.
        var vm = new ConnectionViewModel(current.Clone(), settings.RecentServers, settings.SavedConnections,
            saved => SettingsStore.Forget(settings, saved));
        if (error is not null) { vm.TestSucceeded = false; vm.TestResult = error; }
        var dlg = new ConnectionDialog(vm) { Owner = owner };
        // Only OK sets DialogResult to true; Cancel or any other close returns null.
        return dlg.ShowDialog() == true ? vm.ToInfo() : null;
    }

    void Ok_Click(object sender, RoutedEventArgs e) { DialogResult = true; Close(); }
    void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
}
