/*
 * Checks the BuildConfigData profile classes. Material, build-style and printer config files are
 * saved enciphered and loaded back, and plain XML materials still load. Build styles resolve
 * material names to loaded profiles, printer margins are checked per printer family and extruder,
 * and extruders are matched to materials. Tests build profiles in code through the Material
 * helper, save them under the application-data folder created by the static constructor, and check
 * the bytes on disk with AssertEnciphered before loading them back.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using BuildConfigData;
using Xunit;

namespace Tests
{
    public class BuildConfigDataTests
    {
        /// <summary>
        /// Creates the application-data folder once, before any test saves into it.
        /// </summary>
        static BuildConfigDataTests()
        {
            Directory.CreateDirectory(TestEnv.AppData);
        }

        /// <summary>
        /// Builds a material with one layer-thickness profile at the given thickness with
        /// Part_Temperature 215, so a lookup at that thickness finds it and a lookup at any other
        /// thickness returns null.
        /// </summary>
        static MaterialProfile Material(string name, float thickness)
        {
            var m = new MaterialProfile { Name = name, CostPerKg = 42.5f, PrimeRPM = 3 };
            m.MaterialLayerThicknessProfiles = new ObservableCollection<MaterialLayerThicknessProfile>
            {
                new MaterialLayerThicknessProfile { LayerThickness = thickness, Part_Temperature = 215 }
            };
            return m;
        }

        /// <summary>
        /// An enciphered file's length is a whole number of 8-byte blocks and holds no readable XML
        /// declaration, so a plain XML save would fail the second check.
        /// </summary>
        static void AssertEnciphered(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            Assert.Equal(0, data.Length % 8);
            Assert.DoesNotContain("<?xml", Encoding.ASCII.GetString(data));
        }

        [Fact]
        public void ProfilesSaveAndLoadBackEnciphered()
        {
            // Creates the materials folder before Save writes into it.
            Directory.CreateDirectory(MaterialProfile.MaterialProfilesDirectory);
            Material("PLA Enc", 0.25f).Save();
            AssertEnciphered(MaterialProfile.MaterialProfilePath("PLA Enc"));
            MaterialProfile material = MaterialProfile.Load("PLA Enc");
            Assert.Equal(42.5f, material.CostPerKg);
            Assert.Equal(215, material.GetMaterialLayerThicknessProfile(0.25f).Part_Temperature);
            Assert.Null(material.GetMaterialLayerThicknessProfile(0.5f));

            var style = new BuildStyleProfile { Name = "Fine", LayerThickness = 0.125f, SupportType = BuildStyleProfile.SupportType_.Lines };
            style.PartMaterialProfileName[0] = "PLA Enc";
            string styleDir = TestEnv.Dir("styles");
            // Build styles save into a folder the caller gives, under the name plus
            // BuildStyleProfileExt, which is how stylePath is rebuilt below.
            style.Save(styleDir);
            string stylePath = Path.Combine(styleDir, "Fine" + BuildStyleProfile.BuildStyleProfileExt);
            AssertEnciphered(stylePath);
            BuildStyleProfile loadedStyle = BuildStyleProfile.Load(stylePath);
            Assert.Equal(0.125f, loadedStyle.LayerThickness);
            Assert.Equal("PLA Enc", loadedStyle.PartMaterialProfileName[0]);

            var printer = new PrinterConfig { PrinterType = PrinterConfig.PrinterType_.BFB3000BedV2, NumExtruders = 2, Extruder1MaterialProfile = material };
            // PrinterConfig.Save takes no path; the test expects the file under the "Axon 3"
            // folder in application data, named PrinterConfig.xml even though its contents are
            // enciphered.
            string printerPath = Path.Combine(TestEnv.AppData, "Axon 3", "PrinterConfig.xml");
            printer.Save();
            AssertEnciphered(printerPath);
            PrinterConfig loadedPrinter = PrinterConfig.Load();
            Assert.Equal(PrinterConfig.PrinterType_.BFB3000BedV2, loadedPrinter.PrinterType);
            Assert.Equal(2, loadedPrinter.NumExtruders);
            Assert.Equal("PLA Enc", loadedPrinter.Extruder1MaterialProfile.Name);
            // Holding the file open with FileShare.None makes Save fail, and the IOException
            // reaches the caller.
            using (new FileStream(printerPath, FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.ThrowsAny<IOException>(() => printer.Save());
        }

        [Fact]
        public void PlainMaterialLoadsAndMissingGivesNull()
        {
            Directory.CreateDirectory(MaterialProfile.MaterialProfilesDirectory);
            // A hand-written unenciphered XML file still loads, so Load accepts plain text as well
            // as enciphered files; a name with no file loads as null.
            File.WriteAllText(MaterialProfile.MaterialProfilePath("Plain ABS"),
                "<?xml version=\"1.0\"?>\n<MaterialProfile><Name>Plain ABS</Name><CostPerKg>30</CostPerKg></MaterialProfile>");
            Assert.Equal(30f, MaterialProfile.Load("Plain ABS").CostPerKg);
            Assert.Null(MaterialProfile.Load("No Such Material"));
        }

        [Fact]
        public void LoadMaterialsFillsTheStylesMaterials()
        {
            Directory.CreateDirectory(MaterialProfile.MaterialProfilesDirectory);
            Material("Raft M", 0.5f).Save();
            Material("Part M", 0.5f).Save();
            // The raft and part names point to saved materials and the support name to "None".
            // LoadMaterials turns each name into a profile and leaves null for "None" and for the
            // unset part slot 1. The part's layer-thickness profile is the one matching the
            // style's 0.5 thickness.
            var style = new BuildStyleProfile { Name = "S", LayerThickness = 0.5f, RaftMaterialProfileName = "Raft M", SupportMaterialProfileName = "None" };
            style.PartMaterialProfileName[0] = "Part M";
            style.LoadMaterials();
            Assert.Equal("Raft M", style.RaftMaterialProfile.Name);
            Assert.Null(style.SupportMaterialProfile);
            Assert.Equal("Part M", style.PartMaterialProfile(0).Name);
            Assert.Equal(215, style.PartMaterialLayerThicknessProfile(0).Part_Temperature);
            Assert.Null(style.PartMaterialProfile(1));

            // Reloading a clone's materials after renaming its slot changes only the clone, and
            // the original keeps Part M, so the two share neither the name arrays nor the loaded
            // profiles.
            var clone = (BuildStyleProfile)style.Clone();
            clone.PartMaterialProfileName[0] = "Raft M";
            clone.LoadMaterials();
            Assert.Equal("Raft M", clone.PartMaterialProfile(0).Name);
            Assert.Equal("Part M", style.PartMaterialProfile(0).Name);
        }

        /// <summary>
        /// Expected margins for each printer family, extruder count, extruder and edge. For a
        /// RapMan31 the E2 Xmin margin is -51 with two extruders but -130 with one, and an
        /// Undefined printer gives 0.
        /// </summary>
        [Theory]
        [InlineData(PrinterConfig.PrinterType_.BFB3000BedV1, 1, PrinterConfig.Extruder.E1, PrinterConfig.Margins.Xmax, 100f)]
        [InlineData(PrinterConfig.PrinterType_.BFB3000BedV2, 3, PrinterConfig.Extruder.E2, PrinterConfig.Margins.Xmin, -120.7f)]
        [InlineData(PrinterConfig.PrinterType_.BFB3000BedV2, 3, PrinterConfig.Extruder.E3, PrinterConfig.Margins.Xmax, 188.6f)]
        [InlineData(PrinterConfig.PrinterType_.BFB3000BedV2, 3, PrinterConfig.Extruder.None, PrinterConfig.Margins.Ymin, -130f)]
        [InlineData(PrinterConfig.PrinterType_.RapMan31, 1, PrinterConfig.Extruder.E1, PrinterConfig.Margins.Xmax, 130f)]
        [InlineData(PrinterConfig.PrinterType_.RapMan30, 2, PrinterConfig.Extruder.E1, PrinterConfig.Margins.Xmax, 51f)]
        [InlineData(PrinterConfig.PrinterType_.RapMan31, 2, PrinterConfig.Extruder.E2, PrinterConfig.Margins.Xmin, -51f)]
        [InlineData(PrinterConfig.PrinterType_.RapMan31, 1, PrinterConfig.Extruder.E2, PrinterConfig.Margins.Xmin, -130f)]
        [InlineData(PrinterConfig.PrinterType_.Undefined, 1, PrinterConfig.Extruder.E1, PrinterConfig.Margins.Zmax, 0f)]
        public void MarginForEachFamilyAndExtruder(PrinterConfig.PrinterType_ type, int extruders, PrinterConfig.Extruder extruder, PrinterConfig.Margins margin, float expected)
        {
            var printer = new PrinterConfig { PrinterType = type, NumExtruders = extruders };
            Assert.Equal(expected, PrinterConfig.Margin(printer, extruder, margin));
        }

        [Fact]
        public void GetExtruderFromMaterialMatchesByNameFirstWins()
        {
            // Extruders 2 and 3 both hold a material named ABS. Matching is by name, not instance,
            // and the first match wins, so ABS gives E2. A name no extruder holds and a null
            // material both give None, and GetMaterialFromExtruder returns the extruder's own
            // profile instance.
            var printer = new PrinterConfig
            {
                Extruder1MaterialProfile = new MaterialProfile { Name = "PLA" },
                Extruder2MaterialProfile = new MaterialProfile { Name = "ABS" },
                Extruder3MaterialProfile = new MaterialProfile { Name = "ABS" },
            };
            Assert.Equal(PrinterConfig.Extruder.E1, printer.GetExtruderFromMaterial(new MaterialProfile { Name = "PLA" }));
            Assert.Equal(PrinterConfig.Extruder.E2, printer.GetExtruderFromMaterial(new MaterialProfile { Name = "ABS" }));
            Assert.Equal(PrinterConfig.Extruder.None, printer.GetExtruderFromMaterial(new MaterialProfile { Name = "None" }));
            Assert.Equal(PrinterConfig.Extruder.None, printer.GetExtruderFromMaterial(null));
            Assert.Same(printer.Extruder2MaterialProfile, printer.GetMaterialFromExtruder(PrinterConfig.Extruder.E2));
        }
    }
}
