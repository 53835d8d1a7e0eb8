/*
 * Builds one merged print file from three STL files, one combined part and two material parts, as
 * a chain of Skeinforge builds. MultiMaterialBuild stores every argument in fields and starts the
 * combined build. Each completion callback then starts the next build, and the callbacks read
 * these fields. After the third build, the three exported gcode files are processed and the two
 * material files are shifted in Z. All three are then merged into one "_mrg.solmelor" file, the
 * temporary files are deleted, and the completion delegate is called. Progress text goes to the
 * optional handler with a "^" prefix.
 */
using System;
using System.Windows;
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Axon
{
    class MultiMaterialBuilder
    {
        private PrinterConfig printerConfig;
        
        //profiles for constituent components
        private BuildStyleProfile _buildStyleProfile;
        /// <summary>
        /// The combined profile keeps the caller's support material setting, while the material
        /// profile has it set to "None" before its Skeinforge profiles are initialised.
        /// </summary>
        private BuildStyleProfile combinedBuildStyleProfile;

        //file paths for constituent components
        private string combinedSTLfilePath;
        private string material1StlfilePath;
        private string material2StlfilePath;

        //z-offsets for constituent components
        private double combinedSTLfileZ;
        /// <summary>
        /// Z positions of the parts, used only after all builds succeed to compute the Z shift of
        /// each material file.
        /// </summary>
        private double material1STLfileZ;
        private double material2STLfileZ;

        /// <summary>
        /// Holds the build that is running now, so KillBuildProcess can stop it. Each step replaces
        /// it, and it is set to null once all three builds have succeeded.
        /// </summary>
        private SkeinforgeGcodeBuild skeinforgeGcodeBuild;
        private SkeinforgeGcodeBuild.SkeinforgeProgressEventHandler multiMaterialBuildProgressEventHandler;
        private MultiMaterialBuildCompleteEvent multiBuildCompleteEvent;
        public delegate void MultiMaterialBuildCompleteEvent(string mergedFilePath, GcodeStatistics gcodeStatistics);

        /// <summary>
        /// Returns after starting the first build. The later steps run only from the completion
        /// callbacks, so the fields set here must stay as they are until the completion delegate
        /// fires.
        /// </summary>
        public void MultiMaterialBuild(PrinterConfig printerConfig, BuildStyleProfile buildStyleProfile, string combinedSTLfilePath, double combinedSTLfileZ,
                                       string material1StlfilePath, double material1STLfileZ, string material2StlfilePath, double material2STLfileZ,
                                       SkeinforgeGcodeBuild.SkeinforgeProgressEventHandler multiMaterialBuildProgressEventHandler, MultiMaterialBuildCompleteEvent multiBuildCompleteEvent)
        {
            this.printerConfig = printerConfig;
            _buildStyleProfile = (BuildStyleProfile)buildStyleProfile.Clone();
            this.combinedSTLfilePath = combinedSTLfilePath;
            this.combinedSTLfileZ = combinedSTLfileZ;
            this.material1StlfilePath = material1StlfilePath;
            this.material1STLfileZ = material1STLfileZ;
            this.material2StlfilePath = material2StlfilePath;
            this.material2STLfileZ = material2STLfileZ;
            this.multiMaterialBuildProgressEventHandler = multiMaterialBuildProgressEventHandler;
            this.multiBuildCompleteEvent = multiBuildCompleteEvent;

            //create profiles
            combinedBuildStyleProfile = (BuildStyleProfile)_buildStyleProfile.Clone();
            // The profile names set up here are the ones later passed to BuildSkeinforgeGcode, so
            // they must exist before any build starts. The same profile object is initialised with
            // 0 for material 1 and 1 for material 2, and those same numbers are passed to
            // ProcessGcodeFile.
            ProfileManager.InitialiseSkeinforgeProfile(combinedBuildStyleProfile, 0, "MMBcombined");
            _buildStyleProfile.SupportMaterialProfileName = "None";
            ProfileManager.InitialiseSkeinforgeProfile(_buildStyleProfile, 0, "MMBmaterial1");
            ProfileManager.InitialiseSkeinforgeProfile(_buildStyleProfile, 1, "MMBmaterial2");

            //start process by building combined material STL file
            if (multiMaterialBuildProgressEventHandler != null)
                multiMaterialBuildProgressEventHandler("^Step 1/5: Processing combined material STL file");

            skeinforgeGcodeBuild = new SkeinforgeGcodeBuild();
            // CombinedBuildCompleted receives the exported path, or null if the build failed.
            skeinforgeGcodeBuild.BuildSkeinforgeGcode(combinedSTLfilePath, "MMBcombined", multiMaterialBuildProgressEventHandler, new SkeinforgeGcodeBuild.SkeinforgeBuildCompletedEventHandler(CombinedBuildCompleted));
        }

        //callback function
        private void CombinedBuildCompleted(string exportedSolmelorFilePath)
        {
            // A null path ends the chain here: later steps do not start and the complete event is
            // raised with a null path.
            if (exportedSolmelorFilePath != null)
            {
                //start next process
                if (multiMaterialBuildProgressEventHandler != null)
                    multiMaterialBuildProgressEventHandler("^Step 2/5: Processing material A STL file");

                skeinforgeGcodeBuild = new SkeinforgeGcodeBuild();
                skeinforgeGcodeBuild.BuildSkeinforgeGcode(material1StlfilePath, "MMBmaterial1", multiMaterialBuildProgressEventHandler, new SkeinforgeGcodeBuild.SkeinforgeBuildCompletedEventHandler(Material1BuildCompleted));
            }
            else Material2BuildCompleted(null);
        }

        //callback function
        private void Material1BuildCompleted(string exportedSolmelorFilePath)
        {
            // A null path from the material 1 build skips the material 2 build and goes straight
            // to the final step with null results.
            if (exportedSolmelorFilePath != null)
            {
                //start next process
                if (multiMaterialBuildProgressEventHandler != null)
                    multiMaterialBuildProgressEventHandler("^Step 3/5: Processing material B STL file");

                skeinforgeGcodeBuild = new SkeinforgeGcodeBuild();
                skeinforgeGcodeBuild.BuildSkeinforgeGcode(material2StlfilePath, "MMBmaterial2", multiMaterialBuildProgressEventHandler, new SkeinforgeGcodeBuild.SkeinforgeBuildCompletedEventHandler(Material2BuildCompleted));
            }
            else Material2BuildCompleted(null);
        }

        //callback function
        private void Material2BuildCompleted(string exportedSolmelorFilePath)
        {
            // These stay null when any build failed, and those nulls are what the completion
            // delegate receives.
            string mergedFilePath = null;
            GcodeStatistics gcodeStatistics = null;

            if (exportedSolmelorFilePath != null)
            {
                // With this cleared, KillBuildProcess does nothing during gcode processing and
                // merging.
                skeinforgeGcodeBuild = null;

                //process gcode files
                string gcodeCombinedFilePath = combinedSTLfilePath.Remove(combinedSTLfilePath.Length - 4) + "_export.gcode";
                // Each gcode path is built from its STL path and not from the callback argument.
                // The last four characters are swapped for "_export.gcode", so "part.stl" becomes
                // "part_export.gcode".
                string gcode1FilePath = material1StlfilePath.Remove(material1StlfilePath.Length - 4) + "_export.gcode";
                string gcode2FilePath = material2StlfilePath.Remove(material2StlfilePath.Length - 4) + "_export.gcode";

                if (multiMaterialBuildProgressEventHandler != null)
                    multiMaterialBuildProgressEventHandler("^Step 4/5: Processing Gcode");

                SkeinforgeGcodeProcessor skeinforgeGcodeProcessor = new SkeinforgeGcodeProcessor();
                // ProcessGcodeFile returns the path of its output, which replaces the local path
                // for the Z shift, merge and delete steps.
                gcodeCombinedFilePath = skeinforgeGcodeProcessor.ProcessGcodeFile(printerConfig, combinedBuildStyleProfile, 0, gcodeCombinedFilePath);
                gcode1FilePath = skeinforgeGcodeProcessor.ProcessGcodeFile(printerConfig, _buildStyleProfile, 0, gcode1FilePath);
                gcode2FilePath = skeinforgeGcodeProcessor.ProcessGcodeFile(printerConfig, _buildStyleProfile, 1, gcode2FilePath);

                // add z offset to Material 1 gcode file
                int stlLayers1Add = (int)(material1STLfileZ / _buildStyleProfile.LayerThickness);
                // The material Z is cut down to whole layers and added to the combined Z. For
                // example, with Z 0.6 and thickness 0.25, the cast turns 2.4 into 2, giving
                // combinedZ + 0.5.
                double zOffset1 = combinedSTLfileZ + (stlLayers1Add * _buildStyleProfile.LayerThickness);
                // With a zero shift, no "_z" file is written and the processed file is merged as
                // it is.
                if (zOffset1 != 0) gcode1FilePath = AddZOffset(gcode1FilePath, (float)zOffset1);

                // add z offset to Material 2 gcode file
                int stlLayers2Add = (int)(material2STLfileZ / _buildStyleProfile.LayerThickness);
                double zOffset2 = combinedSTLfileZ + (stlLayers2Add * _buildStyleProfile.LayerThickness);
                if (zOffset2 != 0) gcode2FilePath = AddZOffset(gcode2FilePath, (float)zOffset2);

                //merge gcode files
                if (multiMaterialBuildProgressEventHandler != null)
                    multiMaterialBuildProgressEventHandler("^Step 5/5: Merging Gcode files");

                GcodeMerge gcodeMerge = new GcodeMerge();
                // The merged path comes from the combined STL path, so "part.stl" becomes
                // "part_mrg.solmelor".
                mergedFilePath = combinedSTLfilePath.Remove(combinedSTLfilePath.Length - 4) + "_mrg.solmelor";
                gcodeStatistics = gcodeMerge.MergeGcodeFiles(printerConfig, combinedBuildStyleProfile, gcodeCombinedFilePath, gcode1FilePath, gcode2FilePath, mergedFilePath);

                // delete temporary gcode files
                try
                {
                    // Any exception is ignored, and it also skips the deletes that come after it.
                    File.Delete(gcodeCombinedFilePath);
                    File.Delete(gcode1FilePath);
                    File.Delete(gcode2FilePath);
                }
                catch { };
            }
            // Reached on failure of any of the three builds too, so the complete event can get a
            // null path and null statistics.
            if (multiMaterialBuildProgressEventHandler != null) multiMaterialBuildProgressEventHandler("^");
            // Both the success and failure paths send "^" and then an empty message, and these
            // come before the completion delegate.
            if (multiMaterialBuildProgressEventHandler != null) multiMaterialBuildProgressEventHandler(String.Empty);
            if (multiBuildCompleteEvent != null) multiBuildCompleteEvent(mergedFilePath, gcodeStatistics);
        }

        /// <summary>
        /// Copies the file line by line into a new file with "_z" inserted six characters before
        /// the end, so "a.gcode" becomes "a_z.gcode". It then deletes the input and returns the new
        /// path.
        /// </summary>
        private string AddZOffset(string solmelorFilePath, float zOffset)
        {
            // read lines
            StreamReader solmelorFileReader = new StreamReader(solmelorFilePath);

            // write z offset file
            string solmelorZoffsetFilePath = solmelorFilePath.Insert(solmelorFilePath.Length - 6, "_z");
            StreamWriter solmelorZoffsetWriter = new StreamWriter(solmelorZoffsetFilePath);

            string tline;
            // Only lines with X, Y and Z in that order match, and the Z value must be followed by
            // whitespace, which ends it.
            Regex regexG1lines = new Regex(@"^G1\sX.*\sY.*\sZ(.*?)\s");
            Match matchG1lines;
            
            tline = solmelorFileReader.ReadLine();
            while (tline != null)     // EOF = null
            {
                //find G1 move lines
                matchG1lines = regexG1lines.Match(tline);
                // Lines that do not match are copied unchanged.
                if (matchG1lines.Success)
                {
                    // add z offset only if z greater than 1
                    float zNow = float.Parse(matchG1lines.Groups[1].Value, new CultureInfo("en-GB", false));
                    // The Z value is read with en-GB number format and written back with three
                    // decimals in invariant format. For example, "Z5.2" with an offset of 0.5
                    // becomes "Z5.700". Values of 1 or less are left as they are. Replace changes
                    // every place that exact "Z" text appears in the line.
                    if (zNow > 1) tline = tline.Replace("Z" + matchG1lines.Groups[1].Value, "Z" + (zNow + zOffset).ToString("F3", CultureInfo.InvariantCulture));
                }

                solmelorZoffsetWriter.WriteLine(tline);
                tline = solmelorFileReader.ReadLine();
            }

            // Both streams are closed before the delete, because File.Delete fails on a file that
            // is still open.
            solmelorFileReader.Close();
            solmelorZoffsetWriter.Close();

            //delete solmelor file as no longer needed
            try
            {
                // If the delete fails, the error is ignored and the input file stays on disk.
                File.Delete(solmelorFilePath);
            }
            catch { };

            return solmelorZoffsetFilePath;
        }

        public void KillBuildProcess()
        {
            // This stops only a Skeinforge build that is running now. Once the third build has
            // succeeded and the field is null, nothing is stopped.
            if (skeinforgeGcodeBuild != null) skeinforgeGcodeBuild.KillBuildProcess();
        }
    }
}
