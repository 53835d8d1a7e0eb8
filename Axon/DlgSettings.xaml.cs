/*
 * Settings dialog whose only logic limits the extruder-count choices to what the selected printer
 * type allows.
 */
using System.Windows;
using System.Windows.Controls;
using System.IO.Ports;

namespace Axon
{
    /// <summary>
    /// Interaction logic for DlgSettings.xaml
    /// </summary>
    public partial class DlgSettings : Window
    {
        public DlgSettings()
        {
            InitializeComponent();

        }

      
        private void CmbPrinterType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while InitializeComponent is still building the window,
            // before both combo boxes are assigned, so the handler waits until both exist.
            if (CmbPrinterType != null && CmbNumExtruders != null)
            {
                // This printer type forces a single extruder and locks the extruder box.
                if (CmbPrinterType.SelectedItem == itmRM30)
                {
                    CmbNumExtruders.SelectedItem = itmExtruders1;
                    CmbNumExtruders.IsEnabled = false;

                }
                else
                {
                    CmbNumExtruders.IsEnabled = true;

                    // Here the three-extruder item is disabled, and a current choice of three
                    // falls back to one.
                    if (CmbPrinterType.SelectedItem == itmRM31)
                    {
                        itmExtruders3.IsEnabled = false;
                        if (CmbNumExtruders.SelectedItem == itmExtruders3)
                            CmbNumExtruders.SelectedItem = itmExtruders1;
                    }
                    else
                    {
                        itmExtruders3.IsEnabled = true;
                    }


                }
            }
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
