using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

using System.Globalization;



namespace Axon
{
	/// <summary>
	/// Merges the raft/support file and up to three part material files into one stream, ordered by
	/// layer Z. Each file's layers are stored per Z value and then interleaved.
	/// </summary>
	public class NORLAVEXGcodeMerge
	{
		private const string ScrambledBlowfishKey = "PLACEHOLDER_BLOWFISH_KEY";

		// File extensions.
		private const string BfbFileEncrypted = ".bfbe";

		private int raftSupportLayer;

		[DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void Blowfish(string key);

		[DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void BlowfishDecipher(byte[] data, int length);

		/// <summary>
		/// The footer sets all three extruder temperatures to 0 and then ends with M542.
		/// </summary>
		private string GcodeFooter = "M104 S0\r\nM204 S0\r\nM304 S0\r\nM542";
		
		private string StartRaft = null;
		private string EndRaft = null;
		private string StartSupport = null;
		private string EndSupport = null;
		private string StartMaterialAfirstLayer = null;
		private string StartMaterialA = null;
		private string EndMaterialA = null;
		private string StartMaterialBfirstLayer = null;
		private string StartMaterialB = null;
		private string EndMaterialB = null;
		private string StartMaterialCfirstLayer = null;
		private string StartMaterialC = null;
		private string EndMaterialC = null;

		/// <summary>
		/// en-GB makes '.' the decimal separator whatever the machine's culture is, for both
		/// parsing Z values and formatting M108 and temperature values.
		/// </summary>
		private readonly System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo("en-GB", false);

		// The following data structures store, for every layer height, the G-code text read from each of the generated G-code files.
		private Dictionary<float, StringBuilder> raftSupportLayers = new Dictionary<float, StringBuilder>(1000);
		private Dictionary<float, StringBuilder> material1Layers = new Dictionary<float, StringBuilder>(1000);
		private Dictionary<float, StringBuilder> material2Layers = new Dictionary<float, StringBuilder>(1000);
		private Dictionary<float, StringBuilder> material3Layers = new Dictionary<float, StringBuilder>(1000);

		private float layerThickness = 0;

		/// <summary>
		/// Group 1 runs from the last "Z" in the line up to the next whitespace. So "G1 X1 Y2 Z0.3
		/// F4200.0 E1.0" gives "0.3". If there is no whitespace after the Z value, the line does
		/// not match.
		/// </summary>
		private static Regex G1MatchRegex = new Regex(@"^G1.*Z(.*?)\s");

		public NORLAVEXGcodeMerge()
        {

        }

		/// <summary>
		/// bfbFilePath[0] is the raft/support file, [1] and [2] are part materials A and B, and [3]
		/// is material C or null. The returned statistics cover every line written, including the
		/// inserted macros and the footer.
		/// </summary>
		internal GcodeStatistics MergeGcodeFiles(BuildConfigData.PrinterConfig printerConfig, BuildConfigData.BuildStyleProfile buildStyleProfile, string[] bfbFilePath, string mergeFile)
		{
			GcodeStatistics gcodeStatistics = new GcodeStatistics();
			gcodeStatistics.SetMaterialParameters(printerConfig);

			// Macro for starting raft.
			List<string> StartRaftList = ProfileManager.GenerateMacroStartRaftMaterial(printerConfig, buildStyleProfile);
			StartRaft = string.Join("\r\n", StartRaftList.ToArray());
			// Macro for ending raft.
			List<string> EndRaftList = ProfileManager.GenerateMacroEndMaterial(printerConfig, buildStyleProfile.RaftMaterialProfile);
			EndRaft = string.Join("\r\n", EndRaftList.ToArray());
			// Macros for starting and ending support material.
			if (buildStyleProfile.SupportMaterialProfileName != "None")
			{
				List<string> StartSupportList =
					ProfileManager.GenerateMacroStartSupportMaterial(printerConfig, buildStyleProfile, false);
				// M108 takes the RPM times 10 with one decimal, so an RPM of 2.5 gives "M108
				// S25.0".
				StartSupportList.Add("M108 S" + (buildStyleProfile.SupportMaterialLayerThicknessProfile.Support_ExtruderRPM * 10.0f).ToString("F1", cultureInfo));
				StartSupport = string.Join("\r\n", StartSupportList.ToArray());
				List<string> EndSupportList = ProfileManager.GenerateMacroEndMaterial(printerConfig, buildStyleProfile.SupportMaterialProfile);
				EndSupport = string.Join("\r\n", EndSupportList.ToArray());
			}
			// Macros for starting and ending build material.

			// Material A.
			List<string> StartMaterialAfirstLayerList = ProfileManager.GenerateMacroStartPartMaterial(printerConfig, buildStyleProfile, 0, true); // true: first layer.
			// The same M108 value ends both the first-layer start macro and the normal start macro
			// for a material.
			StartMaterialAfirstLayerList.Add("M108 S" + (buildStyleProfile.PartMaterialLayerThicknessProfile(0).Part_Border_ExtruderRPM * 10.0f).ToString("F1", cultureInfo));
			StartMaterialAfirstLayer = string.Join("\r\n", StartMaterialAfirstLayerList.ToArray());
			List<string> StartMaterialAList = ProfileManager.GenerateMacroStartPartMaterial(printerConfig, buildStyleProfile, 0, false); // false: another layer other than first layer.
			StartMaterialAList.Add("M108 S" + (buildStyleProfile.PartMaterialLayerThicknessProfile(0).Part_Border_ExtruderRPM * 10.0f).ToString("F1", cultureInfo));
			StartMaterialA = string.Join("\r\n", StartMaterialAList.ToArray());
			List<string> EndMaterialAList = ProfileManager.GenerateMacroEndMaterial(printerConfig, buildStyleProfile.PartMaterialProfile(0));
			EndMaterialA = string.Join("\r\n", EndMaterialAList.ToArray());

			// Material B.
			List<string> StartMaterialBfirstLayerList = ProfileManager.GenerateMacroStartPartMaterial(printerConfig, buildStyleProfile, 1, true);// true: first layer.
			StartMaterialBfirstLayerList.Add("M108 S" + (buildStyleProfile.PartMaterialLayerThicknessProfile(1).Part_Border_ExtruderRPM * 10.0f).ToString("F1", cultureInfo));
			StartMaterialBfirstLayer = string.Join("\r\n", StartMaterialBfirstLayerList.ToArray());
			List<string> StartMaterialBList = ProfileManager.GenerateMacroStartPartMaterial(printerConfig, buildStyleProfile, 1, false);// false: another layer other than first layer.
			StartMaterialBList.Add("M108 S" + (buildStyleProfile.PartMaterialLayerThicknessProfile(1).Part_Border_ExtruderRPM * 10.0f).ToString("F1", cultureInfo));
			StartMaterialB = string.Join("\r\n", StartMaterialBList.ToArray());
			List<string> EndMaterialBList = ProfileManager.GenerateMacroEndMaterial(printerConfig, buildStyleProfile.PartMaterialProfile(1));
			EndMaterialB = string.Join("\r\n", EndMaterialBList.ToArray());

			// Material C.
			List<string> StartMaterialCfirstLayerList = ProfileManager.GenerateMacroStartPartMaterial(printerConfig, buildStyleProfile, 2, true); // true: first layer.
			StartMaterialCfirstLayerList.Add("M108 S" + (buildStyleProfile.PartMaterialLayerThicknessProfile(2).Part_Border_ExtruderRPM * 10.0f).ToString("F1", cultureInfo));
			StartMaterialCfirstLayer = string.Join("\r\n", StartMaterialCfirstLayerList.ToArray());
			List<string> StartMaterialCList = ProfileManager.GenerateMacroStartPartMaterial(printerConfig, buildStyleProfile, 2, false);// false: another layer other than first layer.
			StartMaterialCList.Add("M108 S" + (buildStyleProfile.PartMaterialLayerThicknessProfile(2).Part_Border_ExtruderRPM * 10.0f).ToString("F1", cultureInfo));
			StartMaterialC = string.Join("\r\n", StartMaterialCList.ToArray());
			List<string> EndMaterialCList = ProfileManager.GenerateMacroEndMaterial(printerConfig, buildStyleProfile.PartMaterialProfile(2));
			EndMaterialC = string.Join("\r\n", EndMaterialCList.ToArray());            


			// Read all the bfb files, return the Z for the raft layers are ended.
			float lastRaftLayerZ = ReadRaftSupportFile(bfbFilePath[0], raftSupportLayers);
			ReadMaterialFile(bfbFilePath[1], material1Layers, lastRaftLayerZ);
			ReadMaterialFile(bfbFilePath[2], material2Layers, lastRaftLayerZ);
			// Without a third file, material3Layers stays empty and its branches never run.
			if (bfbFilePath[3] != null)
				ReadMaterialFile(bfbFilePath[3], material3Layers, lastRaftLayerZ);

			// This counts how many times the support end macro is emitted during the merge.
			raftSupportLayer = 0;

			// Merge all bfb files.
			// We always overwrite the merge file.
			layerThickness = buildStyleProfile.LayerThickness;
			MemoryStream ms = new MemoryStream();
			// The whole output is built in memory and only written to disk in encrypted form.
			StreamWriter sw = new StreamWriter(ms); //  UTF-8 without BOM
			string lastMaterialUsed = string.Empty;
			bool firstLayer = false;
			// Each pass handles two layers, because zHeight also grows by layerThickness midway
			// through the body. The first layer is written as raft/support, A, B, C, and the
			// second in the reverse order. Layers are found by float key lookup, with zHeight and
			// the Z parsed from the files both rounded to three decimals, so a sum that drifts
			// still finds its layer. For example, a thickness of 0.3 gives the keys 0, 0.3, 0.6.
			for (float zHeight = 0; zHeight < 200.0f / layerThickness; zHeight = (float)Math.Round(zHeight + layerThickness, 3))
			{
				if (raftSupportLayers.ContainsKey(zHeight))
				{
					// Z 0 holds the whole raft block. It is written without any change macro, and
					// lastMaterialUsed becomes the raft name, so the next extruder change emits
					// EndRaft.
					if (zHeight != 0)
					{
						// Raft has to change extruder to support extruder, or from the support extruder to the raft extruder.
						if (lastMaterialUsed != buildStyleProfile.SupportMaterialProfileName)
							WriteChangeExtruder(sw, gcodeStatistics, zHeight, firstLayer, buildStyleProfile, lastMaterialUsed, buildStyleProfile.SupportMaterialProfileName);
						FileWrite(sw, gcodeStatistics, raftSupportLayers[zHeight].ToString()); // Write layer.
						lastMaterialUsed = buildStyleProfile.SupportMaterialProfileName;
					}
					else
					{
						FileWrite(sw, gcodeStatistics, raftSupportLayers[zHeight].ToString()); // Write layer.
						lastMaterialUsed = buildStyleProfile.RaftMaterialProfileName;
					}
				}
				if (material1Layers.ContainsKey(zHeight))
				{
					if (lastMaterialUsed != buildStyleProfile.PartMaterialProfileName[0])
						WriteChangeExtruder(sw, gcodeStatistics, zHeight, firstLayer, buildStyleProfile, lastMaterialUsed, buildStyleProfile.PartMaterialProfileName[0]);
					FileWrite(sw, gcodeStatistics, material1Layers[zHeight].ToString()); // Write layer.
					// The first-layer start macro may set a different temperature. Once that layer
					// is written, the normal part temperature is restored, but only when the two
					// temperatures differ.
					if (firstLayer && (buildStyleProfile.PartMaterialLayerThicknessProfile(0).Part_Temperature != ProfileManager.FirstLayerTemperature(buildStyleProfile, 0, ProfileManager.BuildComponent.Part)))
					{
						// We changed the temperature back for other layers. Write the change in merge file.
						FileWriteLine(sw, gcodeStatistics, RevertFirstLayerTemperature(printerConfig, buildStyleProfile, 0));
					}
					lastMaterialUsed = buildStyleProfile.PartMaterialProfileName[0];
				}
				if (material2Layers.ContainsKey(zHeight))
				{
					if (lastMaterialUsed != buildStyleProfile.PartMaterialProfileName[1])
						WriteChangeExtruder(sw, gcodeStatistics, zHeight, firstLayer, buildStyleProfile, lastMaterialUsed, buildStyleProfile.PartMaterialProfileName[1]);
					FileWrite(sw, gcodeStatistics, material2Layers[zHeight].ToString()); // Write layer.
					if (firstLayer && (buildStyleProfile.PartMaterialLayerThicknessProfile(1).Part_Temperature != ProfileManager.FirstLayerTemperature(buildStyleProfile, 1, ProfileManager.BuildComponent.Part)))
					{
						// We changed the temperature back for other layers. Write the change in merge file.
						FileWriteLine(sw, gcodeStatistics, "#Revert first layer temperature");
						FileWriteLine(sw, gcodeStatistics, RevertFirstLayerTemperature(printerConfig, buildStyleProfile, 1));
					}
					lastMaterialUsed = buildStyleProfile.PartMaterialProfileName[1];
				}
				if (material3Layers.ContainsKey(zHeight))
				{
					if (lastMaterialUsed != buildStyleProfile.PartMaterialProfileName[2])
						WriteChangeExtruder(sw, gcodeStatistics, zHeight, firstLayer, buildStyleProfile, lastMaterialUsed, buildStyleProfile.PartMaterialProfileName[2]);
					FileWrite(sw, gcodeStatistics, material3Layers[zHeight].ToString()); // Write layer.
					if (firstLayer && (buildStyleProfile.PartMaterialLayerThicknessProfile(2).Part_Temperature != ProfileManager.FirstLayerTemperature(buildStyleProfile, 2, ProfileManager.BuildComponent.Part)))
					{
						// We changed the temperature back for other layers. Write the change in merge file.
						FileWriteLine(sw, gcodeStatistics, "#Revert first layer temperature");
						FileWriteLine(sw, gcodeStatistics, RevertFirstLayerTemperature(printerConfig, buildStyleProfile, 2));
					}
					lastMaterialUsed = buildStyleProfile.PartMaterialProfileName[2];
				}

				if (firstLayer == true)
					firstLayer = false;

				// The layer after the raft's last Z counts as the first part layer. It gets the
				// first-layer start macros and the temperature revert. The flag is cleared again
				// after one layer.
				if (zHeight == lastRaftLayerZ)
					firstLayer = true;

				// This moves to the second layer of the pass. The for-increment then moves past
				// it.
				zHeight = (float)Math.Round(zHeight + layerThickness, 3);

				// On every second layer the materials are written in the opposite order, so the last extruder
				// used on one layer is the first one used on the next and needless extruder changes are avoided.
				if (material3Layers.ContainsKey(zHeight))
				{
					if (lastMaterialUsed != buildStyleProfile.PartMaterialProfileName[2])
						WriteChangeExtruder(sw, gcodeStatistics, zHeight, firstLayer, buildStyleProfile, lastMaterialUsed, buildStyleProfile.PartMaterialProfileName[2]);
					FileWrite(sw, gcodeStatistics, material3Layers[zHeight].ToString()); // Write layer.
					if (firstLayer && (buildStyleProfile.PartMaterialLayerThicknessProfile(2).Part_Temperature != ProfileManager.FirstLayerTemperature(buildStyleProfile, 2, ProfileManager.BuildComponent.Part)))
					{
						// We changed the temperature back for other layers. Write the change in merge file.
						FileWriteLine(sw, gcodeStatistics, "#Revert first layer temperature");
						FileWriteLine(sw, gcodeStatistics, RevertFirstLayerTemperature(printerConfig, buildStyleProfile, 2));
					}
					lastMaterialUsed = buildStyleProfile.PartMaterialProfileName[2];
				}
				if (material2Layers.ContainsKey(zHeight))
				{
					if (lastMaterialUsed != buildStyleProfile.PartMaterialProfileName[1])
						WriteChangeExtruder(sw, gcodeStatistics, zHeight, firstLayer, buildStyleProfile, lastMaterialUsed, buildStyleProfile.PartMaterialProfileName[1]);
					FileWrite(sw, gcodeStatistics, material2Layers[zHeight].ToString()); // Write layer.
					if (firstLayer && (buildStyleProfile.PartMaterialLayerThicknessProfile(1).Part_Temperature != ProfileManager.FirstLayerTemperature(buildStyleProfile, 1, ProfileManager.BuildComponent.Part)))
					{
						// We changed the temperature back for other layers. Write the change in merge file.
						FileWriteLine(sw, gcodeStatistics, "#Revert first layer temperature");
						FileWriteLine(sw, gcodeStatistics, RevertFirstLayerTemperature(printerConfig, buildStyleProfile, 1));
					}
					lastMaterialUsed = buildStyleProfile.PartMaterialProfileName[1];
				}
				if (material1Layers.ContainsKey(zHeight))
				{
					if (lastMaterialUsed != buildStyleProfile.PartMaterialProfileName[0])
						WriteChangeExtruder(sw, gcodeStatistics, zHeight, firstLayer, buildStyleProfile, lastMaterialUsed, buildStyleProfile.PartMaterialProfileName[0]);
					FileWrite(sw, gcodeStatistics, material1Layers[zHeight].ToString()); // Write layer.
					if (firstLayer && (buildStyleProfile.PartMaterialLayerThicknessProfile(0).Part_Temperature != ProfileManager.FirstLayerTemperature(buildStyleProfile, 0, ProfileManager.BuildComponent.Part)))
					{
						// We changed the temperature back for other layers. Write the change in merge file.
						FileWriteLine(sw, gcodeStatistics, "#Revert first layer temperature");
						FileWriteLine(sw, gcodeStatistics, RevertFirstLayerTemperature(printerConfig, buildStyleProfile, 0));
					}
					lastMaterialUsed = buildStyleProfile.PartMaterialProfileName[0];
				}
				if (raftSupportLayers.ContainsKey(zHeight))
				{
					if (lastMaterialUsed != buildStyleProfile.SupportMaterialProfileName)
						WriteChangeExtruder(sw, gcodeStatistics, zHeight, firstLayer, buildStyleProfile, lastMaterialUsed, buildStyleProfile.SupportMaterialProfileName);
					FileWrite(sw, gcodeStatistics, raftSupportLayers[zHeight].ToString()); // Write layer.
					lastMaterialUsed = buildStyleProfile.SupportMaterialProfileName;
				}
				if (firstLayer == true)
					firstLayer = false;

				if (zHeight == lastRaftLayerZ)
					firstLayer = true;
			}
			FileWriteLine(sw, gcodeStatistics, GcodeFooter);
			// The flush must come before encrypting. Otherwise text still buffered in the writer
			// would be missing from ms.
			sw.Flush();

			GcodeFile.WriteEncrypted(ms, mergeFile);
			sw.Close();
			ms.Close();
			return gcodeStatistics;
		}

		private string RevertFirstLayerTemperature(BuildConfigData.PrinterConfig printerConfig, BuildConfigData.BuildStyleProfile buildStyleProfile, int partMaterialIdx)
		{
			string output = string.Empty;

			// Macro to change temperature back to the original material temperature.
			if (buildStyleProfile.PartMaterialProfile(partMaterialIdx) != null)
			{
				// The temperature command depends on which printer extruder holds the material.
				// For example, extruder 2 at 210 gives "M204 S210 P1". If no extruder name
				// matches, the output is only the number followed by " P1".
				if (buildStyleProfile.PartMaterialProfile(partMaterialIdx).Name.CompareTo(printerConfig.Extruder1MaterialProfile.Name) == 0) // M104
					output = "M104 S";
				else if (buildStyleProfile.PartMaterialProfile(partMaterialIdx).Name.CompareTo(printerConfig.Extruder2MaterialProfile.Name) == 0) // M204
					output = "M204 S";
				else if (buildStyleProfile.PartMaterialProfile(partMaterialIdx).Name.CompareTo(printerConfig.Extruder3MaterialProfile.Name) == 0) // M304
					output = "M304 S";
			}

			return output + buildStyleProfile.PartMaterialLayerThicknessProfile(partMaterialIdx).Part_Temperature.ToString(cultureInfo) + " P1";
		}

		private void WriteChangeExtruder(StreamWriter mergeFileSW, GcodeStatistics gcodeStatistics, float zHeight, bool firstLayer, BuildConfigData.BuildStyleProfile buildStyleProfile, 
			string lastUsedMaterialName, string nextMaterialName)
		{
			FileWriteLine(mergeFileSW, gcodeStatistics, "## End " + lastUsedMaterialName + " ##");
			// The end macro is chosen by comparing names in this order: support, A, B, C, then
			// raft. If two roles share a profile name, the earlier match wins.
			if (lastUsedMaterialName == buildStyleProfile.SupportMaterialProfileName)
			{
				FileWriteLine(mergeFileSW, gcodeStatistics, EndSupport);
				// Only support end macros are counted here.
				raftSupportLayer++;
			}
			else if (lastUsedMaterialName == buildStyleProfile.PartMaterialProfileName[0])
				FileWriteLine(mergeFileSW, gcodeStatistics, EndMaterialA);
			else if (lastUsedMaterialName == buildStyleProfile.PartMaterialProfileName[1])
				FileWriteLine(mergeFileSW, gcodeStatistics, EndMaterialB);
			else if (lastUsedMaterialName == buildStyleProfile.PartMaterialProfileName[2])
				FileWriteLine(mergeFileSW, gcodeStatistics, EndMaterialC);
			else if (lastUsedMaterialName == buildStyleProfile.RaftMaterialProfileName)
				FileWriteLine(mergeFileSW, gcodeStatistics, EndRaft);

			FileWriteLine(mergeFileSW, gcodeStatistics, "## Start " + nextMaterialName + " ##");
			// Starting support adds no first-layer variant, because StartSupport has only one
			// form.
			if (nextMaterialName == buildStyleProfile.SupportMaterialProfileName)
				FileWriteLine(mergeFileSW, gcodeStatistics, StartSupport);
			else if (nextMaterialName == buildStyleProfile.PartMaterialProfileName[0])
			{
				// On the first part layer, the first-layer start macro is used in place of the
				// normal one.
				if (firstLayer == false)
					FileWriteLine(mergeFileSW, gcodeStatistics, StartMaterialA);
				else
					FileWriteLine(mergeFileSW, gcodeStatistics, StartMaterialAfirstLayer);
			}
			else if (nextMaterialName == buildStyleProfile.PartMaterialProfileName[1])
			{
				if (firstLayer == false)
					FileWriteLine(mergeFileSW, gcodeStatistics, StartMaterialB);
				else
					FileWriteLine(mergeFileSW, gcodeStatistics, StartMaterialBfirstLayer);
			}
			else if (nextMaterialName == buildStyleProfile.PartMaterialProfileName[2])
			{
				if (firstLayer == false)
					FileWriteLine(mergeFileSW, gcodeStatistics, StartMaterialC);
				else
					FileWriteLine(mergeFileSW, gcodeStatistics, StartMaterialCfirstLayer);
			}
		}

		/// <summary>
		/// This records whether the component being read in the raft/support file is the part
		/// (component 3) or raft/support (1 or 2). After the raft, only lines read while it is
		/// RaftSupport are kept.
		/// </summary>
		enum LastRaftSupportExtruder : int
		{
			Undefined,
			Part,
			RaftSupport
		}

		/// <summary>
		/// Reads the layers of the encrypted G-code raft support file and returns the Z at which the raft ends.
		/// </summary>
		private float ReadRaftSupportFile(string raftSupportFile, Dictionary<float, StringBuilder> raftSupportLayers)
		{
			// Every raft line up to "#End component: 1" goes into this single block under key 0.
			raftSupportLayers[0f] = new StringBuilder(); // default capacity 16.
            Match match;
			StreamReader sr = GcodeFile.OpenEncrypted(raftSupportFile);
            string line = sr.ReadLine();
			LastRaftSupportExtruder lastRaftSupportExtruder = LastRaftSupportExtruder.Undefined;
			// This holds the most recent Z parsed from any G1 line. At the end of the raft it
			// becomes the raft's last Z.
			float lastZ = 0;
			float lastRaftSupportLayerZ = 0;
			while (line != null)
			{
				match = G1MatchRegex.Match(line);
				if (match.Success)
					lastZ = (float)Math.Round(float.Parse(match.Groups[1].Value, cultureInfo), 3);
				// Only lines ending in exactly "F4200.0" are changed, so that line becomes
				// "...F30000.0".
				if (line.StartsWith("G1") && line.EndsWith("F4200.0"))
					line = line.Replace("F4200", "F30000"); // F30000 speeds up printing to maximum speed.
				else if (line.StartsWith("#End component: 3"))
					lastRaftSupportExtruder = LastRaftSupportExtruder.Part;
				else if (line.StartsWith("#Start component: 1") || line.StartsWith("#Start component: 2"))
					lastRaftSupportExtruder = LastRaftSupportExtruder.RaftSupport;

				// The end marker line is kept inside the raft block, because it is appended before
				// the check.
				raftSupportLayers[lastRaftSupportLayerZ].AppendLine(line);
				if (line.StartsWith("#End component: 1"))
				{
					// End of raft. All raft layers are kept in a single block.
					lastRaftSupportLayerZ = lastZ;
					// Reading stops here, so the support loop below continues from the line after
					// the marker.
					break;
				}
				line = sr.ReadLine();
			}

			// The remaining layers are support ones.
			float raftSupportLayerZ = 0;
			while (line != null)
			{
				if (line.StartsWith("#Start component: 3"))
					lastRaftSupportExtruder = LastRaftSupportExtruder.Part;
				else if (line.StartsWith("#Start component: 1") || line.StartsWith("#Start component: 2"))
					lastRaftSupportExtruder = LastRaftSupportExtruder.RaftSupport;
				else if (lastRaftSupportExtruder == LastRaftSupportExtruder.RaftSupport)
				{
					if (line.StartsWith("G1"))
					{
						if (line.EndsWith("F4200.0"))
							line = line.Replace("F4200", "F30000"); // F30000 speeds up printing to maximum speed.

						match = G1MatchRegex.Match(line);
						if (match.Success)
						{
							float newZ = (float)Math.Round(float.Parse(match.Groups[1].Value, cultureInfo), 3);

							// Support moves at or below the raft's last Z are dropped, because the
							// raft block already covers them.
							if (newZ > lastRaftSupportLayerZ)
							{
								// A Z that comes back after a different Z has been seen starts a
								// new StringBuilder. This replaces whatever was stored under that
								// Z before.
								if (newZ != raftSupportLayerZ)
								{
									raftSupportLayerZ = newZ;
									raftSupportLayers[newZ] = new StringBuilder();
								}
								raftSupportLayers[newZ].AppendLine(line);
							}
						}
					}
					else if (line.StartsWith("M101") || line.StartsWith("M201") || line.StartsWith("M301") || line.StartsWith("M103"))
					{
						// These lines are open/close extruder instructions.
						// They are written in the current layer: raftSupportLayerZ.
						if (raftSupportLayerZ > 0)
							raftSupportLayers[raftSupportLayerZ].AppendLine(line);
					}
				}
				line = sr.ReadLine();
			}
			sr.Close();

			return lastRaftSupportLayerZ;
		}

		/// <summary>
		/// Reads the layers of an encrypted material G-code file above the raft.
		/// </summary>
		private void ReadMaterialFile(string materialFile, Dictionary<float, StringBuilder> materialLayers, float lastRaftLayerZ)
		{
            Match match;
			float zHeight = 0;
			StreamReader sr = GcodeFile.OpenEncrypted(materialFile);
            string line = sr.ReadLine();
			while (line != null)
			{
				if (line.StartsWith("G1"))
				{
					if (line.EndsWith("F4200.0"))
						line = line.Replace("F4200", "F30000"); // F30000 speeds up printing to maximum speed.

					match = G1MatchRegex.Match(line);
					if (match.Success)
					{
						float newZ = (float)Math.Round(float.Parse(match.Groups[1].Value, cultureInfo), 3);
						// Part moves at or below the raft top are skipped, so part layers start
						// above the raft.
						if (newZ > lastRaftLayerZ)
						{
							if (newZ != zHeight)
							{
								zHeight = newZ;
								materialLayers[newZ] = new StringBuilder();
							}
							materialLayers[newZ].AppendLine(line);
						}
					}
				}
				else if (line.StartsWith("M101") || line.StartsWith("M201") || line.StartsWith("M301") || line.StartsWith("M103"))
				{
					// These lines are open/close extruder instructions.
					// They are written in the current layer: zHeight.
					if (zHeight > 0)
						materialLayers[zHeight].AppendLine(line);
				}
				else if (line.StartsWith("M108"))
				{
					// This instruction changes the extruder RPM.
					// It is written in the current layer: zHeight.
					if (zHeight > 0)
						materialLayers[zHeight].AppendLine(line);
				}
				else if (line.StartsWith("M551") || line.StartsWith("M552") || line.StartsWith("M553"))
				{
					// These instructions are written in the current layer: zHeight.
					if (zHeight > 0)
						materialLayers[zHeight].AppendLine(line);
				}
				line = sr.ReadLine();
			}
			sr.Close();
		}

		/// <summary>
		/// This is for single lines, such as macros and markers. Every written text also goes to
		/// the statistics.
		/// </summary>
		private void FileWriteLine(StreamWriter mergeFileSW, GcodeStatistics gcodeStatistics, string line)
		{
			mergeFileSW.WriteLine(line);
			gcodeStatistics.ProcessLine(line);
		}

		/// <summary>
		/// This is for layer blocks, which already end in newlines because they were built with
		/// AppendLine.
		/// </summary>
		private void FileWrite(StreamWriter mergeFileSW, GcodeStatistics gcodeStatistics, string line)
		{
			mergeFileSW.Write(line);
			gcodeStatistics.ProcessLine(line);
		}
	}
}
