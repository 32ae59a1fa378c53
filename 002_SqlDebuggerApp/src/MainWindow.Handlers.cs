using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Data.SqlClient;
using Nornetix.Feedback;
using Nornetix.Feedback.ViewModels;
using ICSharpCode.AvalonEdit;
using Wpf.Ui.Controls;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridCell = System.Windows.Controls.DataGridCell;
using MenuItem = System.Windows.Controls.MenuItem;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace SqlDebugger.App;

/// <summary>
/// The SQL Debugger window: connect to a server, browse the objects of
/// a database, and debug a procedure, with every statement and the
/// result panes shown in the shell.
/// </summary>
public partial class MainWindow : FluentWindow
{
    /// <summary>
    /// The brush is static, so all grid lines in every window share this one instance.
    /// </summary>
    static readonly Brush GridLine = Freeze(new SolidColorBrush(
        Color.FromRgb(0xD8, 0xD8, 0xD8)));

    // Colours of the debugger status line: background, then text, chosen
    // by the words the line begins with.
    static readonly (string Word, string Back, string Fore)[] StatusColours =
    [
        ("Paused on error", "#FDE0E0", "#7A1515"),
        ("Paused", "#FFF1B8", "#5A4500"),
        ("Pausing", "#FFF1B8", "#5A4500"),
        ("Stopped", "#FFF1B8", "#5A4500"),
        ("Running", "#DCEBFA", "#0B3D6E"),
        ("Connecting", "#DCEBFA", "#0B3D6E"),
        ("Finished",  "#DFF3DC", "#1E5A1E"),
        ("Connected", "#DFF3DC", "#1E5A1E"),
        ("Opened",    "#DFF3DC", "#1E5A1E"),
        ("Debug ",    "#DFF3DC", "#1E5A1E"),
        ("Saved",     "#DFF3DC", "#1E5A1E"),
        ("Ended by an error", "#FDE0E0", "#7A1515"),
        ("Not connected",     "#FDE0E0", "#7A1515"),
        ("Could not",         "#FDE0E0", "#7A1515"),
        ("The debugger could not", "#FDE0E0", "#7A1515"),
    ];

    // The lines of the breakpoints that belong to no module.
    IEnumerable<int> BatchBreakpoints() =>
        _breakpoints.Where(b => b.Module.Length == 0).Select(b => b.Line);

    /// <summary>
    /// Whether a run is stopped and waiting to go on.
    /// </summary>
    bool IsWaiting() => _stopWait != null;

    /// <summary>
    /// Moves the execution arrow to a line.
    /// </summary>
    void MoveArrow(int line) => MoveExecutionTo(null, line);

    /// <summary>
    /// The value of a variable, looked up by its name.
    /// </summary>
    string CallValue(string word) => LookupVariable(null, word);

    /// <summary>One object in the tree, and where it lives.</summary>
    sealed record DbObject(
        string Database, int Id, string Schema, string Name,
        string Type, int ParentId, bool NoDefinition)
    {
        /// <summary>Schema and name, as the server writes them.</summary>
        public string FullName => Schema + "." + Name;

        /// <summary>Schema and name, with every bracket doubled.</summary>
        public string QuotedName =>
            $"[{Schema.Replace("]", "]]")}].[{Name.Replace("]", "]]")}]";

        /// <summary>
        /// Database, schema and name, bracketed.
        /// </summary>
        public string QualifiedName =>
            "[" + Database.Replace("]", "]]") + "]." + QuotedName;

        // Type codes from sys.objects: P procedure, FN scalar function,
        // U table, V view.
        public bool IsModule => Type is "P" or "FN";
        /// <summary>
        /// A procedure or function whose definition the server does not return cannot be opened, so
        /// it is left out even though it is a module.
        /// </summary>
        public bool CanOpen => IsModule && !NoDefinition;
        /// <summary>
        /// Only tables (U) and views (V) count here, so procedures and functions always give false.
        /// </summary>
        public bool IsTableOrView => Type is "U" or "V";
    }

    /// <summary>One column of a table or view.</summary>
    sealed partial record DbColumn(
        int ObjectId, string Name, string Type,
        bool Nullable, bool PrimaryKey, bool Identity);

    /// <summary>
    /// The source changed: follow the edits and redraw the batch margin.
    /// </summary>
    void OnSourceChanged(object? sender, EventArgs e)
    {
        // Edits are followed first, so the batch margin is redrawn from positions that already
        // match the changed text.
        FollowEdits(_call.Document);
        // The margin is redrawn on every change, including edits that change no batch boundary.
        RefreshBatchMargin();
    }

    /// <summary>
    /// Feedback asked for a page: show it.
    /// </summary>
    void OnFeedbackPageRequested(FeedbackPageViewModel page)
    {
        // The handler only forwards the page, so how the page is shown is decided entirely by
        // ShowFeedbackPage.
        ShowFeedbackPage(page);
    }

    /// <summary>
    /// The breakpoint list changed: bring the debugger in line with it.
    /// </summary>
    void OnBreakpointsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Every kind of change, whether add, remove, move or reset, leads to a full sync. The
        // event arguments are not read, so a sync never depends on which item changed.
        SyncBreakpoints();
    }

    /// <summary>
    /// The watch list changed: bring the debugger in line with it.
    /// </summary>
    void OnWatchesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // As with breakpoints, any change to the watch list triggers a full sync and the event
        // arguments are ignored.
        SyncWatches();
    }

    /// <summary>Connects at startup once the window is loaded.</summary>
    void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Once the application is idle, so the window is shown first.
        Dispatcher.BeginInvoke(new Action(async () => await StartupConnectAsync()),
            DispatcherPriority.ApplicationIdle);
    }

    /// <summary>Stops a run when the window closes.</summary>
    void OnClosing(object? sender, CancelEventArgs e)
    {
        // The close is never cancelled here, because the handler leaves e.Cancel untouched. Stop
        // is called on every close, including when no run is active.
        Stop();
    }
}
