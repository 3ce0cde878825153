/*
 * A modal dialog that reads a quality value from a slider and reports it through Quality and
 * DialogResult.
 */
using System.Windows;
using System.Windows.Controls;

namespace AIImageFix
{
    /// <summary>
    /// Interaction logic for ImageQualityDialog.xaml
    /// </summary>
    public partial class ImageQualityDialog : Window
    {
        public int Quality { get; private set; } = 90;

        public ImageQualityDialog()
        {
            InitializeComponent();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // The cast truncates, so a slider value of 87.9 gives 87. Cancel leaves Quality at its
            // default of 90.
            Quality = (int)QualitySlider.Value;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
