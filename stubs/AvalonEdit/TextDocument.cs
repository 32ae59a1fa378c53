// Replacement of the AvalonEdit editor library (ICSharpCode.AvalonEdit; the package is not served
// here): the document with its lines, offsets and anchors that follow edits.
using System.Text;

namespace ICSharpCode.AvalonEdit.Document;

/// <summary>The text of an editor, split into lines at \r\n, \n and \r, with anchors that follow edits.</summary>
public sealed class TextDocument
{
    readonly StringBuilder _text = new();
    readonly List<int> _lineStarts = [0];
    readonly List<WeakReference<TextAnchor>> _anchors = [];

    /// <summary>Raised after every change, once the lines and the anchors are up to date.</summary>
    public event EventHandler? TextChanged;

    public string Text
    {
        get => _text.ToString();
        set => Replace(0, _text.Length, value ?? "");
    }

    public int TextLength => _text.Length;

    public int LineCount => _lineStarts.Count;

    /// <summary>Line 1 is the first; the result describes the line as the text is now.</summary>
    public DocumentLine GetLineByNumber(int number)
    {
        if (number < 1 || number > LineCount)
            throw new ArgumentOutOfRangeException(nameof(number), number, $"The document has lines 1 to {LineCount}.");
        int start = _lineStarts[number - 1];
        int end = number < LineCount ? _lineStarts[number] : _text.Length;
        int delimiter = number == LineCount ? 0 : end - start >= 2 && _text[end - 2] == '\r' && _text[end - 1] == '\n' ? 2 : 1;
        return new DocumentLine(number, start, end - start - delimiter, delimiter);
    }

    public DocumentLine GetLineByOffset(int offset)
    {
        CheckOffset(offset);
        int i = _lineStarts.BinarySearch(offset);
        return GetLineByNumber(i >= 0 ? i + 1 : ~i);
    }

    /// <summary>The offset of a 1-based line and column; a column past the end of the line gives the line's end.</summary>
    public int GetOffset(int line, int column)
    {
        var l = GetLineByNumber(line);
        return l.Offset + Math.Clamp(column - 1, 0, l.Length);
    }

    public TextAnchor CreateAnchor(int offset)
    {
        CheckOffset(offset);
        var anchor = new TextAnchor(this, offset);
        _anchors.Add(new WeakReference<TextAnchor>(anchor));
        return anchor;
    }

    public void Insert(int offset, string text) => Replace(offset, 0, text);

    public void Remove(int offset, int length) => Replace(offset, length, "");

    public void Replace(int offset, int length, string text)
    {
        CheckOffset(offset);
        if (length < 0 || offset + length > _text.Length) throw new ArgumentOutOfRangeException(nameof(length));
        _text.Remove(offset, length).Insert(offset, text);
        FindLines();
        MoveAnchors(offset, length, text.Length);
        TextChanged?.Invoke(this, EventArgs.Empty);
    }

    void CheckOffset(int offset)
    {
        if (offset < 0 || offset > _text.Length)
            throw new ArgumentOutOfRangeException(nameof(offset), offset, $"The document has offsets 0 to {_text.Length}.");
    }

    void FindLines()
    {
        _lineStarts.Clear();
        _lineStarts.Add(0);
        for (int i = 0; i < _text.Length; i++)
        {
            char c = _text[i];
            if (c == '\r' && i + 1 < _text.Length && _text[i + 1] == '\n') i++;
            if (c is '\r' or '\n') _lineStarts.Add(i + 1);
        }
    }

    // As AvalonEdit does: an anchor before the change stays, one after it moves by the change in
    // length; one inside the removed text is deleted (unless it survives deletion) and, like one
    // at the point of a pure insertion, ends before or after the new text by its movement type.
    void MoveAnchors(int offset, int removed, int inserted)
    {
        _anchors.RemoveAll(w => !w.TryGetTarget(out _));
        foreach (var weak in _anchors.ToList())
        {
            if (!weak.TryGetTarget(out var a)) continue;
            if (!(removed == 0 && a.Offset == offset))
            {
                if (a.Offset <= offset) continue;
                if (a.Offset >= offset + removed) { a.Offset += inserted - removed; continue; }
                if (!a.SurviveDeletion)
                {
                    a.IsDeleted = true;
                    _anchors.Remove(weak);
                }
            }
            a.Offset = a.MovementType == AnchorMovementType.BeforeInsertion ? offset : offset + inserted;
        }
    }
}

/// <summary>One line as the document is when it is asked: its number, start and length without the line break.</summary>
public sealed class DocumentLine
{
    internal DocumentLine(int lineNumber, int offset, int length, int delimiterLength)
    {
        LineNumber = lineNumber;
        Offset = offset;
        Length = length;
        DelimiterLength = delimiterLength;
    }

    public int LineNumber { get; }
    public int Offset { get; }
    public int Length { get; }
    public int EndOffset => Offset + Length;
    public int DelimiterLength { get; }
    public int TotalLength => Length + DelimiterLength;
}

public enum AnchorMovementType
{
    /// <summary>Text inserted at the anchor goes before it, as with AfterInsertion.</summary>
    Default,
    BeforeInsertion,
    AfterInsertion
}

/// <summary>A position in a document that moves with the text around it.</summary>
public sealed class TextAnchor
{
    internal TextAnchor(TextDocument document, int offset)
    {
        Document = document;
        Offset = offset;
    }

    public TextDocument Document { get; }
    public int Offset { get; internal set; }
    public AnchorMovementType MovementType { get; set; }
    /// <summary>When true, deleting the text around the anchor moves it to the deletion instead of deleting it.</summary>
    public bool SurviveDeletion { get; set; }
    public bool IsDeleted { get; internal set; }

    public int Line => IsDeleted
        ? throw new InvalidOperationException("The text the anchor was in has been deleted.")
        : Document.GetLineByOffset(Offset).LineNumber;

    public int Column => Offset - Document.GetLineByOffset(Offset).Offset + 1;
}
