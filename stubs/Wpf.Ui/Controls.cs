// Replacement of the WPF-UI library (Wpf.Ui.Controls): the windows, buttons, text box and icons
// that the app and the feedback library use, each built on the plain WPF control of the same kind.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Wpf.Ui.Appearance;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]

namespace Wpf.Ui.Controls;

/// <summary>How strongly a button stands out.</summary>
public enum ControlAppearance { Primary, Secondary, Info, Dark, Light, Danger, Success, Caution, Transparent }

/// <summary>The kind of message an info bar shows.</summary>
public enum InfoBarSeverity { Informational, Success, Warning, Error }

/// <summary>A window of the app: a plain WPF window whose title bar is the <see cref="TitleBar"/> inside it.</summary>
public class FluentWindow : Window
{
}

/// <summary>The caption row at the top of a window; shows <see cref="Title"/> (and an optional icon).</summary>
public class TitleBar : ContentControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(TitleBar),
            new PropertyMetadata(null, (d, e) => ((TitleBar)d)._text.Text = (string?)e.NewValue));

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(object), typeof(TitleBar),
            new PropertyMetadata(null, (d, e) => ((TitleBar)d)._icon.Content = e.NewValue));

    private readonly TextBlock _text = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
    private readonly ContentPresenter _icon = new() { VerticalAlignment = VerticalAlignment.Center };

    public TitleBar()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 6, 8, 6) };
        row.Children.Add(_icon);
        row.Children.Add(_text);
        Content = row;
        // A drag on the caption moves the window, as on a system title bar; a double click maximizes.
        MouseLeftButtonDown += (_, e) =>
        {
            if (Window.GetWindow(this) is not { } w) return;
            if (e.ClickCount == 2) w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            else w.DragMove();
        };
    }

    public string? Title { get => (string?)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public object? Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }
}

/// <summary>A WPF button with an <see cref="Appearance"/> that colours it.</summary>
public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty =
        DependencyProperty.Register(nameof(Appearance), typeof(ControlAppearance), typeof(Button),
            new PropertyMetadata(ControlAppearance.Secondary, (d, _) => ((Button)d).Paint()));

    public Button() => Paint();

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    /// <summary>Secondary keeps the system look; the others set their own colours.</summary>
    private void Paint()
    {
        if (Palette.For(Appearance) is { } colours)
        {
            Background = colours.Background;
            Foreground = colours.Foreground;
            BorderBrush = colours.Background;
        }
        else
        {
            ClearValue(BackgroundProperty);
            ClearValue(ForegroundProperty);
            ClearValue(BorderBrushProperty);
        }
    }
}

/// <summary>The WPF text box, under WPF-UI's name.</summary>
public class TextBox : System.Windows.Controls.TextBox
{
}

/// <summary>A masked password entry whose <see cref="Password"/> can be bound (two-way by default),
/// wrapping the WPF PasswordBox, whose own Password is not a dependency property.</summary>
public class PasswordBox : ContentControl
{
    public static readonly DependencyProperty PasswordProperty =
        DependencyProperty.Register(nameof(Password), typeof(string), typeof(PasswordBox),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => { var box = ((PasswordBox)d)._box; if (box.Password != (string?)e.NewValue) box.Password = (string?)e.NewValue ?? ""; }));

    private readonly System.Windows.Controls.PasswordBox _box = new();

    public PasswordBox()
    {
        Content = _box;
        _box.PasswordChanged += (_, _) => Password = _box.Password;
    }

    public string Password { get => (string)GetValue(PasswordProperty); set => SetValue(PasswordProperty, value); }
}

/// <summary>An icon drawn from an <see cref="ImageSource"/>.</summary>
public class ImageIcon : FrameworkElement
{
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.Register(nameof(Source), typeof(ImageSource), typeof(ImageIcon),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));

    public ImageSource? Source { get => (ImageSource?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }

    /// <summary>Without a set size the image's own size is asked for, fitted into what is offered.</summary>
    protected override Size MeasureOverride(Size available)
    {
        if (Source is not { Width: > 0, Height: > 0 } image) return default;
        var scale = Math.Min(1, Math.Min(available.Width / image.Width, available.Height / image.Height));
        return new Size(image.Width * scale, image.Height * scale);
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (Source is not null) dc.DrawImage(Source, new Rect(RenderSize));
    }
}

/// <summary>An icon from the Windows symbol font; <see cref="Filled"/> picks the solid glyph.</summary>
public class SymbolIcon : TextBlock
{
    private static readonly FontFamily SymbolFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    public static readonly DependencyProperty SymbolProperty =
        DependencyProperty.Register(nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
            new PropertyMetadata(SymbolRegular.Empty, (d, _) => ((SymbolIcon)d).Update()));

    public static readonly DependencyProperty FilledProperty =
        DependencyProperty.Register(nameof(Filled), typeof(bool), typeof(SymbolIcon),
            new PropertyMetadata(false, (d, _) => ((SymbolIcon)d).Update()));

    public SymbolIcon()
    {
        FontFamily = SymbolFont;
        TextAlignment = TextAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        Update();
    }

    public SymbolRegular Symbol { get => (SymbolRegular)GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }
    public bool Filled { get => (bool)GetValue(FilledProperty); set => SetValue(FilledProperty, value); }

    private void Update() => Text = Symbol.Glyph(Filled);
}

/// <summary>The symbols the app and the feedback library show.</summary>
public enum SymbolRegular { Empty, Star24, ErrorCircle24, CheckmarkCircle24 }

internal static class Symbols
{
    /// <summary>The outline and the solid glyph of each symbol in Segoe Fluent Icons / MDL2 Assets.</summary>
    public static string Glyph(this SymbolRegular symbol, bool filled) => symbol switch
    {
        SymbolRegular.Star24 => filled ? "\uE735" : "\uE734",
        SymbolRegular.ErrorCircle24 => filled ? "\uEB90" : "\uEA39",
        SymbolRegular.CheckmarkCircle24 => filled ? "\uEC61" : "\uE930",
        _ => "",
    };
}
