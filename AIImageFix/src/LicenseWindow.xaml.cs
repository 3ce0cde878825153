/*
 * Shows LICENSES.txt from the application's base directory in a text box, loaded once at
 * construction, with a message instead when the file is missing or reading fails.
 */
using System;
using System.IO;
using System.Windows;

namespace AIImageFix
{
    public partial class LicenseWindow : Window
    {
        public LicenseWindow()
        {
            InitializeComponent();
            // Must come after InitializeComponent, because LoadLicenses writes to LicenseTextBox.
            LoadLicenses();
        }

        private void LoadLicenses()
        {
            try
            {
                var licPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LICENSES.txt");
                if (File.Exists(licPath))
                {
                    LicenseTextBox.Text = File.ReadAllText(licPath);
                }
                else
                {
                    LicenseTextBox.Text = "License file (LICENSES.txt) not found in the application directory.";
                }
            }
            catch (Exception ex)
            {
                // Any read error is shown in the box rather than thrown out of the constructor.
                LicenseTextBox.Text = "Error loading licenses: " + ex.Message;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
