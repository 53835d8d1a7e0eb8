/*
 * Dialog for choosing a material profile and editing, copying or deleting it along with its list
 * of layer thicknesses. The profile combo box holds the state: its ItemsSource is the profile list
 * and its selection is the profile being edited, which the properties expose. Built-in profiles,
 * whose names are in AxonDataTypes.SolmeLorMaterialProfiles, have their editing controls disabled
 * and can't be deleted or lose thicknesses. Changes go through ProfileManager and
 * MaterialProfile.Save; after a create or delete the list is reloaded and a profile is reselected
 * by name.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Data;

namespace Axon
{
  public partial class DlgMaterialProfileEditor : Window
  {
    /// <summary>
    /// Setting this replaces the combo's items; it is used after ProfileManager reloads the
    /// profiles.
    /// </summary>
    public List<MaterialProfile> MaterialProfiles { get { return (List<MaterialProfile>)CmbMaterialProfile.ItemsSource; } set { CmbMaterialProfile.ItemsSource = value; } }
    /// <summary>
    /// The setter selects by Name through SelectedValue rather than by instance, and throws on
    /// null.
    /// </summary>
    public MaterialProfile SelectedMaterialProfile { get { return (MaterialProfile)CmbMaterialProfile.SelectedItem; } set { CmbMaterialProfile.SelectedValue = value.Name; } }
    public string SelectedMaterialProfileName { set { CmbMaterialProfile.SelectedValue = value; } }
    
    private MaterialProfile lastSelectedMaterialProfile = null;

    static DlgMaterialProfileEditor()
    {
      // Registers a handler for every TextBox in the application for as long as it runs, not just
      // this dialog; a class handler can't be removed, so it is registered once for all dialogs.
      EventManager.RegisterClassHandler(typeof(TextBox), UIElement.MouseUpEvent, new RoutedEventHandler(TextBox_GotFocus));
    }

    public DlgMaterialProfileEditor()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Registered for MouseUp, not focus; SelectAll is queued on the dispatcher so that it runs
    /// after the current event has finished routing.
    /// </summary>
    static void TextBox_GotFocus(object sender, RoutedEventArgs e)
    {
      (sender as TextBox).Dispatcher.BeginInvoke(new Action<object>(SelectAll), sender);
    }

    static void SelectAll(object sender)
    {
      (sender as TextBox).SelectAll();
    }

    private void CmbMaterialProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // An empty AddedItems, as when the selection is cleared, leaves the controls as they were.
      if (e.AddedItems.Count > 0)
      {
        MaterialProfile materialProfile = (MaterialProfile)e.AddedItems[0];

        if (AxonDataTypes.SolmeLorMaterialProfiles.Contains(materialProfile.Name))
        {
          BtnMaterialProfileDelete.IsEnabled = false;
          BtnLayerThicknessAdd.IsEnabled = false;
          BtnLayerThicknessDelete.IsEnabled = false;
          GrdMaterial.IsEnabled = false;
          GrpPart.IsEnabled = false;
          GrpSupport.IsEnabled = false;
        }
        else
        {
          BtnMaterialProfileDelete.IsEnabled = true;
          BtnLayerThicknessAdd.IsEnabled = true;
          BtnLayerThicknessDelete.IsEnabled = true;
          GrdMaterial.IsEnabled = true;
          GrpPart.IsEnabled = true;
          GrpSupport.IsEnabled = true;
        }
      }
    }

    private void BtnMaterialProfileSaveAs_Click(object sender, RoutedEventArgs e)
    {
      DlgNewProfile dlg = new DlgNewProfile(new DlgNewProfile.VerifyProfileNameEventHandler(ProfileManager.ValidateNewMaterialProfileName));
      dlg.Owner = this;

      MaterialProfile newProfile;

      if (dlg.ShowDialog() == true)
      {
        // Edits to the previously recorded profile are saved first when there is one.
        if (lastSelectedMaterialProfile != null)
        {
          lastSelectedMaterialProfile.Save();
        }

        // The new profile is built from the selected one under the name that
        // ProfileManager.ValidateNewMaterialProfileName checked in the dialog.
        newProfile = ProfileManager.CreateNewMaterialProfile((MaterialProfile)CmbMaterialProfile.SelectedItem, dlg.NewEntry);

        if (newProfile != null)
        {
          // Reloading replaces the items, so the new name is selected only afterwards.
          MaterialProfiles = ProfileManager.LoadMaterialProfiles();
          CmbMaterialProfile.SelectedValue = dlg.NewEntry;
        }
        else
          new DlgMessage(this, "Error saving new profile", false).ShowDialog();

      }
    }

    private void BtnMaterialProfileDelete_Click(object sender, RoutedEventArgs e)
    {
      // The built-in rule is checked again here as well as by disabling the button.
      if (!AxonDataTypes.SolmeLorMaterialProfiles.Contains(SelectedMaterialProfile.Name))
      {
        if (ProfileManager.DeleteMaterialProfile(SelectedMaterialProfile))
        {
          lastSelectedMaterialProfile = null;
          MaterialProfiles = ProfileManager.LoadMaterialProfiles();
          // The deleted profile can't stay selected, so the selection moves to "ABS white" by
          // name.
          CmbMaterialProfile.SelectedValue = "ABS white";
        }
        else
          new DlgMessage(this, "Error deleting profile", false).ShowDialog();
      }
    }

    /// <summary>
    /// Each time the binding updates this combo, such as after another material is picked, its
    /// selection is reset to "0.25".
    /// </summary>
    private void CmbLayerThickness_TargetUpdated(object sender, DataTransferEventArgs e)
    {
      ComboBox comboBox = sender as ComboBox;

      comboBox.SelectedValue = "0.25";
    }

    private void BtnLayerThicknessAdd_Click(object sender, RoutedEventArgs e)
    {
      DlgNewProfile dlg = new DlgNewProfile(new DlgNewProfile.VerifyProfileNameEventHandler(ProfileManager.ValidateNewMaterialLayerThickness));
      dlg.Owner = this;

      if (dlg.ShowDialog() == true)
      {
        float newLayerThickness = 0;
        try
        {
          // float.Parse uses the current culture; a failed parse leaves newLayerThickness at 0.
          newLayerThickness = float.Parse(dlg.NewEntry);
        }
        catch
        {
        }
        // Duplicates are found by exact float equality, and an existing thickness adds and saves
        // nothing: entering 0.3 when 0.3 already exists leaves the profile unchanged.
        bool newEntryExists = false;
        foreach (MaterialLayerThicknessProfile materialLayerThicknessProfile in SelectedMaterialProfile.MaterialLayerThicknessProfiles)
          if (materialLayerThicknessProfile.LayerThickness == newLayerThickness)
          {
            newEntryExists = true;
            break;
          }

        if (!newEntryExists)
        {
          SelectedMaterialProfile.MaterialLayerThicknessProfiles.Add(new MaterialLayerThicknessProfile { LayerThickness = newLayerThickness });
          SelectedMaterialProfile.Save();
          CmbLayerThickness.SelectedValue = newLayerThickness;
        }
      }
    }

    private void BtnLayerThicknessDelete_Click(object sender, RoutedEventArgs e)
    {
      if (!AxonDataTypes.SolmeLorMaterialProfiles.Contains(SelectedMaterialProfile.Name))
      {
        // The removal isn't saved here; it reaches disk when the profile is next saved, for
        // example by OK.
        SelectedMaterialProfile.MaterialLayerThicknessProfiles.Remove((MaterialLayerThicknessProfile)CmbLayerThickness.SelectedItem);
      }

      // The selection resets to the first thickness even when nothing was removed.
      CmbLayerThickness.SelectedIndex = 0;
    }

    private void BtnOK_Click(object sender, RoutedEventArgs e)
    {
      // Saves the selected profile, including any thickness removals, before closing.
      SelectedMaterialProfile.Save();

      this.Close();
    }
  }
}
