/*
 * Reboot balloon whose Later button closes the balloon through CloseAnd, then raises
 * OnRebootLaterClicked if anything subscribed.
 */
using System;
using System.Windows;

namespace PrisaRix.TrayApp
{
    /// <summary>Balloon telling the user a reboot is required.</summary>
    public partial class ToasterAllDone
    {
        public event Action OnRebootLaterClicked;

        public ToasterAllDone()
        {
            InitializeComponent();
        }

        private void Later_Click(object sender, RoutedEventArgs e)
        {
            CloseAnd(OnRebootLaterClicked);
        }
    }
}
