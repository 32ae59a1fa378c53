/*
 * A row of five stars that either takes a rating or shows an average. Build recreates the children
 * whenever StarSize or IsReadOnly changes. Paint only recolours them, using the hovered star,
 * Value or Average. In editable mode, button clicks and number or arrow keys all go through
 * Choose, which sets Value and then runs Command.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace Nornetix.Feedback.Views;

/// <summary>
/// Five gold stars: click sets the rating, hover previews, and a read-only mode for showing an average.
/// </summary>
public sealed partial class StarRating : StackPanel
{
    /// <summary>
    /// Frozen so one brush can be shared by every star in every instance.
    /// </summary>
    private static readonly Brush Gold = Frozen(Color.FromRgb(0xF2, 0xB0, 0x1E));

    // Two-way by default so a bound rating follows clicks.
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(int), typeof(StarRating),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, _) => ((StarRating)d).Paint()));

    /// <summary>
    /// Size is set when each icon is created, so a change rebuilds the children rather than
    /// repainting them.
    /// </summary>
    public static readonly DependencyProperty StarSizeProperty =
        DependencyProperty.Register(nameof(StarSize), typeof(double), typeof(StarRating), new PropertyMetadata(28d,
            (d, _) => ((StarRating)d).Build()));

    /// <summary>
    /// Switching mode swaps buttons for stacked grids, so the whole row is rebuilt.
    /// </summary>
    public static readonly DependencyProperty IsReadOnlyProperty =
        DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(StarRating), new PropertyMetadata(false,
            (d, _) => ((StarRating)d).Build()));

    /// <summary>
    /// Used only in read-only mode; Paint ignores it otherwise.
    /// </summary>
    public static readonly DependencyProperty AverageProperty =
        DependencyProperty.Register(nameof(Average), typeof(double), typeof(StarRating),
            new PropertyMetadata(0d, (d, _) => ((StarRating)d).Paint()));

    /// <summary>
    /// Executed with the chosen star number (1–5) as its parameter.
    /// </summary>
    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(StarRating));

    /// <summary>No chrome and no frame around a clicked star.</summary>
    private static readonly ControlTemplate PlainTemplate = MakePlainTemplate();

    /// <summary>
    /// 0 means no star is hovered; otherwise the 1-based star under the mouse, which Paint shows
    /// instead of Value.
    /// </summary>
    private int _hover;
    private readonly List<SymbolIcon> _stars = new();
    /// <summary>
    /// Filled only in read-only mode, where index i lines up with _stars[i].
    /// </summary>
    private readonly List<SymbolIcon> _fills = new();

    public StarRating()
    {
        Orientation = Orientation.Horizontal;
        Focusable = true;
        // Focus still lands on the panel for keyboard input, but without the dashed focus
        // rectangle.
        FocusVisualStyle = null;
        Build();
    }

    public int Value
    {
        get => (int)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double StarSize
    {
        get => (double)GetValue(StarSizeProperty);
        set => SetValue(StarSizeProperty, value);
    }

    public bool IsReadOnly
    {
        get => (bool)GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    public ICommand? Command
    {
        get => (ICommand?)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public double Average
    {
        get => (double)GetValue(AverageProperty);
        set => SetValue(AverageProperty, value);

    }
    private void Build()
    {
        Children.Clear();
        _stars.Clear();
        _fills.Clear();
        // Only the editable row takes focus, so read-only rows are skipped when tabbing.
        Focusable = !IsReadOnly;
        for (var i = 1; i <= 5; i++)
        {
            var star = new SymbolIcon { Symbol = SymbolRegular.Star24, FontSize = StarSize };
            _stars.Add(star);
            if (IsReadOnly)
            {
                // Read-only mode: an outline star with a filled gold star stacked on top.
                var fill = new SymbolIcon { Symbol = SymbolRegular.Star24, FontSize = StarSize, Filled = true, Foreground = Gold };
                _fills.Add(fill);
                var cell = new Grid { Margin = new Thickness(0, 0, 1, 0) };
                cell.Children.Add(star);
                cell.Children.Add(fill);
                Children.Add(cell);
            }
            else
            {
                // Copied per pass so each handler keeps its own star number rather than the loop
                // counter.
                var n = i;
                var button = new System.Windows.Controls.Button
                {
                    Content = star,
                    Padding = new Thickness(2),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Cursor = Cursors.Hand,
                    Focusable = false,
                    Template = PlainTemplate,
                    ToolTip = n == 1 ? "1 star" : $"{n} stars",
                };
                AutomationProperties.SetName(button, n == 1 ? "1 star" : $"{n} stars");
                button.Click += (_, _) => Choose(n);
                button.MouseEnter += (_, _) => { _hover = n; Paint(); };
                button.MouseLeave += (_, _) => { _hover = 0; Paint(); };
                Children.Add(button);
            }
        }
        // Needed after every rebuild so the new icons match the current Value or Average.
        Paint();
    }

    /// <summary>
    /// Editable: stars 1 to the hovered one (or Value) are filled gold, the rest outline. Read-only:
    /// each gold fill covers clamp(Average - i, 0, 1) of its star, from the left.
    /// </summary>
    private void Paint()
    {
        // Hover takes precedence: with Value 3 and the mouse over star 5, five stars show gold
        // until the mouse leaves.
        var shown = _hover > 0 ? _hover : Value;
        for (var i = 0; i < _stars.Count; i++)
        {
            if (IsReadOnly)
            {
                // For Average 3.4, star index 3 gets 0.4, so the mask shows the left 40% of its
                // gold fill; index 4 clamps to 0 and shows none.
                var part = Math.Clamp(Average - i, 0, 1);
                _fills[i].OpacityMask = new LinearGradientBrush(
                    new GradientStopCollection { new(Colors.Black, part), new(Colors.Transparent, part) }, new Point(0, 0), new Point(1, 0));
                continue;
            }
            _stars[i].Filled = i < shown;
            // ClearValue drops the gold so the icon goes back to its inherited or default colour,
            // rather than a fixed colour.
            if (i < shown) _stars[i].Foreground = Gold; else _stars[i].ClearValue(SymbolIcon.ForegroundProperty);
        }
    }

    private void Choose(int n)
    {
        // Value is set first, so a two-way binding updates even when Command is null or CanExecute
        // refuses.
        Value = n;
        if (Command is { } command && command.CanExecute(n))
            command.Execute(n);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (IsReadOnly) return;
        switch (e.Key)
        {
            // Stops at 5. From an unset Value of 0, Right or Up picks 1.
            case Key.Right or Key.Up: Choose(Math.Min(5, Value + 1)); e.Handled = true; break;
            // Never goes below 1, so Left or Down from 0 also picks 1.
            case Key.Left or Key.Down: Choose(Math.Max(1, Value - 1)); e.Handled = true; break;
            // D1–D5 are consecutive Key values, so subtracting D0 gives 1–5.
            case >= Key.D1 and <= Key.D5: Choose(e.Key - Key.D0); e.Handled = true; break;
        }
    }

    protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
    {
        // Stars are not focusable themselves, so a click focuses the panel to let arrow keys work
        // next; on the way down, because the star button handles the mouse-down itself.
        if (!IsReadOnly) Focus();
        base.OnPreviewMouseDown(e);
    }

    /// <summary>
    /// The template is a transparent, padded Border around a ContentPresenter. It has no triggers,
    /// so the button shows no hover, pressed or focus visuals.
    /// </summary>
    private static ControlTemplate MakePlainTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        border.SetValue(Border.PaddingProperty, new Thickness(2));
        border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        var template = new ControlTemplate(typeof(System.Windows.Controls.Button)) { VisualTree = border };
        // Sealing makes the template read-only, so one static instance can serve every star
        // button.
        template.Seal();
        return template;
    }

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
