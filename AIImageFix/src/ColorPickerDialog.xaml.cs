/*
 * Modal color picker whose SelectedColor dependency property is black by default, seeded from the
 * constructor and bound from XAML. OK sets DialogResult true, which closes the dialog; callers
 * then read SelectedColor.
 */
using System.Windows;
using System.Windows.Media;

namespace AIImageFix;

public partial class ColorPickerDialog : Window
{
    public static readonly DependencyProperty SelectedColorProperty =
        DependencyProperty.Register("SelectedColor", typeof(Color), typeof(ColorPickerDialog),
            new PropertyMetadata(Colors.Black));

    public Color SelectedColor
    {
        get => (Color)GetValue(SelectedColorProperty);
        set => SetValue(SelectedColorProperty, value);
    }

    public ColorPickerDialog(Color initialColor)
    {
        InitializeComponent();
        SelectedColor = initialColor;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
