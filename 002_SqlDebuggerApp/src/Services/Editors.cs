using ICSharpCode.AvalonEdit;

namespace SqlDebugger.App.Services;

/// <summary>The code editors of the app: the batch, the query window and each module's tab.</summary>
public static class Editors
{
    public static TextEditor Create(bool readOnly) => new() { IsReadOnly = readOnly, ShowLineNumbers = true };
}
