using System;
using System.Collections.Generic;
using System.Windows;
using PrisaRix.Core.WCF;

namespace PrisaRix.TrayApp
{
    /// <summary>
    /// Balloon offering to install (or, relabelled through UpdateButtonText, download) updates.
    /// </summary>
    public partial class ToasterUpdatesReady
    {
        /// <summary>Raised with Updates when the main button is clicked.</summary>
        public event Action<List<Update>> OnUpdateClicked;
        public event Action OnCancelClicked;

        public List<Update> Updates { private get; set; }

        public ToasterUpdatesReady()
        {
            InitializeComponent();
        }

        private void Update_Click(object sender, RoutedEventArgs e)
        {
            CloseAnd(() => OnUpdateClicked?.Invoke(Updates));
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            CloseAnd(OnCancelClicked);
        }
    }
}
