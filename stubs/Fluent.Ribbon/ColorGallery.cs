// Stand-in for Fluent.Ribbon's ColorGallery (not served by NuGet here): a grid of colour swatches; a
// click on one sets SelectedColor, which binds two-way. Mapped to the XAML namespace
// urn:fluent-ribbon like the real package.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("urn:fluent-ribbon", "Fluent")]

namespace Fluent;

/// <summary>
/// This stub offers only this fixed set of 24 swatches, while Fluent.Ribbon's ColorGallery builds
/// its colours from its Mode and colour settings.
/// </summary>
public class ColorGallery : ContentControl
{
    public static readonly DependencyProperty SelectedColorProperty =
        DependencyProperty.Register(nameof(SelectedColor), typeof(Color?), typeof(ColorGallery),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public Color? SelectedColor
    {
        get => (Color?)GetValue(SelectedColorProperty);
        set => SetValue(SelectedColorProperty, value);
    }

    private static readonly Color[] Swatches =
    {
        Colors.Transparent, Colors.White, Colors.LightGray, Colors.Gray, Colors.DimGray, Colors.Black,
        Colors.Red, Colors.Orange, Colors.Yellow, Colors.Lime, Colors.Green, Colors.Olive,
        Colors.Cyan, Colors.DeepSkyBlue, Colors.Blue, Colors.Navy, Colors.Purple, Colors.Magenta,
        Colors.Pink, Colors.Salmon, Colors.Brown, Colors.Tan, Colors.Gold, Colors.Teal,
    };

    public ColorGallery()
    {
        var grid = new UniformGrid { Columns = 6 };
        foreach (var color in Swatches)
        {
            var swatch = new Button
            {
                Width = 24,
                Height = 24,
                Margin = new Thickness(2),
                Background = new SolidColorBrush(color),
                ToolTip = color.ToString()
            };
            swatch.Click += (s, e) => SelectedColor = color;
            grid.Children.Add(swatch);
        }
        Content = grid;
    }
}
