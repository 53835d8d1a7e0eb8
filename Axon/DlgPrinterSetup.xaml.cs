/*
 * A WPF dialog for editing a PrinterConfig: the printer type, the number of extruders and the
 * material on each extruder. The constructor fills the combo boxes from the config passed in and
 * from the loaded material profiles. Changing the printer type rebuilds the list of allowed
 * extruder counts through SetNumExtruders. Changing the count enables or disables the second and
 * third material boxes. OK copies every selection back into the same config object, saves it and
 * closes the dialog with a true result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Axon
{
    public partial class DlgPrinterSetup : Window
    {
        /// <summary>
        /// Holds the object given to the constructor; BtnOK_Click writes the choices into this same
        /// instance, so the caller sees them through its own reference.
        /// </summary>
        PrinterConfig printerConfig;
        internal PrinterConfig PrinterConfig
        {
            get { return printerConfig; }
            set { printerConfig = value; }
        }

        /// <summary>
        /// Each name's position is the numeric PrinterType value it selects, because
        /// SelectedPrintertype casts the combo index directly to the enum.
        /// </summary>
        internal readonly string[] PrinterTypeNames = { "RapMan 3.0", "RapMan 3.2 / 3.1", "SOLMELOR-3000 bed V1 clear", "3D TOUCH / SOLMELOR-3000 bed V2 black" };

        /// <summary>
        /// Index and enum value convert by plain casts, so index 1 maps to enum value 1. An index
        /// of -1 (nothing selected) casts to -1.
        /// </summary>
        internal AxonDataTypes.PrinterType SelectedPrintertype
        {
            get { return (AxonDataTypes.PrinterType)CmbPrinterType.SelectedIndex; }
            set { CmbPrinterType.SelectedIndex = (int)value; }
        }

        /// <summary>
        /// The items are boxed ints, so the getter unboxes SelectedValue. The setter rebuilds the
        /// item list for the current printer type first, so the value is chosen from the counts
        /// that type allows.
        /// </summary>
        internal int SelectedNumExtruders
        {
            get { return (int)CmbNumExtruders.SelectedValue; }
            set
            {
                SetNumExtruders();
                CmbNumExtruders.SelectedValue = value;
            }
        }

        /// <summary>
        /// One list is shared as the ItemsSource of all three material boxes, so each box offers
        /// the same profiles.
        /// </summary>
        internal List<MaterialProfile> MaterialProfiles
        {
            set
            {
                this.CmbExtruder1Material.ItemsSource = value;
                CmbExtruder2Material.ItemsSource = value;
                CmbExtruder3Material.ItemsSource = value;
            }
        }

        /// <summary>
        /// The getter returns the selected profile object. The setter passes the profile's Name as
        /// SelectedValue rather than the object itself.
        /// </summary>
        internal MaterialProfile SelectedExtruder1MaterialProfile
        {
            get { return (MaterialProfile)CmbExtruder1Material.SelectedItem; }
            set { CmbExtruder1Material.SelectedValue = value.Name; }
        }

        internal MaterialProfile SelectedExtruder2MaterialProfile
        {
            get { return (MaterialProfile)CmbExtruder2Material.SelectedItem; }
            set { CmbExtruder2Material.SelectedValue = value.Name; }
        }

        internal MaterialProfile SelectedExtruder3MaterialProfile
        {
            get { return (MaterialProfile)CmbExtruder3Material.SelectedItem; }
            set { CmbExtruder3Material.SelectedValue = value.Name; }
        }


        /// <summary>
        /// The order matters: the type list must be bound before the type is selected, and the type
        /// must be set before the extruder count, because the count list depends on the type.
        /// </summary>
        internal DlgPrinterSetup(PrinterConfig printerConfig)
        {
            InitializeComponent();

            CmbPrinterType.ItemsSource = PrinterTypeNames; ;

            // Seeds the count list with 1. Selecting the printer type below raises
            // CmbPrinterType_SelectionChanged, which rebuilds this list.
            CmbNumExtruders.Items.Add(1);
            

            PrinterConfig = printerConfig;

            SelectedPrintertype = PrinterConfig.PrinterType;
            SelectedNumExtruders = PrinterConfig.NumExtruders;  
            // The material lists are bound only after the count is set. Any "None" selections made
            // by the count handler before this point act on empty boxes.
            MaterialProfiles = ProfileManager.LoadMaterialProfiles();


            // A null stored profile leaves that box at whatever the binding and the count handler
            // left selected.
            if (PrinterConfig.Extruder1MaterialProfile != null)
                SelectedExtruder1MaterialProfile = PrinterConfig.Extruder1MaterialProfile;

            if (PrinterConfig.Extruder2MaterialProfile != null)
                SelectedExtruder2MaterialProfile = PrinterConfig.Extruder2MaterialProfile;

            if (PrinterConfig.Extruder3MaterialProfile != null)
                SelectedExtruder3MaterialProfile = PrinterConfig.Extruder3MaterialProfile;
        }

        private void CmbPrinterType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also clears CmbNumExtruders, which raises its SelectionChanged with no selected
            // item.
            SetNumExtruders(); // The display of multiple materials is dependant on Printer type
        }

        private void CmbNumExtruders_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The item list is cleared and refilled by SetNumExtruders, so SelectedItem can be
            // null here. Casting null to int would throw.
            if (CmbNumExtruders.SelectedItem != null)
            {
                if ((int)CmbNumExtruders.SelectedItem == 1)
                {
                    CmbExtruder2Material.IsEnabled = false;
                    // Extruders above the chosen count are set to "None" and locked, so the config
                    // never keeps a stale material for an unused extruder.
                    CmbExtruder2Material.SelectedValue = "None";
                    CmbExtruder3Material.IsEnabled = false;
                    CmbExtruder3Material.SelectedValue = "None";
                }

                if ((int)CmbNumExtruders.SelectedItem == 2)
                {
                    CmbExtruder2Material.IsEnabled = true;
                    CmbExtruder3Material.IsEnabled = false;
                    CmbExtruder3Material.SelectedValue = "None";
                }

                if ((int)CmbNumExtruders.SelectedItem == 3)
                {
                    CmbExtruder2Material.IsEnabled = true;
                    CmbExtruder3Material.IsEnabled = true;
                }

            }
        }

        /// <summary>
        /// Writes into the PrinterConfig shared with the caller and saves it before setting
        /// DialogResult. Setting DialogResult to true is what lets ShowDialog return true.
        /// </summary>
        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            PrinterConfig.PrinterType = SelectedPrintertype;
            PrinterConfig.NumExtruders = SelectedNumExtruders;
            PrinterConfig.Extruder1MaterialProfile = SelectedExtruder1MaterialProfile;
            PrinterConfig.Extruder2MaterialProfile = SelectedExtruder2MaterialProfile;
            PrinterConfig.Extruder3MaterialProfile = SelectedExtruder3MaterialProfile;
            PrinterConfig.Save();

            this.DialogResult = true;
            Close();
        }

        /// <summary>
        /// Rebuilds the counts allowed by the printer type: RapMan30 allows 1, RapMan31 allows 1–2,
        /// and any other type allows 1–3.
        /// </summary>
        private void SetNumExtruders()
        {
            int OldIndex = CmbNumExtruders.SelectedIndex;
            CmbNumExtruders.Items.Clear();

            if (SelectedPrintertype == AxonDataTypes.PrinterType.RapMan30)
                CmbNumExtruders.Items.Add(1);
            else if (SelectedPrintertype == AxonDataTypes.PrinterType.RapMan31)
            {
                CmbNumExtruders.Items.Add(1);
                CmbNumExtruders.Items.Add(2);
            }
            else
            {
                CmbNumExtruders.Items.Add(1);
                CmbNumExtruders.Items.Add(2);
                CmbNumExtruders.Items.Add(3);
            }
            // Keeps the previous index if it still fits, or else takes the largest count. For
            // example, index 2 (three extruders) becomes index 1 (two extruders) after switching
            // to RapMan31. An old index of -1 stays -1, which leaves nothing selected.
            if (OldIndex < CmbNumExtruders.Items.Count)
                CmbNumExtruders.SelectedIndex = OldIndex;
            else
                CmbNumExtruders.SelectedIndex = CmbNumExtruders.Items.Count - 1;
        }

    }
}
