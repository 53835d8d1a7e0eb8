/*
 * Rewrites a sliced G-code file into a new file for a multi-extruder printer. All lines are loaded
 * into a linked list. Speeds are scaled and the original M104 lines are disabled. The code then
 * walks the layer markers. Wherever a layer moves between raft, support and part, it inserts
 * material-change macros or fan commands. It also rewrites the M101 lines so they name the
 * extruder that holds each material. Lines are written range by range as each layer is settled.
 * Every written line updates a running Fletcher-style checksum, which is appended as the last
 * line. ProcessGcodeFile sets the macros, printerConfig and checksums that every other method
 * relies on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Globalization;


namespace Axon
{
    class SkeinforgeGcodeProcessor
    {
        /// <summary>
        /// Set at the start of each ProcessGcodeFile call. The header, raft, allocation and
        /// temperature-revert helpers all read it.
        /// </summary>
        private PrinterConfig printerConfig;
        /// <summary>
        /// These macro lists are rebuilt from the printer and build-style profiles at the start of
        /// each run and inserted line by line into the G-code list. The FirstLayer variants are
        /// used only while the first printed layer is being handled.
        /// </summary>
        List<string> MacroStartRaftMaterial = null;
        List<string> MacroEndRaftMaterial = null;
        List<string> MacroStartSupportMaterial = null;
        List<string> MacroStartSupportMaterialFirstLayer = null;
        List<string> MacroEndSupportMaterial = null;
        List<string> MacroStartPartMaterial = null;
        List<string> MacroStartPartMaterialFirstLayer = null;
        List<string> MacroEndPartMaterial = null;



        /// <summary>
        /// The two running sums of a Fletcher-16 checksum, each kept modulo 255.
        /// WriteGcodeHeaderInfo resets them, WriteFileLine advances them, and ProcessGcodeFile
        /// combines them at the end.
        /// </summary>
        ushort checksum1;
        ushort checksum2;

        /// <summary>
        /// Replaced with a fresh instance on every run. WriteNodesToOutputFile feeds it each G-code
        /// line it writes.
        /// </summary>
        GcodeStatistics _GcodeStatistics;
        internal GcodeStatistics GcodeStatistics
        {
            get { return _GcodeStatistics; }
            set { _GcodeStatistics = value; }
        }

        /// <summary>
        /// en-GB uses '.' as the decimal separator. Using it for both parsing and formatting keeps
        /// numbers like 1200.5 intact whatever the machine's culture.
        /// </summary>
        private static readonly CultureInfo cultureInfo = new CultureInfo("en-GB", false);

        /// <summary>
        /// Reads the G-code at outputFilePath, writes the processed result next to it with "_p"
        /// added, deletes the input and returns the new path. partMaterialIdx picks the part
        /// material profile and its speed multiplier.
        /// </summary>
        internal string ProcessGcodeFile(PrinterConfig printerConfig, BuildStyleProfile buildStyleProfile, int partMaterialIdx, string outputFilePath)
        {
            this.printerConfig = printerConfig;

            this.GcodeStatistics = new GcodeStatistics();
            // Material parameters are set before any line is written, because each written line is
            // passed to ProcessLine.
            this.GcodeStatistics.SetMaterialParameters(printerConfig);

            // generate extruder temp change macros, based on printer.cfg

            MacroStartRaftMaterial = ProfileManager.GenerateMacroStartRaftMaterial(printerConfig, buildStyleProfile);
            // Each run keeps three pairs of macros: a start and end macro for raft, for support
            // and for part. Support and part also get a first-layer start variant.
            MacroEndRaftMaterial = ProfileManager.GenerateMacroEndMaterial(printerConfig, buildStyleProfile.RaftMaterialProfile);

            MacroStartPartMaterial = ProfileManager.GenerateMacroStartPartMaterial(printerConfig, buildStyleProfile, partMaterialIdx, false);
            MacroStartPartMaterialFirstLayer = ProfileManager.GenerateMacroStartPartMaterial(printerConfig, buildStyleProfile, partMaterialIdx, true);
            MacroEndPartMaterial = ProfileManager.GenerateMacroEndMaterial(printerConfig, buildStyleProfile.PartMaterialProfile(partMaterialIdx));

            MacroStartSupportMaterial = ProfileManager.GenerateMacroStartSupportMaterial(printerConfig, buildStyleProfile, false);
            MacroStartSupportMaterialFirstLayer = ProfileManager.GenerateMacroStartSupportMaterial(printerConfig, buildStyleProfile, true);
            MacroEndSupportMaterial = ProfileManager.GenerateMacroEndMaterial(printerConfig, buildStyleProfile.SupportMaterialProfile);

            // Inserts "_p" six characters from the end. For example, "part.gcode" (length 10)
            // becomes "part_p.gcode".
            string newOutputFilePath = outputFilePath.Insert(outputFilePath.Length - 6, "_p"); // Save new model file

            LinkedList<string> rlGcodeFileLines = LoadGcodeFile(outputFilePath);

            // Runs before any macro is inserted, so the speed scaling and the "~" prefix touch
            // only lines from the sliced file.
            PreProcessGcode(buildStyleProfile,partMaterialIdx, rlGcodeFileLines.First);

            // open the output file
            StreamWriter gcodeFileSW = null;
            try
            {
                gcodeFileSW = new StreamWriter(newOutputFilePath, false);
            }
            catch (Exception ex)
            {
                // Any failure to create the output is rethrown as an ApplicationException with the
                // original as its inner exception.
                throw new ApplicationException("Error openening output Gcode file", ex);
            }

            // Resets the checksum sums, so the final checksum covers the header and every line up
            // to the checksum line.
            WriteGcodeHeaderInfo(gcodeFileSW);
            
            // Written through WriteFileLine directly, so it counts toward the checksum but not
            // toward GcodeStatistics.
            WriteFileLine(gcodeFileSW, "M227 P3200 S3200");

            LinkedListNode<String> nodeLayerStart = null;
            LinkedListNode<String> nodeLayerEnd = null;


            ProfileManager.BuildComponent buildComponent;

            if (buildStyleProfile.RaftMaterialProfileName != "None")
            {
                // Start processing raft
                LinkedListNode<String> nodeCursor;

                // A raft is expected to end at a "(<raftLayerEnd>" marker. Searching for layers
                // from that marker skips the raft's own layers.
                nodeCursor = FindNextNode(rlGcodeFileLines.First, "(<raftLayerEnd>"); // End of raft


                nodeLayerStart = FindNextNode(nodeCursor, "(<layer>"); // First layer after raft
                nodeLayerEnd = FindNextNode(nodeCursor, "(</layer>"); // First layer after raft

                // Raft macros and extruder changes must be in the list before the raft lines are
                // written, because writing reads straight from the list.
                ProcessRaftLayers(buildStyleProfile, rlGcodeFileLines.First, nodeCursor);
                // Writes from the first line through the raftLayerEnd marker itself. Lines between
                // that marker and the first layer marker are not written.
                WriteNodesToOutputFile(gcodeFileSW, rlGcodeFileLines.First, nodeCursor);
                buildComponent = ProfileManager.BuildComponent.Raft;
            }
            else
            {
                nodeLayerStart = FindNextNode(rlGcodeFileLines.First, "(<layer>"); // First layer 
                nodeLayerEnd = FindNextNode(rlGcodeFileLines.First, "(</layer>"); // First layer 
                // With no raft, everything before the first layer marker is written as the
                // preamble.
                WriteNodesToOutputFile(gcodeFileSW, rlGcodeFileLines.First, nodeLayerStart.Previous);
                // Undefined tells ChangeBuildComponent that no material has been started yet, so
                // it inserts only the first-layer start macros.
                buildComponent = ProfileManager.BuildComponent.Undefined;
            }

            bool firstLayer = true;


            bool material_to_be_swapped;
            
            // buildComponent tracks which material the extruder setup currently serves, carried
            // from layer to layer. Each layer's transition is decided against it.
            while (nodeLayerStart != null && nodeLayerEnd != null)
            {
                // True when the layer has G1 moves outside any nestedRing, which the code treats
                // as support (or raft) in that layer. The call also rewrites the layer's M101
                // lines.
                material_to_be_swapped = ApplyMaterialExtruderAllocation(buildStyleProfile, partMaterialIdx, nodeLayerStart, nodeLayerEnd );
            

                if (material_to_be_swapped)
                {

                    // A layer with support is started in support material first.
                    if (buildComponent == ProfileManager.BuildComponent.Raft || buildComponent == ProfileManager.BuildComponent.Undefined)
                    {
                        ChangeBuildComponent(buildStyleProfile, partMaterialIdx, nodeLayerStart, nodeLayerEnd, firstLayer, buildComponent, ProfileManager.BuildComponent.Support);
                        buildComponent = ProfileManager.BuildComponent.Support;
                    }

                    if (buildComponent == ProfileManager.BuildComponent.Support)
                    {
                        // After the support part of the layer, switch to part at the first
                        // nestedRing, if the layer has one.
                        if (FindNextNode(nodeLayerStart, nodeLayerEnd, "(<nestedRing>") != null)
                        {
                                // need to switch to part material material
                                ChangeBuildComponent(buildStyleProfile, partMaterialIdx, nodeLayerStart, nodeLayerEnd, firstLayer, buildComponent, ProfileManager.BuildComponent.Part);
                                buildComponent = ProfileManager.BuildComponent.Part;
                        }
                    }
                    else if (buildComponent == ProfileManager.BuildComponent.Part)
                    {
                            // need to switch to support material
                            ChangeBuildComponent(buildStyleProfile,  partMaterialIdx , nodeLayerStart, nodeLayerEnd, firstLayer, ProfileManager.BuildComponent.Part, ProfileManager.BuildComponent.Support);

                        // Entering in part material, the layer is reordered so the part rings
                        // print first, then the inserted change macros, then the support. Example:
                        // start, S, ring, P, macros, end becomes start, ring, P, macros, S, end.
                        // The layer then ends in support, ready for the next layer's support
                        // without another change.
                        SwitchSupportAndPart(nodeLayerStart, nodeLayerEnd); // Swap support and part serctions
                        buildComponent = ProfileManager.BuildComponent.Support;

                    }
                }
                else
                {

                    // No support in this layer, so any earlier component switches to part. A layer
                    // that is already Part gets no change.
                    if (buildComponent == ProfileManager.BuildComponent.Support)
                    {
                        ChangeBuildComponent(buildStyleProfile,  partMaterialIdx , nodeLayerStart, nodeLayerEnd, firstLayer, ProfileManager.BuildComponent.Support, ProfileManager.BuildComponent.Part);
                    }
                    else if (buildComponent == ProfileManager.BuildComponent.Raft || buildComponent == ProfileManager.BuildComponent.Undefined)
                    {
                        ChangeBuildComponent(buildStyleProfile,  partMaterialIdx , nodeLayerStart, nodeLayerEnd, firstLayer, buildComponent, ProfileManager.BuildComponent.Part);
                    }
                    buildComponent = ProfileManager.BuildComponent.Part;
                }

                // Writes the layer inclusively from its start marker to its end marker. Lines
                // between one layer's end and the next layer's start are not written, except the
                // M108 line handled below.
                WriteNodesToOutputFile(gcodeFileSW, nodeLayerStart, nodeLayerEnd);

                if (firstLayer)
                {
                    // Only after the first layer, a single line following the layer end is kept if
                    // it is an M108.
                    if (nodeLayerEnd.Next.Value.StartsWith("M108"))
                        WriteNodesToOutputFile(gcodeFileSW, nodeLayerEnd.Next, nodeLayerEnd.Next); // Not sure but it seems its the extruder speed setting
                    firstLayer = false;
                }

                nodeLayerStart = FindNextNode(nodeLayerEnd, "(<layer>"); // Find next layer

                // When no further layer marker exists, nodeLayerEnd keeps the last layer's end,
                // which the tail write below starts from.
                if (nodeLayerStart != null)
                    nodeLayerEnd = FindNextNode(nodeLayerStart, "(</layer>"); // Find end of next layer
            }

            // Writes everything after the last layer end, through the end of the list (a null end
            // node).
            WriteNodesToOutputFile(gcodeFileSW, nodeLayerEnd.Next, null); // Write from end of last layer to end of file


            // checksum2 forms the high byte and checksum1 the low byte. For example, sums of 212
            // and 143 give 0xD48F, written as "D48F".
            ushort newChecksum = (ushort)((checksum2 << 8) | checksum1);
            WriteFileLine(gcodeFileSW, "^Checksum:" + newChecksum.ToString("X4"));

            // The writer is closed before the input is deleted. The checksum line itself is not
            // covered by the value it carries.
            gcodeFileSW.Close();

            if (File.Exists(outputFilePath)) // Remove the old file
            {
                try
                {
                    // A failed delete is ignored. The new file is still returned, and the input
                    // stays on disk.
                    File.Delete(outputFilePath);
                }
                catch
                {
                }
            }

      
            return newOutputFilePath;
        }

        /// <summary>
        /// Inserts lines into the current layer for one component transition. Six from/to pairs are
        /// handled; any other pair adds nothing. Lines go before the first nestedRing, before the
        /// layer end marker, or just after the layer start marker, depending on the case. Each case
        /// inserts either full macros or, for the same material, only a fan command.
        /// </summary>
        private void ChangeBuildComponent(BuildStyleProfile buildStyleProfile, int partMaterialIdx, LinkedListNode<String> layerStartNode, LinkedListNode<String> layerEndNode, bool firstLayer, ProfileManager.BuildComponent fromBuildComponent, ProfileManager.BuildComponent toBuildComponent)
        {
            if (fromBuildComponent == ProfileManager.BuildComponent.Support && toBuildComponent == ProfileManager.BuildComponent.Part)
            {
                // Macros are needed if the two materials differ. On the first layer they are also
                // needed when the support and part first-layer temperatures differ, even for the
                // same material.
                if (buildStyleProfile.SupportMaterialProfile.Name != buildStyleProfile.PartMaterialProfile(partMaterialIdx).Name || (firstLayer && (ProfileManager.FirstLayerTemperature(buildStyleProfile, 0, ProfileManager.BuildComponent.Support)) != ProfileManager.FirstLayerTemperature(buildStyleProfile, partMaterialIdx, ProfileManager.BuildComponent.Part)))
                {   // need to changes temperatures.... maybe but only if the first part layer setting is different from the support material
                    LinkedListNode<String> supportRingNode;

                    supportRingNode = FindNextNode(layerStartNode, layerEndNode, "(<nestedRing>");

                    if (supportRingNode != null)  // Do nothing for a raft, support layers of first part layer
                    {

                        // AddBefore against a fixed node keeps each macro's lines in their
                        // original order, with the end macro ahead of the start macro.
                        foreach (String MacroLine in MacroEndSupportMaterial)
                        {
                            supportRingNode.List.AddBefore(supportRingNode, MacroLine);
                        }

                        // The first layer uses the first-layer start macro.
                        if (firstLayer == false)
                        {
                            foreach (String MacroLine in MacroStartPartMaterial)
                            {
                                supportRingNode.List.AddBefore(supportRingNode, MacroLine);
                            }
                        }
                        else
                        {
                            foreach (String MacroLine in MacroStartPartMaterialFirstLayer)
                            {
                                supportRingNode.List.AddBefore(supportRingNode, MacroLine);
                            }
                        }
                    }
                }
                else
                {
                    // do fans instead.
                    if (buildStyleProfile.SupportMaterialProfile.SupportFanOn == false &&
                        buildStyleProfile.PartMaterialProfile(partMaterialIdx).PartFanOn == true)
                    {
                        // For the same material, only the fan state changes: M106 turns the fan on
                        // and M107 turns it off when the two profiles disagree. A matching setting
                        // inserts nothing.
                        layerEndNode.List.AddBefore(layerEndNode, "M106");
                    }
                    else if (buildStyleProfile.SupportMaterialProfile.SupportFanOn == true &&
                        buildStyleProfile.PartMaterialProfile(partMaterialIdx).PartFanOn == false)
                    {
                        layerEndNode.List.AddBefore(layerEndNode, "M107");
                    }
                }

                // On the first layer, if the part's normal layer temperature differs from its
                // first-layer temperature, a temperature command is added at the layer end to
                // restore the normal value.
                float firstLayerTemp = ProfileManager.FirstLayerTemperature(buildStyleProfile, partMaterialIdx, ProfileManager.BuildComponent.Part);
                if (firstLayer &&
                    (buildStyleProfile.PartMaterialLayerThicknessProfile(partMaterialIdx).Temperature != firstLayerTemp)) // put temeperarures back at end of layer
                {
                    RevertFirstLayerTemperature(buildStyleProfile, partMaterialIdx, layerEndNode);
                }
            }
            else if (fromBuildComponent == ProfileManager.BuildComponent.Part && toBuildComponent == ProfileManager.BuildComponent.Support)
            {
                // Part-to-support changes are inserted before the layer end marker.
                // SwitchSupportAndPart then moves them between the part rings and the support.
                if (buildStyleProfile.PartMaterialProfile(partMaterialIdx).Name != buildStyleProfile.SupportMaterialProfile.Name)
                {
                    if (layerEndNode != null)  // Do nothing for a raft, part layer
                    {
                        foreach (String MacroLine in MacroEndPartMaterial)
                        {
                            layerEndNode.List.AddBefore(layerEndNode, MacroLine);
                        }

                        foreach (String MacroLine in MacroStartSupportMaterial)
                        {
                            layerEndNode.List.AddBefore(layerEndNode, MacroLine);
                        }
                    }
                }
                else
                {
                    // do fans instead.
                    if (buildStyleProfile.PartMaterialProfile(partMaterialIdx).PartFanOn == false &&
                        buildStyleProfile.SupportMaterialProfile.SupportFanOn == true)
                    {
                        layerEndNode.List.AddBefore(layerEndNode, "M106");
                    }
                    else if (buildStyleProfile.PartMaterialProfile(partMaterialIdx).PartFanOn == true &&
                        buildStyleProfile.SupportMaterialProfile.SupportFanOn == false)
                    {
                        layerEndNode.List.AddBefore(layerEndNode, "M107");
                    }
                }
            }
            else if (fromBuildComponent == ProfileManager.BuildComponent.Raft && toBuildComponent == ProfileManager.BuildComponent.Support)
            {
                // Raft-to-support compares profile names. On the first layer it also compares the
                // raft temperature with the support's first-layer temperature.
                if (buildStyleProfile.RaftMaterialProfileName != buildStyleProfile.SupportMaterialProfileName || 
                    (firstLayer && buildStyleProfile.RaftMaterialProfile.RaftTemperature != ProfileManager.FirstLayerTemperature(buildStyleProfile, 0, ProfileManager.BuildComponent.Support)))
                {
                    foreach (String MacroLine in MacroEndRaftMaterial)
                    {
                        // AddAfter returns the new node. Moving layerStartNode onto it makes the
                        // next line go after this one, so the macro lines keep their order.
                        layerStartNode = layerStartNode.List.AddAfter(layerStartNode, MacroLine);
                    }
                    if (firstLayer == false)
                    {
                        foreach (String MacroLine in MacroStartSupportMaterial)
                        {
                            layerStartNode = layerStartNode.List.AddAfter(layerStartNode, MacroLine);
                        }
                    }
                    else
                    {
                        foreach (String MacroLine in MacroStartSupportMaterialFirstLayer)
                        {
                            layerStartNode = layerStartNode.List.AddAfter(layerStartNode, MacroLine);
                        }
                    }
                }
                else
                {
                    // do fans instead.

                    if (buildStyleProfile.SupportMaterialProfile.SupportFanOn == true)
                        layerStartNode.List.AddAfter(layerStartNode, "M106");
                }

            }
            else if (fromBuildComponent == ProfileManager.BuildComponent.Raft && toBuildComponent == ProfileManager.BuildComponent.Part)
            {

                
                // Raft-to-part uses the same chaining after the layer start as the raft-to-support
                // case.
                float firstLayerTemp = ProfileManager.FirstLayerTemperature(buildStyleProfile, partMaterialIdx, ProfileManager.BuildComponent.Part);
                if (buildStyleProfile.RaftMaterialProfile.Name != buildStyleProfile.PartMaterialProfile(partMaterialIdx).Name ||
                    (firstLayer && buildStyleProfile.RaftMaterialProfile.RaftTemperature != firstLayerTemp))
                {
                    foreach (String MacroLine in MacroEndRaftMaterial)
                    {
                        layerStartNode = layerStartNode.List.AddAfter(layerStartNode, MacroLine);
                    }
                    if (firstLayer == false)
                    {
                        foreach (String MacroLine in MacroStartPartMaterial)
                        {
                            layerStartNode = layerStartNode.List.AddAfter(layerStartNode, MacroLine);
                        }
                    }
                    else
                    {
                        foreach (String MacroLine in MacroStartPartMaterialFirstLayer)
                        {
                            layerStartNode = layerStartNode.List.AddAfter(layerStartNode, MacroLine);
                        }
                    }
                }
                else
                {
                    // do fans instead.
                    if (buildStyleProfile.PartMaterialProfile(partMaterialIdx).PartFanOn == true)
                        layerStartNode.List.AddAfter(layerStartNode, "M106");
                }
                // Unlike the support-to-part case, this check does not test firstLayer.
                if (buildStyleProfile.PartMaterialLayerThicknessProfile(partMaterialIdx).Temperature != firstLayerTemp)
                {
                    RevertFirstLayerTemperature(buildStyleProfile, partMaterialIdx, layerEndNode);
                }

            }
            else if (fromBuildComponent == ProfileManager.BuildComponent.Undefined && toBuildComponent == ProfileManager.BuildComponent.Support)
            { // first layer with no raft
                // With no raft, the first layer starts with the support first-layer macro right
                // after the layer start marker.
                foreach (String MacroLine in MacroStartSupportMaterialFirstLayer)
                {
                    layerStartNode = layerStartNode.List.AddAfter(layerStartNode, MacroLine);
                }
            }
            else if (fromBuildComponent == ProfileManager.BuildComponent.Undefined && toBuildComponent == ProfileManager.BuildComponent.Part)
            { // first layer with no raft

                // With no raft, the first layer starts with the part first-layer macro. The normal
                // temperature is restored at the layer end when it differs.
                foreach (String MacroLine in MacroStartPartMaterialFirstLayer)
                {
                    layerStartNode = layerStartNode.List.AddAfter(layerStartNode, MacroLine);
                }
                if (buildStyleProfile.PartMaterialLayerThicknessProfile(partMaterialIdx).Temperature !=  ProfileManager.FirstLayerTemperature(buildStyleProfile, partMaterialIdx, ProfileManager.BuildComponent.Part))
                {
                    RevertFirstLayerTemperature(buildStyleProfile, partMaterialIdx, layerEndNode);
                }
            }
        }


        /// <summary>
        /// Inserts, before the layer end marker, a temperature command for the extruder holding the
        /// part material. The value is the part layer-thickness profile's temperature, with P1
        /// appended.
        /// </summary>
        private void RevertFirstLayerTemperature(BuildStyleProfile buildStyleProfile, int partMaterialIdx, LinkedListNode<String> layerEndNode)
        {
            ProfileManager.Extruder extruder = ProfileManager.GetExtruderFromMaterial(printerConfig, buildStyleProfile.PartMaterialProfile(partMaterialIdx));
            string mcode = "M104 S";
            // The extruder picks the code: M104 for E1, M204 for E2, M304 for E3. For example, E2
            // at 215 gives "M204 S215 P1".
            if (extruder == ProfileManager.Extruder.E2) mcode = "M204 S";
            else if (extruder == ProfileManager.Extruder.E3) mcode = "M304 S";
            layerEndNode.List.AddBefore(layerEndNode, mcode + buildStyleProfile.PartMaterialLayerThicknessProfile(partMaterialIdx).Temperature.ToString(cultureInfo) + " P1");
        }


        private void WriteGcodeHeaderInfo(StreamWriter gcodeFileSW)
        {
            // Resetting here makes the header the start of the checksummed data. This must run
            // before any other WriteFileLine call in a run.
            checksum1 = 0;
            checksum2 = 0;

            WriteFileLine(gcodeFileSW, "^Axon version: 2.1.0");
            WriteFileLine(gcodeFileSW, "^Checksum: YES");
            WriteFileLine(gcodeFileSW, "^Time: 1234");
            WriteFileLine(gcodeFileSW, "^Ex1: " + ProfileManager.GetMaterialNameFromExtruder(printerConfig, ProfileManager.Extruder.E1));
            WriteFileLine(gcodeFileSW, "^Ex2: " + ProfileManager.GetMaterialNameFromExtruder(printerConfig, ProfileManager.Extruder.E2));
            WriteFileLine(gcodeFileSW, "^Ex3: " + ProfileManager.GetMaterialNameFromExtruder(printerConfig, ProfileManager.Extruder.E3));

        }


       /// <summary>
       /// Inserts the raft start macro before the first layer marker. Between that layer and the
       /// raftLayerEnd marker, it also rewrites each M101 line for the raft material's extruder and
       /// returns that extruder.
       /// </summary>
       private ProfileManager.Extruder ProcessRaftLayers(BuildStyleProfile buildStyleProfile,  LinkedListNode<String> startNode,  LinkedListNode<String> raftLayerEndNode)
        {
            // These null checks only log. Execution continues afterwards.
            if (buildStyleProfile == null)
                DiagsLog.WriteLine("ERROR: buildStyleProfile null");
                

            if (startNode == null)
                DiagsLog.WriteLine("ERROR: startNode null");

            if (raftLayerEndNode == null)
                DiagsLog.WriteLine("ERROR: raftLayerEndNode null");
            

            LinkedListNode<String> nodeLayerStart;
            nodeLayerStart = FindNextNode(startNode, "(<layer>");

            foreach (String macroLine in MacroStartRaftMaterial)
                nodeLayerStart.List.AddBefore(nodeLayerStart, macroLine);

            ProfileManager.Extruder extruder = ProfileManager.GetExtruderFromMaterial(this.printerConfig, buildStyleProfile.RaftMaterialProfile);

            // With E1, the M101 lines are left as they are. With another extruder, they are
            // renamed.
            if (extruder != ProfileManager.Extruder.E1)
            {
                LinkedListNode<String> nodeChangeTool;
                nodeChangeTool = nodeLayerStart;

                while (nodeChangeTool != null && nodeChangeTool != raftLayerEndNode)
                {
                    // The enum value is formatted in decimal. For example, a value of 2 turns M101
                    // into M201.
                    if (nodeChangeTool.Value.StartsWith("M101"))
                        nodeChangeTool.Value = "M" + extruder.ToString("d") + "01";

                    nodeChangeTool = nodeChangeTool.Next;
                }
            }

            return extruder;
        }
             

        /// <summary>
        /// Walks one layer, from its start marker up to (not including) its end marker. M101 lines
        /// outside nestedRings get the support extruder, and those inside get the part extruder.
        /// Reports whether any G1 move occurs outside a nestedRing.
        /// </summary>
        private bool ApplyMaterialExtruderAllocation(BuildStyleProfile buildStyleProfile, int partMaterialIdx, LinkedListNode<String> layerStartNode, LinkedListNode<String> layerEndNode)
        // returns true if raft only or raft and support.
        {

            // The current nestedRing nesting depth. Depth 0 means the line is outside every ring.
            int loopState = 0;
            bool raft = false;

            ProfileManager.Extruder supportMaterialExtruder = ProfileManager.GetExtruderFromMaterial(printerConfig, buildStyleProfile.SupportMaterialProfile);
            ProfileManager.Extruder partMaterialExtruder = ProfileManager.GetExtruderFromMaterial(printerConfig, buildStyleProfile.PartMaterialProfile(partMaterialIdx));

            LinkedListNode<String> nodeChangeTool = layerStartNode;

            while (nodeChangeTool != null && nodeChangeTool != layerEndNode)
            {

                // The layer start marker itself is at depth 0 but does not start with G1, so only
                // real moves count.
                if (nodeChangeTool.Value.StartsWith("G1") && loopState == 0)
                    raft = true;

                else if (nodeChangeTool.Value.StartsWith("M101"))
                {
                    if (loopState == 0)
                    {
                        if (ProfileManager.Extruder.E1 != supportMaterialExtruder)
                            nodeChangeTool.Value = "M" + supportMaterialExtruder.ToString("d") + "01";
                    }
                    else if (loopState != 0)
                    {

                        if (ProfileManager.Extruder.E1 != partMaterialExtruder)
                            nodeChangeTool.Value = "M" + partMaterialExtruder.ToString("d") + "01";
                    }
                }

                else if (nodeChangeTool.Value.StartsWith("(<nestedRing>"))
                {
                    // Opening and closing ring markers raise and lower the depth. Nested rings
                    // keep the depth above 0 until every ring closes.
                    loopState++;
                }
                else if (nodeChangeTool.Value.StartsWith("(</nestedRing>"))
                {
                    loopState--;
                }


                nodeChangeTool = nodeChangeTool.Next;
            }

            return (raft);
        }

        /// <summary>
        /// Moves the lines from the first nestedRing up to the layer end ahead of the lines that
        /// precede that ring, by overwriting node values in place. The node count never changes.
        /// Returns the rebuilt sequence, or null if the layer has no nestedRing.
        /// </summary>
        private List<String>  SwitchSupportAndPart(LinkedListNode<String> layerStartNode, LinkedListNode<String> layerEndNode)
        {
            List<String> supportNodeList = null;
            List<String> raftNodeList = new List<String>(100);

            // Collects the lines between the layer start and the first nestedRing. These are the
            // support lines that will be moved behind the rings.
            LinkedListNode<String> nodeCursor = layerStartNode.Next;

            // Put raft nodes into a list
            while (nodeCursor != null && !nodeCursor.Value.StartsWith("(<nestedRing>") && nodeCursor != layerEndNode)
            {
                raftNodeList.Add(nodeCursor.Value);
                nodeCursor = nodeCursor.Next;

            }
            // The cursor reached the layer end, so there is no ring and the layer is left
            // unchanged.
            if (nodeCursor != layerEndNode)
            {
                supportNodeList = new List<string>(100);

                // Slot 0 holds the start marker so indices line up with nodes. The overwrite below
                // starts at index 1, the first node after the start.
                supportNodeList.Add(layerStartNode.Value);

                while (nodeCursor != layerEndNode)
                {
                    supportNodeList.Add(nodeCursor.Value);
                    nodeCursor = nodeCursor.Next;
                }

                // Reverse, add the raft to the support

                supportNodeList.AddRange(raftNodeList);

                supportNodeList.Add(layerEndNode.Value);

                // Replace the whole layer with the alternative order

                int j = 1;
                nodeCursor = layerStartNode.Next;
                while (nodeCursor != layerEndNode)
                {
                    // The list has two extra entries, one for each marker, so the interior nodes
                    // take exactly the entries between them.
                    nodeCursor.Value = supportNodeList[j++];
                    nodeCursor = nodeCursor.Next;
                }
            }
            else
                supportNodeList = null;

            return (supportNodeList);
        }

        private LinkedList<string> LoadGcodeFile(string filePath)
        {
            LinkedList<string> rlGcodeFileLines = null;
            StreamReader gcodeFileSR = null;

            // open input file
            try
            {
                // Only IOException is wrapped here. Other exceptions from opening the file pass
                // through unchanged.
                gcodeFileSR = new StreamReader(filePath);
            }
            catch (IOException ex)
            {
                throw new ApplicationException("Error opening input Gcode file", ex);
            }

            // read the input file into a structure for processing
            rlGcodeFileLines = new LinkedList<string>();

            // Reads every line into memory. An empty file gives an empty list.
            string line = gcodeFileSR.ReadLine();
            while (line != null)
            {
                rlGcodeFileLines.AddLast(line);
                line = gcodeFileSR.ReadLine();
            }

            gcodeFileSR.Close();

            return (rlGcodeFileLines);
        }

        /// <summary>
        /// Writes nodes from layerStartNode through layerEndNode inclusive, or to the list's end
        /// when layerEndNode is null or never reached. Each written line also goes to
        /// GcodeStatistics.
        /// </summary>
        private void WriteNodesToOutputFile(StreamWriter gcodeFileSW, LinkedListNode<String> layerStartNode, LinkedListNode<String> layerEndNode)
        {
            // process the input file structure
            LinkedListNode<String> nodeCursor = layerStartNode;

            try
            {
                while (nodeCursor != null)
                {
                    // Lines starting with "(" are dropped, except the raft-end, supportLayer and
                    // nestedRing markers, which are kept. Layer markers are therefore not written.
                    if (!nodeCursor.Value.StartsWith("(") ||
                        nodeCursor.Value.StartsWith("(<raftLayerEnd>") ||
                        nodeCursor.Value.StartsWith("(<supportLayer>") ||
                        nodeCursor.Value.StartsWith("(</supportLayer>") ||
                        nodeCursor.Value.StartsWith("(<nestedRing>") ||
                        nodeCursor.Value.StartsWith("(</nestedRing>"))
                    {

                        WriteFileLine(gcodeFileSW, nodeCursor.Value);

                        // while outputting the lines to a file we also gather statistics
                        GcodeStatistics.ProcessLine(nodeCursor.Value);
                    }

                    // The end node is checked after it is written, which makes the range
                    // inclusive.
                    if (nodeCursor == layerEndNode)
                    {
                        break;
                    }
                    nodeCursor = nodeCursor.Next;
                }

            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error writing output file", ex);
            }
        }

        /// <summary>
        /// With no end node, the search runs to the end of the list.
        /// </summary>
        private LinkedListNode<string> FindNextNode(LinkedListNode<string> layerStartNode, string value)
        {
            return (FindNextNode(layerStartNode, null, value));
        }


        /// <summary>
        /// Returns the first node from startNode onward whose value starts with the given text,
        /// stopping before endNode. Returns null if none is found; for example, startNode equal to
        /// endNode gives null at once.
        /// </summary>
        private LinkedListNode<string> FindNextNode(LinkedListNode<string> startNode, LinkedListNode<string> endNode, string value)
        {
            LinkedListNode<string> node = startNode;

            while (node != endNode)
                if (node.Value.StartsWith(value))
                    break;
                else
                    node = node.Next;

            if (node == endNode)
                node = null;

            return node;
        }



        /// <summary>
        /// Runs once over the whole list. Speed changes apply only after the raftLayerEnd marker,
        /// so raft lines keep their speeds. M104 lines are marked wherever they appear.
        /// </summary>
        private void PreProcessGcode(BuildStyleProfile buildStyleProfile, int partMaterialIdx, LinkedListNode<string> startNode)
        {
            LinkedListNode<String> nodeCursor = startNode;
            bool afterRaft = false;
            while (nodeCursor != null)
            {
                if (afterRaft == true && nodeCursor.Value.StartsWith("G1"))
                {
                    // Keeps everything up to and including "F" and scales the number after it. For
                    // example, "G1 X5 F1200" with a multiplier of 1.5 becomes "G1 X5 F1800.0".
                    string value = nodeCursor.Value.Remove(nodeCursor.Value.IndexOf("F") + 1);
                    float speed = float.Parse(nodeCursor.Value.Substring(nodeCursor.Value.IndexOf("F") + 1), cultureInfo);

                    // Feed rates above 15000 are left unscaled.
                    if (speed <= 15000)
                   nodeCursor.Value = value + (speed * buildStyleProfile.SpeedMultiplier[partMaterialIdx]).ToString("F1", cultureInfo); // Infill speed multiplier

                }
                else if (afterRaft == true && nodeCursor.Value.StartsWith("M108"))
                {
                    // Assumes the "M108 S" prefix, so the number starts at character 6. For
                    // example, "M108 S210" with 0.5 becomes "M108 S105.0".
                    float extruderSpeed = float.Parse(nodeCursor.Value.Substring(6), cultureInfo);
                    nodeCursor.Value = "M108 S" + (extruderSpeed * buildStyleProfile.SpeedMultiplier[partMaterialIdx]).ToString("F1", cultureInfo);
                }
                else if (nodeCursor.Value.StartsWith("M104"))
                {
                    // The "~" prefix stops the line from starting with "M104". The line is still
                    // written, because it does not start with "(".
                    nodeCursor.Value = "~" + nodeCursor.Value;
                }
                else if (nodeCursor.Value.StartsWith("(<raftLayerEnd>"))
                    afterRaft = true;
                     
                nodeCursor = nodeCursor.Next;
            }
        }



        /// <summary>
        /// Writes one line and folds its ASCII bytes into the Fletcher-16 sums. For example, "G1"
        /// alone from zero sums gives checksum1 71 then 120, and checksum2 71 then 191.
        /// </summary>
        private void WriteFileLine(StreamWriter gcodeFileSW, string line)
        {
            gcodeFileSW.WriteLine(line);

            byte[] values = Encoding.ASCII.GetBytes(line);
            foreach (byte value in values)
            {
                checksum1 = (ushort)((checksum1 + value) % 255);
                checksum2 = (ushort)((checksum2 + checksum1) % 255);
            }

            // The CR and LF bytes are counted as well. Continuing the example, 13 gives sums 133
            // and 69, and 10 gives 143 and 212.
            checksum1 = (ushort)((checksum1 + 13) % 255); // Add bytes for CR and LF on line ending
            checksum2 = (ushort)((checksum2 + checksum1) % 255);
            checksum1 = (ushort)((checksum1 + 10) % 255);
            checksum2 = (ushort)((checksum2 + checksum1) % 255);
        }
    }
}
