using System.Windows;

namespace Axon
{
    /// <summary>
    /// Shows the program's version and release date, which the main window sets before showing it.
    /// </summary>
    public partial class DlgAbout : Window
    {
        public string Version
        {
            get { return (string)LblVersion.Content; }
            set { LblVersion.Content = value; }
        }

        public string ReleaseDate
        {
            get { return (string)LblReleaseDate.Content; }
            set { LblReleaseDate.Content = value; }
        }

        public DlgAbout()
        {
            InitializeComponent();
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
