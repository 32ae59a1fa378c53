// Replacement of the AvalonEdit editor library (ICSharpCode.AvalonEdit; the package is not served
// here): the text area with its left margins (line numbers among them) and caret.
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing;

public sealed class TextArea : DockPanel
{
    readonly StackPanel _margins = new() { Orientation = Orientation.Horizontal };

    /// <summary>
    /// In this stub the constructor is internal and takes the document, unlike AvalonEdit, whose
    /// TextArea has a public parameterless constructor.
    /// </summary>
    internal TextArea(TextDocument document)
    {
        TextView = new TextView(document);
        Caret = new Caret(this);
        SetDock(_margins, Dock.Left);
        Children.Add(_margins);
        Children.Add(TextView);
        LeftMargins.CollectionChanged += (_, _) =>
        {
            foreach (var old in _margins.Children.OfType<AbstractMargin>()) old.TextView = null;
            _margins.Children.Clear();
            foreach (var m in LeftMargins)
            {
                if (m is AbstractMargin margin) margin.TextView = TextView;
                _margins.Children.Add(m);
            }
        };
    }

    public TextView TextView { get; }
    public TextDocument Document => TextView.Document;
    public Caret Caret { get; }

    /// <summary>Drawn left of the text, first one leftmost.</summary>
    public ObservableCollection<UIElement> LeftMargins { get; } = [];
}

public sealed class Caret
{
    readonly TextArea _area;
    internal Caret(TextArea area) => _area = area;

    public int Offset
    {
        get => Math.Min(_area.TextView.Box.CaretIndex, _area.Document.TextLength);
        set => _area.TextView.Box.CaretIndex = value;
    }

    /// <summary>
    /// In this stub, Line and Column can only be read, unlike AvalonEdit, where setting Caret.Line
    /// or Caret.Column moves the caret.
    /// </summary>
    public int Line => _area.Document.GetLineByOffset(Offset).LineNumber;
    public int Column => Offset - _area.Document.GetLineByOffset(Offset).Offset + 1;
}

/// <summary>A margin beside the text; it is redrawn whenever the lines on screen move.</summary>
public abstract class AbstractMargin : FrameworkElement
{
    TextView? _textView;

    public TextView? TextView
    {
        get => _textView;
        internal set
        {
            if (_textView == value) return;
            var old = _textView;
            _textView = value;
            OnTextViewChanged(old, value);
        }
    }

    public TextDocument? Document => _textView?.Document;

    protected virtual void OnTextViewChanged(TextView? oldTextView, TextView? newTextView)
    {
        if (oldTextView != null) oldTextView.VisualLinesChanged -= Redraw;
        if (newTextView != null) newTextView.VisualLinesChanged += Redraw;
        InvalidateMeasure();
        InvalidateVisual();
    }

    void Redraw(object? sender, EventArgs e)
    {
        InvalidateMeasure();
        InvalidateVisual();
    }
}

/// <summary>The line numbers, grey and right-aligned, in the editor's font.</summary>
public sealed class LineNumberMargin : AbstractMargin
{
    FormattedText Format(string text) => new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
        new Typeface((FontFamily)GetValue(TextElement.FontFamilyProperty), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
        (double)GetValue(TextElement.FontSizeProperty), Brushes.Gray, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    protected override Size MeasureOverride(Size availableSize) =>
        new(Format(new string('9', Math.Max(2, (Document?.LineCount ?? 1).ToString(CultureInfo.InvariantCulture).Length))).Width + 10, 0);

    protected override void OnRender(DrawingContext dc)
    {
        if (TextView is not { } view) return;
        foreach (var line in view.VisualLines)
        {
            var text = Format(line.FirstDocumentLine.LineNumber.ToString(CultureInfo.CurrentCulture));
            dc.DrawText(text, new Point(RenderSize.Width - 6 - text.Width, line.VisualTop - view.VerticalOffset));
        }
    }
}
