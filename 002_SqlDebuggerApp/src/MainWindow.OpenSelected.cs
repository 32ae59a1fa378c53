/*
 * Opens whatever is selected in the Object Explorer. A database node reconnects to that database.
 * A table or view puts a SELECT TOP (100) query in the query window. A procedure or scalar
 * function is loaded into an editor tab. When debugging from an idle state, the batch is also
 * replaced with a call template for the module. Each request is refused with a Status message
 * while a connect, a catalog load or an unpaused run is under way.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using SqlDebugger.App.Services;
using SqlDebugger.App.Models;
using SqlDebugger.App.ViewModels;
using SqlDebugger.App.Views;
using Wpf.Ui.Controls;
using SqlInterp;
namespace SqlDebugger.App;

public partial class MainWindow
{
    async Task OpenSelectedAsync(bool debug = true)
    {
        if (_it is null) return;
        var item = ObjectTree.SelectedItem as System.Windows.Controls.TreeViewItem;
        if (item?.Tag is ConnectTo target)
        {
            if (_running || _connecting || _loadingCatalog)
            {
                Status("Stop the debugger before connecting to another database.");
                return;
            }
            // Only the database differs from the current connection, and it is saved to the
            // settings only when ConnectAsync reports success.
            var next = _connection.Clone(); next.Database = target.Database;
            if (await ConnectAsync(next)) SettingsStore.Remember(_settings, next);
            return;
        }
        var obj = SelectedObject;
        if (obj is null)
        {
            Status("Select a procedure or function in the Object Explorer first.");
            return;
        }

        // On Azure SQL Database the quoted name is used instead of the qualified one, both for the
        // table query and for LoadAsync.
        var name = _azureSqlDatabase ? obj.QuotedName : obj.QualifiedName;
        if (obj.IsTableOrView)
        {
            _query.Text = $"SELECT TOP (100) * FROM {name};";
            ShowResults(0);
            Status($"A query for {obj.FullName} is in the query window: Run query, or Ctrl+Enter.");
            return;
        }

        if (!obj.CanOpen)
        {
            Status(obj.NoDefinition
                ? $"{obj.FullName} can't be debugged: its definition can't be read (it is encrypted, or your login has no VIEW DEFINITION on it)."
                : "A table-valued function can't be stepped into; only procedures and scalar functions can.");
            return;
        }

        // A running session may open objects only while a stop or error wait is pending; that case
        // reaches the else branch below, so the batch is left as it is.
        if (_running && _stopWait is null && _errorWait is null) { Status("Pause or stop the debugger before opening an object."); return; }
        if (_loadingCatalog) { Status("The Object Explorer is still reading a database; try again in a moment."); return; }

        try
        {
            var module = await _it.LoadAsync(name);
            if (debug && !_running)
            {
                // Existing tabs for the same module are closed so the freshly loaded source
                // replaces them, and batch breakpoints (empty Module) are dropped since the batch
                // text is rewritten next.
                foreach (var d in _docs.Values.Where(d => Same(d.Module, module.Name)).ToList()) CloseDocument(d);
                await SetStartDatabaseAsync(_azureSqlDatabase ? null : module.Database);
                foreach (var b in _breakpoints.Where(b => b.Module.Length == 0).ToList()) _breakpoints.Remove(b);
                _call.Document.Text = CallTemplate(module);
                _call.CaretOffset = 0;
                OpenDocument(module.Name, module.QuotedName, module.Source, module.Source);
                Status($"Debug {module.Name}: fill in the parameters of the call in the Batch tab, then Start (F5) or Into (F11).");
            }
            else
            {
                OpenDocument(module.Name, module.QuotedName, module.Source, module.Source);
                Status(debug ? $"Opened {module.Name}; the debugger is paused, so the batch was not changed." : $"Opened {module.Name}");
            }
        }
        catch (Exception ex) { Log(ex.Message); Status(ex.Message); }
    }
}
