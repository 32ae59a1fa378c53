// Replacement of the AvalonEdit editor library (ICSharpCode.AvalonEdit; the package is not served
// here): the text view, a WPF TextBox between a layer drawn below the text and one drawn above it.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

public enum KnownLayer { Background, Selection, Text, Caret }

/// <summary>Draws under (Background, Selection) or over (Text, Caret) the text of a view.</summary>
public interface IBackgroundRenderer
{
    KnownLayer Layer { get; }
    void Draw(TextView textView, DrawingContext drawingContext);
}

/// <summary>A line on screen: its document line and where it is, in document coordinates (subtract VerticalOffset for the view).</summary>
public sealed record VisualLine(DocumentLine FirstDocumentLine, double VisualTop, double Height);

public sealed class TextView : Grid
{
    readonly Layer _below, _above;

    internal TextView(TextDocument document)
    {
        Document = document;
        Box = new TextBox
        {
            AcceptsReturn = true, AcceptsTab = true, TextWrapping = TextWrapping.NoWrap,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderThickness = new Thickness(0), Background = Brushes.Transparent,
        };
        _below = new Layer(this, above: false);
        _above = new Layer(this, above: true);
        Children.Add(_below);
        Children.Add(Box);
        Children.Add(_above);
        var renderers = new ObservableCollection<IBackgroundRenderer>();
        renderers.CollectionChanged += (_, _) => Redraw();
        BackgroundRenderers = renderers;
        Box.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => Redraw()));
    }

    internal TextBox Box { get; }

    public TextDocument Document { get; }

    public IList<IBackgroundRenderer> BackgroundRenderers { get; }

    /// <summary>Raised when the lines on screen may have moved: scrolling, resizing, editing.</summary>
    public event EventHandler? VisualLinesChanged;

    public double VerticalOffset => Box.VerticalOffset;
    public double HorizontalOffset => Box.HorizontalOffset;

    /// <summary>The lines that are on screen now.</summary>
    public IReadOnlyList<VisualLine> VisualLines
    {
        get
        {
            var lines = new List<VisualLine>();
            int first = Box.GetFirstVisibleLineIndex(), last = Box.GetLastVisibleLineIndex();
            if (first < 0) return lines;
            for (int i = first; i <= last && i < Document.LineCount; i++)
            {
                var r = Box.GetRectFromCharacterIndex(Box.GetCharacterIndexFromLineIndex(i));
                if (r.IsEmpty) continue;
                lines.Add(new VisualLine(Document.GetLineByNumber(i + 1), Box.TranslatePoint(r.TopLeft, this).Y + VerticalOffset, r.Height));
            }
            return lines;
        }
    }

    /// <summary>The line on screen at a height in document coordinates; null where there is none.</summary>
    public DocumentLine? GetDocumentLineByVisualTop(double visualTop) =>
        VisualLines.FirstOrDefault(l => visualTop >= l.VisualTop && visualTop < l.VisualTop + l.Height)?.FirstDocumentLine;

    public void InvalidateLayer(KnownLayer layer) => (layer <= KnownLayer.Selection ? _below : _above).InvalidateVisual();

    internal void Redraw()
    {
        _below.InvalidateVisual();
        _above.InvalidateVisual();
        VisualLinesChanged?.Invoke(this, EventArgs.Empty);
    }

    sealed class Layer : FrameworkElement
    {
        readonly TextView _view;
        readonly bool _above;

        public Layer(TextView view, bool above)
        {
            _view = view;
            _above = above;
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.PushClip(new RectangleGeometry(new Rect(RenderSize)));
            foreach (var r in _view.BackgroundRenderers)
                if (r.Layer > KnownLayer.Selection == _above)
                    r.Draw(_view, dc);
            dc.Pop();
        }
    }
}
