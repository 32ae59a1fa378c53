using System.Windows;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Rendering;

namespace SqlDebugger.App;

/// <summary>
/// An open module in its own tab: the editor, the text the engine runs (EngineText) and the text
/// in the database (DatabaseText). The tab header marks what is not yet applied (•) or not yet
/// saved (*).
/// </summary>
internal sealed class Document
{
    /// <summary>The module's name; it changes when the server resolves it to another spelling.</summary>
    public string Module { get; set; } = "";
    public string QuotedName { get; set; } = "";
    public required TextEditor Editor { get; init; }
    public required TabItem Tab { get; init; }
    public required TextBlock Header { get; init; }
    public required Wpf.Ui.Controls.Button CloseButton { get; init; }
    public string EngineText { get; set; } = "";
    public string DatabaseText { get; set; } = "";
    /// <summary>The module could not be loaded from the server connected last; the tab keeps its old text.</summary>
    public bool Missing { get; set; }
    /// <summary>The execution arrow of this module's editor.</summary>
    public ExecutionMarker Marker { get; } = new();

    /// <summary>The editor holds text the engine does not run yet.</summary>
    public bool HasUnappliedChanges => Editor.Text != EngineText;

    /// <summary>The engine runs text the database does not have.</summary>
    public bool DiffersFromDatabase => EngineText != DatabaseText;

    /// <summary>Shows the state in the tab header and redraws the arrow, the line mark and the breakpoints.</summary>
    public void Refresh()
    {
        Header.Text = Module + (HasUnappliedChanges ? " •" : DiffersFromDatabase ? " *" : "");
        Header.FontStyle = Missing ? FontStyles.Italic : FontStyles.Normal;
        Tab.ToolTip = Missing ? $"{Module} was not found on this server; the tab keeps the text it had."
            : HasUnappliedChanges ? "Changed in the editor: Apply changes (Alt+F10) to run this text."
            : DiffersFromDatabase ? "Applied to the run, not saved to the database."
            : null;
        Editor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
        foreach (var margin in Editor.TextArea.LeftMargins)
            margin.InvalidateVisual();
    }
}
