/*
 * Turns Markdown release notes into a vertical stack of wrapping text blocks, one per non-blank
 * line, styled as a heading, a bullet or a plain paragraph.
 */
using System.Windows;
using System.Windows.Controls;

namespace SqlRestore.App.Services;

/// <summary>Shows release notes written in Markdown as plain text blocks: headings, bullets and paragraphs.</summary>
public static class ReleaseNotesRenderer
{
    public static UIElement Render(string markdown)
    {
        var panel = new StackPanel();
        foreach (string raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0)
                continue;
            var block = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
            // Any number of leading '#' makes a heading, so "## Fixes" shows as "Fixes" in
            // semibold 16 pt.
            if (line.StartsWith('#'))
            {
                block.Text = line.TrimStart('#').Trim();
                block.FontWeight = FontWeights.SemiBold;
                block.FontSize = 16;
                block.Margin = new Thickness(0, 8, 0, 6);
            }
            else if (line.StartsWith("- ") || line.StartsWith("* "))
            {
                // Drops the two-character marker, so "- Faster export" shows as "•  Faster
                // export", indented by 12.
                block.Text = "•  " + line[2..];
                block.Margin = new Thickness(12, 0, 0, 4);
            }
            else
            {
                block.Text = line;
            }
            panel.Children.Add(block);
        }
        return panel;
    }
}
