/*
 * Shows the settings view model in a modal dialog owned by the given window, no taller than the
 * screen's work area.
 */
using System.Windows;
using SqlDebugger.App.Services;
using SqlDebugger.App.ViewModels;
namespace SqlDebugger.App.Views;
public partial class SettingsDialog
{
    SettingsDialog(SettingsViewModel vm) { InitializeComponent(); Automation.PrepareDialog(this); DataContext = vm; MaxHeight = SystemParameters.WorkArea.Height; }
    public static void Show(Window owner, SettingsViewModel vm) => new SettingsDialog(vm) { Owner = owner }.ShowDialog();
    void Close_Click(object sender, RoutedEventArgs e) => Close();
}
