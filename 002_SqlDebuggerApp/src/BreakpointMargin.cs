using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Editing;

namespace SqlDebugger.App;

/// <summary>
/// The strip left of the line numbers: a red dot on each breakpoint line and the execution arrow
/// (yellow, red on an error). A click toggles a breakpoint on its line. While the run is paused
/// the arrow moves execution: drag it to another line, or click it and then click the line.
/// </summary>
internal sealed class BreakpointMargin : AbstractMargin
{
    static readonly Brush Strip = Frozen(new SolidColorBrush(Color.FromRgb(0xF3, 0xF3, 0xF3)));
    static readonly Brush Dot = Frozen(new SolidColorBrush(Color.FromRgb(0xC4, 0x2B, 0x1C)));
    static readonly Brush Arrow = Frozen(new SolidColorBrush(Color.FromRgb(0xF2, 0xC8, 0x11)));
    static readonly Brush ErrorArrow = Frozen(new SolidColorBrush(Color.FromRgb(0xE0, 0x40, 0x30)));
    static readonly Pen Outline = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(0x5A, 0x45, 0x00)), 1));

    readonly Func<IEnumerable<int>> _breakpoints;
    readonly ExecutionMarker _marker;
    readonly Action<int> _toggle;
    readonly Func<bool> _paused;
    readonly Action<int> _moveTo;
    bool _dragging, _picked;
    int _target;

    public BreakpointMargin(Func<IEnumerable<int>> breakpoints, ExecutionMarker marker, Action<int> toggle,
        Func<bool> paused, Action<int> moveTo)
    {
        _breakpoints = breakpoints;
        _marker = marker;
        _toggle = toggle;
        _paused = paused;
        _moveTo = moveTo;
        Cursor = Cursors.Hand;
        ToolTip = "Click: breakpoint on or off (F9). While paused, drag the arrow (or click it, then a line) to run from another line.";
    }

    protected override Size MeasureOverride(Size availableSize) => new(18, 0);

    int LineAt(MouseEventArgs e) =>
        TextView is { } view ? view.GetDocumentLineByVisualTop(e.GetPosition(this).Y + view.VerticalOffset)?.LineNumber ?? 0 : 0;

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Strip, null, new Rect(RenderSize));   // also what takes the clicks
        if (TextView is not { } view) return;
        var breakpoints = _breakpoints().ToHashSet();
        foreach (var line in view.VisualLines)
        {
            int n = line.FirstDocumentLine.LineNumber;
            double middle = line.VisualTop - view.VerticalOffset + line.Height / 2;
            if (breakpoints.Contains(n))
                dc.DrawEllipse(Dot, null, new Point(9, middle), 5.5, 5.5);
            if (n == _marker.Line)
                dc.DrawGeometry(_marker.Error ? ErrorArrow : Arrow, Outline, ArrowAt(middle));
            else if ((_dragging || _picked) && n == _target)
                dc.DrawGeometry(null, Outline, ArrowAt(middle));   // where it would go
        }
    }

    static Geometry ArrowAt(double y) => new PathGeometry([new PathFigure(new Point(2, y - 3),
        new PathSegment[] { new PolyLineSegment([new(8, y - 3), new(8, y - 6), new(15, y), new(8, y + 6), new(8, y + 3), new(2, y + 3)], true) }, true)]);

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        int line = LineAt(e);
        if (line == 0) return;
        e.Handled = true;
        if (_picked)
        {
            // The second click of "click the arrow, then the line".
            _picked = false;
            if (line != _marker.Line && _paused()) _moveTo(line);
        }
        else if (line == _marker.Line && _paused())
        {
            _dragging = true;
            _target = line;
            CaptureMouse();
        }
        else _toggle(line);
        InvalidateVisual();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!_dragging && !_picked) return;
        int line = LineAt(e);
        if (line > 0 && line != _target) { _target = line; InvalidateVisual(); }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        ReleaseMouseCapture();
        // Released on the arrow's own line: a click, so the next click picks the line.
        if (_target == _marker.Line) _picked = true;
        else if (_paused()) _moveTo(_target);
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnLostMouseCapture(MouseEventArgs e) => _dragging = false;

    static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }
}
