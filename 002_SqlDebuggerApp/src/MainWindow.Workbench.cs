/*
 * Drives the debugger window's paused-run workbench: it moves the execution point, applies edited
 * procedure text to the running interpreter or saves it with ALTER, draws arrows and variables,
 * fills the call stack and output grids, runs ad hoc queries and changes variable values. Most
 * actions first check the pause state: _stopWait or _errorWait set means the run is waiting, and
 * _stop or _error holds where. ShowPosition, ShowVariables and the variable watches are refreshed
 * together whenever the frame on screen changes, and ShowVariables records that frame in
 * _shownFrame for later edits. Work on the paused connection first awaits _watchEval, so a query
 * or SET never overlaps a watch evaluation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Rendering;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using TextBox = System.Windows.Controls.TextBox;
using DataGrid = System.Windows.Controls.DataGrid;
using Frame = SqlInterp.Frame;
using SqlInterp;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace SqlDebugger.App;

// The debugger window: the call stack and locals on the left, the procedure's code on the right, the
// output and the query window at the bottom.

public partial class MainWindow : FluentWindow
{
    /// <summary>
    /// Takes the caret line of the editor that matches the paused frame: the batch editor for a
    /// batch frame, or that procedure's open document. A procedure that is not open gives 0, and
    /// nothing moves.
    /// </summary>
    void NextStatement()
    {
        if (_stop is null) return;
        var top = _stop.Frame;
        var here = top.ObjectName is null ? null : _docs.GetValueOrDefault(top.ObjectName);
        var line = top.ObjectName is null ? _call.TextArea.Caret.Line : here?.Editor.TextArea.Caret.Line ?? 0;
        if (line > 0) MoveExecutionTo(here, line);
    }

    // Moves the execution arrow to another line of the module the run is paused in ("Set Next
    // Statement").
    void MoveExecutionTo(Document? d, int line)
    {
        // Needs an interpreter and a stop in progress (_stopWait and _stop); otherwise the request
        // is dropped without a message.
        if (_stopWait is null || _stop is null || _it is null) return;
        var top = _stop.Frame;
        // The arrow can only move within the top frame's module. A null document stands for the
        // batch, as does a null ObjectName.
        if (!Same(top.ObjectName, d?.Module))
        {
            Status($"Paused in {top.ObjectName ?? "the batch"}: move the arrow there, not in {d?.Module ?? "the batch"}.");
            return;
        }
        _it.SetNextStatement(top, line);
        // The arrow is drawn at the line the engine reports after the move, not at the line that
        // was requested.
        var l = Interpreter.CurrentLine(top);
        ShowPosition(top, l, false);
        Status($"Paused in {top.ObjectName ?? "(batch)"}, line {l}  (moved)");
    }

    void PauseOnErrors_Click(object sender, RoutedEventArgs e)
    {
        // Setting null detaches the interpreter's error handler, so unchecking the box takes
        // effect during a run.
        if (_it is not null)
            _it.OnError = PauseOnErrorsBox.IsChecked == true ? OnError : null;
    }

    // --- procedure editing ---

    void Apply_Click(object sender, RoutedEventArgs e) => Apply();

    // Applies what is in the current procedure's editor to the run in progress. Nothing touches the
    // database.
    void Apply()
    {
        var d = CurrentDocument();
        if (d is not null) ApplyDocument(d);
        UpdateUi();
    }

    // Applies every procedure that has unapplied changes, the one in the editor too. Else a procedure
    // changed in the editor and started without pressing Apply would be run as it was loaded.
    bool ApplyPendingChanges()
    {
        // Stops at the first procedure that fails to apply, so later ones stay unapplied and the
        // caller gets false.
        foreach (var d in _docs.Values.Where(d => d.HasUnappliedChanges).ToList())
            if (!ApplyDocument(d)) return false;
        return true;
    }

    // Applies one open procedure's text to the parsed code. False: it could not be applied, and the
    // run is unchanged.
    bool ApplyDocument(Document d)
    {
        if (_it is null) return false;
        // Edits are accepted when no run is active, or when the run is waiting at a stop or an
        // error; a run that is executing is refused.
        if (_running && _stopWait is null && _errorWait is null)
        {
            Log("Pause the debugger before applying changes.");
            return false;
        }
        try
        {
            _it.Edit(d.Module, d.Editor.Text);
            // EngineText changes only after Edit returns, so a parse failure leaves it at the last
            // applied text.
            d.EngineText = d.Editor.Text;
            Log($"Applied the changes to {d.Module}{(_running ? "; the run goes on with the new code" : "")}.");
            // While the run is in this procedure, put the arrow on the line the engine now works out
            // for it.
            var frame = _it.CallStack.LastOrDefault();
            if (_running && frame is not null && Same(frame.ObjectName, d.Module))
            {
                var line = Interpreter.CurrentLine(frame);
                d.Marker.Line = line;
                d.Editor.ScrollToLine(line);
            }
            d.Refresh();
            UpdateUi();
            return true;
        }
        catch (Exception ex)
        {
            Log($"Could not apply the changes to {d.Module}: {ex.Message}");
            MessageBox.Show(this, ex.Message, "Apply changes", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    // Writes the open procedure to the database. Confirms, since that runs ALTER on the server.
    async void Save_Click(object sender, RoutedEventArgs e)
    {
        var d = CurrentDocument();
        if (d is null || _it is null) return;
        // The license check comes first; if it fails, nothing is applied or saved.
        if (!await App.License.RequireAsync("Saving a procedure to the database")) return;
        // Unapplied editor text is applied first, so the save writes what the editor shows; a
        // failed apply stops the save.
        if (d.HasUnappliedChanges && !ApplyDocument(d)) return;
        if (MessageBox.Show(this, $"Save {d.Module} to the database?\n\nThis runs ALTER on the server, so everyone who uses it gets this version.",
                "Save to database", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            // A new connection is opened from _cs just for the save and disposed when the block
            // ends.
            await using var c = await Conn.OpenAsync(_cs);
            await _it.SaveAsync(c, d.Module);
            // DatabaseText now matches the applied text, which is what Discard later restores.
            d.DatabaseText = d.EngineText;
            d.Refresh();
            Log($"Saved {d.Module} to the database.");
            Status($"Saved {d.Module} to the database.");
        }
        catch (Exception ex)
        {
            // A failed save is only logged: no dialog is shown and DatabaseText is unchanged.
            Log($"Could not save {d.Module}: {ex.Message}");
        }
        UpdateUi();
    }

    // Throws away what is in the editor and goes back to the published version.
    void Discard_Click(object sender, RoutedEventArgs e)
    {
        var d = CurrentDocument();
        if (d is null) return;
        // The published text is put back and then applied, so the engine also runs the published
        // version.
        d.Editor.Text = d.DatabaseText;
        ApplyDocument(d);
    }

    // --- positions ---

    // Points at a position: scrolls it into view and shows the yellow, or red, arrow.
    void ShowPosition(Frame f, int line, bool error, bool running = false)
    {
        // Only one arrow is shown at a time: every marker is cleared before the new one is set.
        ClearMarkers();
        if (f.ObjectName is null)
        {
            _callMarker.Line = line; _callMarker.Error = error; _callMarker.Running = running;
            RefreshBatchMargin();
            // While a run executes with RunDelay 0, the batch tab is not brought forward; stops
            // and delayed runs select it.
            if (!running || RunDelay > 0) Documents.SelectedItem = BatchTab;
            _call.ScrollToLine(line);
            return;
        }
        // A procedure that is not yet open is opened from the frame's own source.
        var d = _docs.TryGetValue(f.ObjectName, out var shown) ? shown : OpenDocument(f.ObjectName, f.Module.QuotedName, f.Source, f.Source);
        Documents.SelectedItem = d.Tab;
        d.Marker.Line = line; d.Marker.Error = error; d.Marker.Running = running;
        d.Refresh();
        d.Editor.ScrollToLine(line);
    }

    void ClearMarkers()
    {
        // Error flags are not reset here; ShowPosition sets them again along with the line.
        _callMarker.Line = 0;
        _callMarker.Running = false;
        RefreshBatchMargin();
        foreach (var d in _docs.Values) { d.Marker.Line = 0; d.Marker.Running = false; d.Refresh(); }
    }

    // --- variables and the call stack ---

    void ShowVariables(Frame f, IReadOnlyList<string>? changed = null)
    {
        // A row is marked changed when the engine lists its name, or when its text differs from
        // what this frame showed at its last stop (_lastShown, keyed by frame Id). For example, if
        // @n showed 1 last time and shows 2 now, it is marked even if the engine did not list it.
        var changedNow = new HashSet<string>(changed ?? [], StringComparer.OrdinalIgnoreCase);
        var owner = f.ObjectName ?? "the batch";
        // The selected row's name is kept so the selection survives the rebuild of the list.
        var selected = (VariablesGrid.SelectedItem as VariableRow)?.Name;
        var previous = _lastShown.GetValueOrDefault(f.Id);
        var current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Records every shown value in current for the next comparison and adds each marked name
        // to _changedNow.
        bool Changed(string name, string value)
        {
            current[name] = value;
            var isChanged = changedNow.Contains(name)
                || (previous is not null && previous.TryGetValue(name, out var old) && old != value);
            if (isChanged) _changedNow.Add(name);
            return isChanged;
        }

        // After a jump, this is the frame on screen, so edits apply to the right one.
        _shownFrame = f;
        _changedNow.Clear();
        _variables.Clear();

        foreach (var v in f.Vars.Values)
        {
            // A variable counts as a parameter when the module has a parameter of that name. The
            // batch has no module, so all of its variables are plain variables.
            var param = f.Module?.Params.FirstOrDefault(x => string.Equals(x.Name, v.Name, StringComparison.OrdinalIgnoreCase));
            var shown = Grids.Shorten(Sql.Format(v.Value));
            _variables.Add(new()
            {
                Name = v.Name, Type = v.Type, Changed = Changed(v.Name, shown), Value = shown,
                Category = param is null ? "Variables" : "Parameters",
                CategoryOrder = param is null ? 1 : 0,
                Description = param is null ? $"{v.Type}, declared in {owner}."
                              : $"{v.Type}, {(param.Output ? "output" : "input")} parameter of {owner}{(param.Default is null ? "" : ", default " + param.Default)}."
            });
        }
        // Table variables are compared on their row count only, so changed contents with the same
        // count are not marked.
        foreach (var t in f.Tables.Values)
            _variables.Add(new()
            {
                Name = t.Name, Type = "table", IsTable = true,
                Changed = Changed(t.Name, $"{t.Rows.Count} row(s)"), Value = $"{t.Rows.Count} row(s)",
                Category = "Table variables", CategoryOrder = 2,
                Description = $"Table variable with {t.Rows.Count} row(s); double-click to show them in the query window. Declared as {Grids.Shorten(t.Declaration)}"
            });
        foreach (var (name, value, doc) in new[]
        {
            ("@@ROWCOUNT", Sql.Format(new System.Data.SqlTypes.SqlInt64(f.RowCount)), "Rows affected by the last statement."),
            ("@@ERROR", Sql.Format(new System.Data.SqlTypes.SqlInt32(f.Error)), "Error number of the last statement, 0 when it succeeded."),
            ("@@NESTLEVEL", Sql.Format(new System.Data.SqlTypes.SqlInt32(f.Depth)), "Nesting level of this module: 1 for a procedure called from the batch."),
            ("SCOPE_IDENTITY()", f.ScopeIdentity?.ToString() ?? "NULL", "Last identity value inserted in this module.")
        })
            _variables.Add(new()
            {
                Name = name, Type = "", Value = value, Category = "System", CategoryOrder = 3,
                IsSystem = true, Changed = Changed(name, value),
                Description = doc + " Read-only."
            });
        // Stored only after every row is built, so the next call for this frame compares against
        // this stop.
        _lastShown[f.Id] = current;
        if (selected is not null)
            VariablesGrid.SelectedItem = _variables.FirstOrDefault(r => r.Name == selected);
    }

    void Variables_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a real row can be added to the watches; clearing the selection disables the button.
        AddToWatchesButton.IsEnabled = VariablesGrid.SelectedItem is VariableRow;
        if (VariablesGrid.SelectedItem is VariableRow row)
        {
            VariableTitle.Text = row.Name;
            VariableDescription.Text = row.Description + (row.Changed ? " Changed since the previous stop." : "");
        }
        else
        {
            VariableTitle.Text = "";
            VariableDescription.Text = "Select a variable to see its type and where it comes from. Click a value to change it; right-click it for the Watches tab.";
        }
    }

    // What a word means where the pointer is: one of the procedure's variables - with its value - or
    // the @@ value.
    string? LookupVariable(Document? d, string word)
    {
        // The innermost frame of the hovered document's module is used, so under recursion the
        // deepest call's values show. With no such frame on the stack, there is no tooltip.
        var frame = _it?.CallStack.LastOrDefault(x => Same(x.ObjectName, d?.Module));
        return frame is null ? null : Describe(frame, word, quoteText: true);
    }

    static string? Describe(Frame f, string word, bool quoteText = false)
    {
        // An unknown @@ name gives null and is not looked up as a variable.
        if (word.StartsWith("@@", StringComparison.Ordinal))
        {
            return word.ToUpperInvariant() switch
            {
                "@@ROWCOUNT" => $"@@ROWCOUNT = {f.RowCount}",
                "@@ERROR" => $"@@ERROR = {f.Error}",
                "@@NESTLEVEL" => $"@@NESTLEVEL = {f.Depth}",
                _ => null
            };
        }
        if (string.Equals(word, "SCOPE_IDENTITY()", StringComparison.OrdinalIgnoreCase))
            return $"SCOPE_IDENTITY() = {f.ScopeIdentity?.ToString() ?? "NULL"}";
        // quoteText picks the long tooltip form of TipValue over the one-line grid form.
        if (f.Vars.TryGetValue(word, out var v))
            return $"{v.Name} ({v.Type}) = {(quoteText ? TipValue(v.Value) : Grids.Shorten(Sql.Format(v.Value)))}";
        if (f.Tables.TryGetValue(word, out var t))
            return $"{t.Name} (table) = {t.Rows.Count} row(s)";
        return null;
    }

    // A value for a tooltip: a string is shown in quotes, up to 400 characters, instead of being
    // flattened into one line - the text a procedure built while debugging can run to several hundred lines.
    static string TipValue(object? value)
    {
        // Non-strings and SQL NULL use the usual shortened format. For example, a 1,000-character
        // string shows its first 400 characters in quotes, followed by "… (1,000 characters)".
        if (value is not System.Data.SqlTypes.SqlString s || s.IsNull) return Grids.Shorten(Sql.Format(value));
        return s.Value.Length <= 400 ? "\"" + s.Value + "\"" : "\"" + s.Value[..400] + "\"… (" + s.Value.Length.ToString("N0") + " characters)";
    }

    void ShowCallStack(Frame top, int topLine)
    {
        // _fillingCallStack keeps CallStack_SelectionChanged from redrawing while the list is
        // rebuilt and row 0 is selected.
        _fillingCallStack = true;
        _frames.Clear();
        // Reversed so the innermost frame is row 0. Only that frame uses topLine; the others read
        // their current line from the engine.
        foreach (var f in Enumerable.Reverse(_it!.CallStack))
            _frames.Add(new(f, $"{f.ObjectName ?? "(batch)"}, line {(ReferenceEquals(f, top) ? topLine : Interpreter.CurrentLine(f))}"));
        CallStackList.SelectedIndex = 0;
        _fillingCallStack = false;
    }

    void CallStack_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_fillingCallStack || CallStackList.SelectedItem is not FrameRow row) return;
        var current = ReferenceEquals(row.Frame, _it?.CallStack.LastOrDefault());
        // The innermost frame uses the stop or error line. Only that frame can get the red arrow,
        // and only when the pause is on an error.
        var line = current ? _stop?.Line ?? _error?.Line ?? Interpreter.CurrentLine(row.Frame) : Interpreter.CurrentLine(row.Frame);
        ShowPosition(row.Frame, line, current && _error is not null);
        // The engine's change list applies only to the innermost frame; other frames are compared
        // with their last shown values.
        ShowVariables(row.Frame, current ? _stop?.Changed ?? [] : []);
        // Variable watches are evaluated again against the frame that was picked.
        foreach (var w in _watchValues)
            if (w.IsVariable) RefreshVariableWatch(w, row.Frame);
    }

    // --- output and results ---

    void ShowOutput()
    {
        // Rebuilt from scratch each time: one grid per result set, then the messages and errors,
        // then the debugger's own log after a blank line.
        RunResults.Children.Clear();
        var text = new StringBuilder();
        if (_output is not null)
        {
            foreach (var set in _output.Results) AddGrid(RunResults, set);
            foreach (var line in _output.Messages) text.AppendLine(line);
            if (_output.Errors.Count > 0)
                text.AppendLine("Errors that reached the client: " + string.Join(", ", _output.Errors.Select(n => "Msg " + n)));
        }
        if (_log.Length > 0) text.Append(text.Length > 0 ? "\n" : "").Append(_log);
        MessagesBox.Text = text.ToString();
        MessagesBox.ScrollToEnd();
    }

    void AddGrid(Panel panel, ResultSet set)
    {
        var grid = new DataGrid
        {
            AutoGenerateColumns = true,
            IsReadOnly = true,
            MaxHeight = 280,
            Margin = new(0, 0, 0, 8),
            HeadersVisibility = DataGridHeadersVisibility.All,
            RowHeaderWidth = double.NaN,
            RowHeight = 22,
            FontSize = 12.5,
            CanUserSortColumns = false,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            HorizontalGridLinesBrush = GridLine,
            VerticalGridLinesBrush = GridLine,
            Background = Brushes.White,
            RowBackground = Brushes.White,
            AlternatingRowBackground = Brushes.White,
            BorderBrush = GridLine,
            BorderThickness = new(1),
            SelectionUnit = DataGridSelectionUnit.CellOrRowHeader,
            RowHeaderStyle = (Style)FindResource("ResultRowHeader"),
            ColumnHeaderStyle = (Style)FindResource("ResultColumnHeader"),
            CellStyle = (Style)FindResource("ResultCell"),
            ItemsSource = Grids.ToView(set)
        };
        // Row headers show 1-based row numbers.
        grid.LoadingRow += (_, e) => e.Row.Header = (e.Row.GetIndex() + 1).ToString(CultureInfo.InvariantCulture);
        grid.AutoGeneratingColumn += (_, e) =>
        {
            if (e.Column is DataGridTextColumn text)
                text.Binding = new Binding { Path = new PropertyPath("[" + e.PropertyName + "]") };
            // Underscores are doubled because a single underscore in a WPF header is read as an
            // access-key marker and would disappear.
            e.Column.Header = e.PropertyName.Replace("_", "__");
        };
        panel.Children.Add(grid);
    }

    /// <summary>
    /// Freezes and returns the object so a brush can be built inline; a frozen brush can't be
    /// changed afterwards.
    /// </summary>
    static T Freeze<T>(T f) where T : Freezable { f.Freeze(); return f; }

    // --- query window ---

    void Query_Click(object sender, RoutedEventArgs e) => RunQuery();

    async Task RunQuery()
    {
        if (_it is null || _conn is null) return;
        // A selection runs on its own; without one, the whole text runs.
        var sql = _query.SelectionLength > 0 ? _query.SelectedText : _query.Text;
        if (string.IsNullOrWhiteSpace(sql)) return;
        var paused = _stopWait is not null || _errorWait is not null;
        if (_running && !paused) { Status("The debugger is running; pause it before running a query."); return; }
        if (_loadingCatalog) { Status("The Object Explorer is still reading a database; try again in a moment."); return; }

        // A watch evaluation already in progress finishes before the query uses the connection.
        await _watchEval;

        QueryResults.Children.Clear();
        ShowResults(0);
        var notes = new List<string>();
        var rows = 0;
        var errors = 0;
        try
        {
            if (paused)
            {
                // Run against the connection of the code stopped at, with its variables: an open
                // transaction, temp tables and SET options are all that code's own, so the query can
                // see work a procedure has done but not committed.
                var result = await _it.RunQueryAsync(sql, false, ShownFrame());
                foreach (var set in result.Results) { AddGrid(QueryResults, set); rows += set.Rows.Count; }
                notes.AddRange(result.Notes);
                errors = result.Errors.Count;
                if (result.TransactionEnded)
                    notes.Add("This ended the procedure's open transaction. \"Back to BEGIN TRAN\" starts it again.");
                // The query can change the variables and the watches, so show them again.
                var top = _it.CallStack.LastOrDefault();
                if (top is not null)
                {
                    // The grid stays on the frame the user selected, while the watches are
                    // refreshed against the top frame.
                    ShowVariables(ShownFrame(), []);
                    await RefreshWatchesAsync(top, true);
                }
                UpdateUi();
            }
            else
            {
                // When not paused, the query runs on the session connection. The interpreter then
                // syncs its database, so a USE in the query carries into the next run.
                var result = await _conn.RunAsync(sql);
                foreach (var set in result.UserResults) { AddGrid(QueryResults, set); rows += set.Rows.Count; }
                notes.AddRange(result.Notes);
                errors = result.Errors.Count;
                await _it.SyncDatabaseAsync();
                // For example, if the query ran USE on another database, that database becomes the
                // start database and a note says so.
                if (!Same(_it.CurrentDatabase, _startDatabase ?? _it.InitialDatabase))
                {
                    RememberStartDatabase(_it.CurrentDatabase);
                    notes.Add("The next run starts in " + _it.CurrentDatabase + " (the database box in the Batch tab follows a USE). Objects of another database: db.schema.name.");
                }
            }
        }
        catch (Exception ex)
        {
            // An exception counts as one error, so the status bar shows the error state.
            notes.Add(ex.Message);
            errors++;
        }
        UpdateConnectionDisplay();

        notes.Add("");
        // Local time, with its offset, shown under the messages.
        notes.Add($"Completion time: {DateTime.Now:yyyy-MM-ddTHH:mm:ss.fffffffzzz}");
        QueryMessages.Text = string.Join("\n", notes);
        QueryMessages.Visibility = Visibility.Visible;
        QueryStatusBar.Visibility = Visibility.Visible;
        QueryStatusBar.Background = Freeze(new SolidColorBrush(errors > 0 ? Color.FromRgb(253, 224, 224) : Color.FromRgb(223, 243, 220)));
        QueryStatusIcon.Symbol = errors > 0 ? SymbolRegular.ErrorCircle24 : SymbolRegular.CheckmarkCircle24;
        QueryStatusIcon.Foreground = Freeze(new SolidColorBrush(errors > 0 ? Color.FromRgb(122, 21, 21) : Color.FromRgb(30, 90, 30)));
        QueryStatusText.Text = errors > 0 ? "Query completed with errors." : "Query executed successfully.";
        // rows sums the rows of every grid; result sets of 3 and 1 rows show "4 rows".
        QueryRowsText.Text = rows == 1 ? "1 row" : rows.ToString("N0") + " rows";
    }

    // --- editing a value ---

    // Committed on lost focus or on Enter. Escape puts the value back.
    void VariableBox_GotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Focusing a value box selects its row, so the description panel follows the edit.
        if (sender is TextBox box && box.DataContext is VariableRow row)
            VariablesGrid.SelectedItem = row;
    }

    void VariableBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox box || box.DataContext is not VariableRow row) return;
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // The task is discarded; CommitVariable reports its own failures in the status bar.
            _ = CommitVariable(row, box);
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            box.Text = row.Value;
        }
    }

    async void VariableBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox box && box.DataContext is VariableRow row) await CommitVariable(row, box);
    }

    // Sets the variable with a SET statement on the paused connection, in the frame on screen. Errors
    // go to the status bar.
    async Task CommitVariable(VariableRow row, TextBox box)
    {
        var text = box.Text;
        // _committingVariable blocks re-entry, since Enter and the lost focus that follows can
        // both call here. Text equal to the shown value means nothing was edited.
        if (_committingVariable || text == row.Value || _it is null) return;
        var top = _it.CallStack.LastOrDefault();
        var shown = ShownFrame();
        // Read-only rows, table variables, a run that is not paused, and a name that is not in the
        // frame on screen are all refused, and the box is reset.
        if (row.IsReadOnly || (_stopWait is null && _errorWait is null) || shown is null || !shown.Vars.ContainsKey(row.Name))
        {
            box.Text = row.Value;
            Status(row.IsSystem ? "System values can't be changed." : row.IsTable ? "Change table variables in the query window (INSERT, UPDATE, DELETE)." : "Pause in this procedure to change its variables.");
            return;
        }
        // The watch list may be running; waiting for it keeps the assignment from interleaving with a
        // watch's.
        await _watchEval;
        // Checked again after the await, since another commit may have started while this one
        // waited.
        if (_committingVariable) return;
        _committingVariable = true;
        try
        {
            // For example, O'Brien for a varchar(20) becomes N'O''Brien', and 5 for an int stays
            // 5.
            var expr = AsExpression(text.Trim(), row.Type);
            // The SET runs in the frame on screen, so an outer frame's variable can be changed
            // too.
            var r = await _it.RunQueryAsync($"SET {row.Name} = {expr};", false, shown);
            if (r.Errors.Count > 0)
                Status("Could not change " + row.Name + ": " + string.Join("; ", r.Errors));
            else
                Status(row.Name + " = " + expr);
            // Redrawn with the name marked changed, whether or not the SET succeeded.
            ShowVariables(shown, [row.Name]);
            await RefreshWatchesAsync(top, true);
        }
        catch (Exception ex)
        {
            Status("Could not change " + row.Name + ": " + ex.Message);
            box.Text = row.Value;
        }
        finally { _committingVariable = false; }
    }

    // As a literal to put in a SET statement: NULL, a quoted string or a variable is left as it is,
    // text and date parameters are quoted, anything else - numbers, functions, expressions - goes in
    // as typed.
    static string AsExpression(string text, string type)
    {
        // Text that already looks like a literal, NULL or another variable passes unchanged, so
        // typing 'abc' or @other works as written.
        if (text.Equals("NULL", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith('\'') || text.StartsWith("N'", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith('@'))
            return text;
        var t = type.ToLowerInvariant();
        // The type is matched by substring, so nvarchar(50), datetime2 and time(7) all count as
        // textual, and a date typed without quotes gets quoted.
        var textual = t.Contains("char") || t.Contains("text") || t.Contains("date") || t.Contains("time") || t.Contains("uniqueidentifier") || t.Contains("xml");
        return textual ? "N'" + text.Replace("'", "''") + "'" : text;
    }

    async void Variables_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (VariablesGrid.SelectedItem is not VariableRow row || !row.IsTable) return;
        // Builds a SELECT on the table variable and sends it through the normal query path, so a
        // paused run answers it from the paused frame.
        _query.Text = "SELECT * FROM " + row.Name + ";";
        await RunQuery();
    }

    // --- misc ---

    void ToggleAtCaret()
    {
        // On the batch tab, the breakpoint goes on the batch editor's caret line; otherwise it
        // goes on the current procedure's caret line.
        if (Documents.SelectedItem == BatchTab) { ToggleBatchBreakpoint(_call.TextArea.Caret.Line); return; }
        var d = CurrentDocument();
        if (d is not null) ToggleBreakpoint(d.Module, d.Editor.TextArea.Caret.Line);
    }

}
