/*
 * Lets the user choose a build style profile, see and edit its fields, copy it under a new name or
 * delete it, and on OK copies the edited fields into the selected profile object. The caller fills
 * the material and profile lists before setting the selected name, because that name is matched
 * against the combo's items. Each change of profile runs ShowProfile, which loads every control.
 * Each change of material rebuilds the out-of-bounds warnings. OK runs StoreProfile. The part
 * material A and B controls sit in two-slot arrays, so one index walks a control and the matching
 * entry of the profile's per-material arrays together.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Axon
{
    /// <summary>
    /// Picks the build style for a build and edits its fields. The edits go to the profile selected
    /// when OK is pressed, which the caller saves; choosing another profile shows it as it is.
    /// </summary>
    public partial class DlgBuildSettings : Window
    {
        /// <summary>
        /// Used only to look up which extruder holds a chosen material when the warnings are built.
        /// </summary>
        private PrinterConfig printerConfig;
        /// <summary>
        /// Decides whether part material B is stored on OK and whether its combo is checked for
        /// warnings.
        /// </summary>
        private bool multiMaterial;
        /// <summary>
        /// Indexed by extruder number 1 to 3; slot 0 is the "no extruder" case, never out of bounds.
        /// </summary>
        private bool[] extruderOutOfBounds;

        // Part material A and B controls, indexed as the profile's per-material arrays.
        private ComboBox[] cmbPartMaterial;
        private Slider[] sldFillDensity;
        private ComboBox[] cmbFillPattern;
        private Slider[] sldSpeedMultiplier;
        private CheckBox[] chkThinWall;
        private Slider[] sldNumExtraSkins;
        private CheckBox[] chkInfillInDirectionOfBridge;

        /// <summary>
        /// One list backs all four material combos, so each offers the same choices; there is no
        /// getter.
        /// </summary>
        internal List<MaterialProfile> MaterialProfiles
        {
            set
            {
                CmbRaftMaterial.ItemsSource = value;
                CmbSupportMaterial.ItemsSource = value;
                CmbPartMaterialA.ItemsSource = value;
                CmbPartMaterialB.ItemsSource = value;
            }
        }

        /// <summary>
        /// The getter casts ItemsSource back. The new and delete handlers copy this list, change
        /// the copy and assign it back rather than changing it in place.
        /// </summary>
        internal List<BuildStyleProfile> BuildStyleProfiles
        {
            get { return (List<BuildStyleProfile>)CmbBuildStyleProfile.ItemsSource; }
            set { CmbBuildStyleProfile.ItemsSource = value; }
        }

        /// <summary>
        /// A name not in the list selects the first profile, the default one.
        /// </summary>
        internal string SelectedBuildStyleProfileName
        {
            set
            {
                CmbBuildStyleProfile.SelectedValue = value;
                // A SelectedValue that matches no item leaves SelectedIndex at -1. Setting index 0
                // then selects the first profile, which raises SelectionChanged and fills the
                // controls.
                if (CmbBuildStyleProfile.SelectedIndex < 0)
                    CmbBuildStyleProfile.SelectedIndex = 0;
            }
        }

        internal string OKbuttonText
        {
            get { return (string)BtnOK.Content; }
            set { BtnOK.Content = value; }
        }

        /// <summary>
        /// Null while nothing is selected. New and OK both act on whatever this returns.
        /// </summary>
        internal BuildStyleProfile SelectedBuildStyleProfile
        {
            get { return (BuildStyleProfile)CmbBuildStyleProfile.SelectedItem; }
        }


        /// <summary>
        /// The out-of-bounds flags tell, for extruders 1 to 3, whether the model lies outside that
        /// extruder's print area. The second part material is only for a multi-material model.
        /// </summary>
        internal DlgBuildSettings(PrinterConfig printerConfig, bool multiMaterial, bool e1OutOfBounds, bool e2OutOfBounds, bool e3OutOfBounds)
        {
            // The named controls used below exist only once InitializeComponent has run, so the
            // arrays must be built after it.
            InitializeComponent();

            this.printerConfig = printerConfig;
            this.multiMaterial = multiMaterial;
            // Slot 0 is false, so an extruder value of 0 indexes the array without raising a
            // warning.
            extruderOutOfBounds = new bool[] { false, e1OutOfBounds, e2OutOfBounds, e3OutOfBounds };

            cmbPartMaterial = new ComboBox[] { CmbPartMaterialA, CmbPartMaterialB };
            sldFillDensity = new Slider[] { SldFillDensityA, SldFillDensityB };
            cmbFillPattern = new ComboBox[] { CmbFillPatternA, CmbFillPatternB };
            sldSpeedMultiplier = new Slider[] { SldSpeedMultiplierA, SldSpeedMultiplierB };
            chkThinWall = new CheckBox[] { ChkThinWallA, ChkThinWallB };
            sldNumExtraSkins = new Slider[] { SldNumExtraSkinsA, SldNumExtraSkinsB };
            chkInfillInDirectionOfBridge = new CheckBox[] { ChkInfillInDirectionOfBridgeA, ChkInfillInDirectionOfBridgeB };

            // The only three layer thicknesses offered. A profile whose LayerThickness equals none
            // of them exactly leaves this combo with no selection.
            CmbLayerThickness.ItemsSource = new float[] { AxonDataTypes.LayerThicknessZ0125, AxonDataTypes.LayerThicknessZ025, AxonDataTypes.LayerThicknessZ05 };
            CmbFillPatternA.ItemsSource = Enum.GetValues(typeof(AxonDataTypes.FillPattern));
            CmbFillPatternB.ItemsSource = Enum.GetValues(typeof(AxonDataTypes.FillPattern));

            // Only the group is disabled. ShowProfile still fills B's controls from the profile.
            GrpPartMaterialB.IsEnabled = multiMaterial;
        }


        private void ShowProfile(BuildStyleProfile profile)
        {
            CmbLayerThickness.SelectedItem = profile.LayerThickness;
            CmbRaftMaterial.SelectedValue = profile.RaftMaterialProfileName;
            CmbSupportMaterial.SelectedValue = profile.SupportMaterialProfileName;

            // Runs over both slots whether or not the model is multi-material, so the profile's
            // per-material arrays need at least two entries.
            for (int partMaterialIdx = 0; partMaterialIdx < cmbPartMaterial.Length; partMaterialIdx++)
            {
                cmbPartMaterial[partMaterialIdx].SelectedValue = profile.PartMaterialProfileName[partMaterialIdx];
                sldFillDensity[partMaterialIdx].Value = profile.FillDensity[partMaterialIdx];
                cmbFillPattern[partMaterialIdx].SelectedItem = profile.FillPattern[partMaterialIdx];
                sldSpeedMultiplier[partMaterialIdx].Value = profile.SpeedMultiplier[partMaterialIdx];
                chkThinWall[partMaterialIdx].IsChecked = profile.ThinWall[partMaterialIdx];
                sldNumExtraSkins[partMaterialIdx].Value = profile.NumExtraSkins[partMaterialIdx];
                chkInfillInDirectionOfBridge[partMaterialIdx].IsChecked = profile.InfillInDirectionOfBridge[partMaterialIdx];
            }

            // The default profile can't be deleted.
            BtnDeleteProfile.IsEnabled = profile.Name != ProfileManager.DefaultBuildStyleProfileName;
        }

        /// <summary>
        /// A material combo with nothing selected, such as for a material no longer on disk, keeps
        /// the profile's name.
        /// </summary>
        private void StoreProfile(BuildStyleProfile profile)
        {
            // The selection is null when the profile's thickness was not one of the three offered.
            // The old value is then kept rather than cast from null.
            if (CmbLayerThickness.SelectedItem != null)
                profile.LayerThickness = (float)CmbLayerThickness.SelectedItem;
            // A null SelectedValue falls back through ?? to the name already in the profile.
            profile.RaftMaterialProfileName = (string)CmbRaftMaterial.SelectedValue ?? profile.RaftMaterialProfileName;
            profile.SupportMaterialProfileName = (string)CmbSupportMaterial.SelectedValue ?? profile.SupportMaterialProfileName;

            // A single-material build stores only slot 0, so the profile keeps its saved B values
            // untouched.
            int numPartMaterials = multiMaterial ? 2 : 1;
            for (int partMaterialIdx = 0; partMaterialIdx < numPartMaterials; partMaterialIdx++)
            {
                profile.PartMaterialProfileName[partMaterialIdx] = (string)cmbPartMaterial[partMaterialIdx].SelectedValue ?? profile.PartMaterialProfileName[partMaterialIdx];
                // The slider's double is rounded to an int. Math.Round rounds halves to even, so
                // 19.6 gives 20 and 2.5 gives 2.
                profile.FillDensity[partMaterialIdx] = (int)Math.Round(sldFillDensity[partMaterialIdx].Value);
                if (cmbFillPattern[partMaterialIdx].SelectedItem != null)
                    profile.FillPattern[partMaterialIdx] = (AxonDataTypes.FillPattern)cmbFillPattern[partMaterialIdx].SelectedItem;
                profile.SpeedMultiplier[partMaterialIdx] = (float)sldSpeedMultiplier[partMaterialIdx].Value;
                // IsChecked is a nullable bool. Comparing with true turns both false and null into
                // false.
                profile.ThinWall[partMaterialIdx] = chkThinWall[partMaterialIdx].IsChecked == true;
                profile.NumExtraSkins[partMaterialIdx] = (int)Math.Round(sldNumExtraSkins[partMaterialIdx].Value);
                profile.InfillInDirectionOfBridge[partMaterialIdx] = chkInfillInDirectionOfBridge[partMaterialIdx].IsChecked == true;
            }
        }

        /// <summary>
        /// Names each chosen material whose extruder is one the model lies outside. "None" is no
        /// material to build with, so it is left out.
        /// </summary>
        private void ShowOutOfBounds()
        {
            // Only these combos can name a material that builds, and B is added only for a
            // multi-material model.
            List<ComboBox> materialCombos = new List<ComboBox> { CmbRaftMaterial, CmbSupportMaterial, CmbPartMaterialA };
            if (multiMaterial)
                materialCombos.Add(CmbPartMaterialB);

            List<string> warnings = new List<string>();
            foreach (ComboBox materialCombo in materialCombos)
            {
                MaterialProfile materialProfile = materialCombo.SelectedItem as MaterialProfile;
                if (materialProfile == null || materialProfile.Name == "None")
                    continue;

                // Whatever extruder value comes back is cast to int and used as the index into the
                // four-slot flag array.
                ProfileManager.Extruder extruder = ProfileManager.GetExtruderFromMaterial(printerConfig, materialProfile);
                string warning = "The model lies outside the print area of extruder " + (int)extruder + ", which holds " + materialProfile.Name + ".";
                // Identical text is dropped. Raft and support both set to one material on an
                // out-of-bounds extruder give a single line, not two.
                if (extruderOutOfBounds[(int)extruder] && !warnings.Contains(warning))
                    warnings.Add(warning);
            }

            TxtOutOfBounds.Text = string.Join("\n", warnings);
            // With no warnings the text block collapses and takes no space.
            TxtOutOfBounds.Visibility = warnings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }


        // Handlers
        private void CmbBuildStyleProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // AddedItems is empty when the selection is cleared, for example while ItemsSource is
            // replaced. Nothing is shown then, and the next selection fills the controls.
            if (e.AddedItems.Count > 0)
                ShowProfile((BuildStyleProfile)e.AddedItems[0]);
        }

        private void CmbMaterial_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Rebuilds the warnings from all the material combos, not just the one that changed.
            ShowOutOfBounds();
        }

        /// <summary>
        /// Copies the selected profile, as saved, under a new name and gives the copy the edits
        /// shown; the profile copied keeps what its file holds.
        /// </summary>
        private void BtnNewProfile_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is given the validator for build style profile names to check what the
            // user types.
            DlgNewProfile dlg = new DlgNewProfile(new DlgNewProfile.VerifyProfileNameEventHandler(ProfileManager.ValidateNewBuildStyleProfileName));
            dlg.Owner = this;

            if (dlg.ShowDialog() == true)
            {
                // Returns null when the copy cannot be made, which leads to the error message
                // below.
                BuildStyleProfile newProfile = ProfileManager.CreateNewBuildStyleProfile(SelectedBuildStyleProfile, dlg.NewEntry);

                if (newProfile != null)
                {
                    // The edits go into the copy before it is saved, so its file holds them from
                    // the start.
                    StoreProfile(newProfile);
                    newProfile.Save();

                    List<BuildStyleProfile> buildStyleProfiles = new List<BuildStyleProfile>(BuildStyleProfiles);
                    buildStyleProfiles.Add(newProfile);
                    BuildStyleProfiles = buildStyleProfiles;
                    // Selecting the copy raises SelectionChanged, which shows the copy and enables
                    // Delete, since its name is not the default's.
                    CmbBuildStyleProfile.SelectedItem = newProfile;
                }
                else
                    new DlgMessage(this, "Error saving new profile").ShowDialog();
            }
        }

        private void BtnDeleteProfile_Click(object sender, RoutedEventArgs e)
        {
            BuildStyleProfile profile = SelectedBuildStyleProfile;

            // The Delete button is disabled for the default profile, so the default is still in
            // the list for the selection that follows.
            if (ProfileManager.DeleteBuildStyleProfile(profile))
            {
                List<BuildStyleProfile> buildStyleProfiles = new List<BuildStyleProfile>(BuildStyleProfiles);
                buildStyleProfiles.Remove(profile);
                BuildStyleProfiles = buildStyleProfiles;
                // Falls back to index 0 if the default name is not found.
                SelectedBuildStyleProfileName = ProfileManager.DefaultBuildStyleProfileName;
            }
            else
                new DlgMessage(this, "Error deleting profile").ShowDialog();
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            // Writes the edits into the profile selected now. Edits made before switching to
            // another profile are not kept, because the switch reloads the controls.
            StoreProfile(SelectedBuildStyleProfile);

            DialogResult = true;
            Close();
        }
    }
}
