/*
 * Turns Markdown release notes into a StackPanel of wrapping TextBlocks, with one block for each
 * heading, list item or paragraph. Render walks the lines and picks the block kind. Block builds
 * each block with its margin, size and weight. AddInlines splits the text into bold, code and
 * plain runs. The open paragraph is held between lines, so consecutive plain lines join into one
 * block with a space between them. A blank line, a heading or a list item closes it.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace SqlDebugger.App.Services;

/// <summary>
/// Shows release notes written in Markdown (as Velopack delivers them): # headings, - or * list
/// items, paragraphs split by blank lines, **bold**, `code`, and links as their text.
/// </summary>
public static class ReleaseNotesRenderer
{
    public static FrameworkElement Render(string markdown)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
        TextBlock? paragraph = null;
        foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) { paragraph = null; continue; }
            // Counts the leading '#'. "## Fixes" gives level 2 and the text "Fixes" at size 16.
            // "#tag" has no space after the hashes, so it stays plain text. Level 3 and deeper
            // share size 14.
            int level = line.TakeWhile(c => c == '#').Count();
            if (level > 0 && line.Length > level && line[level] == ' ')
            {
                paragraph = null;
                panel.Children.Add(Block(line[(level + 1)..], new Thickness(0, 10, 0, 4), level == 1 ? 18 : level == 2 ? 16 : 14, FontWeights.SemiBold));
            }
            else if (line.StartsWith("- ") || line.StartsWith("* "))
            {
                paragraph = null;
                // Starts empty so the bullet run comes before the item's own inlines.
                var item = Block("", new Thickness(14, 2, 0, 2));
                item.Inlines.Add(new Run("•  "));
                AddInlines(item, line[2..]);
                panel.Children.Add(item);
            }
            else if (paragraph is null) panel.Children.Add(paragraph = Block(line, new Thickness(0, 4, 0, 4)));
            else { paragraph.Inlines.Add(new Run(" ")); AddInlines(paragraph, line); }
        }
        return panel;
    }

    static TextBlock Block(string text, Thickness margin, double size = 13, FontWeight? weight = null)
    {
        var block = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = margin, FontSize = size, FontWeight = weight ?? FontWeights.Normal };
        AddInlines(block, text);
        return block;
    }

    static void AddInlines(TextBlock block, string text)
    {
        // Links become their text first ("[notes](x)" gives "notes"), so link text still passes
        // through the bold and code split.
        text = Regex.Replace(text, @"\[([^\]]+)\]\([^)]*\)", "$1");
        // The capturing group keeps the matched markers in the result: "a **b** c" splits into "a
        // ", "**b**" and " c". The empty parts between adjacent matches are dropped below.
        foreach (var part in Regex.Split(text, @"(\*\*[^*]+\*\*|`[^`]+`)"))
        {
            if (part.Length > 4 && part.StartsWith("**") && part.EndsWith("**")) block.Inlines.Add(new Bold(new Run(part[2..^2])));
            else if (part.Length > 2 && part[0] == '`' && part[^1] == '`') block.Inlines.Add(new Run(part[1..^1]) { FontFamily = new FontFamily("Consolas") });
            else if (part.Length > 0) block.Inlines.Add(new Run(part));
        }
    }
}
