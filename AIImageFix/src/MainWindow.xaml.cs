using System.Windows;

namespace AIImageFix;

/// <summary>
/// The main window: the canvas, the tools with their settings, the history and the status line,
/// all bound to a MainViewModel.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = new MainViewModel();
    }
}
