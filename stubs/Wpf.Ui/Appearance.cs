// Replacement of the WPF-UI library (Wpf.Ui.Appearance): the accent colours a button's
// ControlAppearance stands for.
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

internal static class Palette
{
    private static readonly Brush White = Frozen(0xFF, 0xFF, 0xFF);

    /// <summary>Background and text of an appearance; null keeps the system button's own look.</summary>
    public static (Brush Background, Brush Foreground)? For(ControlAppearance appearance) => appearance switch
    {
        ControlAppearance.Primary or ControlAppearance.Info => (Frozen(0x00, 0x67, 0xC0), White),
        ControlAppearance.Danger => (Frozen(0xC4, 0x2B, 0x1C), White),
        ControlAppearance.Success => (Frozen(0x0F, 0x7B, 0x0F), White),
        ControlAppearance.Caution => (Frozen(0x9D, 0x5D, 0x00), White),
        ControlAppearance.Dark => (Frozen(0x20, 0x20, 0x20), White),
        ControlAppearance.Light => (Frozen(0xF3, 0xF3, 0xF3), Frozen(0x1A, 0x1A, 0x1A)),
        ControlAppearance.Transparent => (Brushes.Transparent, System.Windows.SystemColors.ControlTextBrush),
        _ => null,
    };

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
