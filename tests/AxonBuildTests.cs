/*
 * Each test writes binary STL boxes into its own TestEnv folder, starts a build or a verify that
 * reports through callbacks, and waits on a ManualResetEvent with a timeout before checking the
 * files left on disk. The static constructor runs first: it puts the Python launcher in place,
 * points SYSTEMDRIVE at it and initialises the profiles the tests load. Style gives a test the
 * Default build style with its raft and part materials set. Between them the tests check the
 * processed build file's macros and checksum, the layer order of a multi-material merge, the
 * slicer profile written from a build style, STL verification, a build that replaces another,
 * failed builds and the Z offset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Axon;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Axon's builds through the slicer stand-in (craft.py beside the program, in the default
    /// Settings.SkeinforgeFolder), and its 3D verify through the verify stand-in. USERPROFILE and
    /// SYSTEMDRIVE are temporary folders; the Python.exe under SYSTEMDRIVE is a launcher for
    /// python3 written here. Run apart from AxonTests, since both load the same profile files.
    /// </summary>
    [Collection("Axon")]
    public class AxonBuildTests
    {
        /// <summary>
        /// Runs once, before the first test of the class.
        /// </summary>
        static AxonBuildTests()
        {
            string systemDrive = TestEnv.Dir("systemdrive");
            string python = Path.Combine(systemDrive, "Python27", "Python.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(python));
            // Windows' Python reads the backslashes in the script path as separators.
            File.WriteAllText(python, "#!/bin/sh\nexec python3 \"$(printf %s \"$1\" | tr '\\\\' /)\" \"$2\"\n");
            // The launcher is made executable, and the call waits for chmod to finish before any
            // build can start it.
            Process.Start("chmod", "+x \"" + python + "\"").WaitForExit();
            // Set before the profiles are initialised and before any build starts.
            Environment.SetEnvironmentVariable("SYSTEMDRIVE", systemDrive);
            ProfileManager.InitialiseProfiles();
        }

        /// <summary>
        /// Writes a binary STL box, leaving out its last facets when asked.
        /// </summary>
        static string WriteBox(string path, float x0, float x1, float z1, int facets = 12)
        {
            // The eight corners of the box, running from x0 to x1 in X, 0 to 10 in Y and 0 to z1
            // in Z.
            float[][] v = { new[] { x0, 0, 0 }, new[] { x1, 0, 0 }, new[] { x1, 10, 0 }, new[] { x0, 10, 0 },
                            new[] { x0, 0, z1 }, new[] { x1, 0, z1 }, new[] { x1, 10, z1 }, new[] { x0, 10, z1 } };
            // Twelve triangles of three corner indices each, two for every face. With 11 facets
            // the last triangle (3, 4, 7) on the x0 face is left out, which leaves a hole.
            int[] corners = { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7 };
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                // The file is an 80-byte zero header, the facet count, then 50 bytes per facet: a
                // zero normal, three corners of three floats, and a two-byte attribute. Twelve
                // facets give 84 + 600 = 684 bytes.
                writer.Write(new byte[80]);
                writer.Write((uint)facets);
                for (int i = 0; i < facets * 3; i++)
                {
                    if (i % 3 == 0) writer.Write(new byte[12]);
                    foreach (float value in v[corners[i]]) writer.Write(value);
                    if (i % 3 == 2) writer.Write((ushort)0);
                }
            }
            return path;
        }

        static BuildStyleProfile Style(string raft, string partA, string partB)
        {
            // Only the raft and the two part material names differ from the Default profile.
            BuildStyleProfile style = ProfileManager.LoadBuildStyleProfile("Default");
            style.RaftMaterialProfileName = raft;
            style.PartMaterialProfileName[0] = partA;
            style.PartMaterialProfileName[1] = partB;
            return style;
        }

        [Fact]
        public void SingleMaterialBuildEndsInAVerifiedBuildFile()
        {
            PrinterConfig printerConfig = PrinterConfig.Load();
            BuildStyleProfile style = Style("ABS white", "PLA white", "PLA white");
            string stl = WriteBox(Path.Combine(TestEnv.Dir("single"), "part.stl"), 0, 10, 2);
            List<string> progress = new List<string>();
            string exported = null;
            ManualResetEvent ended = new ManualResetEvent(false);

            // The slicer profile is written for part material index 0 under the dynamic name
            // before the build that uses that name starts.
            ProfileManager.InitialiseSkeinforgeProfile(style, 0, AxonDataTypes.DynamicSkeinforgeProfileName);
            new SkeinforgeGcodeBuild().BuildSkeinforgeGcode(stl, AxonDataTypes.DynamicSkeinforgeProfileName,
                line => { lock (progress) progress.Add(line); }, path => { exported = path; ended.Set(); });
            // A build that never reports fails the test after 60 seconds instead of hanging it.
            Assert.True(ended.WaitOne(60000));
            // The progress lines must include the message that names the exported path passed to
            // the callback.
            Assert.Contains("The exported file is saved as " + exported, progress);

            // The exported G-code is processed for part material index 0, and the result keeps its
            // name with _p.gcode at the end.
            string gcodePath = new SkeinforgeGcodeProcessor().ProcessGcodeFile(printerConfig, style, 0, exported);
            Assert.EndsWith("part_export_p.gcode", gcodePath);
            Axon.Tests.VerifySolmelorGcode(gcodePath);

            string[] lines = File.ReadAllLines(gcodePath);
            // The ABS raft on extruder 1 ends, then the PLA part starts on extruder 2 at the first
            // layer's temperature over an ABS raft and goes back to its own after that layer.
            foreach (string macroLine in new[] { "#EndMaterial", "M561 P9600 S900", "M104 S170", "#StartPartMaterialA", "M204 S260", "M552 P57600 S600", "M204 S195 P1" })
                Assert.Contains(macroLine, lines);
            // Exactly eight lines consist of the bare M201 command.
            Assert.Equal(8, lines.Count(line => line == "M201"));

            // Two running sums modulo 255, the second adding up the first, over every line but the
            // last with a CRLF ending on each line.
            ushort sum1 = 0, sum2 = 0;
            foreach (string line in lines.Take(lines.Length - 1))
                foreach (byte value in Encoding.ASCII.GetBytes(line + "\r\n"))
                {
                    sum1 = (ushort)((sum1 + value) % 255);
                    sum2 = (ushort)((sum2 + sum1) % 255);
                }
            // The last line holds sum2 in the high byte and sum1 in the low byte as four hex
            // digits. A file holding only "A" would give sum1 = sum2 = 65, which is 4141.
            Assert.Equal("^Checksum:" + ((sum2 << 8) | sum1).ToString("X4"), lines.Last());
        }

        [Fact]
        public void SameMaterialRaftGoesBackToTheLayerTemperatureAfterTheFirstLayer()
        {
            // Raft and part in one material, whose raft and first-layer temperatures (260) are the
            // same and whose layer temperature is 250.
            MaterialProfile material = MaterialProfile.Load("ABS white");
            // The copy is saved under a new name, so the file of the material it came from is left
            // as it is.
            material.Name = "ABS cooler";
            // Returns null if the material has no 0.25 mm entry, and the Default style builds at
            // 0.25 mm.
            material.GetMaterialLayerThicknessProfile(0.25f).Temperature = 250f;
            material.Save();
            PrinterConfig printerConfig = PrinterConfig.Load();
            // Extruder 1 is given the new material, which the raft and both part materials now
            // name.
            printerConfig.Extruder1MaterialProfile = material;
            BuildStyleProfile style = Style("ABS cooler", "ABS cooler", "ABS cooler");
            string stl = WriteBox(Path.Combine(TestEnv.Dir("same"), "part.stl"), 0, 10, 2);
            string exported = null;
            ManualResetEvent ended = new ManualResetEvent(false);

            ProfileManager.InitialiseSkeinforgeProfile(style, 0, AxonDataTypes.DynamicSkeinforgeProfileName);
            new SkeinforgeGcodeBuild().BuildSkeinforgeGcode(stl, AxonDataTypes.DynamicSkeinforgeProfileName, line => { }, path => { exported = path; ended.Set(); });
            Assert.True(ended.WaitOne(60000));

            // The first layer above the raft ends with the layer temperature.
            string[] lines = File.ReadAllLines(new SkeinforgeGcodeProcessor().ProcessGcodeFile(printerConfig, style, 0, exported));
            // Takes the lines from the first one containing Z1.250 up to the first containing
            // Z1.500. The only M104 among them must be the layer temperature.
            Assert.Equal(new[] { "M104 S250 P1" }, lines.SkipWhile(line => !line.Contains("Z1.250")).TakeWhile(line => !line.Contains("Z1.500")).Where(line => line.StartsWith("M104")));
        }

        [Fact]
        public void MultiMaterialBuildInterleavesTheMaterialsByZ()
        {
            BuildStyleProfile style = Style("ABS white", "ABS white", "PLA white");
            string dir = TestEnv.Dir("multi");
            string merged = null;
            ManualResetEvent completed = new ManualResetEvent(false);

            // Material B's model sits 0.5 mm (two layers) above the combined model's base.
            new MultiMaterialBuilder().MultiMaterialBuild(PrinterConfig.Load(), style,
                WriteBox(Path.Combine(dir, "combined.stl"), 0, 10, 2), 0,
                WriteBox(Path.Combine(dir, "a.stl"), 0, 5, 2), 0,
                WriteBox(Path.Combine(dir, "b.stl"), 5, 10, 1.5f), 0.5,
                progress => { }, (path, statistics) => { merged = path; completed.Set(); });
            Assert.True(completed.WaitOne(120000));
            // The merged file is named after the combined model, with _mrg.solmelor in place of
            // .stl.
            Assert.Equal(Path.Combine(dir, "combined_mrg.solmelor"), merged);

            // After the raft each layer switches its extruder on once (M101 for A, M201 for B),
            // with rising Z: A from 1.25, B (offset) from 1.75, and an extruder change between
            // layers of different materials.
            List<string> layers = new List<string>();
            float z = 0;
            bool changed = false;
            // Reading starts at the raft end marker, so the raft's own moves are not counted.
            foreach (string line in File.ReadAllLines(merged).SkipWhile(line => !line.StartsWith("(<raftLayerEnd>")))
            {
                // A "## Start" line marks an extruder change. The flag records whether one has
                // come since the last on command.
                if (line.StartsWith("## Start")) changed = true;
                else if (line.StartsWith("G1 "))
                {
                    // The text after the first Z up to the next space is parsed, so each G1 line
                    // after the raft must carry a Z word.
                    float lineZ = float.Parse(line.Substring(line.IndexOf('Z') + 1).Split(' ')[0], CultureInfo.InvariantCulture);
                    // Z must never drop from one move to the next.
                    Assert.True(lineZ >= z, line);
                    z = lineZ;
                }
                else if (line == "M101" || line == "M201")
                {
                    // The label is the material letter and the current Z to two decimals. An M201
                    // at Z 1.75 gives "B1.75".
                    string layer = (line == "M101" ? "A" : "B") + z.ToString("F2", CultureInfo.InvariantCulture);
                    // A change marker must come exactly when the material letter differs from the
                    // previous layer's.
                    if (layers.Count > 0) Assert.Equal(layers.Last()[0] != layer[0], changed);
                    layers.Add(layer);
                    changed = false;
                }
            }
            // B's layers run two layers higher than its own model because of the offset. From 1.75
            // on, A and B share heights, and the order within a height alternates so that each
            // material comes twice in a row.
            Assert.Equal(new[] { "A1.25", "A1.50", "B1.75", "A1.75", "A2.00", "B2.00", "B2.25", "A2.25", "A2.50", "B2.50",
                                 "B2.75", "A2.75", "A3.00", "B3.00" }, layers);
        }

        [Theory]
        [InlineData("ABS white", false, AxonDataTypes.FillPattern.TypeA, "Line", "Base Layers (integer):\t1", "Operating Nozzle Lift over Layer Thickness (ratio):\t2.500", "Extra Shells on Alternating Solid Layer (layers):\t3", "Extra Shells on Base (layers):\t2")]
        [InlineData("None", true, AxonDataTypes.FillPattern.TypeB, "Grid Rectangular", "Interface Layers (integer):\t0", "Operating Nozzle Lift over Layer Thickness (ratio):\t0.5", "Extra Shells on Alternating Solid Layer (layers):\t0", "Extra Shells on Sparse Layer (layers):\t0")]
        [InlineData("ABS white", false, AxonDataTypes.FillPattern.TypeC, "Grid Hexagonal", "Interface Layers (integer):\t1", "Layer Height (mm):\t0.250", "Infill Solidity (ratio):\t0.2", "Flow Rate Setting (float):\t200")]
        [InlineData("None", false, AxonDataTypes.FillPattern.TypeD, "Grid Circular", "Base Layers (integer):\t0", "Edge Width over Height (ratio):\t2.400", "Infill Width over Thickness (ratio):\t2.400", "Feed Rate (mm/s):\t16")]
        public void SkeinforgeProfileIsWrittenFromTheBuildStyle(string raft, bool thinWall, AxonDataTypes.FillPattern fillPattern, string patternLine, params string[] expected)
        {
            // ThinWall, FillPattern and the written profile all use index 1, part material B.
            BuildStyleProfile style = Style(raft, "ABS white", "ABS white");
            style.ThinWall[1] = thinWall;
            style.FillPattern[1] = fillPattern;
            ProfileManager.InitialiseSkeinforgeProfile(style, 1, "ProfileTest");

            // The slicer profile is written under USERPROFILE, which is a temporary folder here.
            string profile = Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE"), ".skeinforge", "profiles", "extrusion", "ProfileTest");
            // The lines of every CSV file in the profile folder are pooled, so an expected line
            // may come from any of them.
            List<string> lines = Directory.GetFiles(profile, "*.csv").SelectMany(File.ReadAllLines).ToList();
            foreach (string line in expected)
                Assert.Contains(line, lines);
            // Among the lines starting with Grid or Line, only the chosen pattern's ends in True.
            // TypeB must give exactly "Grid Rectangular\tTrue".
            Assert.Equal(new[] { patternLine + "\tTrue" }, lines.Where(line => line.EndsWith("\tTrue") && (line.StartsWith("Grid") || line.StartsWith("Line"))));
        }

        [Theory]
        [InlineData(12, "Good")]
        [InlineData(11, "Bad")]
        public void OpeningAnStlVerifiesItIsClosed(int facets, string expected)
        {
            // A box 10 mm tall. With 11 facets it has a hole.
            string stl = WriteBox(Path.Combine(TestEnv.Dir("verify"), "part.stl"), 0, 10, 10, facets);
            // Undefined at the start, so a callback that never sets the result fails the
            // comparison.
            TDVerify.TDVerifyResult result = TDVerify.TDVerifyResult.Undefined;
            ManualResetEvent completed = new ManualResetEvent(false);

            new TDVerify().Begin3DVerify(stl, r => { result = r; completed.Set(); });
            Assert.True(completed.WaitOne(30000));
            Assert.Equal(expected, result.ToString());
            // The _v.stl file exists only after a Bad result.
            Assert.Equal(expected == "Bad", File.Exists(stl.Replace(".stl", "_v.stl")));
        }

        [Fact]
        public void ASecondBuildReplacesTheFirst()
        {
            ProfileManager.InitialiseSkeinforgeProfile(Style("ABS white", "PLA white", "PLA white"), 0, AxonDataTypes.DynamicSkeinforgeProfileName);
            string dir = TestEnv.Dir("rebuild");
            List<string> ended = new List<string>();
            ManualResetEvent completed = new ManualResetEvent(false);

            // The first build's process is killed; only the second reports, once.
            SkeinforgeGcodeBuild build = new SkeinforgeGcodeBuild();
            build.BuildSkeinforgeGcode(WriteBox(Path.Combine(dir, "first.stl"), 0, 10, 2), AxonDataTypes.DynamicSkeinforgeProfileName,
                line => { }, path => { lock (ended) ended.Add("first: " + path); });
            build.BuildSkeinforgeGcode(WriteBox(Path.Combine(dir, "second.stl"), 0, 10, 2), AxonDataTypes.DynamicSkeinforgeProfileName,
                line => { }, path => { lock (ended) ended.Add(path); completed.Set(); });
            Assert.True(completed.WaitOne(60000));
            // The wait after the second report leaves time for a late report from the first build
            // to reach the list before it is checked.
            Thread.Sleep(3000);
            // Only the second build's exported path may appear, once.
            Assert.Equal(new[] { Path.Combine(dir, "second_export.gcode") }, ended);
        }

        [Theory]
        [InlineData("combined.stl")]
        [InlineData("a.stl")]
        public void MultiMaterialBuildThatFailsStillCompletes(string missing)
        {
            string dir = TestEnv.Dir("multifail");
            string[] stl = new[] { "combined.stl", "a.stl", "b.stl" }.Select(name => Path.Combine(dir, name)).ToArray();
            // Every file except the one named in the data is written.
            foreach (string path in stl.Where(path => !path.EndsWith(missing)))
                WriteBox(path, 0, 10, 2);
            // Starts as an empty string, not null, so Assert.Null shows the callback really passed
            // null.
            string merged = "";
            ManualResetEvent completed = new ManualResetEvent(false);

            // A slicer build that ends without a file ends the whole build with a null path.
            new MultiMaterialBuilder().MultiMaterialBuild(PrinterConfig.Load(), Style("ABS white", "ABS white", "PLA white"),
                stl[0], 0, stl[1], 0, stl[2], 0, progress => { }, (path, statistics) => { merged = path; completed.Set(); });
            Assert.True(completed.WaitOne(30000));
            Assert.Null(merged);
        }

        [Fact]
        public void ZOffsetShiftsAMoveWithMoreFieldsAfterZ()
        {
            string gcode = Path.Combine(TestEnv.Dir("zoffset"), "a.gcode");
            File.WriteAllText(gcode, "G1 X1.000 Y2.000 Z1.250 F960.0 E0.5\n");
            // AddZOffset is a private instance method, reached by reflection with the file path
            // and the offset. It returns the path of the shifted file.
            string shifted = (string)typeof(MultiMaterialBuilder).GetMethod("AddZOffset", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(new MultiMaterialBuilder(), new object[] { gcode, 1.5f });
            // Z1.250 plus 1.5 gives Z2.750, and the X, Y, F and E words after it are kept as they
            // were written.
            Assert.Equal(new[] { "G1 X1.000 Y2.000 Z2.750 F960.0 E0.5" }, File.ReadAllLines(shifted));
        }
    }
}
