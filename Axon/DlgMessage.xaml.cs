/*
 * A simple message window tied to an owner window: OK sets DialogResult to true and closes, and
 * the Cancel button stays hidden unless showCancel is true.
 */
using System.Windows;

namespace Axon
{
    /// <summary>
    /// Interaction logic for DlgMessage.xaml
    /// </summary>
    public partial class DlgMessage : Window
    {
        public DlgMessage(Window owner, string message, bool showCancel = false)
        {
            InitializeComponent();
            Owner = owner;
            txtMessage.Text = message;      // message text
            // Hidden keeps the button's layout space, unlike Collapsed.
            if (!showCancel) BtnCancel.Visibility = Visibility.Hidden;
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            this.Close();
        }
    }
    
}
