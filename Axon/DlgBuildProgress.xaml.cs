/*
 * DlgBuildProgress is a WPF window that turns text progress messages from a G-code build into
 * progress bar, label and property updates. UpdateBuildProgress picks a branch by matching the
 * start or end of each message and cuts numbers out of the text at fixed offsets. The "is being
 * chain exported." message resets every bar through InitBuildProgressBox, so MaxLayers must be set
 * before it arrives. Report messages fill BuildCost, BuildTime and BuildMaterialGramms for the
 * caller to read after the dialog closes, and the buttons and window closing set DialogResult.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;


namespace Axon
{
    /// <summary>
    ///  This dialog shows the progress of the G-Code build process.
    /// </summary>
    public partial class DlgBuildProgress : Window
    {
        #region Public Properties

        /// <summary>
        /// Read on every message: it is the maximum of each bar when a target starts, and the "of
        /// N" figure in every layer label.
        /// </summary>
        public double MaxLayers { get; set; }
        /// <summary>
        /// Must be set before a "Build time is" message arrives, because its SpeedMultiplier[0]
        /// divides the parsed minutes.
        /// </summary>
        public BuildStyleProfile SelectedBuildStyleProfile { get; set; }
        /// <summary>
        /// Remains unset until a "Build time is" message containing "minute" is handled.
        /// </summary>
        public string BuildTime { get; set; }
        public string BuildMaterialGramms { get; set; }
        public string BuildCost { get; set; }
        #endregion

        #region Constructor
        public DlgBuildProgress()
        {
            InitializeComponent();
		}
        #endregion

        #region SetBuildStatistics
        /// <summary>
        /// Set gcode build statistics.
        /// </summary>
        /// <param name="gcodeStatistics">The gcode statistics to display.</param>
        internal void SetBuildStatistics(GcodeStatistics gcodeStatistics)
        {
            // bind the gcode stats for this target object to the grid
            GrdStatistics.DataContext = gcodeStatistics;
        }
        #endregion

        #region UpdateBuildProgress
        /// <summary>
        /// Update the current build progress.
        /// </summary>
		/// <param name="progress">Build progress text.</param>
		public void UpdateBuildProgress(string progress)
        {
            try
            {
                // "F0" drops the fraction, so 120.0 shows as "120".
                string s_layers = MaxLayers.ToString("F0");
                // Cleared on every message, so the raw-text label shows only an unmatched message
                // or the completion message.
                lblBuildProgress.Content = string.Empty;

                // the report will be set to the start of new target carve
                if (progress.EndsWith("is being chain exported."))
                {
                    InitBuildProgressBox(MaxLayers);
                }

                // report layers progress
                else if (progress.StartsWith("Slice layer count"))
                {
                    // Drops the last three characters and skips the 18-character prefix "Slice
                    // layer count ", so only the number must remain; "Slice layer count 12" plus
                    // three trailing characters gives 12.
                    float layer = float.Parse(progress.Remove(progress.Length - 3).Substring(18));
                    ProgCarve.Value = layer;
                    LblReportCarveTime.Content = "layer " + layer.ToString() + " of " + s_layers;
                }
                else if (progress.StartsWith("Preface layer count"))
                {
                    int trim = progress.IndexOf(" of");
                    // Cuts at the first " of" and skips the 20-character "Preface layer count ":
                    // "Preface layer count 7 of 120" becomes "7".
                    float layer = float.Parse(progress.Remove(trim).Substring(20));
                    ProgPreface.Value = layer;
                    LblReportPrefaceTime.Content = "layer " + layer.ToString() + " of " + s_layers;
                }
                else if (progress.StartsWith("Widen layer count")) // skip
                {
                }
                else if (progress.StartsWith("Inset layer count"))
                {
                    // Same layout as the slice message: three trailing characters removed,
                    // 18-character "Inset layer count " skipped.
                    float layer = float.Parse(progress.Remove(progress.Length - 3).Substring(18));
                    ProgInset.Value = layer;
                    LblReportInsetTime.Content = "layer " + layer.ToString() + " of " + s_layers;
                }
                else if (progress.StartsWith("Fill layer count"))
                {
                    int trim = progress.IndexOf(" of");
                    // "Fill layer count " is 17 characters; "Fill layer count 7 of 120" becomes
                    // "7".
                    float layer = float.Parse(progress.Remove(trim).Substring(17));
                    ProgFill.Value = layer;
                    LblReportFillTime.Content = "layer " + layer.ToString() + " of " + s_layers;
                }
                else if (progress.StartsWith("Raft layer count"))
                {
                    // "Raft layer count " is 17 characters, with three trailing characters removed
                    // as for slice and inset.
                    float layer = float.Parse(progress.Remove(progress.Length - 3).Substring(17));
                    ProgRaft.Value = layer;
                    LblReportRaftTime.Content = "layer " + layer.ToString() + " of " + s_layers;
                }

                // report procedures progress
                else if (progress.StartsWith("Carve procedure"))
                {
                    // A finished procedure fills its bar, whatever layer was last reported, and
                    // clears the layer label.
                    ProgCarve.Value = ProgCarve.Maximum;
                    LblReportCarveTime.Content = string.Empty;
                }
                else if (progress.StartsWith("The default bookend"))
                {
                    // The bookend message also counts as the end of carving.
                    ProgCarve.Value = ProgCarve.Maximum;
                    LblReportCarveTime.Content = string.Empty;
                }
                else if (progress.StartsWith("Preface procedure"))
                {
                    ProgPreface.Value = ProgPreface.Maximum;
                    LblReportPrefaceTime.Content = string.Empty;
                }
                else if (progress.StartsWith("Widen procedure")) // skip
                {
                }
                else if (progress.StartsWith("Inset procedure"))
                {
                    ProgInset.Value = ProgInset.Maximum;
                    LblReportInsetTime.Content = string.Empty;
                }
                else if (progress.StartsWith("Fill procedure"))
                {
                    ProgFill.Value = ProgFill.Maximum;
                    LblReportFillTime.Content = string.Empty;
                }
                else if (progress.StartsWith("Speed procedure"))
                {
                    // The speed bar has no layer-count message, so it jumps straight from 0 to
                    // full here.
                    ProgSpeed.Value = ProgSpeed.Maximum;
                    LblReportSpeedTime.Content = string.Empty;
                }
                else if (progress.StartsWith("Raft procedure"))
                {
                    ProgRaft.Value = ProgRaft.Maximum;
                    LblReportRaftTime.Content = string.Empty;
                }

                // read gcode report
                else if (progress.StartsWith("Material cost is"))
                {
                    // Skips the 17-character "Material cost is " and the last two characters, and
                    // stores the rest as unparsed text.
                    BuildCost = progress.Remove(progress.Length - 2).Substring(17);
                }
                else if (progress.StartsWith("Build time is"))
                {
                    // display build time in hours minutes
                    if (progress.Contains("minute"))
                    {
                        // Splitting on runs of non-digits gives an empty first entry and, because
                        // the message ends in a non-digit, an empty last one, so "Build time is 2
                        // hours 5 minutes 3 seconds." yields 5 entries and "Build time is 5
                        // minutes 3 seconds." yields 4.
                        string[] Numbers = Regex.Split(progress, @"\D+");
                        // If the split gives neither 4 nor 5 entries, this stays 0 and BuildTime
                        // becomes "0 hours 0 minutes".
                        double timeMinutes = 0;

                        // format is hour and minute
                        if (Numbers.Length == 5)
                            timeMinutes = double.Parse(Numbers[1]) * 60 + double.Parse(Numbers[2]);

                        // format is just minute
                        else if (Numbers.Length == 4)
                            timeMinutes = double.Parse(Numbers[1]);

                        // account for speed multiplier
                        timeMinutes = (int)(timeMinutes / SelectedBuildStyleProfile.SpeedMultiplier[0]);

                        // Example: 125 parsed minutes with a multiplier of 2 give 62 after
                        // truncation, so 1 hour 2 minutes.
                        int hours = (int)(timeMinutes / 60d);
                        int minutes = (int)(timeMinutes % 60d);

                        string hourWord = " hours ";
                        // Only exactly 1 takes the singular form; 0 stays plural, as in "0 hours 5
                        // minutes".
                        if (hours == 1)
                            hourWord = " hour ";
                        string minuteWord = " minutes";
                        if (minutes == 1)
                            minuteWord = " minute";


                        // A build-time message without "minute" leaves BuildTime unchanged.
                        BuildTime = hours.ToString() + hourWord + minutes.ToString() + minuteWord;
                    }
                }
                else if (progress.StartsWith("Mass extruded is"))
                {
                    // Skips the 17-character "Mass extruded is " and drops the final character,
                    // keeping the text unparsed.
                    BuildMaterialGramms = progress.Remove(progress.Length - 1).Substring(17);
                }
                else if (progress.StartsWith("Build complete"))
                {
                    // done with platters, hide the Cancel and show the OK button
                    lblBuildProgress.Content = progress;
                    // OK replaces Cancel only after completion, so closing with OK is what reports
                    // success.
                    BtnCancelBuild.Visibility = Visibility.Collapsed;
                    BtnOK.Visibility = Visibility.Visible;
                }
                else
                {
                    // simply display the raw progress message
                    lblBuildProgress.Content = progress;
                }
            }
            catch { }
		}
        
        /// <summary>
        /// update the multi-material build progress
        /// </summary>
        /// <param name="progress">the progress text</param>
        public void UpdateMultiMaterialBuildProgress(string progress)
        {
            // This label is separate from lblBuildProgress, so UpdateBuildProgress never clears
            // it.
            lblMultiMaterialBuildStatus.Content = progress;
        }
        #endregion

        #region InitBuildProgressBox
        /// <summary>
        /// initialize the gcode carve progress bars
        /// </summary>
        private void InitBuildProgressBox(double layers)
        {
            // All six bars share the same maximum, so any layer figure above MaxLayers just shows
            // the bar as full.
            ProgCarve.Value = 0;
            ProgCarve.Maximum = layers;
            ProgPreface.Value = 0;
            ProgPreface.Maximum = layers;
            ProgInset.Value = 0;
            ProgInset.Maximum = layers;
            ProgFill.Value = 0;
            ProgFill.Maximum = layers;
            ProgSpeed.Value = 0;
            ProgSpeed.Maximum = layers;
            ProgRaft.Value = 0;
            ProgRaft.Maximum = layers;

            // Only carving is marked as started; the other labels fill in as their messages
            // arrive.
            LblReportCarveTime.Content = "Working...";
            LblReportPrefaceTime.Content = string.Empty;
            LblReportInsetTime.Content   = string.Empty;
            LblReportFillTime.Content   = string.Empty;
            LblReportSpeedTime.Content  = string.Empty;
            LblReportRaftTime.Content   = string.Empty;

            // Puts Cancel back in case an earlier target in the same dialog ended with OK showing.
            BtnOK.Visibility = Visibility.Collapsed;
            BtnCancelBuild.Visibility = Visibility.Visible;
        }
        #endregion

        #region Window control events
        // send DialogResult = false when window is closing with title bar 'x' button
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // A true result from OK is kept; a null result, from closing with the title bar
            // button, becomes false, so the caller only ever sees true from OK.
            if (!(DialogResult ?? false))
                DialogResult = false;
        }

        private void BtnCancelBuild_Click(object sender, RoutedEventArgs e)
        {
            // The result is set before Close so the Closing handler sees it.
            DialogResult = false;
            Close();
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            // Setting true first means Window_Closing leaves the result as success.
            DialogResult = true;
            Close();
        }
        #endregion
    }
}
