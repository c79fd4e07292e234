/*
 * BIOS balloon with two buttons. Each closes the balloon through CloseAnd, then raises its own
 * event if subscribed; the balloon changes no state itself, so subscribers decide what follows.
 */
using System;
using System.Windows;

namespace PrisaRix.TrayApp
{
    /// <summary>Balloon offering a BIOS update now or later.</summary>
    public partial class ToasterBios
    {
        public event Action OnUpdateBiosNowClicked;
        public event Action OnUpdateBiosLaterClicked;

        public ToasterBios()
        {
            InitializeComponent();
        }

        private void Now_Click(object sender, RoutedEventArgs e)
        {
            CloseAnd(OnUpdateBiosNowClicked);
        }

        private void Later_Click(object sender, RoutedEventArgs e)
        {
            CloseAnd(OnUpdateBiosLaterClicked);
        }
    }
}
