using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;

namespace SqlDebugger.App;

/// <summary>
/// Hovering over a variable (@x), a @@ value or SCOPE_IDENTITY() in an editor shows what the
/// lookup says about it - its value where the run is paused. Nothing shows where the lookup has
/// nothing.
/// </summary>
internal sealed class DataTips
{
    readonly TextEditor _editor;
    readonly Func<string, string?> _lookup;
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(400) };
    readonly ToolTip _tip = new() { Placement = PlacementMode.Relative };
    Point _at;

    public DataTips(TextEditor editor, Func<string, string?> lookup)
    {
        _editor = editor;
        _lookup = lookup;
        _tip.PlacementTarget = editor;
        _timer.Tick += (_, _) => Show();
        editor.MouseMove += (_, e) =>
        {
            var p = e.GetPosition(editor);
            // Small moves keep an open tip, so it doesn't flicker under a resting hand.
            if (_tip.IsOpen && (p - _at).Length < 4) return;
            Hide();
            _at = p;
            _timer.Start();
        };
        editor.MouseLeave += (_, _) => Hide();
        editor.PreviewKeyDown += (_, _) => Hide();
    }

    void Hide()
    {
        _timer.Stop();
        _tip.IsOpen = false;
    }

    void Show()
    {
        _timer.Stop();
        if (_editor.GetPositionFromPoint(_at) is not { } pos) return;
        var word = WordAt(_editor.Text, _editor.Document.GetOffset(pos.Line, pos.Column));
        if (word is null || _lookup(word) is not { } text) return;
        _tip.Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 640, FontFamily = new FontFamily("Consolas") };
        _tip.HorizontalOffset = _at.X;
        _tip.VerticalOffset = _at.Y + 18;
        _tip.IsOpen = true;
    }

    /// <summary>The @name, @@NAME or SCOPE_IDENTITY() that the offset is in, or null.</summary>
    static string? WordAt(string text, int offset)
    {
        static bool Part(char c) => char.IsLetterOrDigit(c) || c is '_' or '@' or '#' or '$';
        int start = offset, end = offset;
        while (start > 0 && Part(text[start - 1])) start--;
        while (end < text.Length && Part(text[end])) end++;
        var word = text[start..end];
        if (word.StartsWith('@')) return word;
        return string.Equals(word, "SCOPE_IDENTITY", StringComparison.OrdinalIgnoreCase)
               && text.AsSpan(end).StartsWith("()") ? word + "()" : null;
    }
}
