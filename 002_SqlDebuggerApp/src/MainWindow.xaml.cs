/*
 * Connects the main window to a server, manages the module tabs and drives a debug run. A
 * connection attempt opens a new connection and interpreter, makes them current only once both are
 * ready, then reloads every open module and re-places the breakpoints against that server. A run
 * executes the batch text after opening the modules it references, and the interpreter calls back
 * per statement (tracing and pacing), on a stop and on an error. Stops and errors park the run on
 * a TaskCompletionSource that the toolbar and error-bar buttons complete with the next step mode
 * or error action, while Stop cancels those waits. The shared flags _running, _connecting and
 * _loadingCatalog keep connecting and running from overlapping.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Rendering;
using Frame = SqlInterp.Frame;
using SqlDebugger.App.Models;
using SqlDebugger.App.Services;
using SqlDebugger.App.Views;
using SqlInterp;
using ControlAppearance = Wpf.Ui.Controls.ControlAppearance;

namespace SqlDebugger.App;

public partial class MainWindow
{
    // A collapsed Results pane opens at its last height, or at 300 pixels when that was
    // too small to see.
    private void ExpandResults_Click(object? sender, RoutedEventArgs e)
    {
        // Only acts while collapsed, so calling it with the pane already open keeps the height the
        // user dragged to. MinHeight is set first so the reopened row can't be dragged below 120
        // pixels.
        if (ResultsPane.Visibility != Visibility.Visible)
        {
            ResultsRow.MinHeight = 120;
            // Example: a remembered height of 80 reopens at 300 pixels, and one of 250 reopens at
            // 250.
            ResultsRow.Height = _resultsHeight.Value < 120 ? new GridLength(300) : _resultsHeight;
            ResultsStrip.Visibility = Visibility.Collapsed;
            ResultsPane.Visibility = Visibility.Visible;
            ResultsSplitter.IsEnabled = true;
        }
    }

    /// <summary>
    /// Opens the Results pane when needed, then selects the bottom tab by index; a finished run
    /// passes 1.
    /// </summary>
    private void ShowResults(int tab)
    {
        ExpandResults_Click(this, new RoutedEventArgs());
        BottomTabs.SelectedIndex = tab;
    }

    // Redraws the breakpoint dots in the batch window.
    private void RefreshBatchMargin()
    {
        // The background layer and the breakpoint margins draw separately, so each has to be
        // invalidated.
        _call.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
        foreach (var m in _call.TextArea.LeftMargins)
            if (m is BreakpointMargin)
                m.InvalidateVisual();
    }

    // --------------------------------------------------------------- Feedback

    private void Feedback_Click(object? sender, RoutedEventArgs e) => _feedback?.OpenPage(Nornetix.Feedback.FeedbackTab.Feedback, 0);

    // A single non-modal feedback window: it stays open while you run and debug.
    private void ShowFeedbackPage(object page)
    {
        // The window is created once and reused. The Closed handler clears the field because a
        // closed WPF window can't be shown again, and the next call then builds a new one.
        if (_feedbackWindow is null)
        {
            _feedbackWindow = new FeedbackWindow { Owner = this };
            _feedbackWindow.Closed += (_, _) => _feedbackWindow = null;
        }
        // Swapping the DataContext changes the page shown in a window that may already be open.
        _feedbackWindow.DataContext = page;
        _feedbackWindow.Show();
        _feedbackWindow.Activate();
    }

    // -------------------------------------------------------------- Connection

    private async void Connection_Click(object sender, RoutedEventArgs e)
    {
        await ChooseConnectionAsync();
    }

    private async void Reconnect_Click(object sender, RoutedEventArgs e)
    {
        // With complete details it reconnects directly; with no server or a missing required
        // password it shows the chooser.
        if (DetailsComplete(_connection))
            await ConnectAsync(_connection);
        else
            await ChooseConnectionAsync();
    }

    /// <summary>
    /// Only a null password fails the check, so an empty one still counts as given when credentials
    /// are required.
    /// </summary>
    private static bool DetailsComplete(ConnectionInfo c) => c.IsConfigured && (!c.RequiresCredentials || c.Password is not null);

    // The connection intro on the first launch, then the last one used, with a chooser when
    // there isn't one or it won't open.
    private async Task StartupConnectAsync()
    {
        if (App.FirstRun)
            await App.License.WelcomeAsync();
        string? problem = null;
        ConnectionInfo? last = _settings.LastConnection?.ToInfo();
        // The last connection becomes current even when it can't be opened, so the chooser starts
        // from it; a failed attempt passes its error text on to the chooser.
        if (last is not null)
        {
            _connection = last;
            if (DetailsComplete(last))
            {
                if (await ConnectAsync(last)) return;
                problem = _lastConnectError;
            }
        }
        // Shows the not-connected state in the header before the dialog appears.
        UpdateConnectionDisplay();
        await ChooseConnectionAsync(problem);
    }

    // The other functions need a server: without one, offer the connection dialog instead
    // of a "couldn't connect" message. True when there is one in the end.
    private async Task<bool> EnsureConnectedAsync()
    {
        // An interpreter exists only after a successful connect. After the dialog the result is
        // read from _it, since ChooseConnectionAsync returns nothing.
        if (_it is not null) return true;
        if (DetailsComplete(_connection))
            return await ConnectAsync(_connection);
        await ChooseConnectionAsync();
        return _it is not null;
    }

    private async Task ChooseConnectionAsync(string? error = null)
    {
        // Checked up front because ConnectAsync returns false in these states without setting an
        // error, and the dialog loop below would keep reopening.
        if (_running || _connecting)
        {
            Status("Stop the debugger before changing the connection.");
            return;
        }
        var current = _connection;
        // The dialog reopens with the failed details and their error until a connection succeeds
        // or the user cancels. Only a connection that succeeded is remembered in the settings.
        while (true)
        {
            var info = ConnectionDialog.Show(this, current, _settings, error);
            if (info == null)
                return; // cancelled: the current state stays

            if (await ConnectAsync(info))
            {
                SettingsStore.Remember(_settings, info);
                return;
            }
            current = info;
            error = _lastConnectError;
        }
    }

    private void UpdateConnectionDisplay()
    {
        bool connected = _conn is not null;
        // Connected shows server and current database. Otherwise it shows "Not connected",
        // followed by the configured name when there is one.
        ConnectionText.Text = connected
            ? _connection.Server + "  ·  " + _conn!.Connection.Database
            : _connection.IsConfigured ? "Not connected  ·  " + _connection.DisplayName : "Not connected";
        ConnectionDetail.Text = _connection.IsConfigured ? _connection.AuthenticationDisplay : "";
        ConnectionIcon.Foreground = new System.Windows.Media.SolidColorBrush(
            connected ? System.Windows.Media.Color.FromRgb(46, 139, 87) : System.Windows.Media.Color.FromRgb(154, 164, 181));
        ConnectButton.Content = connected ? "Change connection…" : "Connect…";
        // Not connected yet, so Connect gets the prominent colour: it is the first thing
        // anyone has to do.
        ConnectButton.Appearance = connected ? ControlAppearance.Secondary : ControlAppearance.Primary;
    }

    private void CancelConnect_Click(object sender, RoutedEventArgs e) => _connectCts?.Cancel();

    private async Task<bool> ConnectAsync(ConnectionInfo info)
    {
        // One attempt at a time, and none during a run or while a catalog is being read. Returning
        // false here leaves _lastConnectError as it was.
        if (_running || _connecting || _loadingCatalog) return false;
        _connecting = true;
        _lazyCatalogs.Clear();
        _connectCts = new CancellationTokenSource();
        // Math.Max shows at least 1 second, so a timeout of 0 or less reads "up to 1 seconds".
        ConnectingText.Text = $"Connecting to {info.DisplayName} ({info.AuthenticationDisplay})… "
                            + $"up to {Math.Max(1, info.ConnectTimeout)} seconds.";
        CancelConnectButton.Visibility = Visibility.Visible;
        ConnectingBar.Visibility = Visibility.Visible;
        UpdateUi();

        // The new connection stays in fresh until it becomes current; the catch disposes it only
        // while it is still held there.
        Conn? fresh = null;
        bool ok = false;
        try
        {
            Status("Connecting to " + info.DisplayName + "…");
            string connectionString = info.BuildConnectionString();
            fresh = await Conn.OpenAsync(connectionString, _connectCts.Token);
            var interpreter = await Interpreter.CreateAsync(fresh);
            // Cancellation is checked after each awaited step that doesn't take the token, so
            // Cancel during interpreter setup or the edition query abandons the attempt before any
            // state changes.
            _connectCts.Token.ThrowIfCancellationRequested();
            interpreter.OnStop = OnStop;
            // Pause-on-errors is read from the check box now, and StartOrResume reads it again for
            // each run.
            interpreter.OnError = PauseOnErrorsBox.IsChecked == true ? OnError : null;
            interpreter.OnStatement = OnStatement;
            int edition = Sql.ToInt(await fresh.ScalarAsync("SELECT CAST(SERVERPROPERTY('EngineEdition') AS int);"));
            _connectCts.Token.ThrowIfCancellationRequested();
            // Past this point the attempt is no longer checked for cancellation, so the Cancel
            // button is hidden.
            CancelConnectButton.Visibility = Visibility.Collapsed;
            ConnectingText.Text = "Reading the databases of " + info.DisplayName + "…";

            // Connection, interpreter, details and connection string become current together. The
            // old connection is disposed only after the swap, and fresh is cleared so the catch
            // can't dispose the connection now in use.
            var old = _conn;
            _conn = fresh;
            fresh = null;
            _it = interpreter;
            // Database texts kept for closed tabs came from the previous server, so they are
            // dropped.
            _closedDbText.Clear();
            _azureSqlDatabase = edition == 5;
            _connection = info;
            _cs = connectionString;

            if (old != null)
                await old.DisposeAsync();

            // The code of the open modules against the new server, and the watches against it.
            SyncWatches();
            await LoadObjectsAsync();
            // A null start database means the next run starts in the interpreter's initial
            // database.
            _startDatabase = null;
            FillStartDatabaseBox();
            // ToList takes a copy because the loop removes and re-adds entries in _docs when a
            // module's name changes.
            foreach (var doc in _docs.Values.ToList())
            {
                try
                {
                    var loaded = await _it.LoadAsync(doc.QuotedName);
                    // Both texts take the server's source. A module that fails to load is flagged
                    // Missing instead and keeps its texts.
                    doc.DatabaseText = doc.EngineText = loaded.Source;
                    doc.Missing = false;
                    // When the server reports a name that Same doesn't match, the document is
                    // re-keyed under it. Another tab already open under that name is removed, so
                    // each module has one tab.
                    if (!Same(loaded.Name, doc.Module))
                    {
                        _docs.Remove(doc.Module);
                        if (_docs.TryGetValue(loaded.Name, out var clash) && !ReferenceEquals(clash, doc))
                            Documents.Items.Remove(clash.Tab);
                        foreach (var b in _breakpoints.Where(b => Same(b.Module, doc.Module)).ToList())
                            b.Module = loaded.Name; // the breakpoints follow along
                        doc.Module = loaded.Name;
                        AutomationProperties.SetAutomationId(doc.Editor, "Editor " + loaded.Name);
                        _docs[loaded.Name] = doc;
                    }
                }
                catch (Exception ex)
                {
                    doc.Missing = true;
                    Log(doc.Module + ": " + ex.Message);
                }
                // Refresh runs for loaded and missing documents alike.
                doc.Refresh();
            }
            // Synced once after the loop, so the breakpoints go out under their updated module
            // names.
            SyncBreakpoints();
            Status("Connected to " + _conn!.Connection.DataSource + ", database " + _conn.Connection.Database);
            ok = true;
        }
        catch (Exception ex)
        {
            if (fresh != null) await fresh.DisposeAsync();
            // Cancellation gets a fixed message, and any other failure keeps the exception text;
            // StartupConnectAsync and the dialog loop show this text next.
            _lastConnectError = ex is OperationCanceledException ? "The connection attempt was cancelled." : ex.Message;
            Status("Could not connect to " + info.DisplayName + ": " + _lastConnectError);
            Log("Could not connect to " + info.DisplayName + ": " + _lastConnectError);
            // The tree is rebuilt for the disconnected state only when no connection is current.
            if (_conn is null)
                BuildTree();
        }
        finally
        {
            // Runs on every path, so the next attempt starts clean and CancelConnect_Click finds
            // no disposed token source.
            _connecting = false;
            _connectCts.Dispose();
            _connectCts = null;
            ConnectingBar.Visibility = Visibility.Collapsed;
        }
        UpdateConnectionDisplay();
        UpdateUi();
        return ok;
    }

    // ------------------------------------------------------- Documents (tabs)

    private void CloseCurrentDocument()
    {
        if (CurrentDocument() is { } doc)
            CloseDocument(doc);
    }

    private void CloseDocument(Document doc)
    {
        // Unapplied edits need confirmation, and any answer other than Yes keeps the tab open.
        if (doc.HasUnappliedChanges && MessageBox.Show(this, doc.Module + " has changes that are not applied. Close it anyway?",
                "Close", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // A module that still differs from the database keeps its database text, and OpenDocument
        // gives it back when the module is reopened.
        if (doc.DiffersFromDatabase)
            _closedDbText[doc.Module] = doc.DatabaseText;
        Documents.Items.Remove(doc.Tab);
        _docs.Remove(doc.Module);
        UpdateUi();
    }

    private static string CallTemplate(Interpreter.LoadedModule m)
    {
        if (m.IsFunction)
            return $"SELECT {m.QuotedName}({string.Join(", ", m.Params.Select(p => p.Default ?? "NULL"))}) AS result;";

        var outs = m.Params.Where(p => p.Output).ToList();
        var lines = new System.Text.StringBuilder();
        lines.Append("DECLARE @return_value int");
        foreach (var p in outs)
            lines.Append($", {p.Name} {p.Type}");
        lines.Append(";\nEXEC @return_value = ").Append(m.QuotedName);
        lines.Append(string.Join(",", m.Params.Select(p => " " + p.Name + " = " +
                                                            (p.Output ? p.Name + " OUTPUT" : p.Default ?? "NULL"))));
        lines.Append(";\nSELECT @return_value AS return_value");
        foreach (var p in outs)
            lines.Append($", {p.Name} AS [{p.Name}]");
        return lines.Append(';').ToString();
    }

    private Document OpenDocument(string module, string quotedName, string engineText, string databaseText)
    {
        // An already open module only gets its tab selected; the texts passed in are ignored, so
        // unapplied edits in it survive.
        if (_docs.TryGetValue(module, out var existing))
        {
            Documents.SelectedItem = existing.Tab;
            return existing;
        }
        var ed = Editors.Create(readOnly: false);
        AutomationProperties.SetAutomationId(ed, "Editor " + module);
        // A close button on the tab itself; a middle click closes it too.
        var headerText = new TextBlock { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        var closeButton = new Wpf.Ui.Controls.Button
        {
            Appearance = ControlAppearance.Transparent,
            Padding = new Thickness(3, 0, 3, 0),
            Margin = new Thickness(6, 0, -4, 0),
            Content = "✕",
            FontSize = 10,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            ToolTip = "Close (Ctrl+W)",
            IsTabStop = false,
        };
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(headerText);
        header.Children.Add(closeButton);
        var tab = new TabItem { Header = header, Content = ed };
        var doc = new Document
        {
            Module = module,
            QuotedName = quotedName,
            Editor = ed,
            Tab = tab,
            Header = headerText,
            CloseButton = closeButton,
            EngineText = engineText,
            // A module closed while it differed from the database gets back the database
            // text it had then, so the difference isn't lost by closing it.
            DatabaseText = _closedDbText.Remove(module, out var kept) ? kept : databaseText,
        };
        // Both close paths go through CloseDocument, so the unapplied-changes question always
        // comes first.
        closeButton.Click += (_, _) => CloseDocument(doc);
        tab.MouseDown += (_, e) =>
        {
            if (e.ChangedButton == MouseButton.Middle)
            {
                CloseDocument(doc);
                e.Handled = true;
            }
        };
        ed.Text = engineText;
        // Breakpoints already known for the module are placed in the new text before the margin
        // that draws them is attached.
        foreach (var b in _breakpoints.Where(x => Same(x.Module, module)).ToList())
            Place(b, ed.Document);
        // The margin's callbacks read doc.Module on every call instead of the module parameter, so
        // they keep working after a reconnect renames the document. Index 0 puts it leftmost, and
        // one callback reports whether the run is paused.
        ed.TextArea.LeftMargins.Insert(0, new BreakpointMargin(
            () => _breakpoints.Where(b => Same(b.Module, doc.Module)).Select(b => b.Line),
            doc.Marker,
            line => ToggleBreakpoint(doc.Module, line),
            () => _stopWait is not null,
            line => MoveExecutionTo(doc, line)));
        ed.TextArea.TextView.BackgroundRenderers.Add(new ExecutionLineRenderer(doc.Marker));
        // The DataTips object isn't kept; LookupVariable answers its lookups against this
        // document.
        _ = new DataTips(ed, word => LookupVariable(doc, word));
        // Each edit moves breakpoints and change marks with the text, then refreshes the tab and
        // the commands.
        ed.TextChanged += (_, _) =>
        {
            FollowEdits(ed.Document); // breakpoints and change marks follow the text
            doc.Refresh();
            UpdateUi();
        };
        // The module name is the key the reconnect loop, the margin and closing use.
        _docs[module] = doc;
        Documents.Items.Add(tab);
        Documents.SelectedItem = tab;
        doc.Refresh();
        return doc;
    }

    private Document? CurrentDocument()
    {
        // Tabs are guaranteed 1:1 with Documents; an unexpected item type just yields no
        // current document instead of an exception.
        if (Documents.SelectedItem is not TabItem tab)
            return null;
        // Matched by tab identity rather than by name, so the lookup holds after a document is
        // re-keyed.
        return _docs.Values.FirstOrDefault(x => ReferenceEquals(x.Tab, tab));
    }

    private void Documents_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors inside the tabs as well; only the tab
        // control's own changes refresh the UI.
        if (ReferenceEquals(e.OriginalSource, Documents))
            UpdateUi();
    }

    // ------------------------------------------------------------------ Debug

    private void Start_Click(object? sender, RoutedEventArgs e) => StartOrResume(StepMode.Run);
    private void Into_Click(object? sender, RoutedEventArgs e) => StartOrResume(StepMode.Into);
    private void Over_Click(object? sender, RoutedEventArgs e) => StartOrResume(StepMode.Over);
    private void Out_Click(object? sender, RoutedEventArgs e) => StartOrResume(StepMode.Out);
    private void Stop_Click(object? sender, RoutedEventArgs e) => Stop();

    // "Pause" asks the running batch to stop at the next statement; it only does
    // something while a run is going on.
    private void Pause_Click(object sender, RoutedEventArgs e)
    {
        // Mode Into makes the interpreter stop at its next statement, where OnStop takes over.
        if (!_running || _it == null) return;
        _it.Mode = StepMode.Into;
        Status("Pausing at the next statement…");
    }

    // The speed box's items carry their delay in milliseconds as Tag; a missing or
    // garbled one is no delay at all.
    private int RunDelay =>
        SpeedBox.SelectedItem is ComboBoxItem { Tag: string tag } && int.TryParse(tag, out var ms) ? ms : 0;

    private void Speed_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Skips changes raised before the window is loaded, so filling the box doesn't overwrite
        // the saved delay.
        if (!IsLoaded) return;
        _settings.RunDelayMs = RunDelay;
        SettingsStore.Save(_settings);
    }

    private async Task StartOrResume(StepMode mode)
    {
        // Edits are applied and breakpoints and watches synced before resuming; if applying fails,
        // the run stays paused.
        if (_stopWait != null) // already paused: pick it up from there, with what has been changed
        {
            if (!ApplyPendingChanges()) return;
            SyncBreakpoints();
            SyncWatches();
            await _watchEval; // the watches finish reading before the run goes on
            // The null check covers a wait that Stop ended during the await.
            _stopWait?.TrySetResult(mode);
            return;
        }
        // A run paused on an error is answered through the error bar, not here.
        if (_running || _errorWait is not null) return;
        if (_loadingCatalog)
        {
            Status("The Object Explorer is still reading a database; try again in a moment.");
            return;
        }
        if (!await App.License.RequireAsync("Debugging")) return;
        if (_it == null) await EnsureConnectedAsync();
        // Still not connected after the offer (cancelled or failed): nothing starts.
        if (_it == null || _conn == null) return;
        if (!ApplyPendingChanges()) return;
        SyncBreakpoints();
        await OpenReferencedAsync();

        _stopRequested = false;
        _running = true;
        // Every mode except Run starts as Into, so Over and Out first stop on the first statement.
        _it.Mode = mode == StepMode.Run ? StepMode.Run : StepMode.Into;
        _it.OnError = PauseOnErrorsBox.IsChecked == true ? OnError : null;
        _it.Warnings.Clear();
        // Messages, output, variables, frames and throttle ticks are all reset so nothing from the
        // previous run is shown as current.
        _log.Clear();
        _output = null;
        _variables.Clear();
        _lastShown.Clear();
        _frames.Clear();
        _lastFrame = null;
        _tracedFrames.Clear();
        _lastTraceTick = _lastVariablesTick = 0;
        foreach (var w in _watchValues)
            w.LastStopValue = null;
        ShowOutput();
        Status("Running…");
        UpdateUi();
        // Yielding at Background priority lets the cleared panes render before the batch takes
        // over the UI thread.
        await Dispatcher.Yield(DispatcherPriority.Background); // show the messages and the output first

        try
        {
            // Runs in the chosen start database, or the interpreter's initial one when none has
            // been chosen.
            var output = await _it.RunBatchAsync(_call.Text, _startDatabase ?? _it.InitialDatabase);
            _output = output;
            foreach (var warning in _it.Warnings.Distinct())
                Log("Warning: " + warning);
            // The batch went all the way: a success worth counting. A run that ended in an
            // error or was stopped isn't one.
            if (!output.Aborted && output.Errors.Count == 0)
                _feedback?.RegisterSuccess();
            // Example: two result sets and error 8134 read "Finished: 2 result set(s), errors Msg
            // 8134".
            Status(output.Aborted
                ? "Ended by an error (" + string.Join(", ", output.Errors.Select(n => "Msg " + n)) + ")"
                : $"Finished: {output.Results.Count} result set(s){(output.Errors.Count > 0 ? ", errors " + string.Join(", ", output.Errors.Select(n => "Msg " + n)) : "")}");
        }
        catch (OperationCanceledException)
        {
            // A stopped run can leave a transaction open on the connection, so it is rolled back;
            // an exception from the rollback is swallowed so stopping still completes.
            try { await _conn.RunAsync("IF @@TRANCOUNT > 0 ROLLBACK;"); } catch { }
            _output = _it.Output;
            Status("Stopped. An open transaction was rolled back.");
        }
        catch (Exception ex)
        {
            _output = _it.Output;
            Log("The debugger could not go on: " + ex.Message);
            Status("The debugger could not go on; see Messages.");
        }
        finally
        {
            // Every outcome clears the pause and error state, so the buttons see no run and no
            // pending wait.
            _running = false;
            _stopWait = null;
            _errorWait = null;
            _stop = null;
            _error = null;
            ErrorBar.Visibility = Visibility.Collapsed;
            ClearMarkers();
            // Variables and watches end on the frame Remember kept, read as not paused.
            if (_lastFrame is { } last)
            {
                ShowVariables(last);
                await RefreshWatchesAsync(last, paused: false);
            }
            _frames.Clear();
            ShowOutput();
            ShowResults(1);
            UpdateConnectionDisplay();
            // When the batch changed database, that database becomes the start of the next run.
            if (_it != null && !Same(_it.CurrentDatabase, _startDatabase ?? _it.InitialDatabase))
            {
                RememberStartDatabase(_it.CurrentDatabase); // the next run begins where this one left off
                Log("The connection is in " + _it.CurrentDatabase + " after the run: the next run starts there (the box in the Batch tab follows).");
            }
            UpdateUi();
        }
    }

    // The last frame inside a module (or the first frame, while there is none): its scope
    // is what the variables pane and the watches show after the run.
    private void Remember(Frame f)
    {
        // Example: with the batch frame first and a procedure frame next, the procedure frame is
        // kept; a later batch frame, whose ObjectName is null, doesn't replace it.
        if (f.ObjectName is not null || _lastFrame is null)
            _lastFrame = f;
    }

    // ------------------------------------------------------------- Open + run

    private async Task OpenReferencedAsync()
    {
        if (_it == null) return;
        Document? first = null;
        // Each referenced module gets a tab, and names that fail to load are skipped. Since every
        // OpenDocument selects its own tab, the first one opened is selected again at the end.
        foreach (var name in Interpreter.ReferencedModules(_call.Text))
        {
            try
            {
                var loaded = await _it.LoadAsync(name, _startDatabase);
                var doc = OpenDocument(loaded.Name, loaded.QuotedName, loaded.Source, loaded.Source);
                first ??= doc;
            }
            catch (Exception)
            {
                // Step into reports an unknown name at run time as well.
            }
        }
        if (first != null)
            Documents.SelectedItem = first.Tab;
    }

    // Stops the run: a paused statement is cancelled right away,
    // a running one stops at the following step.
    private void Stop()
    {
        // Mode Into makes a running batch call back at its next statement, where the callbacks
        // throw on _stopRequested. Cancelling the waits makes a paused OnStop or OnError throw
        // instead.
        if (!_running) return;
        _stopRequested = true;
        if (_it != null) _it.Mode = StepMode.Into;
        _stopWait?.TrySetCanceled();
        _errorWait?.TrySetCanceled();
    }

    // ------------------------------------------------------------ Debug events

    private async Task OnStatement(Frame f, int line)
    {
        if (_stopRequested) throw new OperationCanceledException();
        Remember(f);
        int delay = RunDelay;
        long now = Environment.TickCount64;
        // HashSet.Add is true only the first time a frame id is seen.
        bool newFrame = _tracedFrames.Add(f.Id);
        // Without a delay, statements in a frame already seen are shown at most every 40 ms
        // and the variables every 150 ms; a new frame is always shown.
        if (delay == 0 && !newFrame && now - _lastTraceTick < 40)
            return;
        // The tick moves only when a statement is shown, so skipped ones don't push the next
        // display back.
        _lastTraceTick = now;
        ShowPosition(f, line, error: false, running: true);
        // Example with no delay: statements at 0, 20 and 45 ms in one frame show at 0 and 45, and
        // the variables refresh only once 150 ms have passed since the last refresh. With a delay,
        // every statement refreshes them.
        if (delay > 0 || now - _lastVariablesTick >= 150)
        {
            _lastVariablesTick = now;
            ShowVariables(f);
            ShowCallStack(f, line);
            await RefreshWatchesAsync(f, false);
        }
        if (delay > 0)
        {
            Status($"Running {f.ObjectName ?? "the batch"}, line {line}…");
            await Task.Delay(delay); // the pace you can follow is the point of the run
            // Checked again after the wait, so a Stop during the delay takes effect before the
            // statement runs.
            if (_stopRequested) throw new OperationCanceledException();
        }
        else
        {
            // The run shares the UI thread; let it process its own input (Stop among others)
            // once in a while even at full speed.
            await Dispatcher.Yield(DispatcherPriority.Background);
        }
    }

    private async Task<StepMode> OnStop(StopInfo s)
    {
        if (_stopRequested) throw new OperationCanceledException();
        Remember(s.Frame);
        _stop = s;
        _output = _it!.Output;
        ShowPosition(s.Frame, s.Line, error: false, running: false);
        ShowVariables(s.Frame, s.Changed);
        ShowCallStack(s.Frame, s.Line);
        ShowOutput();
        Status($"Paused in {s.Object}, line {s.Line}{(s.Reason == "step" ? "" : "  (" + s.Reason + ")")}");

        // RunContinuationsAsynchronously keeps a button's TrySetResult from running the rest of
        // the batch inline inside the click handler.
        _stopWait = new TaskCompletionSource<StepMode>(TaskCreationOptions.RunContinuationsAsynchronously);
        UpdateUi();
        await RefreshWatchesAsync(s.Frame, paused: true); // the values as they are on the way into the statement

        try
        {
            // The run waits here until StartOrResume supplies a mode or Stop cancels.
            return await _stopWait.Task;
        }
        finally
        {
            // Cleared on both outcomes, so the commands no longer treat the run as paused.
            _stopWait = null;
            _stop = null;
            ClearMarkers();
            if (_running) Status("Running…");
            UpdateUi();
        }
    }

    // A runtime error: the run pauses on the statement and the error bar offers the choice
    // of what happens next.
    private async Task<ErrorAction> OnError(ErrorStop e)
    {
        if (_stopRequested) throw new OperationCanceledException();
        Remember(e.Frame);
        _error = e;
        _output = _it!.Output;
        ShowPosition(e.Frame, e.Line, error: true, running: false);
        ShowVariables(e.Frame);
        ShowCallStack(e.Frame, e.Line);
        ShowOutput();
        ErrorTitle.Text = $"Msg {e.Number} in {e.Frame.ObjectName ?? "the batch"}, line {e.Line}: {e.Message}";
        // The advice depends on whether the server has already rolled back the transaction.
        ErrorDetail.Text = e.TransactionLost
            ? "SQL Server has already rolled back the open transaction. Go back to BEGIN TRAN to run it again "
              + "(after fixing the cause), or let the error take its course."
            : "Nothing has reacted to the error yet. Fix the data in the query window or the code (then Apply changes), "
              + "and Retry. Or skip the statement.";
        // Going back is offered only when the interpreter reports it can rewind from this error.
        ErrorRewindButton.IsEnabled = e.CanRewind;
        ErrorBar.Visibility = Visibility.Visible;
        Status($"Paused on error {e.Number}, line {e.Line}");

        // The result is the action that AnswerError supplies; a cancel from Stop makes the run
        // throw.
        _errorWait = new TaskCompletionSource<ErrorAction>(TaskCreationOptions.RunContinuationsAsynchronously);
        UpdateUi();
        await RefreshWatchesAsync(e.Frame, paused: true);
        try
        {
            return await _errorWait.Task;
        }
        finally
        {
            _errorWait = null;
            _error = null;
            ErrorBar.Visibility = Visibility.Collapsed;
            ClearMarkers();
            if (_running) Status("Running…");
            UpdateUi();
        }
    }

    private void ErrorRetry_Click(object sender, RoutedEventArgs e) => AnswerError(ErrorAction.Retry);
    private void ErrorSkip_Click(object sender, RoutedEventArgs e) => AnswerError(ErrorAction.Skip);
    private void ErrorAsServer_Click(object sender, RoutedEventArgs e) => AnswerError(ErrorAction.AsSqlServer);
    private void ErrorRewind_Click(object sender, RoutedEventArgs e)
    {
        // Mode Into makes the run stop at the next statement after going back.
        if (_it != null) _it.Mode = StepMode.Into;
        Log("Back to BEGIN TRAN: the transaction was rolled back and the variables were put back.");
        AnswerError(ErrorAction.Rewind);
    }

    private async void AnswerError(ErrorAction action)
    {
        // Only while an error is pending, and only once the edits could be applied.
        if (_errorWait == null || !ApplyPendingChanges()) return;
        SyncBreakpoints();
        SyncWatches();
        await _watchEval; // the watches finish reading before the run goes on
        // The null check covers a wait that ended during the await.
        _errorWait?.TrySetResult(action);
    }

    // Back to BEGIN TRAN: only while paused where the interpreter can rewind.
    private void Rewind_Click(object sender, RoutedEventArgs e)
    {
        // Requires a pause and the interpreter's own go-ahead. The rewind request is followed by a
        // step into, so the run pauses again after going back.
        if (_stopWait is null || _it is null || !_it.CanRewindNow) return;
        _it.RequestRewind();
        Log("Back to BEGIN TRAN: the transaction was rolled back and the variables were put back.");
        StartOrResume(StepMode.Into);
    }

    private void NextStatement_Click(object sender, RoutedEventArgs e) => NextStatement();
}
