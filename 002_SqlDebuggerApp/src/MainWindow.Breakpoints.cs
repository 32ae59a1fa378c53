using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Nornetix.Feedback;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using SqlInterp;
using Wpf.Ui.Controls;
using Sql = SqlInterp.Sql;
using Frame = SqlInterp.Frame;
using MenuItem = System.Windows.Controls.MenuItem;
using ContextMenu = System.Windows.Controls.ContextMenu;

namespace SqlDebugger.App;

/// <summary>
/// The debugger: a SQL Server connection on one side and a SQL interpreter on the other.
/// The debugged batch runs in the interpreter, behind breakpoints, and when a breakpoint hits
/// any query typed in the workbench runs HERE, in the scope of the paused procedure -- its variables,
/// its table variables, its #temp tables and the documents of the session.
/// </summary>
public partial class MainWindow : FluentWindow
{
    // ============================================================ breakpoints

    /// Toggles a breakpoint on the statement of the batch (the module "") that starts at or after the line.
    private void ToggleBatchBreakpoint(int line)
    {
        if (Interpreter.BatchStatementLine(_call.Text, line) is not { } target)
        {
            Status("No statement from this line on in the batch (or the batch does not parse): no breakpoint set.");
            return;
        }

        // Batch breakpoints are identified by an empty module name; a second click on the same
        // target statement removes the breakpoint instead of adding a duplicate.
        if (_breakpoints.FirstOrDefault(b => b.Module.Length == 0 && b.Line == target) is { } existing)
        {
            _breakpoints.Remove(existing);
        }
        else
        {
            var b = new BreakpointRow { Module = "", Line = target };
            Place(b, _call.Document);
            _breakpoints.Add(b);
        }
        RefreshBatchMargin();
    }

    private void ToggleBreakpoint(string module, int line)
    {
        // A click on a non-executable line (a blank line, an END, a comment) is moved to the statement the interpreter maps it to.
        var target = _it?.StatementLine(module, line) ?? line;
        if (_breakpoints.FirstOrDefault(b => Same(b.Module, module) && b.Line == target) is { } existing)
        {
            _breakpoints.Remove(existing);
        }
        else
        {
            var b = new BreakpointRow { Module = module, Line = target };
            if (_docs.TryGetValue(module, out var d)) Place(b, d.Editor.Document);
            _breakpoints.Add(b);
        }
        if (_docs.TryGetValue(module, out var doc)) doc.Refresh();
    }

    private static void Place(BreakpointRow b, TextDocument doc)
    {
        b.Document = doc;
        // The line is clamped into the document, so a breakpoint whose line lies past the end
        // after an edit lands on the last line instead of throwing.
        b.Line = Math.Clamp(b.Line, 1, doc.LineCount);
        b.Anchor = doc.CreateAnchor(doc.GetLineByNumber(b.Line).Offset);
        // With AfterInsertion, text inserted at the start of the line pushes the anchor down, so
        // the breakpoint stays with the statement it was set on.
        b.Anchor.MovementType = AnchorMovementType.AfterInsertion;
    }

    private void FollowEdits(TextDocument doc)
    {
        foreach (var b in _breakpoints.Where(x => x.Document == doc).ToList())
        {
            // A deleted anchor means its line is gone; Place then re-anchors the breakpoint at its
            // last known line, clamped to the new length.
            if (b.Anchor is { IsDeleted: false }) b.Line = b.Anchor.Line;
            else Place(b, doc);      // the line's text was removed
        }
    }

    /// Normally the paused statement. While paused, the last query has to follow the scope being
    /// inspected: a frame chosen in the Call stack, as long as it is still on the stack.
    private Frame? ShownFrame() => _shownFrame is { } s && _it is not null && _it.CallStack.Contains(s) ? s : _it?.CallStack.LastOrDefault();

    /// The breakpoints are evaluated by the engine, so the list on the screen has to be copied there.
    private void SyncBreakpoints()
    {
        if (_it is null) return;
        // The engine's list is rebuilt from scratch each time, so removals on screen also take
        // effect in the engine.
        _it.Breakpoints.Clear();
        _it.Breakpoints.AddRange(_breakpoints.Select(b =>
            new Breakpoint(b.Module, b.Line, string.IsNullOrWhiteSpace(b.Condition) ? null : b.Condition.Trim())));
    }

    private void Breakpoints_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e) =>
        Dispatcher.BeginInvoke(SyncBreakpoints);

    private void Breakpoints_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Delete || BreakpointsGrid.SelectedItem is not BreakpointRow b ||
            (BreakpointsGrid.IsKeyboardFocusWithin && e.OriginalSource is System.Windows.Controls.TextBox)) return;
        _breakpoints.Remove(b);
        if (b.Module.Length == 0) RefreshBatchMargin();
        else if (_docs.TryGetValue(b.Module, out var d)) d.Refresh();
        e.Handled = true;
    }

    private void Breakpoints_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (BreakpointsGrid.SelectedItem is not BreakpointRow b) return;
        if (b.Module.Length == 0) { Documents.SelectedItem = BatchTab; _call.ScrollToLine(b.Line); }
        else if (_docs.TryGetValue(b.Module, out var d)) { Documents.SelectedItem = d.Tab; d.Editor.ScrollToLine(b.Line); }
    }

    // ============================================================ watches

    /// A watch on a variable, with an optional condition: the debugger pauses when the variable changes.
    private void AddWatch_Click(object sender, RoutedEventArgs e)
    {
        var v = WatchVariableBox.Text.Trim();
        if (v.Length == 0) return;
        // Watches always use the '@' form, so "x" and "@x" refer to the same variable.
        if (!v.StartsWith('@')) v = "@" + v;
        _watches.Add(new WatchRow { Variable = v, Condition = WatchConditionBox.Text.Trim() });
        WatchVariableBox.Clear();
        WatchConditionBox.Clear();
    }

    private void Watches_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Delete || WatchesGrid.SelectedItem is not WatchRow w) return;
        _watches.Remove(w);
        e.Handled = true;
    }

    private void WatchExprBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        AddWatchValue_Click(sender, e);
        e.Handled = true;
    }

    private async void AddWatchValue_Click(object sender, RoutedEventArgs e)
    {
        var expr = WatchExprBox.Text.Trim();
        if (expr.Length == 0) return;
        WatchExprBox.Clear();
        await AddWatchAsync(expr, false);
    }

    /// "Add to Watches" on the row the menu was opened over.
    private async void AddToWatches_Click(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is { } row) await AddWatchAsync(row.Name, true);
    }

    /// The footer button: the selected variable.
    private async void AddToWatchesButton_Click(object sender, RoutedEventArgs e)
    {
        if (VariablesGrid.SelectedItem is VariableRow v) await AddWatchAsync(v.Name, true);
    }

    private static VariableRow? RowOf(object sender) =>
        sender is MenuItem { Parent: ContextMenu { PlacementTarget: FrameworkElement { DataContext: VariableRow v } } } ? v : null;

    /// A menu item is shown only when its command makes sense for the row it will act on.
    private void VariableMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu { PlacementTarget: FrameworkElement { DataContext: VariableRow row } } m) return;
        VariablesGrid.SelectedItem = row;
        foreach (var item in m.Items.OfType<MenuItem>())
            item.Visibility = item.Name switch
            {
                "MenuShowRows" => row.IsTable ? Visibility.Visible : Visibility.Collapsed,
                "MenuPauseOnChange" => row.IsSystem ? Visibility.Collapsed : Visibility.Visible,
                _ => Visibility.Visible,
            };
    }

    /// Completes the list of watches with a watch that breaks into the debugger when the variable changes.
    private void PauseOnChange_Click(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { IsSystem: false } row) return;
        // Comparison is case-insensitive, like SQL variable names, so repeated clicks never add
        // the same watch twice.
        if (!_watches.Any(w => string.Equals(w.Variable, row.Name, StringComparison.OrdinalIgnoreCase)))
            _watches.Add(new WatchRow { Variable = row.Name });
        DebugTabs.SelectedItem = BreakpointsTab;
        Status($"The debugger pauses when {row.Name} changes (Breakpoints tab).");
    }

    /// Only tables can be opened as a result grid.
    private async void ShowRows_Click(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { IsTable: true } row) return;
        _query.Text = $"SELECT * FROM {row.Name};";
        await RunQuery();
    }

    /// The whole value, with its line breaks, into the Windows clipboard.
    private void CopyValue_Click(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { } row) return;
        try { System.Windows.Clipboard.SetText(row.Value); } catch (Exception ex) { Status("Could not copy: " + ex.Message); }
    }

    private void WatchValues_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Delete || WatchValuesGrid.SelectedItem is not WatchValueRow w) return;
        _watchValues.Remove(w);
        e.Handled = true;
    }

    private void RemoveWatch_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Parent: ContextMenu { PlacementTarget: FrameworkElement { DataContext: WatchValueRow w } } }) _watchValues.Remove(w);
    }

    private void RemoveAllWatches_Click(object sender, RoutedEventArgs e) => _watchValues.Clear();

    /// The "Watch values" grid at a stop: a variable or a parameter of the selected scope, or an
    /// expression evaluated in the debugged connection. Expressions are evaluated one after the other,
    /// in the very session that is paused, so the watches can call functions and read table variables.
    /// While the procedure runs, the values are unknown until the next stop.
    private async Task RefreshWatchesAsync(Frame f, bool paused)
    {
        if (_watchValues.Count == 0 || _it is null) return;
        List<WatchValueRow> exprs = [];
        foreach (var w in _watchValues.ToList())
        {
            if (w.IsVariable) RefreshVariableWatch(w, f);
            else if (!paused) { w.Value = "…"; w.Changed = false; }
            else exprs.Add(w);
        }
        if (exprs.Count > 0) await Evaluate(exprs);
    }

    /// A variable row: its value in the given scope.
    private void RefreshVariableWatch(WatchValueRow w, Frame f)
    {
        var s = Describe(f, w.Expression, false);
        // Describe returns text of the form "name = value"; the value starts two characters after
        // the '=', which skips the sign and the space after it.
        w.Value = s is null ? "(not in scope)" : s[(s.IndexOf('=') + 2)..];
        // The change mark comes from the interpreter's changed set, and that set describes only
        // the shown frame; in any other scope the row is never marked.
        w.Changed = s is { } && f == _shownFrame && _changedNow.Contains(w.Expression);
    }

    private Task Evaluate(List<WatchValueRow> rows)
    {
        // Each call is chained onto the task of the previous call and then becomes the new tail,
        // so overlapping refreshes queue up instead of running at the same time.
        var t = EvaluateWatchesAsync(_watchEval, rows);
        _watchEval = t;
        return t;
    }

    /// The whole value of an expression in the scope of the paused statement; the watch is marked
    /// "since last stop" when the value differs from the previous stop.
    /// The evaluations are chained: a watch starts only after the previous one finished and released the
    /// debugged connection.
    private async Task EvaluateWatchesAsync(Task previous, List<WatchValueRow> rows)
    {
        // Awaiting the previous evaluation first keeps the watches strictly one after the other on
        // the single paused connection; its failure is swallowed so that one bad chain link does
        // not stop later refreshes.
        try { await previous; } catch { /* a failed evaluation is the caller's concern */ }
        // By the time the chain reaches this point the session may have resumed or ended;
        // evaluating then would run the expressions outside the paused scope, so the rows keep
        // their old values.
        if (_it is null || (_stopWait is null && _errorWait is null)) return;   // running or finished
        // While this flag is set, UpdateUi treats the session as neither debugging nor paused,
        // which disables stepping and the workbench until the finally block clears it.
        _evaluatingWatches = true;
        // The status line is saved here and restored in the finally block, so the "Evaluating"
        // message never outlives the evaluation.
        var status = StatusText.Text;
        Status("Evaluating the watches…");
        UpdateUi();
        try
        {
            foreach (var w in rows)
            {
                try
                {
                    // The expression is wrapped in parentheses and aliased, so a single scalar
                    // comes back as row 0, column 0 of the first result.
                    var r = await _it!.RunQueryAsync("SELECT (" + w.Expression + ") AS [__w];", true, null);
                    var v = r.Errors.Count > 0 ? "error: " + r.Errors[0]
                        : r.Results.Count > 0 && r.Results[0].Rows.Count > 0 ? Grids.Shorten(SqlInterp.Sql.Format(r.Results[0].Rows[0][0]))
                        : "(no value)";
                    // A watch is marked as changed only from its second evaluation on, because the
                    // first one has no previous value to compare against.
                    w.Changed = w.LastStopValue is { } && w.LastStopValue != v;
                    w.LastStopValue = v;
                    w.Value = v;
                }
                catch (Exception ex) { w.Value = "error: " + ex.Message; }
            }
        }
        finally
        {
            _evaluatingWatches = false;
            Status(status);
            UpdateUi();
        }
    }

    /// The watches of the Breakpoints tab become the interpreter's own Watch rows; a blank condition means none.
    private void SyncWatches()
    {
        if (_it is null) return;
        _it.Watches.Clear();
        _it.Watches.AddRange(_watches.Select(w =>
            new Watch(w.Variable,
                string.IsNullOrWhiteSpace(w.Condition) ? null : w.Condition,
                null)));
    }

    /// Toolbar buttons enablement.
    private void UpdateUi()
    {
        var connected = _it is { };
        // During a watch evaluation the session is still stopped, but it is shown as busy so that
        // no step can race with the queries on the connection.
        var debugging = _stopWait is { } && !_evaluatingWatches;
        var paused = _errorWait is { } && !_evaluatingWatches;
        var idle = connected && !_running && !_loadingCatalog;             // "Start" runs the batch now
        // The workbench can be used when idle, or while running only at a stop, because at that
        // point the connection is free for queries.
        var workbench = connected && !_loadingCatalog && !_evaluatingWatches && (!_running || debugging || paused);

        StartButton.Content = debugging ? "Continue" : "Start";
        StartButton.IsEnabled = idle || debugging;
        IntoButton.IsEnabled = idle || debugging;
        OverButton.IsEnabled = idle || debugging;
        OutButton.IsEnabled = debugging;
        PauseButton.IsEnabled = _running && !(debugging || paused);
        StopButton.IsEnabled = _running;
        NextStatementButton.IsEnabled = debugging;
        RewindButton.IsEnabled = debugging && _it.CanRewindNow;
        ApplyButton.IsEnabled = workbench && CurrentDocument() is { HasUnappliedChanges: true };
        SaveButton.IsEnabled = workbench && CurrentDocument() is { } save && (save.HasUnappliedChanges || save.DiffersFromDatabase);
        DiscardButton.IsEnabled = workbench && CurrentDocument() is { } discard && (discard.HasUnappliedChanges || discard.DiffersFromDatabase);
        QueryButton.IsEnabled = workbench;

        ConnectButton.IsEnabled = ReconnectButton.IsEnabled = !_running && !_connecting && !_loadingCatalog;
        RefreshObjectsButton.IsEnabled = connected && !_running && !_connecting && !_loadingCatalog;
        OpenButton.IsEnabled = workbench;
        StartDatabaseBox.IsEnabled = connected && !_running && !_loadingCatalog && !_azureSqlDatabase;   // Azure SQL cannot change the login database

        QueryContext.Text = debugging || paused
            ? "Runs in " + (_it.CallStack.LastOrDefault()?.ObjectName ?? "the batch") +
              ", where the debugger is paused: its variables, table variables and #temp tables can be used."
            : "Runs on the debugged connection. While paused, you can use the variables and table variables of the procedure.";
    }

    private void Status(string text)
    {
        StatusText.Text = text;
        // The first prefix that matches picks the colours; when none matches, the tuple is default
        // and both colour entries are null, so the neutral defaults apply.
        var colours = StatusColours.FirstOrDefault(c => text.StartsWith(c.Word, StringComparison.Ordinal));
        StatusBar.Background = (Brush)new BrushConverter().ConvertFromString(colours.Back ?? "#F3F3F3")!;
        StatusText.Foreground = (Brush)new BrushConverter().ConvertFromString(colours.Fore ?? "#303030")!;
    }

    /// Appends a line to the output and shows it.
    private void Log(string text)
    {
        _log.AppendLine(text);
        ShowOutput();
    }

    /// Comparing the modules and objects of a batch, case-insensitively like SQL Server collations.
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
