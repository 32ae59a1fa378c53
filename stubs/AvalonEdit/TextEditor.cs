// Replacement of the AvalonEdit editor library (ICSharpCode.AvalonEdit; the package is not served
// here): the editor control, a text area over a TextDocument that the typed text is kept in step with.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit;

/// <summary>A position in the text: 1-based line and column.</summary>
public readonly record struct TextViewPosition(int Line, int Column);

public class TextEditor : UserControl
{
    readonly TextBox _box;
    LineNumberMargin? _lineNumbers;
    bool _syncing;

    public TextEditor()
    {
        Document = new TextDocument();
        TextArea = new TextArea(Document);
        _box = TextArea.TextView.Box;
        Content = TextArea;
        FontFamily = new FontFamily("Consolas");
        FontSize = 13;
        Background = Brushes.White;
        _box.TextChanged += OnBoxChanged;
        Document.TextChanged += OnDocumentChanged;
    }

    public TextArea TextArea { get; }
    public TextDocument Document { get; }

    /// <summary>Raised after each change of the text, typed or set, once the document has it.</summary>
    public event EventHandler? TextChanged;

    public string Text
    {
        get => Document.Text;
        set => Document.Text = value ?? "";
    }

    public bool IsReadOnly
    {
        get => _box.IsReadOnly;
        set => _box.IsReadOnly = value;
    }

    public bool ShowLineNumbers
    {
        get => _lineNumbers != null;
        set
        {
            if (value == ShowLineNumbers) return;
            if (value) TextArea.LeftMargins.Add(_lineNumbers = new LineNumberMargin());
            else { TextArea.LeftMargins.Remove(_lineNumbers!); _lineNumbers = null; }
        }
    }

    public int CaretOffset
    {
        get => TextArea.Caret.Offset;
        set => TextArea.Caret.Offset = value;
    }

    public int SelectionLength => _box.SelectionLength;
    public string SelectedText => _box.SelectedText;

    /// <summary>Brings a 1-based line into view; before the editor is laid out, once it is.</summary>
    public void ScrollToLine(int line)
    {
        if (!TryScroll(line))
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => TryScroll(line));
    }

    bool TryScroll(int line)
    {
        if (_box.LineCount <= 0) return false;
        _box.ScrollToLine(Math.Clamp(line - 1, 0, _box.LineCount - 1));
        return true;
    }

    /// <summary>The text position under a point of this control; null where there is no text.</summary>
    public TextViewPosition? GetPositionFromPoint(Point point)
    {
        int i = _box.GetCharacterIndexFromPoint(TranslatePoint(point, _box), snapToText: false);
        if (i < 0 || i > Document.TextLength) return null;
        var line = Document.GetLineByOffset(i);
        return new TextViewPosition(line.LineNumber, i - line.Offset + 1);
    }

    // Typing: the document takes the change as one replacement, so its anchors move as they
    // should; when the box reports several changes at once, the changed middle of the text is taken.
    void OnBoxChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncing) return;
        _syncing = true;
        try
        {
            string now = _box.Text, old = Document.Text;
            if (e.Changes.Count == 1 && e.Changes.First() is var c && old.Length - c.RemovedLength + c.AddedLength == now.Length)
            {
                Document.Replace(c.Offset, c.RemovedLength, now.Substring(c.Offset, c.AddedLength));
                return;
            }
            int p = 0, s = 0;
            while (p < old.Length && p < now.Length && old[p] == now[p]) p++;
            while (s < old.Length - p && s < now.Length - p && old[^(s + 1)] == now[^(s + 1)]) s++;
            Document.Replace(p, old.Length - p - s, now.Substring(p, now.Length - p - s));
        }
        finally { _syncing = false; }
    }

    void OnDocumentChanged(object? sender, EventArgs e)
    {
        if (!_syncing)
        {
            _syncing = true;
            try { _box.Text = Document.Text; }
            finally { _syncing = false; }
        }
        TextArea.TextView.Redraw();
        TextChanged?.Invoke(this, EventArgs.Empty);
    }
}
