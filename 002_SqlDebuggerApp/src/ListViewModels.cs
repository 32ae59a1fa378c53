using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using ICSharpCode.AvalonEdit.Document;
using SqlInterp;
using SqlDebugger.App.Services;

namespace SqlDebugger.App;

/// <summary>One variable in the Variables pad.</summary>
public sealed partial class VariableRow : ObservableObject
{
    /// <summary>
    /// The variable name as shown, with its @ prefix.
    /// </summary>
    public required string Name { get; init; }
    public required string Type { get; init; }
    /// <summary>String form as of the last stop.</summary>
    [ObservableProperty] string _value = "";
    public required string Category { get; init; }
    public required int CategoryOrder { get; init; }
    public bool IsTable { get; init; }
    public bool IsSystem { get; init; }
    /// <summary>Read-only rows: system variables and table variables.</summary>
    public bool IsReadOnly => IsSystem || IsTable;
    public string Description { get; init; } = "";
    /// <summary>
    /// Set when the value differs from the value at the previous stop.
    /// </summary>
    public bool Changed { get; init; }
}

/// <summary>One row of the Breakpoints pad. It mirrors a line in a source document and carries an anchor that follows the line.</summary>
public sealed partial class BreakpointRow : ObservableObject
{
    /// <summary>
    /// The document and anchor are set while the source is open; the anchor's line moves with
    /// edits.
    /// </summary>
    public TextDocument? Document { get; set; }
    public TextAnchor? Anchor { get; set; }
    /// <summary>The module name, or "(batch)" for a breakpoint in the batch.</summary>
    public string Where => Module.Length == 0 ? "(batch)" : Module;
    /// <summary>
    /// Empty for the batch.
    /// </summary>
    [ObservableProperty] string _module = "";
    [ObservableProperty] int _line;
    [ObservableProperty] string _condition = "";
    /// <summary>
    /// Where is derived from Module, so it needs its own change notice.
    /// </summary>
    partial void OnModuleChanged(string value) => OnPropertyChanged(nameof(Where));
}

/// <summary>One expression in the Watches pad.</summary>
public sealed class WatchRow : ObservableObject
{
    /// <summary>The name or expression the user typed.</summary>
    public required string Variable { get; init; }
    /// <summary>The condition as the user typed it.</summary>
    public string Condition { get; init; } = "";
    /// <summary>
    /// Empty means the batch.
    /// </summary>
    public string Module { get; init; } = "";
}

/// <summary>One watched expression and its value as of the current stop.</summary>
public sealed partial class WatchValueRow : ObservableObject
{
    public required string Expression { get; init; }
    /// <summary>The value at the current stop.</summary>
    [ObservableProperty] string _value = "";
    /// <summary>The value at the previous stop.</summary>
    public string? LastStopValue { get; set; }
    /// <summary>
    /// True when Value differs from LastStopValue.
    /// </summary>
    [ObservableProperty] bool _changed;
    /// <summary>True when the expression is a variable name, @@ROWCOUNT, @@ERROR, @@NESTLEVEL or SCOPE_IDENTITY().</summary>
    public bool IsVariable => Regex.IsMatch(Expression, @"^(@[\w$#]+|@@(ROWCOUNT|ERROR|NESTLEVEL)|SCOPE_IDENTITY\(\))$", RegexOptions.IgnoreCase);
}

/// <summary>One line of the Call Stack pad: a frame plus the label shown for it.</summary>
public sealed record FrameRow(Frame Frame, string Text);
