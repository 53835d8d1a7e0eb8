/*
 * Exercises Axon's profile storage, printer configuration, G-code statistics and verification, and
 * STL reading and writing against real files in temporary folders. Most tests first call
 * ProfileManager.InitialiseProfiles so the built-in material and build-style profiles exist on
 * disk whatever order the tests run in. They then load, copy, save or delete profiles through
 * ProfileManager. Scratch G-code and STL inputs are written with WriteFile and read back through
 * the reader under test, whose per-point callbacks collect values into lists for comparison. Tests
 * that create profiles beyond the built-ins delete them again, because every test in the class
 * sees the same profile folders.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Axon;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Axon's non-WPF classes under mono. Its profiles go to LocalApplicationData (TestEnv) and its
    /// Skeinforge profiles under USERPROFILE, both temporary folders.
    /// </summary>
    [Collection("Axon")]
    public class AxonTests
    {
        /// <summary>
        /// Creates the application-data folder once, before any test runs, so profile saves have a
        /// parent folder to write into.
        /// </summary>
        static AxonTests()
        {
            Directory.CreateDirectory(TestEnv.AppData);
        }

        /// <summary>
        /// Writes the text to a file in the scratch folder and returns the full path, which the
        /// readers under test take as input; File.WriteAllText overwrites any earlier file of the
        /// same name.
        /// </summary>
        static string WriteFile(string name, string text)
        {
            string path = Path.Combine(TestEnv.Dir("axon"), name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void InitialiseProfilesWritesDefaultsThatLoadBack()
        {
            ProfileManager.InitialiseProfiles();

            // Initialisation leaves one default build style on disk and a file for every built-in
            // material profile; the material name is passed as the assert message so a failure
            // says which one is missing.
            Assert.True(File.Exists(Path.Combine(ProfileManager.BuildStyleProfilesDirectory, "Default.axbs")));
            foreach (string name in AxonDataTypes.SolmeLorMaterialProfiles)
                Assert.True(File.Exists(ProfileManager.MaterialProfilePath(name)), name);

            // The loaded lists put "Default" and "None" first, and "None" appears exactly once
            // even though it is also a built-in material file.
            Assert.Equal("Default", ProfileManager.LoadBuildStyleProfiles()[0].Name);
            List<MaterialProfile> materials = ProfileManager.LoadMaterialProfiles();
            Assert.Equal("None", materials[0].Name);
            Assert.Single(materials, m => m.Name == "None");

            // The printer config names a two-extruder machine with ABS white in extruder 1, PLA
            // white in extruder 2 and "None" in extruder 3. The cost check shows that the extruder
            // holds the full PLA white profile, not only its name.
            PrinterConfig printerConfig = PrinterConfig.Load();
            Assert.Equal(AxonDataTypes.PrinterType.SOLMELOR3000BedV2, printerConfig.PrinterType);
            Assert.Equal(2, printerConfig.NumExtruders);
            Assert.Equal("ABS white", printerConfig.Extruder1MaterialProfile.Name);
            Assert.Equal("PLA white", printerConfig.Extruder2MaterialProfile.Name);
            Assert.Equal("None", printerConfig.Extruder3MaterialProfile.Name);
            Assert.Equal(45.0f, printerConfig.Extruder2MaterialProfile.CostPerKg);
        }

        [Fact]
        public void MaterialProfileSavesAndLoadsBack()
        {
            ProfileManager.InitialiseProfiles();
            // Every field set here, including the nested layer-thickness list, must survive a Save
            // and a Load by name.
            MaterialProfile material = new MaterialProfile { Name = "Nylon test", CostPerKg = 60f, StandbyTemperature = 150f, PartFanOn = true };
            material.MaterialLayerThicknessProfiles = new ObservableCollection<MaterialLayerThicknessProfile>
            {
                new MaterialLayerThicknessProfile { LayerThickness = 0.25f, Temperature = 240f, Flowrate = 18f },
                new MaterialLayerThicknessProfile { LayerThickness = 0.5f, Temperature = 245f }
            };
            material.Save();

            MaterialProfile loaded = MaterialProfile.Load("Nylon test");
            Assert.Equal(60f, loaded.CostPerKg);
            Assert.Equal(150f, loaded.StandbyTemperature);
            Assert.True(loaded.PartFanOn);
            Assert.Equal(2, loaded.MaterialLayerThicknessProfiles.Count);
            // GetMaterialLayerThicknessProfile finds entries by exact layer thickness; 0.125 has
            // no entry, so it returns null rather than the nearest one.
            Assert.Equal(18f, loaded.GetMaterialLayerThicknessProfile(0.25f).Flowrate);
            Assert.Equal(245f, loaded.GetMaterialLayerThicknessProfile(0.5f).Temperature);
            Assert.Null(loaded.GetMaterialLayerThicknessProfile(0.125f));

            // A file that doesn't read as a profile loads as null, and LoadMaterialProfile falls
            // back to "None".
            string brokenPath = ProfileManager.MaterialProfilePath("Broken test");
            // Overwrites the path with text that is not a profile; the finally block removes it so
            // later tests that list materials never meet the broken file.
            File.WriteAllText(brokenPath, "not a profile");
            try
            {
                Assert.Null(MaterialProfile.Load("Broken test"));
                Assert.Equal("None", ProfileManager.LoadMaterialProfile("Broken test").Name);
            }
            finally
            {
                File.Delete(brokenPath);
            }
            // A name with no file at all takes the same fallback to "None".
            Assert.Equal("None", ProfileManager.LoadMaterialProfile("No such material").Name);
        }

        /// <summary>
        /// Each case gives one validation result: an empty name is Invalid and a slash is an
        /// IllegalCharacter. "abs WHITE" matches the built-in "ABS white" despite its case, and an
        /// unused name is Valid.
        /// </summary>
        [Theory]
        [InlineData("", "Invalid")]
        [InlineData("a/b", "IllegalCharacter")]
        [InlineData("abs WHITE", "AlreadyExists")]
        [InlineData("ABS orange", "Valid")]
        public void NewMaterialProfileNameIsValidated(string name, string expected)
        {
            ProfileManager.InitialiseProfiles();
            Assert.Equal(expected, ProfileManager.ValidateNewMaterialProfileName(name).ToString());
        }

        [Fact]
        public void NewBuildStyleProfileNameInOtherCaseExists()
        {
            ProfileManager.InitialiseProfiles();
            // Build-style names are compared without regard to case as well, so "DEFAULT" collides
            // with the built-in "Default".
            Assert.Equal(ProfileManager.ProfileNameValidationStatus.AlreadyExists, ProfileManager.ValidateNewBuildStyleProfileName("DEFAULT"));
        }

        [Fact]
        public void ProfilesAreCopiedUnderNewNamesAndBuiltInsAreNotDeleted()
        {
            ProfileManager.InitialiseProfiles();

            // The copy is saved under the new name and keeps PLA white's settings, here its 140
            // standby temperature and three layer-thickness profiles. A second copy to the
            // now-taken name returns null instead of overwriting it.
            MaterialProfile copy = ProfileManager.CreateNewMaterialProfile(ProfileManager.LoadMaterialProfile("PLA white"), "PLA copy");
            Assert.Equal("PLA copy", ProfileManager.LoadMaterialProfile("PLA copy").Name);
            Assert.Equal(140f, copy.StandbyTemperature);
            Assert.Equal(3, copy.MaterialLayerThicknessProfiles.Count);
            Assert.Null(ProfileManager.CreateNewMaterialProfile(copy, "PLA copy"));

            // Deleting a built-in profile returns false and leaves its file in place, while a user
            // copy is deleted and its file removed.
            Assert.False(ProfileManager.DeleteMaterialProfile(ProfileManager.LoadMaterialProfile("ABS white")));
            Assert.True(File.Exists(ProfileManager.MaterialProfilePath("ABS white")));
            Assert.True(ProfileManager.DeleteMaterialProfile(copy));
            Assert.False(File.Exists(ProfileManager.MaterialProfilePath("PLA copy")));

            BuildStyleProfile defaultStyle = ProfileManager.LoadBuildStyleProfile("Default");
            // The copied build style keeps Default's 0.25 layer thickness and the material in part
            // slot 1. Default itself can't be deleted, while the copy can, after which loading it
            // gives null.
            BuildStyleProfile style = ProfileManager.CreateNewBuildStyleProfile(defaultStyle, "Fine test");
            Assert.Equal("Fine test", ProfileManager.LoadBuildStyleProfile("Fine test").Name);
            Assert.Equal(0.25f, style.LayerThickness);
            Assert.Equal("ABS white", style.PartMaterialProfileName[1]);

            Assert.False(ProfileManager.DeleteBuildStyleProfile(defaultStyle));
            Assert.NotNull(ProfileManager.LoadBuildStyleProfile("Default"));
            Assert.True(ProfileManager.DeleteBuildStyleProfile(style));
            Assert.Null(ProfileManager.LoadBuildStyleProfile("Fine test"));
        }

        [Fact]
        public void OpeningABuildFileGivesItsStatistics()
        {
            ProfileManager.InitialiseProfiles();
            // Traced: the first move to the origin takes no time. M101 starts extruder 1 for a 600
            // mm X move at F1200 (30 s), M103 stops it for a 3 mm lift at F60 (3 s), then M201
            // starts extruder 2 for a 900 mm Y move at F1800 (30 s). That gives 63 s over two Z
            // heights, with 0.60 m and 0.90 m extruded.
            string gcode = string.Join("\r\n",
                "M104 S260",
                "G1 X0.0 Y0.0 Z0.0 F1200.0",
                "M101",
                "G1 X600.0 Y0.0 Z0.0 F1200.0",
                "M103",
                "G1 X600.0 Y0.0 Z3.0 F60.0",
                "M204 S195",
                "M201",
                "G1 X600.0 Y900.0 Z3.0 F1800.0",
                "M103") + "\r\n";
            string path = WriteFile("part.gcode", gcode);

            List<byte> extruders = new List<byte>();
            // The callback runs once per G1 move with the extruder active for that move, 0 when
            // none is on, so the four moves give 0, 1, 0, 2.
            GcodeStatistics statistics = GcodeFileReader.ReadGcodeFile(path, (x, y, z, extruder, percent) => extruders.Add(extruder));
            // The material names in the summary come from the printer config's extruder profiles
            // given here.
            statistics.SetMaterialParameters(PrinterConfig.Load());

            Assert.Equal(new byte[] { 0, 1, 0, 2 }, extruders);
            string summary = "Layers: 2\r\nBuild time: 0:01:03\r\nExtruder 1 (ABS white): 0.60 m\r\nExtruder 2 (PLA white): 0.90 m";
            // The expected text is written with CRLF and converted to the platform's line ending,
            // which ToString uses.
            Assert.Equal(summary.Replace("\r\n", Environment.NewLine), statistics.ToString());

            // The merge hands its layers over as blocks of lines.
            GcodeStatistics blockStatistics = new GcodeStatistics();
            // The whole G-code text goes into one ProcessLine call with the line breaks embedded,
            // and it must give the same statistics as reading the file.
            blockStatistics.ProcessLine(gcode);
            blockStatistics.SetMaterialParameters(PrinterConfig.Load());
            Assert.Equal(statistics.ToString(), blockStatistics.ToString());
        }

        [Fact]
        public void StlFilesReadAndWrite()
        {
            List<double> points = new List<double>();
            // Each vertex is appended as x, y, z, so points holds the coordinates in file order.
            StlFileReaderWriter.AddVertexPointsDelegate addPoint = (x, y, z, percent) => points.AddRange(new[] { x, y, z });

            // One facet whose last vertex uses exponent notation; 1e1 must parse as 10.
            string ascii = WriteFile("ascii.stl", "solid part\nfacet normal 0 0 1\nouter loop\nvertex 0 0 0\nvertex 10.5 0 0\nvertex 0 20 1e1\nendloop\nendfacet\nendsolid part\n");
            Assert.True(StlFileReaderWriter.ReadAsciiStlFile(ascii, addPoint));
            Assert.Equal(new double[] { 0, 0, 0, 10.5, 0, 0, 0, 20, 10 }, points);

            double[] written = { 0, 0, 0, 1, 0, 0, 0, 1, 0, 1, 1, 2, 0, 1, 2, 1, 0, 2 };
            int next = 0;
            string binary = Path.Combine(TestEnv.Dir("axon"), "binary.stl");
            // The writer pulls vertices through the callback until it returns false; the 18 values
            // make 6 vertices, which are the 2 triangles the count argument declares.
            Assert.True(StlFileReaderWriter.WriteBinaryStlFile(binary, 2, (ref double x, ref double y, ref double z) =>
            {
                if (next == written.Length) return false;
                x = written[next++]; y = written[next++]; z = written[next++];
                return true;
            }));
            // Binary STL size is an 80-byte header plus a 4-byte triangle count, 84 bytes, then 50
            // bytes per triangle, 184 bytes for two.
            Assert.Equal(84 + 2 * 50, new FileInfo(binary).Length);

            // A binary file is no ASCII one, which is how the loader chooses the binary reader.
            points.Clear();
            Assert.False(StlFileReaderWriter.ReadAsciiStlFile(binary, addPoint));
            Assert.True(StlFileReaderWriter.ReadBinaryStlFile(binary, addPoint));
            // Reading back gives the written vertices in the same order, so the writer and the
            // binary reader agree on the layout.
            Assert.Equal(written, points);
        }

        [Theory]
        [InlineData("BedRapMan.stl", AxonDataTypes.PrinterType.RapMan31)]
        [InlineData("BedSOLMELOR3000V1.stl", AxonDataTypes.PrinterType.SOLMELOR3000BedV1)]
        [InlineData("BedSOLMELOR3000V2.stl", AxonDataTypes.PrinterType.SOLMELOR3000BedV2)]
        public void BedMeshSpansThePrintersMargins(string bedFile, AxonDataTypes.PrinterType printerType)
        {
            List<double> xs = new List<double>(), ys = new List<double>();
            // Reads the bed models that sit beside the test binaries; the extremes of their
            // vertices must equal the printer's X and Y margins to three decimal places.
            StlFileReaderWriter.ReadBinaryStlFile(Path.Combine(TestEnv.Bin, bedFile), (x, y, z, percent) => { xs.Add(x); ys.Add(y); });

            PrinterConfig printerConfig = new PrinterConfig { PrinterType = printerType };
            Assert.Equal(PrinterConfig.Margin(printerConfig, AxonDataTypes.Extruder.None, PrinterConfig.Margins.Xmin), xs.Min(), 3);
            Assert.Equal(PrinterConfig.Margin(printerConfig, AxonDataTypes.Extruder.None, PrinterConfig.Margins.Xmax), xs.Max(), 3);
            Assert.Equal(PrinterConfig.Margin(printerConfig, AxonDataTypes.Extruder.None, PrinterConfig.Margins.Ymin), ys.Min(), 3);
            Assert.Equal(PrinterConfig.Margin(printerConfig, AxonDataTypes.Extruder.None, PrinterConfig.Margins.Ymax), ys.Max(), 3);
        }

        [Theory]
        [InlineData(null, null)]
        [InlineData("G1 X1.0 Y1.0 Z0.25 F600.0", "Gcode line 5: G1 X1.0 Y1.0 Z0.25 F600.0 reducing Z detected")]
        [InlineData("M201", "Gcode line 5: M201 when last heated extruder: Extruder1")]
        public void SolmelorGcodeIsVerified(string badLine, string expectedMessage)
        {
            List<string> lines = new List<string> { "M104 S260", "M101", "G1 X0.0 Y0.0 Z0.5 F600.0", "G1 X1.0 Y0.0 Z0.5 F600.0" };
            if (badLine != null) lines.Add(badLine);
            lines.Add("G1 X2.0 Y0.0 Z1.0 F600.0");
            string path = WriteFile("build.gcode", string.Join("\n", lines));

            Exception ex = Record.Exception(() => Axon.Tests.VerifySolmelorGcode(path));
            Assert.Equal(expectedMessage, ex?.Message);
        }

        [Fact]
        public void MaterialMacrosUseTheMaterialsExtruder()
        {
            ProfileManager.InitialiseProfiles();
            PrinterConfig printerConfig = PrinterConfig.Load();
            BuildStyleProfile style = ProfileManager.LoadBuildStyleProfile("Default");
            // Part slot 0 is set to PLA white, which the printer config holds in extruder 2; the
            // expected macro lines follow from that extruder and the PLA white profile.
            style.PartMaterialProfileName[0] = "PLA white";

            Assert.Equal(new[] { "#StartPartMaterialA", "M107", "M542", "M204 S195", "M106", "M552 P57600 S600", "M543" },
                ProfileManager.GenerateMacroStartPartMaterial(printerConfig, style, 0, false));
            // The first layer over an ABS raft is built at the PLA profile's ABS-raft temperature.
            Assert.Contains("M204 S260", ProfileManager.GenerateMacroStartPartMaterial(printerConfig, style, 0, true));
            // The end-material macro takes the material itself, here resolved from slot 0 through
            // PartMaterialProfile.
            Assert.Equal(new[] { "#EndMaterial", "M106", "M562 P9600 S900", "M204 S140", "M542", "M543" },
                ProfileManager.GenerateMacroEndMaterial(printerConfig, style.PartMaterialProfile(0)));
        }

        [Fact]
        public void BuildStyleNamedLikeDefaultIsListedBesideIt()
        {
            ProfileManager.InitialiseProfiles();
            // The copy's name contains "Default", yet the listing must still put the real Default
            // first and show the copy exactly once. The finally block deletes the copy so it
            // doesn't reach other tests.
            BuildStyleProfile oldDefault = ProfileManager.CreateNewBuildStyleProfile(ProfileManager.LoadBuildStyleProfile("Default"), "OldDefault");
            try
            {
                List<BuildStyleProfile> styles = ProfileManager.LoadBuildStyleProfiles();
                Assert.Equal("Default", styles[0].Name);
                Assert.Single(styles, s => s.Name == "OldDefault");
            }
            finally
            {
                ProfileManager.DeleteBuildStyleProfile(oldDefault);
            }
        }

        [Fact]
        public void ClonedBuildStyleKeepsItsOwnSettings()
        {
            ProfileManager.InitialiseProfiles();
            BuildStyleProfile style = ProfileManager.LoadBuildStyleProfile("Default");
            // Clone must copy the per-slot arrays instead of sharing them: changing the copy's
            // FillDensity, SpeedMultiplier and ThinWall leaves Default's 20, 1 and original flag
            // unchanged.
            BuildStyleProfile copy = (BuildStyleProfile)style.Clone();
            copy.FillDensity[0] = 50;
            copy.SpeedMultiplier[1] = 2f;
            copy.ThinWall[0] = !style.ThinWall[0];
            Assert.Equal(20, style.FillDensity[0]);
            Assert.Equal(1f, style.SpeedMultiplier[1]);
            Assert.NotEqual(copy.ThinWall[0], style.ThinWall[0]);
        }

        [Fact]
        public void OpeningABuildFileReadsMovesWithMoreWordsAfterZ()
        {
            // A feed rate and an extrusion amount after Z, and M501, which switches no extruder on.
            string path = WriteFile("words.gcode", "G1 X0.0 Y0.0 Z1.0 F1200.0 E0.0\r\nM101\r\nG1 X5.0 Y0.0 Z1.0 F1200.0 E0.5\r\nM501\r\nG1 X5.0 Y5.0 Z1.25 F1200.0 E1.0\r\n");

            List<double> heights = new List<double>();
            List<byte> extruders = new List<byte>();
            GcodeFileReader.ReadGcodeFile(path, (x, y, z, extruder, percent) => { heights.Add(z); extruders.Add(extruder); });
            // Each G1 reports its Z despite the F and E words after it. The third move stays on
            // extruder 1 because M501 changes nothing, which gives 0, 1, 1.
            Assert.Equal(new[] { 1.0, 1.0, 1.25 }, heights);
            Assert.Equal(new byte[] { 0, 1, 1 }, extruders);
        }
    }
}
