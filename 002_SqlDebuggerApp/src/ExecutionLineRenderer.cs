using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Rendering;

namespace SqlDebugger.App;

/// <summary>
/// Colours the line of the execution marker behind the text: yellow where the run is paused, red
/// on an error, blue while it runs.
/// </summary>
internal sealed class ExecutionLineRenderer : IBackgroundRenderer
{
    static readonly Brush Paused = Frozen(0xFF, 0xF1, 0xB8), Error = Frozen(0xFD, 0xE0, 0xE0), Running = Frozen(0xDC, 0xEB, 0xFA);
    readonly ExecutionMarker _marker;

    public ExecutionLineRenderer(ExecutionMarker marker) => _marker = marker;

    public KnownLayer Layer => KnownLayer.Background;

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        if (_marker.Line <= 0) return;
        foreach (var line in textView.VisualLines)
            if (line.FirstDocumentLine.LineNumber == _marker.Line)
                drawingContext.DrawRectangle(_marker.Error ? Error : _marker.Running ? Running : Paused, null,
                    new Rect(0, line.VisualTop - textView.VerticalOffset, textView.ActualWidth, line.Height));
    }

    static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
