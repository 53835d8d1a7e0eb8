/*
 * Dialog that collects three STL file paths: one for the combined model and one for each of two
 * materials. Each browse button opens a file picker limited to .stl files and copies the chosen
 * path into its text box. The three properties read and write those text boxes directly, so a
 * caller can prefill paths before showing the dialog and read them afterwards.
 */
namespace Axon
{
	using System.Windows;
	using System.Windows.Controls;
	
	public partial class DlgMultiBuildFiles : System.Windows.Window
	{
        public string CombinedSTLfilepath
        {
            get { return txtCombinedSTLfilepath.Text; }
            set { txtCombinedSTLfilepath.Text = value; }
        }

        public string Material1STLfilepath
        {
            get { return txtMaterial1STLfilepath.Text; }
            set { txtMaterial1STLfilepath.Text = value; }
        }

        public string Material2STLfilepath
        {
            get { return txtMaterial2STLfilepath.Text; }
            set { txtMaterial2STLfilepath.Text = value; }
        }

        public DlgMultiBuildFiles()
		{
			this.InitializeComponent();
		}

        private void btnSelectCombinedSTLpath_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "STL files|*.stl";
            // ShowDialog returns a nullable bool, so cancelling or closing the picker leaves the
            // current path unchanged.
            if (dlg.ShowDialog() == true)
                txtCombinedSTLfilepath.Text = dlg.FileName;
        }

        private void btnSelectMaterial1STLpath_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "STL files|*.stl";
            if (dlg.ShowDialog() == true)
                txtMaterial1STLfilepath.Text = dlg.FileName;
        }

        private void btnSelectMaterial2STLpath_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "STL files|*.stl";
            if (dlg.ShowDialog() == true)
                txtMaterial2STLfilepath.Text = dlg.FileName;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Only exact empty strings fail this check, so a box holding just spaces counts as
            // filled.
            if ((txtCombinedSTLfilepath.Text != string.Empty) &&
                (txtMaterial1STLfilepath.Text != string.Empty) &&
                (txtMaterial2STLfilepath.Text != string.Empty))
                this.DialogResult = true;
            else
                this.DialogResult = false;

            // The caller's ShowDialog returns the DialogResult set above.
            this.Close();

        }
	}
}
