/*
 * Shows a dialog that asks for a new profile name and only accepts it once a callback supplied by
 * the caller reports the name as Valid. The trimmed text goes to the callback on every key
 * release, which updates the status label and enables or disables OK. It goes to the callback
 * again when OK is clicked. If no callback is given, any text counts as valid, an empty one
 * included.
 */
using System.Windows;
using System.Windows.Input;

namespace Axon
{
    public partial class DlgNewProfile : Window
    {
        /// <summary>
        /// The callback gets the trimmed text and returns a status, so all naming rules live with
        /// the caller rather than in the dialog.
        /// </summary>
        internal delegate ProfileManager.ProfileNameValidationStatus VerifyProfileNameEventHandler(string profileName);

        /// <summary>
        /// May be null, in which case both handlers treat every input as Valid.
        /// </summary>
        private event VerifyProfileNameEventHandler verifyProfileNameEvent;
        /// <summary>
        /// Assigned only when OK succeeds; holds the trimmed name for the caller to read once the
        /// dialog returns true.
        /// </summary>
        public string NewEntry { get; set; }


        internal DlgNewProfile(VerifyProfileNameEventHandler verifyProfileNameEvent)
        {
            InitializeComponent();

            TxtNewProfileName.Focus();

            this.verifyProfileNameEvent = verifyProfileNameEvent;
        }


        // Handlers
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // Checks again here rather than relying on the button state, so a click made before
            // any key release still goes through the callback.
            ProfileManager.ProfileNameValidationStatus profileNameValidationStatus = ProfileManager.ProfileNameValidationStatus.Valid;

            if (verifyProfileNameEvent != null)
            {
                profileNameValidationStatus = verifyProfileNameEvent(TxtNewProfileName.Text.Trim());
            }

            if (profileNameValidationStatus != ProfileManager.ProfileNameValidationStatus.Valid)
            {
                // The dialog stays open with no new message, because only the key handler writes
                // the status label.
                return;
            }

            NewEntry = TxtNewProfileName.Text.Trim();
            
            DialogResult = true;
            
            Close();
        }


        private void TxtNewProfileName_KeyUp(object sender, KeyEventArgs e)
        {
            ProfileManager.ProfileNameValidationStatus profileNameValidationStatus = ProfileManager.ProfileNameValidationStatus.Valid;

            if (verifyProfileNameEvent != null)
            {
                profileNameValidationStatus = verifyProfileNameEvent(TxtNewProfileName.Text.Trim());
            }

            // A status with no case below leaves the label and the button as they were.
            switch (profileNameValidationStatus)
            {
                case ProfileManager.ProfileNameValidationStatus.Valid:
                    LblStatus.Content = string.Empty;
                    BtnOk.IsEnabled = true;
                    break;

                case ProfileManager.ProfileNameValidationStatus.Invalid:
                    LblStatus.Content = "Invalid entry";
                    BtnOk.IsEnabled = false;
                    break;

                case ProfileManager.ProfileNameValidationStatus.IllegalCharacter:
                    LblStatus.Content = "Invalid filename";
                    BtnOk.IsEnabled = false;
                    break;

                case ProfileManager.ProfileNameValidationStatus.AlreadyExists:
                    LblStatus.Content = "Profile name already exists";
                    BtnOk.IsEnabled = false;
                    break;
            }
        }
    }
}
