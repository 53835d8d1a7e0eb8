using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace Axon
{
  /// <summary>
  /// Drives an external Python slicer: selects the profile in its settings file, runs craft.py on
  /// the STL and reports progress lines and the exported G-code path.
  /// </summary>
  internal class SkeinforgeGcodeBuild
  {
    private string skeinforgeInstallPath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), Axon.Properties.Settings.Default.SkeinforgeFolder);

    public delegate void SkeinforgeProgressEventHandler(string progress);
    public delegate void SkeinforgeBuildCompletedEventHandler(string solmelorExportFilePath);

    SkeinforgeProgressEventHandler skeinforgeProgressEventHandler = null;
    SkeinforgeBuildCompletedEventHandler skeinforgeBuildEndedEventHandler = null;

    Process skeinforgeProcess = null;
    bool buildCompletedsuccessfully = false;

    private string stlFilePath;

    internal void BuildSkeinforgeGcode(string stlFilePath, string profileName, SkeinforgeProgressEventHandler skeinforgeProgressEventHandler, SkeinforgeBuildCompletedEventHandler skeinforgeBuildEndedEventHandler)
    {
      this.stlFilePath = stlFilePath;
      this.skeinforgeProgressEventHandler = skeinforgeProgressEventHandler;
      this.skeinforgeBuildEndedEventHandler = skeinforgeBuildEndedEventHandler;

      buildCompletedsuccessfully = false;

      // Only one build may run at a time; any earlier process is killed before the shared settings
      // file is rewritten, and dropped so that its Exited handler leaves this build alone.
      KillBuildProcess();
      skeinforgeProcess = null;

      // Edit the "profile selection" field in the extrusion.csv file in Skeinforge to match the user selectable output profile in SD: Start
      string[] textLines;
      StringBuilder stringBuilder;
      try
      {
        // Every line containing "Profile Selection" is replaced with the chosen profile; all other
        // lines are copied unchanged. If no line matches, the file is written back as it was.
        textLines = File.ReadAllLines(Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE"),".skeinforge\\profiles\\extrusion.csv"));
        stringBuilder = new StringBuilder();

        foreach (string line in textLines)
        {
          if (line.Contains("Profile Selection"))
            stringBuilder.AppendLine("Profile Selection:\t" + profileName);
          else
            stringBuilder.AppendLine(line);
        }
        File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE"), ".skeinforge\\profiles\\extrusion.csv"), stringBuilder.ToString());
      }
      catch (Exception ex)
      {
        throw new ApplicationException("Unable to set extrusion.csv", ex);
      }
      // Edit the "profile selection" field in the extrusion.csv file in Skeinforge to match the user selectable output profile in SD: End



      ProcessStartInfo skeinforgeBuildProcessSI = new ProcessStartInfo();
      skeinforgeBuildProcessSI.FileName = Environment.GetEnvironmentVariable("SYSTEMDRIVE") + "\\Python27\\Python.exe";

      Axon.Properties.Settings.Default.Reload();

      // Both paths are quoted so spaces in install or model folders survive argument parsing.
      skeinforgeBuildProcessSI.Arguments = "\"" + Path.Combine(skeinforgeInstallPath, "skeinforge_application\\skeinforge_plugins\\craft.py") + "\" \"" + stlFilePath + "\"";
      skeinforgeBuildProcessSI.UseShellExecute = false;//needed for my rewrite
      // Output is read line by line asynchronously and feeds the progress callback; redirection
      // requires UseShellExecute to be false.
      skeinforgeBuildProcessSI.RedirectStandardOutput = true;
      skeinforgeBuildProcessSI.CreateNoWindow = true;//if we don't set this flag, a visible black dos window opens while build runs


      skeinforgeProcess = new Process();
      skeinforgeProcess.StartInfo = skeinforgeBuildProcessSI;
      skeinforgeProcess.Exited += SkeinforgeProcess_Exited;
      skeinforgeProcess.OutputDataReceived += skeinforgeProcess_OutputDataReceived;
      // Without this, Exited is never raised and the completion callback never fires.
      skeinforgeProcess.EnableRaisingEvents = true;

      try
      {
        skeinforgeProcess.Start();
        skeinforgeProcess.BeginOutputReadLine();
      }
      catch (Exception ex)
      {
        skeinforgeProcess.Dispose();
        skeinforgeProcess = null;
        throw new ApplicationException("Error invoking Skeinforge process", ex);
      }
      finally
      {
      }
    }

    void skeinforgeProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
    {
      if (e.Data != null && skeinforgeProgressEventHandler != null)
      {
        string progress = e.Data;
        // Strips a single trailing escape character the slicer appends, so it does not show in
        // progress text.
        if (progress.Length > 0 && progress[progress.Length - 1] == '\x1b')//the cursor 'end of text' control character
          progress = progress.Remove(progress.Length - 1);

        // This line is the only success signal; without it the build is reported as failed even if
        // the export file exists.
        if (progress.StartsWith("The exported file is saved as"))
          buildCompletedsuccessfully = true;

        skeinforgeProgressEventHandler(progress);
      }
    }

    private void SkeinforgeProcess_Exited(object sender, EventArgs e)
    {
      // Catch all exceptions so we don't crash
      try
      {
        // A process killed for a newer build is no longer the current one and reports nothing.
        if (sender != skeinforgeProcess)
          return;
        skeinforgeProcess = null;
        if (skeinforgeProgressEventHandler != null)
          skeinforgeProgressEventHandler(string.Empty);

        // Waits until the asynchronous output reader has delivered the final lines, including the
        // success marker, before it is checked.
        ((Process)sender).WaitForExit();
        ((Process)sender).Dispose();

        // Same four-character extension assumption as the input path: "part.stl" gives
        // "part_export.gcode".
        string exportFilePath = stlFilePath.Remove(stlFilePath.Length - 4) + "_export.gcode";

        if (File.Exists(exportFilePath) && buildCompletedsuccessfully == true && skeinforgeBuildEndedEventHandler != null)
          skeinforgeBuildEndedEventHandler(exportFilePath);
        else//only if something unexpected happened, shouldnt happen, probably stl topologically flawed
          skeinforgeBuildEndedEventHandler(null);
      }
      catch (Exception ex)
      {
        DiagsLog.WriteLine("SkeinforgeGcodeBuild.SkeinforgeProcess_Exited: Caught Exception:\r\n" + ex);
      }
    }

    public void KillBuildProcess()
    {
      if (skeinforgeProcess != null && !skeinforgeProcess.HasExited)
        skeinforgeProcess.Kill();
    }

  }
}
