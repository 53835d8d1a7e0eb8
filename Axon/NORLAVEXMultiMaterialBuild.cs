/*
 * Runs up to four slice builds in a chain, one per material STL, then shifts the Z heights of the
 * material files, merges all results into one encrypted file and reports it through the completion
 * callback. MultiMaterialBuild must be called first: it stores the paths, profiles and callbacks
 * in fields that every later handler reads. Each build's progress handler starts the next build
 * when it sees a phase ending in "Build ended", so the steps run in a fixed order: combined file,
 * material A, material B, then the optional support file. Whichever build is running is held in
 * norlavexGcodeBuild so KillBuildProcess can abort it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BuildConfigData;
using System.IO;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Axon
{
    class NORLAVEXMultiMaterialBuild
    {
        private PrinterConfig printerConfig;
        private BuildStyleProfile buildStyleProfile;
        /// <summary>
        /// Index 0 is the combined model and 1 to 3 are the separate materials; an empty string at
        /// index 3 skips step 4.
        /// </summary>
        private string[] materialStlFilePath = null;
        /// <summary>
        /// Lowest Z of each STL, indexed like materialStlFilePath; OnBuildsComplete uses it to line
        /// up the material layers with the combined model.
        /// </summary>
        private double[] materialStlMinZ = null;
        /// <summary>
        /// Copy of the caller's profile with support switched off, used for every material build
        /// after step 1.
        /// </summary>
        private BuildStyleProfile buildStyleProfileNoSupport;
        /// <summary>
        /// Replaced by a new instance at each step and set to null once all builds finish.
        /// </summary>
        private NORLAVEXGcodeBuild norlavexGcodeBuild;
        private NORLAVEXGcodeBuild.NORLAVEXBuildProgressEventHandler multiMaterialBuildProgressEventHandler;
        private MultiMaterialBuildCompleteEvent multiBuildCompleteEvent = null;

        /// <summary>
        /// Begin Combined Build process, which calls 4 different Gcode Builds and then merges
        /// them into one file
        /// </summary>
        /// <param name="printerConfig">Configuration Parameters for Printer</param>
        /// <param name="buildStyleProfile">Configuration Parameters for Build style</param>
        /// <param name="materialStlFilePath">List of STL files representing each Material, 
        /// [0] = Matrix Material
        /// [1] = Material A
        /// [2] = Material B
        /// [3] = Support Material
        /// </param>
        /// <param name="multiMaterialBuildProgressEventHandler">Event Handler, where progress of the build can be posted</param>
        /// <param name="multiBuildCompleteEvent">Event triggered when build complete</param>
        public void MultiMaterialBuild(PrinterConfig printerConfig, BuildStyleProfile buildStyleProfile, string[] materialStlFilePath, double[] materialStlMinZ, NORLAVEXGcodeBuild.NORLAVEXBuildProgressEventHandler multiMaterialBuildProgressEventHandler, MultiMaterialBuildCompleteEvent multiBuildCompleteEvent)
        {
            this.printerConfig = printerConfig;
            this.buildStyleProfile = (BuildStyleProfile)buildStyleProfile.Clone();
            this.materialStlFilePath = materialStlFilePath;
            this.materialStlMinZ = materialStlMinZ;
            this.multiMaterialBuildProgressEventHandler = multiMaterialBuildProgressEventHandler;
            this.multiBuildCompleteEvent = multiBuildCompleteEvent;

            // This copy is taken from the parameter rather than from this.buildStyleProfile, and
            // only its support setting differs; step 1 keeps the caller's support choice.
            buildStyleProfileNoSupport = (BuildStyleProfile)buildStyleProfile.Clone();
            buildStyleProfileNoSupport.SupportMaterialProfileName = "None";

            // The progress handler is optional, so every call to it in this class is guarded
            // against null.
            if (this.multiMaterialBuildProgressEventHandler != null)
                this.multiMaterialBuildProgressEventHandler("^Step 1: Processing combined material STL file", 0);

            norlavexGcodeBuild = new NORLAVEXGcodeBuild();
            // Only starts step 1; the rest of the chain continues from
            // CombinedBuildProgressHandler.
            norlavexGcodeBuild.BeginBuildNORLAVEXGcode(materialStlFilePath[0], printerConfig, this.buildStyleProfile, 0, CombinedBuildProgressHandler);
        }

        /// <summary>
        /// Forwards ordinary phases to the caller. A phase that begins with "Build ended" and also
        /// ends with it moves on to step 2. One that begins with it but has other text after it is
        /// forwarded, and the chain stops there.
        /// </summary>
        private void CombinedBuildProgressHandler(string phase, int percent)
        {
            if (!phase.StartsWith("Build ended"))
            {
                if (multiMaterialBuildProgressEventHandler != null)
                    multiMaterialBuildProgressEventHandler(phase, percent);
            }
            else
            {
                if (phase.EndsWith("Build ended"))
                {
                    if (multiMaterialBuildProgressEventHandler != null)
                        multiMaterialBuildProgressEventHandler("^Step 2: Processing material A STL file", 0);
                    norlavexGcodeBuild = new NORLAVEXGcodeBuild();
                    // Material A uses the no-support profile, so support is generated only by the
                    // combined build in step 1.
                    norlavexGcodeBuild.BeginBuildNORLAVEXGcode(materialStlFilePath[1], printerConfig, buildStyleProfileNoSupport, 0, Material1BuildProgressHandler);             
                }
                else
                {
                    if (multiMaterialBuildProgressEventHandler != null)
                        multiMaterialBuildProgressEventHandler(phase, percent);
                }
            }
        }

        /// <summary>
        /// Same logic as CombinedBuildProgressHandler, but a successful end starts the material B
        /// build.
        /// </summary>
        private void Material1BuildProgressHandler(string phase, int percent)
        {
            if (!phase.StartsWith("Build ended"))
            {
                if (multiMaterialBuildProgressEventHandler != null)
                    multiMaterialBuildProgressEventHandler(phase, percent);
            }
            else
            {
                if (phase.EndsWith("Build ended"))
                {
                    if (multiMaterialBuildProgressEventHandler != null)
                        multiMaterialBuildProgressEventHandler("^Step 3: Processing material B STL file", 0);
                    norlavexGcodeBuild = new NORLAVEXGcodeBuild();
                    norlavexGcodeBuild.BeginBuildNORLAVEXGcode(materialStlFilePath[2], printerConfig, buildStyleProfileNoSupport, 1, Material2BuildProgressHandler);
                }
                else
                {
                    if (multiMaterialBuildProgressEventHandler != null)
                        multiMaterialBuildProgressEventHandler(phase, percent);
                }
            }
        }

        /// <summary>
        /// After material B, the support file is sliced only if it has a path; otherwise the merge
        /// runs at once.
        /// </summary>
        private void Material2BuildProgressHandler(string phase, int percent)
        {
            if (!phase.StartsWith("Build ended"))
            {
                if (multiMaterialBuildProgressEventHandler != null)
                    multiMaterialBuildProgressEventHandler(phase, percent);
            }
            else
            {
                if (phase.EndsWith("Build ended"))
                {
                    // An empty path means no support material, so OnBuildsComplete gets a null
                    // entry at index 3.
                    if (materialStlFilePath[3] != string.Empty)
                    {
                        if (multiMaterialBuildProgressEventHandler != null)
                            multiMaterialBuildProgressEventHandler("^Step 4: Processing material C STL file", 0);
                        norlavexGcodeBuild = new NORLAVEXGcodeBuild();
                        norlavexGcodeBuild.BeginBuildNORLAVEXGcode(materialStlFilePath[3], printerConfig, buildStyleProfileNoSupport, 2, Material3BuildProgressHandler);
                    }
                    else
                    {
                        OnBuildsComplete();
                    }
                }
                else
                {
                    if (multiMaterialBuildProgressEventHandler != null)
                        multiMaterialBuildProgressEventHandler(phase, percent);
                }
            }
        }

        /// <summary>
        /// Last link in the chain: a successful end goes straight to the merge, and any other
        /// "Build ended" phase is forwarded.
        /// </summary>
        private void Material3BuildProgressHandler(string phase, int percent)
        {
            if (!phase.StartsWith("Build ended"))
            {
                if (multiMaterialBuildProgressEventHandler != null)
                    multiMaterialBuildProgressEventHandler(phase, percent);
            }
            else
            {
                if (phase.EndsWith("Build ended"))
                    OnBuildsComplete();
                else
                {
                    if (multiMaterialBuildProgressEventHandler != null)
                        multiMaterialBuildProgressEventHandler(phase, percent);
                }
            }
        }

        /// <summary>
        /// Turns each STL path into its output path, shifts the material files in Z, merges them
        /// into one file, deletes intermediate files and calls the completion callback.
        /// </summary>
        private void OnBuildsComplete()
        {
            string mergedFilePath = null;
            GcodeStatistics gcodeStatistics = null;

            norlavexGcodeBuild = null;  // So the build process can't be aborted after this point

            // The last four characters are dropped and ".bfbe" is added, e.g. "part.stl" becomes
            // "part.bfbe"; entries with no STL stay null.
            string[] gcodeFilePath = new string[materialStlFilePath.Length];
            for (byte materialNr = 0; materialNr < materialStlFilePath.Length; materialNr++ )
            {
                if (materialStlFilePath[materialNr] != string.Empty)
                    gcodeFilePath[materialNr] = materialStlFilePath[materialNr].Remove(materialStlFilePath[materialNr].Length - 4) + ".bfbe";   // Swap .stl for .bfbe extensions
                else
                    gcodeFilePath[materialNr] = null;
            }

            // Adjust slice heights, to allow for adhesion layers
            int materialNumberOfSlices = (int) Math.Round(materialStlMinZ[1] / buildStyleProfile.LayerThickness, MidpointRounding.AwayFromZero);
            // Material minimum Z is rounded to whole layers and added to the combined model's
            // minimum Z. For example, with a layer thickness of 0.2, materialStlMinZ[1] = 1.03
            // gives round(5.15) = 5 layers = 1.0; with materialStlMinZ[0] = 0.5, the offset is
            // 1.5.
            double slicesOffset = materialStlMinZ[0] + materialNumberOfSlices * buildStyleProfile.LayerThickness;
            // A zero offset leaves the file and its path unchanged; otherwise the path is replaced
            // by the "_z" file that AddZOffset writes.
            if (slicesOffset != 0)
                gcodeFilePath[1] = AddZOffset(gcodeFilePath[1], (float)slicesOffset);

            materialNumberOfSlices = (int)Math.Round(materialStlMinZ[2] / buildStyleProfile.LayerThickness, MidpointRounding.AwayFromZero);
            slicesOffset = materialStlMinZ[0] + materialNumberOfSlices * buildStyleProfile.LayerThickness;
            if (slicesOffset != 0)
                gcodeFilePath[2] = AddZOffset(gcodeFilePath[2], (float)slicesOffset);

            // The support file only exists when step 4 ran.
            if (gcodeFilePath[3] != null)
            {
                materialNumberOfSlices = (int)Math.Round(materialStlMinZ[3] / buildStyleProfile.LayerThickness, MidpointRounding.AwayFromZero);
                slicesOffset = materialStlMinZ[0] + materialNumberOfSlices * buildStyleProfile.LayerThickness;
                if (slicesOffset != 0)
                    gcodeFilePath[3] = AddZOffset(gcodeFilePath[3], (float)slicesOffset);
            }

            // Merge Gcode files
            if (multiMaterialBuildProgressEventHandler != null)
                multiMaterialBuildProgressEventHandler("^Step final: Merging Gcode files", 0);
            NORLAVEXGcodeMerge norlavexGcodeMerge = new NORLAVEXGcodeMerge();
            // The merged output sits next to the combined STL, e.g. "part.stl" becomes
            // "part_mrg.bfbe".
            mergedFilePath = materialStlFilePath[0].Remove(materialStlFilePath[0].Length - 4) + "_mrg.bfbe";
            gcodeStatistics = norlavexGcodeMerge.MergeGcodeFiles(printerConfig, buildStyleProfile, gcodeFilePath, mergedFilePath);

            // Remove intermediate stl & bfbe files
            try
            {
                // Removes the combined STL and the three material outputs, but not
                // gcodeFilePath[0]. File.Exists returns false for a null path, so a missing
                // support file is skipped; any failure is ignored.
                if (File.Exists(materialStlFilePath[0])) File.Delete(materialStlFilePath[0]);
                if (File.Exists(gcodeFilePath[1])) File.Delete(gcodeFilePath[1]);
                if (File.Exists(gcodeFilePath[2])) File.Delete(gcodeFilePath[2]);
                if (File.Exists(gcodeFilePath[3])) File.Delete(gcodeFilePath[3]);
            }
            catch
            { }

            // Ensure window is closed cleanly
            if (multiMaterialBuildProgressEventHandler != null)
                multiMaterialBuildProgressEventHandler("^", 0);

            // Called last, after the files have been merged and cleaned up.
            if (multiBuildCompleteEvent != null)
                multiBuildCompleteEvent(mergedFilePath, gcodeStatistics);
        }

        // Apply a vertical Z offset to all the Z axis points in a bfb file
        private string AddZOffset(string bfbFilePath, float zOffset)
        {
            // Uses the point as the decimal separator for both reading and writing Z values.
            CultureInfo enGbCultureInfo = new CultureInfo("en-GB", false);  // to force use of point charater instead of comma(,)
          
            // Inserts "_z" before the last five characters, e.g. "mat.bfbe" becomes "mat_z.bfbe".
            string offsetBfbFilePath = bfbFilePath.Insert(bfbFilePath.Length - 5, "_z");

            StreamReader gcodeFileStreamReader = GcodeFile.OpenEncrypted(bfbFilePath);  // Filename to open for reading
            MemoryStream gcodeMemoryStream = new MemoryStream();  // Stream for writing to
            StreamWriter gcodeStreamWriter = new StreamWriter(gcodeMemoryStream);

            // Skip everything before #End component: 1
            Regex g1Match = new Regex(@"^G1\sX.*\sY.*\sZ(.*?)\s");
            Match regExMatch;

            // Lines before "#End component: 1" are dropped. The marker line itself is kept,
            // because the loop breaks while holding it and the next loop writes it out. If there
            // is no marker, the output is empty.
            string gcodeLine = gcodeFileStreamReader.ReadLine();

            while (gcodeLine != null)
            {
                if (gcodeLine.StartsWith("#End component: 1"))
                { break; }  // we'll continue from this read level below

                gcodeLine = gcodeFileStreamReader.ReadLine();
            }

            while (gcodeLine != null)
            {
                regExMatch = g1Match.Match(gcodeLine);
                if (regExMatch.Success == true)
                {
                    // Group 1 is everything between "Z" and the next whitespace on the line. The
                    // regex needs trailing whitespace, so a G1 line that ends right after its Z
                    // value is copied unchanged.
                    float zValue = float.Parse(regExMatch.Groups[1].Value, enGbCultureInfo);
                    // Replaces every occurrence of the original Z text on the line. With an offset
                    // of 1.5, "Z1.250" becomes "Z2.750", written with three decimals.
                    gcodeLine = gcodeLine.Replace("Z" + regExMatch.Groups[1].Value, "Z" + (zValue + zOffset).ToString("F3", enGbCultureInfo));
                }

                // Every line from the marker onward is copied, changed or not.
                gcodeStreamWriter.WriteLine(gcodeLine);

                gcodeLine = gcodeFileStreamReader.ReadLine();
            }

            gcodeFileStreamReader.Close();

            // Flushes the writer so all buffered text is in the memory stream before
            // WriteEncrypted copies it out and pads it.
            gcodeStreamWriter.Flush();

            // Write out adjusted gcode to encrypted output file
            GcodeFile.WriteEncrypted(gcodeMemoryStream, offsetBfbFilePath);

            // Tidy up
            gcodeStreamWriter.Close();
            gcodeMemoryStream.Close();

            try
            {
                // The source file is deleted only after the shifted copy has been written; if the
                // delete fails, both files remain.
                File.Delete(bfbFilePath);  // Remove the original file
            }
            catch
            { }

            return offsetBfbFilePath;
        }

        /// <summary>
        /// Aborts only a slice that is currently running. After OnBuildsComplete clears
        /// norlavexGcodeBuild, this call does nothing.
        /// </summary>
        public void KillBuildProcess()
        {
            // Does nothing between the end of the last build and the merge, or before
            // MultiMaterialBuild has run.
            if (norlavexGcodeBuild != null)
                norlavexGcodeBuild.AbortBuild();
        }

        /// <summary>
        /// Receives the merged .bfbe path and the statistics that the merge returned.
        /// </summary>
        public delegate void MultiMaterialBuildCompleteEvent(string mergedFilePath, GcodeStatistics gcodeStatistics);
    }
}
