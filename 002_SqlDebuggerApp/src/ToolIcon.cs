/*
 * Shows a 16-pixel icon that switches to a grey copy while the control is disabled. Setting Icon
 * and toggling IsEnabled both call Update, which picks the original or the grey image. A grey copy
 * rebuilds drawing groups and geometry drawings recursively with grey brushes, is frozen, and is
 * cached per source image.
 */
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;
namespace SqlDebugger.App;
/// <summary>An <see cref="ImageIcon"/> whose <see cref="Icon"/> goes grey while the control is disabled.</summary>
public sealed class ToolIcon : ImageIcon
{
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(DrawingImage), typeof(ToolIcon),
            new PropertyMetadata(null, (d, _) => ((ToolIcon)d).Update()));
    public DrawingImage? Icon { get => (DrawingImage?)GetValue(IconProperty); set => SetValue(IconProperty, value); }
    public ToolIcon()
    {
        Width = Height = 16;
        IsEnabledChanged += (_, _) => Update();
    }
    void Update() => Source = Icon is null ? null : IsEnabled ? Icon : Grey(Icon);

    /// <summary>
    /// Keyed by the source image; entries are only added, so each distinct icon is greyed at most
    /// once.
    /// </summary>
    static readonly Dictionary<DrawingImage, DrawingImage> Greyed = [];
    static DrawingImage Grey(DrawingImage icon)
    {
        if (Greyed.TryGetValue(icon, out var image)) return image;
        var grey = new DrawingImage(GreyDrawing(icon.Drawing));
        grey.Freeze();
        return Greyed[icon] = grey;
    }
    static Drawing GreyDrawing(Drawing d)
    {
        switch (d)
        {
            case DrawingGroup g:
                var copy = new DrawingGroup { Transform = g.Transform, ClipGeometry = g.ClipGeometry, Opacity = g.Opacity };
                foreach (var child in g.Children) copy.Children.Add(GreyDrawing(child));
                return copy;
            case GeometryDrawing gd:
                // Only colour changes; thickness, joins, caps and dashes are copied.
                var pen = gd.Pen is null ? null : new Pen(GreyBrush(gd.Pen.Brush), gd.Pen.Thickness)
                {
                    LineJoin = gd.Pen.LineJoin, StartLineCap = gd.Pen.StartLineCap, EndLineCap = gd.Pen.EndLineCap,
                    DashStyle = gd.Pen.DashStyle, DashCap = gd.Pen.DashCap, MiterLimit = gd.Pen.MiterLimit,
                };
                return new GeometryDrawing(GreyBrush(gd.Brush), pen, gd.Geometry);
            default:
                // Other drawing kinds, such as images or glyph runs, keep their colours.
                return d;
        }
    }
    /// <summary>A light grey from the colour's luminance; left alone if it is see-through or not a solid colour.</summary>
    static Brush GreyBrush(Brush? b)
    {
        // A null brush comes back as null, and the b! only silences the nullable warning.
        // Examples: red (255,0,0) has luma 76.245, giving 150 + 26.69 = 176.69, cast to 176. White
        // gives 239 and black gives 150, so the clamp never changes the value.
        if (b is not SolidColorBrush s || s.Color.A == 0) return b!;
        var c = s.Color;
        var luma = (.299 * c.R) + (.587 * c.G) + (.114 * c.B);
        var value = (byte)Math.Clamp(150 + luma * .35, 0, 255);
        var brush = new SolidColorBrush(Color.FromArgb(c.A, value, value, value));
        brush.Freeze();
        return brush;
    }
}
