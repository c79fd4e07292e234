namespace PrisaRix.TrayApp
{
    /// <summary>Information balloon shown while the BIOS update installs.</summary>
    public partial class ToasterBiosInstalling
    {
        public ToasterBiosInstalling()
        {
            InitializeComponent();
        }
    }
}
