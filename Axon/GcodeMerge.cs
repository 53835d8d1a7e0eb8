/*
 * Merges separately sliced G-code from a raft/support file and two part-material files into one
 * print file that switches extruders layer by layer. MergeGcodeFiles first builds start and end
 * macro strings for each material from the printer and build-style profiles. The read methods then
 * split each input into per-layer text kept in dictionaries keyed by float Z. A loop walks the Z
 * heights, writing each layer's text and inserting end/start macros through WriteChangeExtruder
 * whenever the material changes. Every write goes through FileWrite or FileWriteLine, so the
 * returned GcodeStatistics sees all output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Axon
{
    public class GcodeMerge
    {
        /// <summary>
        /// Z height of the raft interface: the readers drop G1 moves at or below it, and the merge
        /// loop uses first-layer macros and temperatures for the layer written right after reaching
        /// it.
        /// </summary>
        private const float RaftInterfaceLayerZ = 1.0f;
        /// <summary>
        /// Where the raft/support reader stands relative to support-layer tags: RaftSupport after
        /// "(&lt;supportLayer&gt;", Part after "(&lt;/supportLayer&gt;", Undefined before either is
        /// seen.
        /// </summary>
        private enum LastRaftSupportExtruder { Undefined, Part, RaftSupport };

        private int raftSupportLayer;  // Keeps track of which layer we're on in the raft support file.

        /// <summary>
        /// The merge file is overwritten. The macro fields are rebuilt on every call, but the layer
        /// dictionaries are only ever added to, so keys from an earlier call on the same instance
        /// remain.
        /// </summary>
        internal GcodeStatistics MergeGcodeFiles(PrinterConfig printerConfig, BuildStyleProfile buildStyleProfile, string raftSupportFile, string material1File, string material2File, string mergeFile)
        {
            // We write our numbers with a decimal point, independent of the user's culture.
            CultureInfo enGbCultureInfo = new CultureInfo("en-GB", false);  

            GcodeStatistics printstats = new GcodeStatistics();
            printstats.SetMaterialParameters(printerConfig);

            //
            // The below section generates our Gcode which enables automatic color switching. It does this by storing
            //  these Gcode commands in the strings that are initialized below.
            //

            #region Generate Gcode Commands For Automatic Color switching.

            #region generate start raft material gcode

            List<string> startingRaftMaterialGcode = ProfileManager.GenerateMacroStartRaftMaterial(printerConfig, buildStyleProfile);
            // Macro lines are joined with CRLF and no trailing newline; FileWriteLine adds the
            // final line break when the macro is written.
            StartRaft = string.Join("\r\n",startingRaftMaterialGcode);

            List<string> endingRaftMaterialGcode = ProfileManager.GenerateMacroEndMaterial(printerConfig, buildStyleProfile.RaftMaterialProfile);
            EndRaft = string.Join("\r\n", endingRaftMaterialGcode);

            // Support macros are built only when a support profile is chosen; with "None",
            // StartSupport and EndSupport keep their null initial value.
            if(buildStyleProfile.SupportMaterialProfileName != "None")
            {
                List<string> startingRaftSupportMaterialGcode = ProfileManager.GenerateMacroStartSupportMaterial(printerConfig, buildStyleProfile, false);
                // Appends a flowrate line computed as flowrate × speed multiplier × 10 to one
                // decimal, e.g. flowrate 2.5 and SpeedMultiplier[0] 1.2 give "M108 S30.0"; support
                // uses the first multiplier.
                startingRaftSupportMaterialGcode.Add("M108 S" + (buildStyleProfile.SupportMaterialLayerThicknessProfile.Flowrate * buildStyleProfile.SpeedMultiplier[0] * 10.0f).ToString("F1", enGbCultureInfo));
                StartSupport = string.Join("\r\n", startingRaftSupportMaterialGcode);

                List<string> endingRaftSupportMaterialGcode = ProfileManager.GenerateMacroEndMaterial(printerConfig, buildStyleProfile.SupportMaterialProfile);
                EndSupport = string.Join("\r\n", endingRaftSupportMaterialGcode);
            }

            // We only instantiate our start build strings for each extruder here.

            //STARTING PART A   *****************************
            List<string> startingMaterialAfirstLayerGcodeToSend = ProfileManager.GenerateMacroStartPartMaterial(printerConfig, buildStyleProfile, 0, true);  // Generate gcode for first layer


            // The first-layer and normal start macros for material A differ only in what
            // GenerateMacroStartPartMaterial returns for the first-layer flag; both end with the
            // same M108 line for index 0.
            startingMaterialAfirstLayerGcodeToSend.Add("M108 S" + (buildStyleProfile.PartMaterialLayerThicknessProfile(0).Flowrate * buildStyleProfile.SpeedMultiplier[0] * 10.0f).ToString("F1", enGbCultureInfo));
            StartMaterialAfirstLayer = string.Join("\r\n", startingMaterialAfirstLayerGcodeToSend);

            List<string> startingMaterialAgcodeToSend = ProfileManager.GenerateMacroStartPartMaterial(printerConfig, buildStyleProfile, 0, false);
            startingMaterialAgcodeToSend.Add("M108 S" + (buildStyleProfile.PartMaterialLayerThicknessProfile(0).Flowrate * buildStyleProfile.SpeedMultiplier[0] * 10.0f).ToString("F1", enGbCultureInfo));
            StartMaterialA = string.Join("\r\n", startingMaterialAgcodeToSend);

            //STARTING MATERIAL B    ****************************
            List<string> startingMaterialBfirstLayerGcodeToSend = ProfileManager.GenerateMacroStartPartMaterial(printerConfig, buildStyleProfile, 1, true);  // Generate gcode for first layer

            // Material B follows the same pattern with index 1 for the layer thickness profile and
            // SpeedMultiplier.
            startingMaterialBfirstLayerGcodeToSend.Add("M108 S" + (buildStyleProfile.PartMaterialLayerThicknessProfile(1).Flowrate * buildStyleProfile.SpeedMultiplier[1] * 10.0f).ToString("F1", enGbCultureInfo));
            StartMaterialBfirstLayer = string.Join("\r\n", startingMaterialBfirstLayerGcodeToSend);

            List<string> startingMaterialBgcodeToSend = ProfileManager.GenerateMacroStartPartMaterial(printerConfig, buildStyleProfile, 1, false);
            startingMaterialBgcodeToSend.Add("M108 S" + (buildStyleProfile.PartMaterialLayerThicknessProfile(1).Flowrate * buildStyleProfile.SpeedMultiplier[1] * 10.0f).ToString("F1", enGbCultureInfo));
            StartMaterialB = string.Join("\r\n", startingMaterialBgcodeToSend);

 
            // These sections specify our termination sequences for part A and B.
            List<string> endingPartMaterialAgcodeToSend = ProfileManager.GenerateMacroEndMaterial(printerConfig, buildStyleProfile.PartMaterialProfile(0));
            EndMaterialA = string.Join("\r\n", endingPartMaterialAgcodeToSend);

            List<string> endingPartMaterialBgcodeToSend = ProfileManager.GenerateMacroEndMaterial(printerConfig, buildStyleProfile.PartMaterialProfile(1));
            EndMaterialB = string.Join("\r\n", endingPartMaterialBgcodeToSend);



            #endregion
            #endregion generate  gcode for automatic color switching.
            #region FILE READ / WRITES.  These methods instantiate our read/write classes and begin the parsing process.

            // Read the raft support and two material files.
            bool useRaftSupportFile = (buildStyleProfile.RaftMaterialProfileName != "None" || buildStyleProfile.SupportMaterialProfileName != "None");
            // The raft/support file is read only when a raft or support profile is chosen;
            // otherwise raftSupportLayers keeps what it already holds, which for a new instance is
            // nothing, so only part layers are written.
            if (useRaftSupportFile) ReadRaftSupportFile(raftSupportFile, this.raftSupportLayers);
            ReadMaterialFile(material1File, this.material1Layers);
            ReadMaterialFile(material2File, this.material2Layers);

            // Merge the files.

            // Initialize our Streamwriter for outputting our text for color changing.
            StreamWriter sw = new StreamWriter(mergeFile, false);
            // Reset for each merge; WriteChangeExtruder increments it each time the support
            // material is ended.
            raftSupportLayer = 0;
            layerThickness = buildStyleProfile.LayerThickness;
            // Empty until the Z 0 raft block is written, then the profile name of whichever
            // material wrote last. Changes are decided by comparing names, so two materials
            // sharing a profile name are written back to back with no end/start pair.
            string lastMaterialUsedForExtrusion = string.Empty; // Let's us know what we should send commands from next. With this we know whether we need to change extruders or keep the same extruder.
            bool firstLayer = false;  // Flag that we're on the first layer of a print.
            // Each pass handles two layers, because the body adds layerThickness once more halfway
            // through. Layers are found by exact float key lookup, so a layer is written only when
            // the Z parsed from the file equals the accumulated value; with thickness 0.25 the
            // sums 0, 0.25, 0.5 and so on are exact. The bound is 200 divided by layerThickness,
            // e.g. 800 for 0.25.
            for (float zValueToWatch = 0f; zValueToWatch < (200f / layerThickness); zValueToWatch += layerThickness)
            {
                // Key 0 holds the whole raft section from ReadRaftSupportFile, so this branch both
                // starts the output and handles later support layers.
                if (raftSupportLayers.ContainsKey(zValueToWatch))
                {
                    if (zValueToWatch != 0) // We're after our raft layer.
                    {
                        if (lastMaterialUsedForExtrusion != buildStyleProfile.SupportMaterialProfileName) WriteChangeExtruder(sw, printstats, zValueToWatch, firstLayer, buildStyleProfile, lastMaterialUsedForExtrusion, buildStyleProfile.SupportMaterialProfileName);
                        FileWrite(sw, printstats, raftSupportLayers[zValueToWatch].ToString());
                        lastMaterialUsedForExtrusion = buildStyleProfile.SupportMaterialProfileName;
                    }
                    else // We're in the raft layer.  No need to call any EndExtrude commands, no current extruder...we haven't written anything yet! 
                    {
                        FileWrite(sw, printstats, raftSupportLayers[zValueToWatch].ToString());
                        // Recording the raft name means the first material written after it gets
                        // the raft end macro before its own start macro.
                        lastMaterialUsedForExtrusion = buildStyleProfile.RaftMaterialProfileName;
                    }
                }

                if(material1Layers.ContainsKey(zValueToWatch))
                {
                    // If our last material used for extrusion isn't the same one we're now trying to write, we need need to issue the cancel extrusion and writing header
                    // commands.
                    if(lastMaterialUsedForExtrusion != buildStyleProfile.PartMaterialProfileName[0]) WriteChangeExtruder(sw, printstats, zValueToWatch, firstLayer, buildStyleProfile, lastMaterialUsedForExtrusion, buildStyleProfile.PartMaterialProfileName[0]);
                    // Layer text already ends in line breaks from AppendLine, so FileWrite adds
                    // none.
                    FileWrite(sw, printstats, material1Layers[zValueToWatch].ToString());
                    
                    // On the first layer we revert the first layer temperature to the normal temperature of the material.
                    if(firstLayer && buildStyleProfile.PartMaterialLayerThicknessProfile(0).Temperature != ProfileManager.FirstLayerTemperature(buildStyleProfile, 0, ProfileManager.BuildComponent.Part)) FileWriteLine(sw, printstats, RevertFirstLayerTemperature(printerConfig, buildStyleProfile, 0));
                    lastMaterialUsedForExtrusion = buildStyleProfile.PartMaterialProfileName[0];
                }

                if(material2Layers.ContainsKey(zValueToWatch))
                {
                    if(lastMaterialUsedForExtrusion != buildStyleProfile.PartMaterialProfileName[1]) WriteChangeExtruder(sw, printstats, zValueToWatch, firstLayer, buildStyleProfile, lastMaterialUsedForExtrusion, buildStyleProfile.PartMaterialProfileName[1]);
                    FileWrite(sw, printstats, material2Layers[zValueToWatch].ToString());
                    // The revert line is written only on the first layer above the raft interface,
                    // and only if the layer thickness profile temperature differs from the
                    // first-layer temperature that ProfileManager reports.
                    if (firstLayer && buildStyleProfile.PartMaterialLayerThicknessProfile(1).Temperature != ProfileManager.FirstLayerTemperature(buildStyleProfile, 1, ProfileManager.BuildComponent.Part)) FileWriteLine(sw, printstats, RevertFirstLayerTemperature(printerConfig, buildStyleProfile, 1));
                    lastMaterialUsedForExtrusion = buildStyleProfile.PartMaterialProfileName[1];
                }

                // We just did second layer, toggle off the first layer command.
                if(firstLayer == true)
                {
                    // Clearing before the check below keeps firstLayer true for exactly one layer:
                    // it turns on after Z 1.0 is processed and off after the next layer.
                    firstLayer = false;
                }

                // We look at whether we're at the raft interface height.
                if(zValueToWatch == RaftInterfaceLayerZ)
                {
                    // Example with thickness 0.25: the first half of a pass reaches 1.0, so the
                    // second half at 1.25 uses the first-layer start macros and temperature
                    // revert.
                    firstLayer = true;
                }

                // This section here does the ping pong between extruders on subsequent layers.
                zValueToWatch += layerThickness;

                // The second layer runs the materials in reverse order (B, A, support), so the
                // extruder that ended one layer usually starts the next and no change is written
                // at that boundary.
                if (material2Layers.ContainsKey(zValueToWatch))
                {
                    if (lastMaterialUsedForExtrusion != buildStyleProfile.PartMaterialProfileName[1]) WriteChangeExtruder(sw, printstats, zValueToWatch, firstLayer, buildStyleProfile, lastMaterialUsedForExtrusion, buildStyleProfile.PartMaterialProfileName[1]);
                    FileWrite(sw, printstats, material2Layers[zValueToWatch].ToString());
                    if (firstLayer && buildStyleProfile.PartMaterialLayerThicknessProfile(1).Temperature != ProfileManager.FirstLayerTemperature(buildStyleProfile, 1, ProfileManager.BuildComponent.Part)) FileWriteLine(sw, printstats, RevertFirstLayerTemperature(printerConfig, buildStyleProfile, 1));
                    lastMaterialUsedForExtrusion = buildStyleProfile.PartMaterialProfileName[1];
                }

                if (material1Layers.ContainsKey(zValueToWatch))
                {
                    // If our last material used for extrusion isn't the same one we're now trying to write, we need need to issue the cancel extrusion and writing header
                    // commands.
                    if (lastMaterialUsedForExtrusion != buildStyleProfile.PartMaterialProfileName[0]) WriteChangeExtruder(sw, printstats, zValueToWatch, firstLayer, buildStyleProfile, lastMaterialUsedForExtrusion, buildStyleProfile.PartMaterialProfileName[0]);
                    FileWrite(sw, printstats, material1Layers[zValueToWatch].ToString());
                    if (firstLayer && buildStyleProfile.PartMaterialLayerThicknessProfile(0).Temperature != ProfileManager.FirstLayerTemperature(buildStyleProfile, 0, ProfileManager.BuildComponent.Part)) FileWriteLine(sw, printstats, RevertFirstLayerTemperature(printerConfig, buildStyleProfile, 0));
                    lastMaterialUsedForExtrusion = buildStyleProfile.PartMaterialProfileName[0];
                }

                // Support comes last here and first in the next pass, which completes the
                // ping-pong.
                if (raftSupportLayers.ContainsKey (zValueToWatch))
                {
                    if (lastMaterialUsedForExtrusion != buildStyleProfile.SupportMaterialProfileName) WriteChangeExtruder(sw, printstats,  zValueToWatch, firstLayer, buildStyleProfile, lastMaterialUsedForExtrusion, buildStyleProfile.SupportMaterialProfileName);
                    FileWrite(sw, printstats, raftSupportLayers[zValueToWatch].ToString());
                    lastMaterialUsedForExtrusion = buildStyleProfile.SupportMaterialProfileName;
                }

                // The below section of code toggles off our first layer handling.

                if (firstLayer == true)
                {
                    // Same one-layer lifetime as above, for when the second half of a pass was the
                    // first layer.
                    firstLayer = false;
                }

                // Toggle our flag for second layer.
                if (zValueToWatch == RaftInterfaceLayerZ)
                {
                    // Covers the case where 1.0 falls on the second half of a pass, so the first
                    // half of the next pass becomes the first layer.
                    firstLayer = true;
                }

            }
            // The footer sets to 0 the temperatures addressed by the same M104, M204 and M304
            // commands used in RevertFirstLayerTemperature, then ends with M542.
            FileWriteLine(sw, printstats, GcodeFooter);  // Write our termination GCode to our file.
            // Closing flushes the buffered writer, so the merge file is complete only after this
            // runs.
            sw.Close();  // Close our file to save changes.



            #endregion
            return printstats;
        }

        /// <summary>
        /// Builds the line that restores a part material's normal temperature. The prefix depends
        /// on which extruder's configured material profile has the same name, checked for extruders
        /// 1, 2 and 3 in that order: a match on extruder 2 with temperature 230 gives "M204 S230
        /// P1". With no match or no profile the prefix stays empty, and the result is just the
        /// temperature followed by " P1".
        /// </summary>
        private string RevertFirstLayerTemperature(PrinterConfig printerConfig, BuildStyleProfile buildStyleProfile, int partMaterialIdx)
        {
            string revertCommand = string.Empty;
            if (buildStyleProfile.PartMaterialProfile(partMaterialIdx) != null)
            {
                if (buildStyleProfile.PartMaterialProfile(partMaterialIdx).Name.CompareTo (printerConfig.Extruder1MaterialProfile.Name) == 0)  // String matches material 1
                {
                    revertCommand = "M104 S";
                }
                else if (buildStyleProfile.PartMaterialProfile(partMaterialIdx).Name.CompareTo(printerConfig.Extruder2MaterialProfile.Name) == 0)  // String matches material 2
                {
                    revertCommand = "M204 S";
                }
                else if (buildStyleProfile.PartMaterialProfile(partMaterialIdx).Name.CompareTo(printerConfig.Extruder3MaterialProfile.Name) == 0)  // String matches part material 3
                {
                    revertCommand = "M304 S";
                }
            }
            return revertCommand + buildStyleProfile.PartMaterialLayerThicknessProfile(partMaterialIdx).Temperature.ToString(new CultureInfo("en-GB", false)) + " P1";
        }

        /// <summary>
        /// Writes a switch between materials: a "## End" marker and the last material's end macro,
        /// then a "## Start" marker and the next material's start macro. Names are compared against
        /// support, part A, part B and raft in that order, and the first match wins; a name that
        /// matches none gets only the marker. Part start macros use their first-layer variants
        /// while firstLayer is set.
        /// </summary>
        private void WriteChangeExtruder(StreamWriter mergeFileSW, GcodeStatistics gcodeStatistics, float zHeight, bool firstLayer, BuildStyleProfile buildStyleProfile, string lastUsedMaterialName, string nextMaterialName)
        {
            FileWriteLine(mergeFileSW, gcodeStatistics, "## End " + lastUsedMaterialName + " ##");

            // Here we check the last material used in extrusion.  If we printed a raft support, we need to increment our raftSupportLayer.
            if (lastUsedMaterialName == buildStyleProfile.SupportMaterialProfileName)
            {
                FileWriteLine(mergeFileSW, gcodeStatistics, this.EndSupport);
                ++this.raftSupportLayer;  // Increment our raft layer.
            }
            else if (lastUsedMaterialName == buildStyleProfile.PartMaterialProfileName[0]) FileWriteLine(mergeFileSW, gcodeStatistics, EndMaterialA);
            else if (lastUsedMaterialName == buildStyleProfile.PartMaterialProfileName[1]) FileWriteLine(mergeFileSW, gcodeStatistics, EndMaterialB);
            else if (lastUsedMaterialName == buildStyleProfile.RaftMaterialProfileName) FileWriteLine(mergeFileSW, gcodeStatistics, EndRaft);

            FileWriteLine(mergeFileSW, gcodeStatistics, "## Start " + nextMaterialName + " ##");
            if (nextMaterialName == buildStyleProfile.SupportMaterialProfileName) FileWriteLine(mergeFileSW, gcodeStatistics, this.StartSupport);
            else if (nextMaterialName == buildStyleProfile.PartMaterialProfileName[0])
            {
                if (firstLayer == false) FileWriteLine(mergeFileSW, gcodeStatistics, this.StartMaterialA);
                else FileWriteLine(mergeFileSW, gcodeStatistics, this.StartMaterialAfirstLayer);
            }
            else if (nextMaterialName == buildStyleProfile.PartMaterialProfileName[1])
            {

                if (firstLayer == false)
                    FileWriteLine(mergeFileSW, gcodeStatistics, this.StartMaterialB);
                else
                    FileWriteLine(mergeFileSW, gcodeStatistics, this.StartMaterialBfirstLayer);
            }
    
        }

        private string GcodeHeader = "M304 S150 P1\r\nM204 S150 P1\r\nM104 S150 P1";
        private string GcodeFooter = "M104 S0\r\nM204 S0\r\nM304 S0\r\nM542";
        /// <summary>
        /// Macro strings built by MergeGcodeFiles and written by WriteChangeExtruder; the support
        /// pair stays null when no support profile is chosen.
        /// </summary>
        private string StartRaft = null;
        private string EndRaft = null;
        private string StartSupport = null;
        private string EndSupport = null;
        private string StartMaterialAfirstLayer = null;
        private string StartMaterialA = null;  // Gcode commands, so to speak, for our machine start.
        private string EndMaterialA = null;
        private string StartMaterialBfirstLayer = null;
        private string StartMaterialB = null;
        private string EndMaterialB = null;

        // Control data structures
        private Dictionary<float, StringBuilder> raftSupportLayers = new Dictionary<float, StringBuilder>(1000);  // Gcode lines per layer height
        /// <summary>
        /// Filled by ReadMaterialFile from the first and second part files; the merge loop looks
        /// layers up by exact Z.
        /// </summary>
        private Dictionary<float, StringBuilder> material1Layers = new Dictionary<float, StringBuilder>(1000);
        private Dictionary<float, StringBuilder> material2Layers = new Dictionary<float, StringBuilder>(1000);

   

        /// <summary>
        /// Set from the build style at the start of each merge and used as the loop step.
        /// </summary>
        private float layerThickness = 0.0f;


        #region Utility from File REad / WRite Functions
        /// <summary>
        /// Captures the text after the last Z up to the last whitespace, so "G1 X1 Y2 Z1.5
        /// F30000.0" yields "1.5"; a G1 line with nothing after its Z value does not match and is
        /// dropped by the readers.
        /// </summary>
        private static Regex G1MatchRegex = new Regex(@"^G1.*Z(.*)\s");


        /// <summary>
        /// Reads the raft/support file in two phases. Every line up to and including the one
        /// starting "(&lt;raftLayerEnd" goes into the Z 0 entry, changed only by the feedrate
        /// rewrite. After that, only lines inside support-layer blocks are kept: G1 moves above Z
        /// 1.0 grouped by their Z, plus extruder on/off lines added to the current layer. If no
        /// raftLayerEnd line exists, the whole file lands in Z 0.
        /// </summary>
        private void ReadRaftSupportFile(string raftSupportFile, Dictionary<float, StringBuilder> raftSupportLayers)
        {
            // Replaces any earlier Z 0 entry, so the raft block is rebuilt on every read.
            raftSupportLayers[0f] = new StringBuilder();
            

            Match match;
            // Updated in the raft phase as well, so a support-layer tag opened before raftLayerEnd
            // still applies to the lines after it.
            LastRaftSupportExtruder lastRaftSupportExtruder = LastRaftSupportExtruder.Undefined;
            StreamReader gcodeFileStreamReader = new StreamReader(raftSupportFile);
            string rsfLine = gcodeFileStreamReader.ReadLine();

            while (rsfLine != null)
            {
                // G1 lines ending "F4200.0" get their feedrate rewritten, e.g. "... F4200.0"
                // becomes "... F30000.0"; support-layer tags are tracked here too.
                if (rsfLine.StartsWith("G1") && rsfLine.EndsWith("F4200.0")) rsfLine = rsfLine.Replace("F4200", "F30000");
                else if (rsfLine.StartsWith("(</supportLayer>")) lastRaftSupportExtruder = LastRaftSupportExtruder.Part;
                else if (rsfLine.StartsWith("(<supportLayer>")) lastRaftSupportExtruder = LastRaftSupportExtruder.RaftSupport;

                raftSupportLayers[0f].AppendLine(rsfLine);
                // The end marker is appended before the loop stops, and rsfLine still holds it
                // when the second phase starts; it matches no branch there and is skipped.
                if (rsfLine.StartsWith("(<raftLayerEnd"))
                {
                    break;
                }

                rsfLine = gcodeFileStreamReader.ReadLine();
            }

            float layerZ = 0f;  // Track information in subsequent layers, sometimes NON-RAFT EMBEDDED INTO RAFT LAYER.
            while (rsfLine != null)
            {
                if (rsfLine.StartsWith("(</supportLayer>")) lastRaftSupportExtruder = LastRaftSupportExtruder.Part;
                else if (rsfLine.StartsWith("(<supportLayer>")) lastRaftSupportExtruder = LastRaftSupportExtruder.RaftSupport;
                else if (lastRaftSupportExtruder == LastRaftSupportExtruder.RaftSupport)  // Subsequent data for existing layer.
                {
                    // Only lines inside a support-layer block reach here; the tag lines themselves
                    // and anything outside a block are not stored.
                    if (rsfLine.StartsWith("G1"))
                    {
                        if (rsfLine.EndsWith("F4200.0")) rsfLine = rsfLine.Replace("F4200", "F30000");
                        match = G1MatchRegex.Match(rsfLine);
                        if (match.Success)
                        {
                            float zCheck = float.Parse(match.Groups[1].Value, new CultureInfo("en-GB", false));
                            // Moves at or below Z 1.0 are skipped; the raft section is kept only
                            // under key 0.
                            if (zCheck > RaftInterfaceLayerZ)
                            {
                                // A Z that differs from the previous move's Z starts a new
                                // builder, replacing any entry already stored for that Z;
                                // consecutive moves at the same Z share one entry.
                                if (zCheck != layerZ)
                                {
                                    layerZ = zCheck;
                                    raftSupportLayers[zCheck] = new StringBuilder();
                                }
                                raftSupportLayers[zCheck].AppendLine(rsfLine);
                            }
                        }
                    }
                    else if (rsfLine.StartsWith("M101") || rsfLine.StartsWith("M201") || rsfLine.StartsWith("M301") || rsfLine.StartsWith("M103"))
                    {
                        // Extruder on/off lines go to the current layer only after a layer above Z
                        // 1.0 has started; earlier ones are dropped.
                        if (layerZ > 0f) raftSupportLayers[layerZ].AppendLine(rsfLine);
                    }
                }
                rsfLine = gcodeFileStreamReader.ReadLine();
            }

            gcodeFileStreamReader.Close();
        }

        /// <summary>
        /// Splits one part-material file into per-Z layers, as the second phase above does but
        /// without support-layer tags. G1 moves above Z 1.0 start or extend a layer, and extruder
        /// on/off (M101, M201, M301, M103), flowrate (M108) and M551 to M553 lines attach to the
        /// current layer. Any other line, and any of these before the first layer above Z 1.0, is
        /// dropped.
        /// </summary>
        private void ReadMaterialFile(string materialFile, Dictionary<float, StringBuilder> materialLayers)
        {
            Match match;
            float layerZ = 0f;
            StreamReader gcodeFileStreamReader = new StreamReader(materialFile);
            string mfLine = gcodeFileStreamReader.ReadLine();
            
            while (mfLine != null)
            {
                if (mfLine.StartsWith("G1"))
                {
                    // Same feedrate rewrite as the raft/support reader, done before matching so
                    // the stored line carries the new value.
                    if (mfLine.EndsWith("F4200.0")) mfLine = mfLine.Replace("F4200", "F30000");
                    match = G1MatchRegex.Match(mfLine);
                    if (match.Success)
                    {
                        float currentZvalue = float.Parse(match.Groups[1].Value, new CultureInfo("en-GB", false));
                        if (currentZvalue > RaftInterfaceLayerZ)
                        {
                            // Returning to an earlier Z after a different one replaces that Z's
                            // entry with a new builder.
                            if (currentZvalue != layerZ)
                            {
                                layerZ = currentZvalue;
                                materialLayers[currentZvalue] = new StringBuilder();
                            }
                            materialLayers[currentZvalue].AppendLine(mfLine);
                        }
                    }
                }
                else if (mfLine.StartsWith("M101") || mfLine.StartsWith("M201") || mfLine.StartsWith("M301") || mfLine.StartsWith("M103"))  // Motors.
                {
                    if (layerZ > 0f) materialLayers[layerZ].AppendLine(mfLine);
                }
                else if (mfLine.StartsWith("M108"))  // Actual flowrate value.
                {
                    if (layerZ > 0f) materialLayers[layerZ].AppendLine(mfLine);
                }

                else if (mfLine.StartsWith("M551") || mfLine.StartsWith("M552") || mfLine.StartsWith("M553"))
                {
                    if (layerZ > 0f) materialLayers[layerZ].AppendLine(mfLine);
                }

                mfLine = gcodeFileStreamReader.ReadLine();
            }

            gcodeFileStreamReader.Close();
        }

        /// <summary>
        /// Writes the string plus a line break and passes it to the statistics; used for macros and
        /// markers, which carry no trailing newline of their own.
        /// </summary>
        private void FileWriteLine(StreamWriter mergeFileSW, GcodeStatistics gcodeStatistics, string line)
        {
            mergeFileSW.WriteLine(line);
            gcodeStatistics.ProcessLine(line);
        }

        /// <summary>
        /// Writes without adding a line break; used for layer text, which already ends in one.
        /// </summary>
        private void FileWrite(StreamWriter mergeFileSW, GcodeStatistics gcodeStatistics, string line)
        {
            mergeFileSW.Write(line);
            gcodeStatistics.ProcessLine(line);
        }
        #endregion
    }
}
