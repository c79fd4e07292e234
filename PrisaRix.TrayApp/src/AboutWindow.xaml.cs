/*
 * Fills the texts in code after InitializeComponent has created NameText and VersionText; OK only
 * closes the window.
 */
using System.Reflection;
using System.Windows;

namespace PrisaRix.TrayApp
{
    /// <summary>Shows the product name and the assembly version.</summary>
    public partial class AboutWindow
    {
        public AboutWindow()
        {
            InitializeComponent();
            Title = "About " + Constants.AppNameFull;
            NameText.Text = Constants.AppNameFull;
            // The executing assembly is the tray app's own, and its version has four parts, e.g.
            // Version 2.1.0.0.
            VersionText.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
