using System.Collections.ObjectModel;
using System.Data.SqlTypes;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using Nornetix.Feedback;
using SqlDebugger.App.Models;
using SqlDebugger.App.Views;
using SqlInterp;
using Frame = SqlInterp.Frame;

namespace SqlDebugger.App;

/// <summary>The window's state, the Object Explorer's catalog reads and tree, the start database and the watch list.</summary>
public partial class MainWindow
{
    // --- the server and the run ---
    private AppSettings _settings;
    private ConnectionInfo _connection;
    private string _cs;                                  // the connection string of _conn, for second connections
    private Conn? _conn;
    private Interpreter? _it;
    private bool _azureSqlDatabase;
    private bool _connecting;
    private CancellationTokenSource? _connectCts;
    private string? _lastConnectError;
    private bool _running;
    private bool _stopRequested;
    private TaskCompletionSource<StepMode>? _stopWait;
    private TaskCompletionSource<ErrorAction>? _errorWait;
    private StopInfo? _stop;
    private ErrorStop? _error;
    private RunOutput? _output;
    private readonly StringBuilder _log;
    private string? _startDatabase;                      // null: the run starts in the connection's own database
    private bool _fillingStartDatabase;

    // --- editors and documents ---
    private readonly TextEditor _call;
    private readonly TextEditor _query;
    private readonly ExecutionMarker _callMarker;
    private readonly Dictionary<string, Document> _docs;
    private readonly Dictionary<string, string> _closedDbText;

    // --- the debug panes ---
    private readonly ObservableCollection<VariableRow> _variables;
    private readonly ObservableCollection<BreakpointRow> _breakpoints;
    private readonly ObservableCollection<WatchRow> _watches;
    private readonly ObservableCollection<WatchValueRow> _watchValues;
    private readonly ObservableCollection<FrameRow> _frames;
    private readonly Dictionary<int, Dictionary<string, string>> _lastShown;
    private readonly HashSet<int> _tracedFrames;
    private readonly HashSet<string> _changedNow;
    private Frame? _lastFrame;
    private Frame? _shownFrame;
    private long _lastTraceTick, _lastVariablesTick;
    private bool _fillingCallStack;
    private bool _committingVariable;
    private bool _evaluatingWatches;
    private Task _watchEval;

    // --- layout, feedback ---
    private GridLength _explorerWidth;
    private GridLength _resultsHeight;
    private FeedbackHub? _feedback;
    private FeedbackWindow? _feedbackWindow;

    // --- the Object Explorer ---
    private readonly List<Catalog> _catalogs;
    private readonly Dictionary<TreeViewItem, Func<List<TreeViewItem>>> _lazy;
    private readonly Dictionary<TreeViewItem, Catalog> _lazyCatalogs;
    private readonly DispatcherTimer _filterTimer;
    private string _databaseName;                        // the database the connection is in: its catalog is read first
    private bool _loadingCatalog;
    private int _treeVersion;                            // counts rebuilds, so a late catalog read notices one
    private int _matches;                                // objects matching the filter in the last rebuild

    /// <summary>
    /// Reads the list of databases and the catalog of the one the connection is in (and again of
    /// those read before), then rebuilds the tree. The others are read when they are expanded.
    /// </summary>
    private async Task LoadObjectsAsync()
    {
        if (_conn is null) { _catalogs.Clear(); BuildTree(); return; }
        var wasLoaded = _catalogs.Where(c => c.Loaded).Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var r = await _conn.RunAsync(CatalogQueries.Databases);
        if (r.Errors.Count > 0 || r.UserResults.Count == 0)
            throw new InvalidOperationException(r.Errors.Count > 0 ? r.Errors[0].Message : "The server returned no list of databases.");
        _databaseName = _conn.Connection.Database;
        _catalogs.Clear();
        // User databases first, then the system ones (database_id 1 to 4), each by name.
        foreach (var row in r.UserResults[0].Rows.OrderBy(x => Sql.ToInt(x[1]) <= 4).ThenBy(x => Text(x[0]), StringComparer.OrdinalIgnoreCase))
            _catalogs.Add(new Catalog
            {
                Name = Text(row[0]),
                IsSystem = Sql.ToInt(row[1]) <= 4,
                Online = Sql.ToInt(row[2]) == 0,
                Accessible = Sql.ToInt(row[3]) == 1,
            });
        foreach (var c in _catalogs.Where(c => Same(c.Name, _databaseName) || (!_azureSqlDatabase && wasLoaded.Contains(c.Name))).ToList())
            if (c.Online && c.Accessible) await LoadCatalogAsync(c);
        BuildTree();
    }

    /// <summary>
    /// Reads the objects, columns and parameters of one database on the debugged connection, which
    /// is switched there and back. A failure is kept in the catalog's Error and shown in the tree.
    /// </summary>
    private async Task LoadCatalogAsync(Catalog c)
    {
        if (_conn is null) return;
        c.Loading = true;
        c.Error = null;
        try
        {
            var r = await _conn.RunAsync(CatalogQueries.ForDatabase(c.Name, _conn.Connection.Database));
            // A failed USE would leave the reads in the session's own database: any error discards them.
            if (r.Errors.Count > 0 || r.UserResults.Count < 4)
            {
                c.Error = r.Errors.Count > 0 ? r.Errors[0].Message : "The catalog could not be read.";
                return;
            }
            c.Objects.Clear(); c.Columns.Clear(); c.Params.Clear();
            foreach (var o in r.UserResults[0].Rows)
                c.Objects.Add(new DbObject(c.Name, Sql.ToInt(o[0]), Text(o[1]), Text(o[2]), Text(o[3]).Trim(),
                    Sql.ToInt(o[4]), Sql.ToInt(o[5]) == 1));
            var keys = r.UserResults[2].Rows.Select(k => (Sql.ToInt(k[0]), Sql.ToInt(k[1]))).ToHashSet();
            foreach (var x in r.UserResults[1].Rows)
                c.Columns.Add(new DbColumn(Sql.ToInt(x[0]), Text(x[2]),
                    CatalogQueries.TypeText(Text(x[3]), Sql.ToInt(x[4]), Sql.ToInt(x[5]), Sql.ToInt(x[6])),
                    Flag(x[7]), keys.Contains((Sql.ToInt(x[0]), Sql.ToInt(x[1]))), Flag(x[8])));
            foreach (var p in r.UserResults[3].Rows)
                c.Params.Add(new DbParam(Sql.ToInt(p[0]), Text(p[1]),
                    CatalogQueries.TypeText(Text(p[2]), Sql.ToInt(p[3]), Sql.ToInt(p[4]), Sql.ToInt(p[5])), Flag(p[6])));
            c.Loaded = true;
        }
        catch (Exception ex) { c.Error = ex.Message; }
        finally { c.Loading = false; }
    }

    private static string Text(object? v) => v is null ? "" : Sql.Format(v);
    private static bool Flag(object? v) => v is SqlBoolean b ? b.Value : v is not null && Sql.ToInt(v) != 0;

    /// <summary>
    /// Rebuilds the tree from the catalogs read so far, with the filter applied; a database not read
    /// yet gets a placeholder and is read on expanding (Catalog_Expanded).
    /// </summary>
    private void BuildTree()
    {
        _treeVersion++;
        _lazy.Clear();
        _lazyCatalogs.Clear();
        _matches = 0;
        ObjectTree.Items.Clear();
        if (_conn is null)
        {
            ObjectTree.Items.Add(new TreeViewItem { Header = "Not connected", IsEnabled = false });
            return;
        }
        var filter = ObjectFilter.Text.Trim();
        foreach (var c in _catalogs)
        {
            var db = Item(c.Name, "Database");
            ObjectTree.Items.Add(db);
            // Azure SQL Database cannot switch databases on a connection: another one is opened by connecting to it.
            if (_azureSqlDatabase && !Same(c.Name, _databaseName))
            {
                db.Tag = new ConnectTo(c.Name);
                db.ToolTip = "Azure SQL Database: open it to connect to this database";
                continue;
            }
            if (!c.Online || !c.Accessible)
            {
                db.Opacity = 0.55;
                db.ToolTip = c.Online ? "Your login has no access to this database" : "The database is not online";
                continue;
            }
            db.Expanded += Catalog_Expanded;
            if (c.Error is not null || !c.Loaded)
            {
                // A placeholder, only so that an arrow appears; a catalog that could not be read says why.
                db.Items.Add(new TreeViewItem { Header = c.Error is null ? "…" : "Could not read it: " + c.Error, IsEnabled = c.Error is null });
                _lazyCatalogs[db] = c;
                continue;
            }
            var here = Same(c.Name, _databaseName);
            var found = FillDatabase(db, c, filter, force: here);
            db.IsExpanded = here || found > 0;
        }
    }

    /// <summary>
    /// Fills a database item with its folders. With a filter, only the objects whose name holds it
    /// are listed, the folders with a match are opened so that the matches show, and empty folders
    /// are left out unless <paramref name="force"/> keeps them. Returns the number of matches.
    /// </summary>
    private int FillDatabase(TreeViewItem db, Catalog c, string filter, bool force)
    {
        if (c.Error is not null)
        {
            db.Items.Add(new TreeViewItem { Header = "Could not read it: " + c.Error, IsEnabled = false });
            _lazyCatalogs[db] = c;   // expanding it again tries once more
            return 0;
        }
        bool Match(DbObject o) => filter.Length == 0 || o.FullName.Contains(filter, StringComparison.OrdinalIgnoreCase);
        var found = 0;
        foreach (var (title, types) in new[]
        {
            ("Tables", new[] { "U" }), ("Views", new[] { "V" }), ("Procedures", new[] { "P" }),
            ("Scalar functions", new[] { "FN" }), ("Table functions", new[] { "IF", "TF" }),
        })
        {
            var objects = c.Objects.Where(o => types.Contains(o.Type) && Match(o))
                .OrderBy(o => o.FullName, StringComparer.OrdinalIgnoreCase).ToList();
            found += objects.Count;
            if (objects.Count == 0 && filter.Length > 0 && !force) continue;
            db.Items.Add(Folder($"{title} ({objects.Count})", filter.Length > 0 && objects.Count > 0,
                () => objects.Select(o => o.IsTableOrView ? TableItem(c, o) : ModuleItem(c, o)).ToList()));
        }
        _matches += found;
        if (db.Items.Count == 0) db.Items.Add(new TreeViewItem { Header = "No match", IsEnabled = false });
        return found;
    }

    /// <summary>The box in the Batch tab: the databases the run can start in, the start database selected.</summary>
    private void FillStartDatabaseBox()
    {
        _fillingStartDatabase = true;
        try
        {
            StartDatabaseBox.Items.Clear();
            foreach (var c in _catalogs.Where(c => c.Online && c.Accessible))
                StartDatabaseBox.Items.Add(c.Name);
            var start = _startDatabase ?? _it?.InitialDatabase;
            if (start is null) return;
            if (!StartDatabaseBox.Items.Cast<string>().Any(n => Same(n, start))) StartDatabaseBox.Items.Insert(0, start);
            StartDatabaseBox.SelectedItem = StartDatabaseBox.Items.Cast<string>().First(n => Same(n, start));
        }
        finally { _fillingStartDatabase = false; }
    }

    /// <summary>The connection is in another database (a USE in the batch or the query window): the next run starts there.</summary>
    private void RememberStartDatabase(string database)
    {
        _startDatabase = database;
        FillStartDatabaseBox();
    }

    /// <summary>
    /// Moves the connection to the database the next run starts in, so the query window works there
    /// too; null is the database the connection was opened in.
    /// </summary>
    private async Task SetStartDatabaseAsync(string? database)
    {
        if (_it is null || _conn is null) return;
        var target = database ?? _it.InitialDatabase;
        if (!Same(target, _conn.Connection.Database))
        {
            var r = await _conn.RunAsync("USE " + CatalogQueries.Bracket(target) + ";");
            if (r.Errors.Count > 0)
            {
                Status("Could not switch to " + target + ": " + r.Errors[0].Message);
                FillStartDatabaseBox();   // the box goes back to where the connection still is
                return;
            }
            await _it.SyncDatabaseAsync();
        }
        _startDatabase = database;
        FillStartDatabaseBox();
        UpdateConnectionDisplay();
    }

    private async void StartDatabase_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_fillingStartDatabase || _it is null || StartDatabaseBox.SelectedItem is not string database) return;
        await SetStartDatabaseAsync(Same(database, _it.InitialDatabase) ? null : database);
    }

    /// <summary>
    /// Adds an expression to the Watch values (once; a second add selects it) and shows its value
    /// as of the current stop; <paramref name="show"/> brings the tab forward.
    /// </summary>
    private async Task AddWatchAsync(string expression, bool show)
    {
        var w = _watchValues.FirstOrDefault(x => string.Equals(x.Expression, expression, StringComparison.OrdinalIgnoreCase));
        if (w is null) _watchValues.Add(w = new WatchValueRow { Expression = expression });
        if (show) DebugTabs.SelectedItem = WatchValuesTab;
        WatchValuesGrid.SelectedItem = w;
        // Variables are read from the frame on screen (after a run: the last one); expressions only while paused.
        if ((ShownFrame() ?? _lastFrame) is not { } f) w.Value = "(not running)";
        else if (w.IsVariable) RefreshVariableWatch(w, f);
        else if (_stopWait is not null || _errorWait is not null) await Evaluate([w]);
        else w.Value = "…";
    }
}
