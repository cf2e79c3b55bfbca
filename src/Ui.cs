/*
 * Factory helpers that build WPF elements in code, using the overlay's shared colours and sizes.
 * Colours are passed as hex strings and turned into a new brush on each call. Button wires a click
 * to an action, and Icon builds on it by replacing the empty text content with a scaled vector
 * glyph. Card, Stack, Gap and Label compose panels by wrapping or appending children.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ArcheAgeLive;

internal static class Ui
{
    /// <summary>
    /// Parses any string ColorConverter accepts; in eight-digit hex the first byte is alpha, and an
    /// unparseable string throws.
    /// </summary>
    internal static SolidColorBrush Brush(string hex) =>
        new((Color)ColorConverter.ConvertFromString(hex));

    /// <summary>
    /// Text is vertically centred so it lines up with icon buttons in the same row.
    /// </summary>
    internal static TextBlock Text(string text, double size = 12, string color = "#EAF1FF", bool strong = false) => new() { Text = text, FontSize = size, Foreground = Brush(color), VerticalAlignment = VerticalAlignment.Center, FontWeight = strong ? FontWeights.Bold : FontWeights.Normal };

    internal static Button Button(string text, Action action, string? tooltip = null)
    {
        var b = new Button { Content = text, ToolTip = tooltip ?? text };
        b.Click += (_, _) => action();
        return b;
    }

    /// <summary>
    /// The name selects a geometry; an unknown name falls back to the "meter" shape instead of
    /// throwing.
    /// </summary>
    internal static Button Icon(string name, Action action, string tip)
    {
        // Rebuilt on every call; all coordinates fit within the 24 by 24 canvas below.
        var shapes = new Dictionary<string, string>
        {
            ["meter"] = "M3,20 L3,13 L7,13 L7,20 Z M10,20 L10,8 L14,8 L14,20 Z M17,20 L17,3 L21,3 L21,20 Z",
            ["history"] = "M4,7 A9,9 0 1 1 3,14 M4,2 L4,8 L10,8 M12,7 L12,12 L16,14",
            ["settings"] = "M4,7 L5,7 M9,7 L20,7 M4,17 L15,17 M19,17 L20,17 M9,7 A2,2 0 1 1 5,7 A2,2 0 1 1 9,7 M19,17 A2,2 0 1 1 15,17 A2,2 0 1 1 19,17",
            ["lock"] = "M6,10 L6,7 A6,6 0 0 1 18,7 L18,10 M4,10 L20,10 L20,22 L4,22 Z M12,14 L12,18",
            ["unlock"] = "M6,10 L6,7 A6,6 0 0 1 17,4 M4,10 L20,10 L20,22 L4,22 Z M12,14 L12,18",
            ["pause"] = "M8,4 L8,20 M16,4 L16,20",
            ["play"] = "M7,4 L20,12 L7,20 Z",
            ["close"] = "M5,5 L19,19 M19,5 L5,19",
            ["min"] = "M5,14 L12,7 L19,14",
            ["zone"] = "M3,9 L3,3 L9,3 M15,3 L21,3 L21,9 M21,15 L21,21 L15,21 M9,21 L3,21 L3,15 M8,12 L16,12 M12,8 L12,16",
            ["show"] = "M3,12 Q12,0 21,12 Q12,24 3,12 Z M15,12 A3,3 0 1 1 9,12 A3,3 0 1 1 15,12",
            ["reset"] = "M4,7 A9,9 0 1 1 3,14 M4,2 L4,8 L10,8",
            ["home"] = "M3,11 L12,3 L21,11 M5,9 L5,21 L10,21 L10,15 L14,15 L14,21 L19,21 L19,9",
            ["swords"] = "M4,3 L16,15 M3,3 L4,8 L17,21 L21,17 L8,4 Z M15,3 L21,3 L20,8 L8,20 M4,16 L8,20 M3,21 L7,17"
        };
        // "lock" gets its own stroke colour here, and "close" is overridden right after.
        var icon = new Path
        {
            Data = Geometry.Parse(
                shapes.GetValueOrDefault(name, shapes["meter"])),
            Stroke = Brush(name == "lock" ? "#E4BD68" : "#C2CEEA"),
            StrokeThickness = 1.65,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        };
        if (name == "close") icon.Stroke = Brush("#D7909B");
        var b = Button("", action, tip);
        // The canvas gives the path its 24-unit coordinate space so the Viewbox can scale the
        // whole glyph uniformly.
        var slot = new Canvas { Width = 24, Height = 24, ClipToBounds = false };
        slot.Children.Add(icon);
        // Replaces the empty text content set by Button, keeping its click handler and tooltip.
        b.Content = new Viewbox { Width = 17, Height = 17, Stretch = Stretch.Uniform, Child = slot };
        // MinHeight 0 keeps any style minimum from stretching the 24 by 24 button.
        b.Width = 24; b.Height = 24; b.MinHeight = 0; b.Padding = new(3);
        b.Margin = new(1, 0, 1, 0);
        // Alpha 00 makes the background fully transparent while still being a brush.
        b.Background = Brush("#0029394F");
        return b;
    }

    /// <summary>
    /// Rounded panel with a small vertical margin so stacked cards stay apart.
    /// </summary>
    internal static Border Card(UIElement content, string color = "#55253850", double padding = 10) => new()
    {
        Child = content, CornerRadius = new(9), Padding = new(padding),
        Margin = new(0, 4, 0, 4), Background = Brush(color)
    };

    internal static StackPanel Stack(params UIElement[] content)
    {
        var s = new StackPanel();
        foreach (var c in content) s.Children.Add(c);
        return s;
    }

    /// <summary>
    /// Adds an empty border of the given height as vertical spacing.
    /// </summary>
    internal static void Gap(Panel p, double size = 8) => p.Children.Add(new Border { Height = size });

    /// <summary>
    /// Title at size 14, followed by a wrapped, dimmer subtitle only when one is given.
    /// </summary>
    internal static void Label(Panel p, string title, string? subtitle = null)
    {
        p.Children.Add(Text(title, 14));
        if (subtitle is not null)
        {
            var t = Text(subtitle, 11, "#A8B9D1");
            t.TextWrapping = TextWrapping.Wrap;
            t.Margin = new(0, 5, 0, 10);
            p.Children.Add(t);
        }
    }
}
