/*
 * The code builds the main window of a T-SQL debugger. The constructor creates the editors and the
 * observable collections behind the grids, then wires up the margins, data tips, timers and event
 * handlers before the window loads. The object explorer fills its tree lazily: folders get only a
 * placeholder until someone expands them, and database nodes load their catalog on first
 * expansion. Keyboard shortcuts, tree clicks and context-menu choices all route to shared entry
 * points such as OpenSelectedAsync and StartOrResume. The side panes collapse to thin strips and
 * remember their size so they can be restored.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using Microsoft.Win32;
using SqlDebugger.App.Models;
using SqlInterp;
using SqlDebugger.App.Services;
using SqlDebugger.App.ViewModels;
using Wpf.Ui.Controls;
using Nornetix.Feedback.ViewModels;
using TreeViewItem = System.Windows.Controls.TreeViewItem;
using Image = System.Windows.Controls.Image;
using TextBlock = System.Windows.Controls.TextBlock;

namespace SqlDebugger.App;

public partial class MainWindow : FluentWindow
{
    public MainWindow()
    {
        _catalogs = new List<Catalog>();
        _lazy = new Dictionary<TreeViewItem, Func<List<TreeViewItem>>>();
        _lazyCatalogs = new Dictionary<TreeViewItem, Catalog>();
        // The debounce timer for the object filter: each keystroke restarts it, and its first tick
        // stops it and rebuilds the tree, so the tree is rebuilt 250 ms after the last keystroke.
        _filterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _databaseName = "";
        // Both maps compare keys case-insensitively, so two names that differ only in letter case
        // share one entry.
        _docs = new Dictionary<string, Document>(StringComparer.OrdinalIgnoreCase);
        _closedDbText = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        _variables = new ObservableCollection<VariableRow>();
        _breakpoints = new ObservableCollection<BreakpointRow>();
        _watches = new ObservableCollection<WatchRow>();
        _watchValues = new ObservableCollection<WatchValueRow>();
        _frames = new ObservableCollection<FrameRow>();
        _call = Editors.Create(false);
        _query = Editors.Create(false);
        _callMarker = new ExecutionMarker();
        _log = new StringBuilder();
        _lastShown = new Dictionary<int, Dictionary<string, string>>();
        _tracedFrames = new HashSet<int>();
        _settings = App.Settings;
        _connection = new ConnectionInfo { Server = @"(localdb)\MSSQLLocalDB" };
        _cs = "";
        _explorerWidth = new GridLength(300);
        _resultsHeight = new GridLength(300);
        _changedNow = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Starting with a completed task lets code await the previous watch evaluation before any
        // evaluation has run, and that await returns at once.
        _watchEval = Task.CompletedTask;
        InitializeComponent();
        Title = TitleBarControl.Title = "RalteVia T-SQL Debugger " + AppVersion.Current;
        Automation.PrepareMain(this);
        Interpreter.WarmUpAsync();
        System.Windows.Automation.AutomationProperties.SetAutomationId(_call, "CallEditor");
        System.Windows.Automation.AutomationProperties.SetAutomationId(_query, "QueryEditor");
        _call.TextArea.TextView.BackgroundRenderers.Add(new ExecutionLineRenderer(_callMarker));
        // The margin shows only breakpoints whose Module is empty, which are the call editor's own
        // batch lines. It treats the debugger as stopped while _stopWait is set, and moving
        // execution from the margin passes null as the module, the same batch scope.
        _call.TextArea.LeftMargins.Insert(0, new BreakpointMargin(
            () => _breakpoints.Where(b => b.Module.Length == 0).Select(b => b.Line),
            _callMarker, ToggleBatchBreakpoint, () => _stopWait != null,
            line => MoveExecutionTo(null, line)));
        // Hovered words are looked up with null as the module, which is the batch scope the margin
        // uses as well.
        new DataTips(_call, word => LookupVariable(null, word));
        // Every edit shifts tracked positions through FollowEdits before the breakpoint margin is
        // redrawn, so the margin works from the updated lines.
        _call.TextChanged += (_, _) =>
        {
            FollowEdits(_call.Document);
            RefreshBatchMargin();
        };
        CallHost.Content = _call;
        _query.ShowLineNumbers = false;
        QueryHost.Content = _query;
        // The grid binds to the default view instead of the raw collection, so rows are grouped by
        // Category, groups are ordered by CategoryOrder, and rows within a group are ordered by
        // Name.
        var variablesView = CollectionViewSource.GetDefaultView(_variables);
        variablesView.GroupDescriptions.Add(new PropertyGroupDescription("Category"));
        variablesView.SortDescriptions.Add(new SortDescription("CategoryOrder", ListSortDirection.Ascending));
        variablesView.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
        VariablesGrid.ItemsSource = variablesView;
        BreakpointsGrid.ItemsSource = _breakpoints;
        WatchesGrid.ItemsSource = _watches;
        WatchValuesGrid.ItemsSource = _watchValues;
        CallStackList.ItemsSource = _frames;
        _filterTimer.Tick += FilterTimer_Tick;
        var license = App.License;
        LicenseChip.DataContext = license;
        LicenseBanner.DataContext = license;
        UpdateBanner.DataContext = App.Update;
        // When the settings store is overridden, _feedback is never created and the feedback
        // button keeps its XAML visibility.
        if (!SettingsStore.IsOverridden)
        {
            _feedback = FeedbackFactory.Create(_settings, () => App.License.Manager.State.LicenseKey);
            _feedback.PageRequested += page => ShowFeedbackPage(page);
            RatingBanner.DataContext = _feedback.Prompt;
            FeedbackButton.Visibility = Visibility.Visible;
            _feedback.RegisterStart();
        }
        // Each speed item's Tag holds a millisecond string. The item whose parsed value equals
        // RunDelayMs is selected, and if none matches, no item is selected here.
        foreach (ComboBoxItem speed in SpeedBox.Items)
            if (speed.Tag is string ms && int.Parse(ms) == _settings.RunDelayMs)
                SpeedBox.SelectedItem = speed;
        // Any add, remove or replace in these collections triggers a full resync.
        _breakpoints.CollectionChanged += (_, _) => SyncBreakpoints();
        _watches.CollectionChanged += (_, _) => SyncWatches();
        PreviewKeyDown += OnKey;
        // Queuing the connection at ApplicationIdle lets the window finish rendering before the
        // startup connection attempt begins.
        Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(async () => await StartupConnectAsync()),
            DispatcherPriority.ApplicationIdle);
        Closing += (_, _) => Stop();
        UpdateConnectionDisplay();
        UpdateUi();
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so this is
        // what lets Alt+F10 reach the Apply case.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var mods = Keyboard.Modifiers;
        // Each case needs an exact modifier set, so Shift+F5 and plain F5 never overlap. A key
        // that matches no case returns through default without setting Handled, and the keystroke
        // keeps flowing to the focused control.
        switch (key)
        {
            case Key.F5 when mods == ModifierKeys.Shift: Stop(); break;
            case Key.F5 when mods == ModifierKeys.None: StartOrResume(StepMode.Run); break;
            case Key.F9 when mods == ModifierKeys.None: ToggleAtCaret(); break;
            case Key.F10 when mods == ModifierKeys.Alt: Apply(); break;
            case Key.F10 when mods == (ModifierKeys.Control | ModifierKeys.Shift): NextStatement(); break;
            case Key.F10 when mods == ModifierKeys.None: StartOrResume(StepMode.Over); break;
            case Key.F11 when mods == ModifierKeys.Shift: StartOrResume(StepMode.Out); break;
            case Key.F11 when mods == ModifierKeys.None: StartOrResume(StepMode.Into); break;
            case Key.Enter when mods == ModifierKeys.Control && _query.TextArea.IsKeyboardFocusWithin: RunQuery(); break;
            // The when guard applies to both patterns, so Ctrl+W and Ctrl+F4 both close the
            // document.
            case Key.W or Key.F4 when mods == ModifierKeys.Control: CloseCurrentDocument(); break;
            default: return;
        }
        e.Handled = true;
    }

    private async void Catalog_Expanded(object sender, RoutedEventArgs e)
    {
        // Expanded bubbles up from nested items, so the OriginalSource check ignores expansions of
        // child folders. Only nodes still in _lazyCatalogs, whose catalog isn't loaded yet, go on.
        if (sender is not TreeViewItem db || e.OriginalSource != db ||
            !_lazyCatalogs.TryGetValue(db, out var c)) return;
        // Reading a catalog is refused while the debugger runs unpaused (neither _stopWait nor
        // _errorWait is set), and also while another catalog load or a connection is in progress.
        var busyWith = _running && _stopWait == null && _errorWait == null
            ? "Pause or stop the debugger to look into this database"
            : _loadingCatalog || _connecting
                ? "Another database is still being read; open this one again in a moment"
                : null;
        if (busyWith != null)
        {
            // The node keeps its entry in _lazyCatalogs and gets a "…" placeholder, so it still
            // shows an arrow and a later expansion tries again.
            db.Items.Clear();
            db.Items.Add(new TreeViewItem { Header = busyWith, IsEnabled = false });
            db.Items.Add(new TreeViewItem { Header = "…" });
            return;
        }
        // Removing the entry before the await means a second expansion during the load finds
        // nothing and returns at once.
        _lazyCatalogs.Remove(db);
        db.Items.Clear();
        db.Items.Add(new TreeViewItem { Header = "Loading…", IsEnabled = false });
        int version = _treeVersion;
        _loadingCatalog = true;
        UpdateUi();
        try { await LoadCatalogAsync(c); }
        finally { _loadingCatalog = false; UpdateUi(); }
        // When BuildTree ran during the load, _treeVersion changed and db may no longer be in the
        // tree, so the whole tree is built again instead of filling the stale node.
        if (version != _treeVersion) { BuildTree(); return; }   // the tree was rebuilt meanwhile
        db.Items.Clear();
        FillDatabase(db, c, ObjectFilter.Text.Trim(), force: false);
        db.IsExpanded = true;
    }

    private TreeViewItem TableItem(Catalog c, DbObject t)
    {
        // Type "U" marks a table; every other object that reaches here is shown as a view.
        var ti = Item(t.FullName, t.Type == "U" ? "Table" : "View", t);
        // The column list is materialized now, so the lazy folder later turns a fixed list into
        // items, and its count in the folder label matches what expanding it shows.
        var cols = c.Columns.Where(x => x.ObjectId == t.Id).ToList();
        ti.Items.Add(Folder($"Columns ({cols.Count})", false, () => cols.Select(x => Item(ColumnText(x),
            x.PrimaryKey ? "Key" : "Column")).ToList()));
        // Triggers are catalog objects of type "TR" whose ParentId is this table. Their folder is
        // left out when there are none, while the Columns folder is added regardless and just gets
        // no arrow at "(0)".
        var triggers = c.Objects.Where(x => x.Type == "TR" && x.ParentId == t.Id).ToList();
        if (triggers.Count > 0)
            ti.Items.Add(Folder($"Triggers ({triggers.Count})", false,
                () => triggers.Select(x => Item(x.Name, "Trigger")).ToList()));
        return ti;
    }

    private static string ColumnText(DbColumn c) =>
        $"{c.Name} ({(c.PrimaryKey ? "PK, " : "")}{(c.Identity ? "identity, " : "")}{c.Type}, {(c.Nullable ? "null" : "not null")})";

    private TreeViewItem ModuleItem(Catalog c, DbObject m)
    {
        // "P" gives a procedure icon. Any other module type counts as a scalar function when
        // IsModule is true and as a table-valued function otherwise.
        var mo = Item(m.FullName, m.Type == "P" ? "Procedure"
            : m.IsModule ? "ScalarFunction" : "TableFunction", m);
        // Objects that can't be opened stay in the tree but are dimmed, and the tooltip tells
        // which reason applies: no readable definition, or a table-valued function.
        if (!m.CanOpen)
        {
            mo.Opacity = 0.55;
            mo.ToolTip = m.NoDefinition
                ? "The definition can't be read: it is encrypted, or your login has no VIEW DEFINITION on it"
                : "A table-valued function can't be stepped into";
        }
        var ps = c.Params.Where(p => p.ObjectId == m.Id).ToList();
        mo.Items.Add(Folder($"Parameters ({ps.Count})", false,
            () => ps.Select(p => Item($"{p.Name} ({p.Type}, {(p.Output ? "Output" : "Input")})",
                "Parameter")).ToList()));
        return mo;
    }

    private TreeViewItem Folder(string text, bool expand = false, Func<List<TreeViewItem>>? children = null)
    {
        var f = Item(text, "Folder");
        // the tree could have hundreds or thousands of items: filling them in all doesn't show up
        // for such sizes, but synchronizing the layout with them (the position of every item) badly
        // slows it down. Hence we only make sure that there are expanding arrows, and fill in the
        // content only when someone looks into the item
        if (children != null && !text.EndsWith("(0)", StringComparison.Ordinal))
        {
            if (expand) foreach (var ch in children()) f.Items.Add(ch);
            else
            {
                f.Items.Add(new TreeViewItem { Header = "…" });   // a placeholder, only so that an arrow appears
                _lazy[f] = children;
                f.Expanded += Lazy_Expanded;
            }
        }
        f.IsExpanded = expand;
        return f;
    }

    private void Lazy_Expanded(object sender, RoutedEventArgs e)
    {
        // Removing the builder from _lazy makes it run once per folder, and the OriginalSource
        // check ignores Expanded events bubbling up from nested folders.
        if (sender is not TreeViewItem f || e.OriginalSource != f || !_lazy.Remove(f, out var children)) return;
        f.Items.Clear();
        foreach (var ch in children()) f.Items.Add(ch);
    }

    private static TreeViewItem Item(string text, string icon, DbObject? obj = null)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        // The icon comes from an application resource named "Icon." plus the icon word, such as
        // "Icon.Table". FindResource throws when no such resource exists.
        panel.Children.Add(new Image { Source = (ImageSource)Application.Current.FindResource("Icon." + icon),
            Width = 16, Height = 16, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        var item = new TreeViewItem { Header = panel, Tag = obj };
        // The header is a panel rather than text, so the automation name is set explicitly to give
        // the item readable text.
        System.Windows.Automation.AutomationProperties.SetName(item, text);
        return item;
    }

    /// <summary>
    /// The search is depth-first in display order and returns the first item tagged with a DbObject
    /// that passes the test. Items tagged with ConnectTo or left untagged are never returned,
    /// though their expanded children are searched.
    /// </summary>
    private static TreeViewItem? FindItem(ItemCollection items, Func<DbObject, bool> test)
    {
        foreach (var child in items.OfType<TreeViewItem>())
        {
            if (child.Tag is DbObject o && test(o)) return child;
            // only items someone has expanded: the filling is done then, and peeking into the
            // others here would fill in every folder of the tree at once
            if (child.IsExpanded)
            {
                var hit = FindItem(child.Items, test);
                if (hit != null) return hit;
            }
        }
        return null;
    }

    private DbObject? SelectedObject => (ObjectTree.SelectedItem as TreeViewItem)?.Tag as DbObject;

    private void ObjectFilter_TextChanged(object sender, TextChangedEventArgs e)
    {
        _filterTimer.Stop();
        // Stopping before starting resets the interval, so every keystroke pushes the rebuild
        // another 250 ms away.
        _filterTimer.Start();   // refill after a pause in typing, not on every letter
    }

    private void FilterTimer_Tick(object sender, EventArgs e)
    {
        // The timer is stopped on its first tick, so one pause in typing gives exactly one
        // rebuild.
        _filterTimer.Stop();
        BuildTree();
    }

    private void ObjectFilter_KeyDown(object sender, KeyEventArgs e)
    {
        // ↵ with a single match opens it; ↓ (and ↵ with more than one match) moves over to the matches instead
        if (e.Key is not (Key.Down or Key.Enter)) return;
        // A pending filter is applied at once, so the selection below reflects the text typed so
        // far and not the previous tree.
        if (_filterTimer.IsEnabled) { _filterTimer.Stop(); BuildTree(); }
        var first = FindItem(ObjectTree.Items, _ => true);
        if (first == null) return;
        first.IsSelected = true;
        first.BringIntoView();
        // Enter opens the object directly when _matches is 1. In every other case the focus moves
        // into the tree, onto the first match.
        if (e.Key == Key.Enter && _matches == 1) OpenSelectedAsync();
        else first.Focus();
        e.Handled = true;
    }

    private async void RefreshObjects_Click(object sender, RoutedEventArgs e)
    {
        // Refreshing is refused while debugging, connecting or loading a catalog. The flag set
        // next blocks a second click during the await.
        if (_running || _connecting || _loadingCatalog) return;
        _loadingCatalog = true;
        UpdateUi();
        // A failed refresh is written to the log and the status bar, and the finally block clears
        // the busy flag either way so the buttons come back.
        try { await LoadObjectsAsync(); FillStartDatabaseBox(); }
        catch (Exception ex) { Log("Could not refresh the objects: " + ex.Message); Status("Could not refresh the objects: " + ex.Message); }
        finally { _loadingCatalog = false; UpdateUi(); }
    }

    private void Open_Click(object sender, RoutedEventArgs e) => OpenSelectedAsync();

    private void OpenCode_Click(object sender, RoutedEventArgs e) => OpenSelectedAsync(debug: false);

    private void ObjectTree_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        var row = ItemAt(e.OriginalSource as DependencyObject);
        // Opening happens only when the double-clicked row is also the selected one and carries a
        // DbObject or ConnectTo, so double-clicks on folders or placeholder rows fall through
        // unhandled.
        if (row == null || row != ObjectTree.SelectedItem ||
            (row.Tag is not DbObject and not ConnectTo)) return;
        OpenSelectedAsync();
        e.Handled = true;
    }

    private void ObjectTree_RightClick(object sender, MouseButtonEventArgs e)
    {
        var row = ItemAt(e.OriginalSource as DependencyObject);
        if (row == null) return;
        row.IsSelected = true;                 // the menu shows for the row that was right-clicked
        row.Focus();                           // and it's the focus that marks it in the tree visibly
    }

    private static TreeViewItem? ItemAt(DependencyObject? d)
    {
        while (d != null && d is not TreeViewItem)
            d = d is Visual or Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        return d as TreeViewItem;
    }

    private void ObjectTree_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var tag = (ObjectTree.SelectedItem as TreeViewItem)?.Tag;
        var o = tag as DbObject;
        bool module = o?.IsModule == true, table = o?.IsTableOrView == true;
        bool connect = tag is ConnectTo;
        MenuDebug.Visibility = MenuOpenCode.Visibility = module ? Visibility.Visible : Visibility.Collapsed;
        // Debug and Open code also follow the Open button's enabled state, so the menu can't start
        // something the toolbar currently blocks.
        MenuDebug.IsEnabled = MenuOpenCode.IsEnabled = module && o!.CanOpen && OpenButton.IsEnabled;
        MenuSelectTop.Visibility = table ? Visibility.Visible : Visibility.Collapsed;
        MenuConnectTo.Visibility = connect ? Visibility.Visible : Visibility.Collapsed;
        // The separator appears only when at least one of the object-specific entries above it is
        // visible.
        MenuSeparator.Visibility = module || table || connect ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ObjectTree_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || (ObjectTree.SelectedItem as TreeViewItem)?.Tag is not (DbObject or ConnectTo)) return;
        OpenSelectedAsync();
        e.Handled = true;
    }

    private void Settings_Click(object sender, RoutedEventArgs e) => App.OpenSettings(this);

    private void CollapseExplorer_Click(object sender, RoutedEventArgs e)
    {
        // The current width is saved before the column shrinks to the 26-pixel strip, so expanding
        // can restore it.
        _explorerWidth = ExplorerColumn.Width;
        ExplorerColumn.MinWidth = 26; ExplorerColumn.Width = new GridLength(26);
        ExplorerPane.Visibility = Visibility.Collapsed; ExplorerStrip.Visibility = Visibility.Visible;
        ExplorerSplitter.IsEnabled = false;
    }

    private void ExpandExplorer_Click(object sender, RoutedEventArgs e)
    {
        ExplorerColumn.MinWidth = 160;
        // A saved width under the 160 minimum falls back to 300. For example, a saved width of 120
        // reopens at 300, while 420 reopens at 420.
        ExplorerColumn.Width = _explorerWidth.Value < 160 ? new GridLength(300) : _explorerWidth;
        ExplorerStrip.Visibility = Visibility.Collapsed; ExplorerPane.Visibility = Visibility.Visible;
        ExplorerSplitter.IsEnabled = true;
    }

    private void CollapseResults_Click(object sender, RoutedEventArgs e)
    {
        // Returning early when the pane is already collapsed keeps the saved height from being
        // overwritten with Auto, which would lose the size to restore.
        if (ResultsPane.Visibility != Visibility.Visible) return;
        _resultsHeight = ResultsRow.Height;
        ResultsRow.MinHeight = 0;
        ResultsRow.Height = GridLength.Auto;   // the editor grows up into the freed space
        ResultsPane.Visibility = Visibility.Collapsed; ResultsStrip.Visibility = Visibility.Visible;
        ResultsSplitter.IsEnabled = false;
    }
}
