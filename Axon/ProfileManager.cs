/*
 * Keeps the build style and material profile files under the user's local application data folder.
 * It seeds them with defaults on first run, then lists, loads, validates, copies and deletes them
 * by name. The static constructor fixes every folder path once, and all path helpers build on
 * those values, so InitialiseProfiles has to run before the list and load calls can find their
 * folders. For slicing, InitialiseSkeinforgeProfile rebuilds a named Skeinforge profile folder
 * from the Base template shipped beside the executable, then rewrites selected CSV lines from a
 * build style profile and a part material index. The macro helpers turn the same profiles and a
 * printer configuration into short G-code line lists, choosing the extruder by matching material
 * names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Reflection;
using System.Collections.ObjectModel;

namespace Axon
{
    /// <summary>
    /// Every member is static; the only state is the read-only folder paths set once by the static
    /// constructor plus one shared culture used for number formatting.
    /// </summary>
    class ProfileManager
    {
        #region Constants

        /// <summary>
        /// Used both as the file name lifted to the top of the build style list and as the one name
        /// DeleteBuildStyleProfile refuses; with the extension it gives the file name Default.axbs.
        /// </summary>
        internal const string DefaultBuildStyleProfileName = "Default";
        /// <summary>
        /// Name of the folder under SolmeLorSkeinforgeProfilesDirectory whose files seed every
        /// generated Skeinforge profile.
        /// </summary>
        internal const string BaseSkeinforgeProfileName = "Base";

        /// <summary>
        /// Appended to a profile name to form its file name, e.g. Fast becomes Fast.axbs;
        /// LoadBuildStyleProfiles compares file names against the default name plus this extension.
        /// </summary>
        internal const string BuildStyleProfileExt = ".axbs";
        internal const string MaterialProfileExt = ".axm";
        /// <summary>
        /// The carve, inset, raft, fill and speed names are the files ModifySkeinforgeProfile reads
        /// and rewrites, so each has to exist in the Base template folder that
        /// InitialiseSkeinforgeProfile copies from.
        /// </summary>
        internal const string SkeinforgeCarveCsv = "carve.csv";
        internal const string SkeinforgeInsetCsv = "inset.csv";
        internal const string SkeinforgeRaftCsv = "raft.csv";
        internal const string SkeinforgeFillCsv = "fill.csv";
        internal const string SkeinforgeSpeedCsv = "speed.csv";
        internal const string SkeinforgeTemperatureCsv = "temperature.csv";
        internal const string SkeinforgeStatisticCsv = "statistic.csv";

        #endregion

        #region Static Fields

        /// <summary>
        /// Stays null when there is no entry assembly, so SolmelorSkeinforgeProfileDirPath and
        /// InitialiseSkeinforgeProfile need a managed entry point.
        /// </summary>
        internal static readonly string SolmeLorSkeinforgeProfilesDirectory = null;
        /// <summary>
        /// Root of the per-user data, LocalApplicationData\Axon; the two profile folders below sit
        /// inside it, and InitialiseProfiles creates all three when absent.
        /// </summary>
        internal static readonly string AxonAppDataDirectory = null;
        internal static readonly string BuildStyleProfilesDirectory = null;
        internal static readonly string MaterialProfilesDirectory = null;
        /// <summary>
        /// Skeinforge's extrusion profiles folder under USERPROFILE, written with backslash
        /// separators; each generated profile becomes a subfolder here, named by the caller of
        /// InitialiseSkeinforgeProfile.
        /// </summary>
        internal static readonly string SkeinforgeProfileDirectory = null;

        /// <summary>
        /// Every number written to a Skeinforge CSV or a G-code line is formatted with this
        /// culture, with user overrides disabled, so the decimal separator stays a full stop
        /// whatever the machine's regional settings are.
        /// </summary>
        private static readonly System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo("en-GB", false);

        #endregion

        #region Init

        /// <summary>
        /// Runs once, before first use of any member. If USERPROFILE is unset, Path.Combine
        /// receives null and throws, and the type cannot be initialised; a missing entry assembly
        /// only leaves SolmeLorSkeinforgeProfilesDirectory null.
        /// </summary>
        static ProfileManager()
        {
            // Set values for most static vars
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            // The entry assembly is null when the process has no managed entry point, and in that
            // case the Skeinforge template root stays unset.
            if (entryAssembly != null)
                SolmeLorSkeinforgeProfilesDirectory = Path.Combine(Path.GetDirectoryName(entryAssembly.Location), "Skeinforge Profiles");
            AxonAppDataDirectory = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Axon");
            BuildStyleProfilesDirectory = Path.Combine(AxonAppDataDirectory, "Build Style Profiles");
            MaterialProfilesDirectory = Path.Combine(AxonAppDataDirectory, "Material Profiles");
            SkeinforgeProfileDirectory = Path.Combine(System.Environment.GetEnvironmentVariable("USERPROFILE"), ".skeinforge\\profiles\\extrusion\\");
        }

        #endregion

        #region Path Helpers

        private static string BuildStyleProfilePath(string profileName)
        {
            // The name is combined exactly as given, with no check for path characters;
            // ValidateNewProfileName is where such characters are rejected.
            return Path.Combine(BuildStyleProfilesDirectory, profileName + BuildStyleProfileExt);
        }

        internal static string MaterialProfilePath(string profileName)
        {
            return Path.Combine(MaterialProfilesDirectory, profileName + MaterialProfileExt);
        }

        /// <summary>
        /// Resolves a template folder beside the executable, e.g. Base gives &lt;exe
        /// folder&gt;\Skeinforge Profiles\Base; Path.Combine throws if the template root was left
        /// null.
        /// </summary>
        private static string SolmelorSkeinforgeProfileDirPath(string skeinforgeProfileName)
        {
            return Path.Combine(SolmeLorSkeinforgeProfilesDirectory, skeinforgeProfileName);
        }

        #endregion

        #region Retrieve Profile File References

        internal static string[] GetBuildStyleProfilePaths()
        {
            // Returns every file in the folder whatever its extension, in file-system order;
            // throws DirectoryNotFoundException if InitialiseProfiles has not yet created the
            // folder.
            return Directory.GetFiles(BuildStyleProfilesDirectory);
        }

        private static string[] GetMaterialProfilePaths()
        {
            return Directory.GetFiles(MaterialProfilesDirectory);
        }

        #endregion

        #region Initialise, Load, Verify & Create Profiles

        /// <summary>
        /// Each folder is created only if absent, and defaults are written only when their folder
        /// had to be created, so an existing but emptied folder is not refilled and files already
        /// present are left untouched.
        /// </summary>
        internal static void InitialiseProfiles()
        {
            // Check that the AxonAppData folder exists
            if (!Directory.Exists(AxonAppDataDirectory))
                Directory.CreateDirectory(AxonAppDataDirectory);

            // Check that the "Build Style Profiles" subfolder exists, create and initialise with the default build style if it doesn't
            if (!Directory.Exists(BuildStyleProfilesDirectory))
            {
                Directory.CreateDirectory(BuildStyleProfilesDirectory);
                // Saves the Default profile, which LoadBuildStyleProfiles places first and
                // DeleteBuildStyleProfile refuses to remove.
                DefaultBuildStyleProfile().Save();
            }
            // Check that the "Material Profiles" subfolder exists, create and initialise with the default material profiles if it doesn't
            if (!Directory.Exists(MaterialProfilesDirectory))
            {
                // The None profile is saved first; LoadMaterialProfiles and LoadMaterialProfile
                // both load it by name.
                Directory.CreateDirectory(MaterialProfilesDirectory);

                // Default none material profile
                DefaultNoneMaterialProfile().Save();

                // Default ABS material profile
                MaterialProfile defaultABSmaterialProfile = DefaultABSmaterialProfile();
                // One object serves every ABS variant: only Name and CostPerKg change between Save
                // calls, so every colour shares the white profile's temperatures, speeds and layer
                // thickness settings.
                defaultABSmaterialProfile.CostPerKg = 40.00f;
                defaultABSmaterialProfile.Save();

                // Name changes only after the first Save, so that call persists the profile under
                // its own name, ABS white, at 40.00 per kg.
                defaultABSmaterialProfile.Name = "ABS black";
                defaultABSmaterialProfile.CostPerKg = 45.00f;
                defaultABSmaterialProfile.Save();
                defaultABSmaterialProfile.Name = "ABS blue";
                defaultABSmaterialProfile.CostPerKg = 45.00f;
                defaultABSmaterialProfile.Save();
                defaultABSmaterialProfile.Name = "ABS green";
                defaultABSmaterialProfile.CostPerKg = 45.00f;
                defaultABSmaterialProfile.Save();
                defaultABSmaterialProfile.Name = "ABS red";
                defaultABSmaterialProfile.CostPerKg = 45.00f;
                defaultABSmaterialProfile.Save();
                defaultABSmaterialProfile.Name = "ABS yellow";
                defaultABSmaterialProfile.CostPerKg = 45.00f;
                defaultABSmaterialProfile.Save();

                // Default PLA material profile
                MaterialProfile defaultPLAmaterialProfile = DefaultPLAmaterialProfile();
                // Same pattern as ABS: white and the solid colours at 45.00 and the translucent
                // variants at 47.00, all sharing the white profile's settings.
                defaultPLAmaterialProfile.CostPerKg = 45.00f;
                defaultPLAmaterialProfile.Save();

                defaultPLAmaterialProfile.Name = "PLA black";
                defaultPLAmaterialProfile.CostPerKg = 45.00f;
                defaultPLAmaterialProfile.Save();
                defaultPLAmaterialProfile.Name = "PLA blue";
                defaultPLAmaterialProfile.CostPerKg = 45.00f;
                defaultPLAmaterialProfile.Save();
                defaultPLAmaterialProfile.Name = "PLA green";
                defaultPLAmaterialProfile.CostPerKg = 45.00f;
                defaultPLAmaterialProfile.Save();
                defaultPLAmaterialProfile.Name = "PLA purple";
                defaultPLAmaterialProfile.CostPerKg = 45.00f;
                defaultPLAmaterialProfile.Save();
                defaultPLAmaterialProfile.Name = "PLA yellow";
                defaultPLAmaterialProfile.CostPerKg = 45.00f;
                defaultPLAmaterialProfile.Save();
                defaultPLAmaterialProfile.Name = "PLA blue translucent";
                defaultPLAmaterialProfile.CostPerKg = 47.00f;
                defaultPLAmaterialProfile.Save();
                defaultPLAmaterialProfile.Name = "PLA clear translucent";
                defaultPLAmaterialProfile.CostPerKg = 47.00f;
                defaultPLAmaterialProfile.Save();
                defaultPLAmaterialProfile.Name = "PLA green translucent";
                defaultPLAmaterialProfile.CostPerKg = 47.00f;
                defaultPLAmaterialProfile.Save();
                defaultPLAmaterialProfile.Name = "PLA red translucent";
                defaultPLAmaterialProfile.CostPerKg = 47.00f;
                defaultPLAmaterialProfile.Save();
            }
        }

        /// <summary>
        /// Returns the Default profile first, then the rest in the order Directory.GetFiles gives
        /// them. When no file has the default name, the list has no leading default.
        /// </summary>
        internal static List<BuildStyleProfile> LoadBuildStyleProfiles()
        {
            // Two passes over one listing: the first finds the default by exact, case-sensitive
            // file name and adds it, the second adds every other file in listing order.
            string[] profilePaths = GetBuildStyleProfilePaths();
            // Every file contributes exactly one entry, so the file count is the final size.
            List<BuildStyleProfile> buildStyleProfiles = new List<BuildStyleProfile>(profilePaths.Length);

            // We want the default build style profile to appear at the top of the list
            foreach (string profilePath in profilePaths)
                if (Path.GetFileName(profilePath) == ProfileManager.DefaultBuildStyleProfileName + ProfileManager.BuildStyleProfileExt)
                {
                    buildStyleProfiles.Add(BuildStyleProfile.Load(profilePath));
                    // Stops after the first match, since only one file in a folder can carry that
                    // exact name.
                    break;
                }

            // Every file not named Default.axbs is loaded here, including files with other
            // extensions, because the listing is unfiltered.
            foreach (string profilePath in profilePaths)
                if (Path.GetFileName(profilePath) != ProfileManager.DefaultBuildStyleProfileName + ProfileManager.BuildStyleProfileExt)
                    buildStyleProfiles.Add(BuildStyleProfile.Load(profilePath));

            return buildStyleProfiles;
        }

        internal static BuildStyleProfile LoadBuildStyleProfile(string profileName)
        {
            // Returns null when no file exists for the name, so callers get no fallback here,
            // unlike LoadMaterialProfile.
            BuildStyleProfile buildStyleProfile = null;

            string profilePath = BuildStyleProfilePath(profileName);
            if (File.Exists(profilePath))
                buildStyleProfile = BuildStyleProfile.Load(profilePath);

            return buildStyleProfile;
        }

        internal static List<MaterialProfile> LoadMaterialProfiles()
        {
            // The None entry is loaded by name ahead of the listing rather than taken from it, so
            // it always heads the list; the loop then skips any file whose name without extension
            // is exactly None.
            string[] profilePaths = GetMaterialProfilePaths();
            List<MaterialProfile> materialProfiles = new List<MaterialProfile>(profilePaths.Length);

            // We want the "None" profile to be easily seen
            materialProfiles.Add(MaterialProfile.Load("None"));
            foreach (string profilePath in profilePaths)
                if (Path.GetFileNameWithoutExtension(profilePath).CompareTo("None") != 0)
                    materialProfiles.Add(MaterialProfile.Load(Path.GetFileNameWithoutExtension(profilePath)));

            return materialProfiles;
        }

        internal static MaterialProfile LoadMaterialProfile(string profileName)
        {
            MaterialProfile materialProfile = null;

            string profilePath = MaterialProfilePath(profileName);
            // Load is only attempted when the file exists; a missing name, or a Load that returns
            // null, falls back to the None profile, so the result is non-null whenever None itself
            // loads.
            if (File.Exists(profilePath))
                materialProfile = MaterialProfile.Load(profileName);

            if (materialProfile == null)
                materialProfile = MaterialProfile.Load("None");

            return materialProfile;
        }

        /// <summary>
        /// Shared by both name validators and by ValidateNewMaterialLayerThickness.
        /// </summary>
        internal enum ProfileNameValidationStatus
        {
            Valid,
            IllegalCharacter,
            AlreadyExists,
            /// <summary>
            /// Returned for an empty name, and for layer thickness text that does not parse as a
            /// float.
            /// </summary>
            Invalid
        }

        /// <summary>
        /// Checks in a fixed order and returns the first failure: empty, then any character invalid
        /// in a file name, then a case-insensitive match against the name of an existing file
        /// without its extension. A null name throws at ToLower.
        /// </summary>
        private static ProfileNameValidationStatus ValidateNewProfileName(string newProfileName, string[] existingProfilePaths)
        {
            ProfileNameValidationStatus validationStatus = ProfileNameValidationStatus.Valid;

            // Lower-casing here and on each existing name makes the duplicate check
            // case-insensitive, e.g. the new name default clashes with Default.axbs and gives
            // AlreadyExists.
            newProfileName = newProfileName.ToLower();
            // Only zero length counts as Invalid, so a name made only of spaces passes this test.
            if (newProfileName.Length == 0)
                validationStatus = ProfileNameValidationStatus.Invalid;
            else if (newProfileName.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
                validationStatus = ProfileNameValidationStatus.IllegalCharacter;
            else
            {
                // Reached only when the name has no invalid character, e.g. My:Style has already
                // returned IllegalCharacter because the colon is not allowed in a file name; every
                // file in the folder is compared, whatever its extension.
                foreach (string profilePath in existingProfilePaths)
                {
                    string existingProfileName = Path.GetFileNameWithoutExtension(profilePath);
                    if (existingProfileName.ToLower().CompareTo(newProfileName) == 0)
                    {
                        validationStatus = ProfileNameValidationStatus.AlreadyExists;
                        break;
                    }
                }
            }

            return validationStatus;
        }

        internal static ProfileNameValidationStatus ValidateNewBuildStyleProfileName(string newBuildStyleProfileName)
        {
            // Checks against the build style folder only, so a build style may share a name with a
            // material profile.
            return ValidateNewProfileName(newBuildStyleProfileName, GetBuildStyleProfilePaths());
        }

        internal static ProfileNameValidationStatus ValidateNewMaterialProfileName(string newMaterialProfileName)
        {
            // Checks against the material folder only, including the seeded ABS and PLA names and
            // None.
            return ValidateNewProfileName(newMaterialProfileName, GetMaterialProfilePaths());
        }

        /// <summary>
        /// Reuses the name status enum but only ever returns Valid or Invalid. Parsing uses the
        /// current culture, so whether 0,25 or 0.25 is accepted depends on regional settings, and
        /// any parsable number, including zero or negative values such as -1, gives Valid.
        /// </summary>
        internal static ProfileNameValidationStatus ValidateNewMaterialLayerThickness(string newMaterialLayerThickness)
        {
            ProfileNameValidationStatus validationStatus = ProfileNameValidationStatus.Valid;

            if (newMaterialLayerThickness.Length == 0)
                validationStatus = ProfileNameValidationStatus.Invalid;
            else
            {
                float newValue;
                if (!float.TryParse(newMaterialLayerThickness, out newValue))
                    validationStatus = ProfileNameValidationStatus.Invalid;
                else
                {
                    //The layer thickness is valid
                }
            }
            return validationStatus;
        }

        /// <summary>
        /// Copies the source profile's file to the new name, loads the copy, sets its Name to the
        /// new name and saves it. An IOException during copy, load or save is swallowed and null is
        /// returned.
        /// </summary>
        internal static BuildStyleProfile CreateNewBuildStyleProfile(BuildStyleProfile fromBuildStyleProfile, string newBuildStyleProfileName)
        {
            BuildStyleProfile newBuildStyleProfile = null;

            // The source path comes from the profile's Name, so it is the saved file that gets
            // copied; edits held only in memory on fromBuildStyleProfile are not carried over.
            string fromBSPPath = BuildStyleProfilePath(fromBuildStyleProfile.Name);
            string newBSPPath = BuildStyleProfilePath(newBuildStyleProfileName);
            try
            {
                // File.Copy without overwrite throws IOException when the target already exists,
                // which the catch turns into a null result; ValidateNewBuildStyleProfileName
                // detects that case beforehand.
                File.Copy(fromBSPPath, newBSPPath);
                newBuildStyleProfile = LoadBuildStyleProfile(newBuildStyleProfileName);
                // Name is taken from the argument rather than from the copied file's contents,
                // then saved so the stored profile matches its file name.
                newBuildStyleProfile.Name = newBuildStyleProfileName;
                newBuildStyleProfile.Save();
            }
            catch (IOException) { }

            return newBuildStyleProfile;
        }

        /// <summary>
        /// Same flow as CreateNewBuildStyleProfile, but loading goes through LoadMaterialProfile,
        /// which falls back to None instead of returning null when the copied file cannot be found.
        /// </summary>
        internal static MaterialProfile CreateNewMaterialProfile(MaterialProfile fromMaterialProfile, string newMaterialProfileName)
        {
            MaterialProfile newMaterialProfile = null;

            string fromMPPath = MaterialProfilePath(fromMaterialProfile.Name);
            string newMPPath = MaterialProfilePath(newMaterialProfileName);
            try
            {
                File.Copy(fromMPPath, newMPPath);
                newMaterialProfile = LoadMaterialProfile(newMaterialProfileName);
                newMaterialProfile.Name = newMaterialProfileName;
                newMaterialProfile.Save();
            }
            catch (IOException) { }

            return newMaterialProfile;
        }

        #endregion

        #region Delete Profiles

        /// <summary>
        /// Returns true only when the file existed and File.Delete completed. The Default name is
        /// refused, a missing file gives false, and an IOException is swallowed as false; other
        /// exceptions, such as access being denied, propagate to the caller.
        /// </summary>
        internal static bool DeleteBuildStyleProfile(BuildStyleProfile buildStyleProfile)
        {
            bool deleted = false;

            if (buildStyleProfile.Name.CompareTo(ProfileManager.DefaultBuildStyleProfileName) != 0)
            {
                string profilePath = BuildStyleProfilePath(buildStyleProfile.Name);
                if (File.Exists(profilePath))
                {
                    try
                    {
                        File.Delete(profilePath);
                        deleted = true;
                    }
                    catch (IOException) { }
                }
            }
            return deleted;
        }

        /// <summary>
        /// Same contract as DeleteBuildStyleProfile, except that the protected names come from the
        /// AxonDataTypes.SolmeLorMaterialProfiles collection instead of one constant.
        /// </summary>
        internal static bool DeleteMaterialProfile(MaterialProfile materialProfile)
        {
            bool deleted = false;

            // Built-in material names listed in AxonDataTypes.SolmeLorMaterialProfiles are never
            // deleted.
            if (!AxonDataTypes.SolmeLorMaterialProfiles.Contains(materialProfile.Name))
            {
                string profilePath = MaterialProfilePath(materialProfile.Name);
                if (File.Exists(profilePath))
                {
                    try
                    {
                        File.Delete(profilePath);
                        deleted = true;
                    }
                    catch (IOException) { }
                }
            }
            return deleted;
        }

        #endregion

        #region Skeinforge Profile Initialisation

        /// <summary>
        /// Rebuilds USERPROFILE\.skeinforge\profiles\extrusion\&lt;name&gt; from scratch: removes
        /// any previous folder, copies every file from the Base template, makes sure the shared
        /// extrusion.csv exists one level up, then rewrites the copied CSVs. The order matters
        /// because ModifySkeinforgeProfile reads files that only the copy step provides.
        /// </summary>
        internal static void InitialiseSkeinforgeProfile(BuildStyleProfile buildStyleProfile, int partMaterialIdx, string skeinforgeProfileName)
        {
            string skeinforgeProfileDirectory = Path.Combine(SkeinforgeProfileDirectory, skeinforgeProfileName);
            if (Directory.Exists(skeinforgeProfileDirectory))
                Directory.Delete(skeinforgeProfileDirectory, true);
            // Spins until the folder no longer shows as existing, in case Directory.Exists still
            // reports it right after the recursive delete returns, so the create and copies below
            // start on a fresh folder.
            do { } while (Directory.Exists(skeinforgeProfileDirectory));

            Directory.CreateDirectory(skeinforgeProfileDirectory);

            string srcSolmelorSkeinforgeProfileDirectory = SolmelorSkeinforgeProfileDirPath(BaseSkeinforgeProfileName);
            // Files are copied without overwrite; this succeeds because the target folder was just
            // recreated empty, and any name clash would throw.
            string[] solmelorProfiles = Directory.GetFiles(srcSolmelorSkeinforgeProfileDirectory);
            foreach (string profilePath in solmelorProfiles)
                File.Copy(profilePath, Path.Combine(skeinforgeProfileDirectory, Path.GetFileName(profilePath)));

            // extrusion.csv sits in the profiles root, shared by all generated profiles, and is
            // copied from Base only when absent, so an existing one is kept as it is; the copy
            // needs extrusion.csv to exist in the Base folder.
            string extrusionCsvPath = Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE"), ".skeinforge\\profiles\\extrusion.csv");
            if (!File.Exists(extrusionCsvPath))
                File.Copy(Path.Combine(srcSolmelorSkeinforgeProfileDirectory, "extrusion.csv"), extrusionCsvPath);

            ModifySkeinforgeProfile(buildStyleProfile, partMaterialIdx, skeinforgeProfileDirectory);
        }

        /// <summary>
        /// Each of the five CSV passes reads the whole file into memory before opening a truncating
        /// writer on the same path, since opening the writer first would empty the file before it
        /// was read. Lines are matched by prefix, a match is replaced by its key, a tab and the new
        /// value, and unmatched lines are copied unchanged.
        /// </summary>
        private static void ModifySkeinforgeProfile(BuildStyleProfile buildStyleProfile, int partMaterialIdx, string skeinforgeProfileDirectory)
        {
            string[] profileCsvContents;

            // Carve CSV - need to modify Layer Height (mm), Edge Width over Height (ratio)
            profileCsvContents = File.ReadAllLines(Path.Combine(skeinforgeProfileDirectory, SkeinforgeCarveCsv));
            StreamWriter sw = new StreamWriter(Path.Combine(skeinforgeProfileDirectory, SkeinforgeCarveCsv), false);
            foreach (string line in profileCsvContents)
            {
                // Written with three decimals, e.g. a LayerThickness of 0.25 gives 0.250.
                if (line.StartsWith("Layer Height (mm):"))
                    sw.WriteLine("Layer Height (mm):\t" + buildStyleProfile.LayerThickness.ToString("F3", cultureInfo));
                else if (line.StartsWith("Edge Width over Height (ratio):"))
                {
                    // Ratio of the part material's perimeter width to the build layer thickness,
                    // e.g. 0.6 / 0.25 writes 2.400; this and the other ratios divide by
                    // LayerThickness, so a zero thickness yields an infinite value.
                    double edgeWidthOverHeightRatio = buildStyleProfile.PartMaterialLayerThicknessProfile(partMaterialIdx).PerimeterWidth / buildStyleProfile.LayerThickness;
                    sw.WriteLine("Edge Width over Height (ratio):\t" + edgeWidthOverHeightRatio.ToString("F3", cultureInfo));
                }
                else
                    sw.WriteLine(line);
            }
            sw.Close();

            // Inset CSV - need to modify Infill in Direction of Bridge, Infill Width over Thickness (ratio)
            profileCsvContents = File.ReadAllLines(Path.Combine(skeinforgeProfileDirectory, SkeinforgeInsetCsv));
            sw = new StreamWriter(Path.Combine(skeinforgeProfileDirectory, SkeinforgeInsetCsv), false);
            foreach (string line in profileCsvContents)
            {
                // Written as the literal True or False from this material's entry in the
                // InfillInDirectionOfBridge array.
                if (line.StartsWith("Infill in Direction of Bridge"))
                    sw.WriteLine("Infill in Direction of Bridge\t" + (buildStyleProfile.InfillInDirectionOfBridge[partMaterialIdx] ? "True" : "False"));
                else if (line.StartsWith("Infill Width over Thickness (ratio):"))
                {
                    // Same scheme as the carve ratio but with InfillWidth, e.g. 0.5 / 0.25 writes
                    // 2.000.
                    double infillWidthOverThicknessRatio = buildStyleProfile.PartMaterialLayerThicknessProfile(partMaterialIdx).InfillWidth / buildStyleProfile.LayerThickness;
                    sw.WriteLine("Infill Width over Thickness (ratio):\t" + infillWidthOverThicknessRatio.ToString("F3", cultureInfo));
                }
                else
                    sw.WriteLine(line);
            }
            sw.Close();

            // Raft CSV - need to modify Base Flow Rate Multiplier (ratio), Base Layers (integer), Base Nozzle Lift over Base Layer Thickness (ratio), Interface Flow Rate Multiplier (ratio), 
            //		Interface Layers (integer), Interface Nozzle Lift over Interface Layer Thickness (ratio), Operating Nozzle Lift over Layer Thickness (ratio), 
            //		Support Flow Rate over Operating Flow Rate (ratio), None, Everywhere
            profileCsvContents = File.ReadAllLines(Path.Combine(skeinforgeProfileDirectory, SkeinforgeRaftCsv));
            sw = new StreamWriter(Path.Combine(skeinforgeProfileDirectory, SkeinforgeRaftCsv), false);
            foreach (string line in profileCsvContents)
            {
                if (line.StartsWith("Base Flow Rate Multiplier (ratio)"))
                {
                    // Inversely proportional to the part flow rate, e.g. a Flowrate of 20 gives 60
                    // / 20 = 3.000 and 40 gives 1.500.
                    double multiplier = 60.00f / buildStyleProfile.PartMaterialLayerThicknessProfile(partMaterialIdx).Flowrate;
                    sw.WriteLine("Base Flow Rate Multiplier (ratio):\t" + multiplier.ToString("F3", cultureInfo));
                }
                else if (line.StartsWith("Base Layers (integer)"))
                {
                    // A raft is enabled by giving the base and the interface one layer each; a
                    // raft material name of None sets both to zero.
                    if (buildStyleProfile.RaftMaterialProfileName != "None")
                        sw.WriteLine("Base Layers (integer):\t1");
                    else
                        sw.WriteLine("Base Layers (integer):\t0");
                }
                else if (line.StartsWith("Base Nozzle Lift over Base Layer Thickness (ratio)"))
                {
                    // For layer thickness t this is (0.7 - 0.5t) / t, e.g. t = 0.25 gives 0.575 /
                    // 0.25 = 2.300 and t = 0.5 gives 0.45 / 0.5 = 0.900.
                    double liftOverLayerThickness = (0.7 - (0.5 * buildStyleProfile.LayerThickness)) / buildStyleProfile.LayerThickness;
                    sw.WriteLine("Base Nozzle Lift over Base Layer Thickness (ratio):\t" + liftOverLayerThickness.ToString("F3", cultureInfo));
                }
                else if (line.StartsWith("Interface Flow Rate Multiplier (ratio)"))
                {
                    // Copied straight from the part material's layer thickness profile, e.g. 2.0
                    // becomes 2.000.
                    sw.WriteLine("Interface Flow Rate Multiplier (ratio):\t" + buildStyleProfile.PartMaterialLayerThicknessProfile(partMaterialIdx).RaftInterfaceFlowRateMultiplier.ToString("F3", cultureInfo));
                }
                else if (line.StartsWith("Interface Layers (integer)"))
                {
                    if (buildStyleProfile.RaftMaterialProfileName != "None")
                        sw.WriteLine("Interface Layers (integer):\t1");
                    else
                        sw.WriteLine("Interface Layers (integer):\t0");
                }
                else if (line.StartsWith("Interface Nozzle Lift over Interface Layer Thickness (ratio)"))
                {
                    // Computed as 1/t - 1.5, e.g. t = 0.25 gives 2.500 and t = 0.5 gives 0.500;
                    // the operating lift below uses the same formula when a raft is present.
                    double interfaceLiftOverInterfaceLayerThickness = ((1.0 / buildStyleProfile.LayerThickness) - 1.5);
                    sw.WriteLine("Interface Nozzle Lift over Interface Layer Thickness (ratio):\t" + interfaceLiftOverInterfaceLayerThickness.ToString("F3", cultureInfo));
                }
                else if (line.StartsWith("Operating Nozzle Lift over Layer Thickness (ratio)"))
                {
                    // With no raft the operating lift is a fixed 0.5; with a raft it follows 1/t -
                    // 1.5, which also comes to 0.5 when t = 0.5.
                    if (buildStyleProfile.RaftMaterialProfileName != "None")
                    {
                        double operatingLiftOverLayerThickness = ((1.0 / buildStyleProfile.LayerThickness) - 1.5);
                        sw.WriteLine("Operating Nozzle Lift over Layer Thickness (ratio):\t" + operatingLiftOverLayerThickness.ToString("F3", cultureInfo));
                    }
                    else
                        sw.WriteLine("Operating Nozzle Lift over Layer Thickness (ratio):\t0.5");
                }
                else if (line.StartsWith("Support Flow Rate over Operating Flow Rate (ratio)"))
                {
                    // Rewritten only when a support material profile object exists, as support
                    // flow over part flow with four decimals, e.g. 8 / 20 gives 0.4000; otherwise
                    // the template line is kept.
                    if (buildStyleProfile.SupportMaterialProfile != null)
                    {
                        double supportFlowRateOverOperatingFlowRate = buildStyleProfile.SupportMaterialLayerThicknessProfile.SupportFlowrate
                            / buildStyleProfile.PartMaterialLayerThicknessProfile(partMaterialIdx).Flowrate;
                        sw.WriteLine("Support Flow Rate over Operating Flow Rate (ratio):\t" + supportFlowRateOverOperatingFlowRate.ToString("F4", cultureInfo));
                    }
                    else
                        sw.WriteLine(line);
                }
                else if (line.StartsWith("None"))
                {
                    // None and Everywhere are opposite flags chosen by the support material name:
                    // a name of None writes None True and Everywhere False, and any other name
                    // writes the reverse. Matching is by prefix, so any template line starting
                    // with either word is rewritten here.
                    if (buildStyleProfile.SupportMaterialProfileName == "None")
                        sw.WriteLine("None\tTrue");
                    else
                        sw.WriteLine("None\tFalse");
                }
                else if (line.StartsWith("Everywhere"))
                {
                    if (buildStyleProfile.SupportMaterialProfileName != "None")
                        sw.WriteLine("Everywhere\tTrue");
                    else
                        sw.WriteLine("Everywhere\tFalse");
                }
                else
                    sw.WriteLine(line);
            }
            sw.Close();

            // Fill CSV - need to modify Extra Shells on Alternating Solid Layer (layers), Extra Shells on Base (layers),
            //		Extra Shells on Sparse Layer (layers), Infill Solidity (ratio), Grid Circular, Grid Hexagonal, Grid Rectangular, Line,
            //		Solid Surface Thickness (layers)
            profileCsvContents = File.ReadAllLines(Path.Combine(skeinforgeProfileDirectory, SkeinforgeFillCsv));
            sw = new StreamWriter(Path.Combine(skeinforgeProfileDirectory, SkeinforgeFillCsv), false);
            foreach (string line in profileCsvContents)
            {
                // Thin-wall materials get zero extra shells on all three lines; otherwise base and
                // sparse layers get NumExtraSkins and alternating solid layers one more, e.g. 2
                // gives 3, 2 and 2. Infill solidity turns the FillDensity percentage into a ratio,
                // e.g. 20 gives 0.2.
                if (buildStyleProfile.ThinWall[partMaterialIdx] && line.StartsWith("Extra Shells on Alternating Solid Layer (layers):"))
                    sw.WriteLine("Extra Shells on Alternating Solid Layer (layers):\t0");
                else if (buildStyleProfile.ThinWall[partMaterialIdx] && line.StartsWith("Extra Shells on Base (layers):"))
                    sw.WriteLine("Extra Shells on Base (layers):\t0");
                else if (buildStyleProfile.ThinWall[partMaterialIdx] && line.StartsWith("Extra Shells on Sparse Layer (layers):"))
                    sw.WriteLine("Extra Shells on Sparse Layer (layers):\t0");
                else if (!buildStyleProfile.ThinWall[partMaterialIdx] && line.StartsWith("Extra Shells on Alternating Solid Layer (layers):"))
                    sw.WriteLine("Extra Shells on Alternating Solid Layer (layers):\t" + (buildStyleProfile.NumExtraSkins[partMaterialIdx] + 1).ToString(cultureInfo));
                else if (!buildStyleProfile.ThinWall[partMaterialIdx] && line.StartsWith("Extra Shells on Base (layers):"))
                    sw.WriteLine("Extra Shells on Base (layers):\t" + (buildStyleProfile.NumExtraSkins[partMaterialIdx].ToString(cultureInfo)));
                else if (!buildStyleProfile.ThinWall[partMaterialIdx] && line.StartsWith("Extra Shells on Sparse Layer (layers):"))
                    sw.WriteLine("Extra Shells on Sparse Layer (layers):\t" + (buildStyleProfile.NumExtraSkins[partMaterialIdx].ToString(cultureInfo)));
                // Others
                else if (line.StartsWith("Infill Solidity (ratio):"))
                    sw.WriteLine("Infill Solidity (ratio):\t" + (buildStyleProfile.FillDensity[partMaterialIdx] / 100.0).ToString(cultureInfo));
                else if (line.StartsWith("Grid Circular"))
                {
                    // Exactly one of the four pattern flags is True for each of the four types:
                    // TypeD maps to Grid Circular, TypeC to Grid Hexagonal, TypeB to Grid
                    // Rectangular and TypeA to Line; any other value writes all four as False.
                    if (buildStyleProfile.FillPattern[partMaterialIdx] == AxonDataTypes.FillPattern.TypeD)
                        sw.WriteLine("Grid Circular\tTrue");
                    else
                        sw.WriteLine("Grid Circular\tFalse");
                }
                else if (line.StartsWith("Grid Hexagonal"))
                {
                    if (buildStyleProfile.FillPattern[partMaterialIdx] == AxonDataTypes.FillPattern.TypeC)
                        sw.WriteLine("Grid Hexagonal\tTrue");
                    else
                        sw.WriteLine("Grid Hexagonal\tFalse");
                }
                else if (line.StartsWith("Grid Rectangular"))
                {
                    if (buildStyleProfile.FillPattern[partMaterialIdx] == AxonDataTypes.FillPattern.TypeB)
                        sw.WriteLine("Grid Rectangular\tTrue");
                    else
                        sw.WriteLine("Grid Rectangular\tFalse");
                }
                else if (line.StartsWith("Line"))
                {
                    // Line is the last pattern flag; after it, Solid Surface Thickness takes
                    // NumSurfaces with three decimals, e.g. 4 becomes 4.000.
                    if (buildStyleProfile.FillPattern[partMaterialIdx] == AxonDataTypes.FillPattern.TypeA)
                        sw.WriteLine("Line\tTrue");
                    else
                        sw.WriteLine("Line\tFalse");
                }
                else if (line.StartsWith("Solid Surface Thickness (layers)"))
                    sw.WriteLine("Solid Surface Thickness (layers):\t" + buildStyleProfile.PartMaterialLayerThicknessProfile(partMaterialIdx).NumSurfaces.ToString("F3", cultureInfo));
                else
                    sw.WriteLine(line);
            }
            sw.Close();

            // Speed CSV - need to modify Feed Rate (mm/s), Flow Rate Setting (float)
            profileCsvContents = File.ReadAllLines(Path.Combine(skeinforgeProfileDirectory, SkeinforgeSpeedCsv));
            sw = new StreamWriter(Path.Combine(skeinforgeProfileDirectory, SkeinforgeSpeedCsv), false);
            foreach (string line in profileCsvContents)
            {
                // Feed rate is copied with default formatting; the flow rate setting is Flowrate
                // times 10, e.g. 20 gives 200 and 8 gives 80.
                if (line.StartsWith("Feed Rate (mm/s):"))
                    sw.WriteLine("Feed Rate (mm/s):\t" + buildStyleProfile.PartMaterialLayerThicknessProfile(partMaterialIdx).Feedrate.ToString(cultureInfo));
                else if (line.StartsWith("Flow Rate Setting (float):"))
                    sw.WriteLine("Flow Rate Setting (float):\t" + (buildStyleProfile.PartMaterialLayerThicknessProfile(partMaterialIdx).Flowrate * 10.0f).ToString(cultureInfo));
                else
                    sw.WriteLine(line);
            }
            sw.Close();
        }

        #endregion

        #region Gcode Macro Helpers

        /// <summary>
        /// The numeric value is the digit spliced into the macro commands, so E2 yields lines such
        /// as M204 and M552, and None yields a 0 in the same place.
        /// </summary>
        internal enum Extruder : int
        {
            None = 0,
            E1 = 1,
            E2 = 2,
            E3 = 3
        }

        /// <summary>
        /// Matches by name against the printer's three extruder material slots in the order E1, E2,
        /// E3 and returns the first hit, so a material loaded in two extruders resolves to the
        /// lower number. A null material or no match gives None; each slot's profile is
        /// dereferenced, so all three need to be set.
        /// </summary>
        internal static Extruder GetExtruderFromMaterial(PrinterConfig printerConfig, MaterialProfile materialProfile)
        {

            Extruder extruder = Extruder.None;
            if (materialProfile != null)
            {
                if (materialProfile.Name.CompareTo(printerConfig.Extruder1MaterialProfile.Name) == 0)
                    extruder = Extruder.E1;
                else if (materialProfile.Name.CompareTo(printerConfig.Extruder2MaterialProfile.Name) == 0)
                    extruder = Extruder.E2;
                else if (materialProfile.Name.CompareTo(printerConfig.Extruder3MaterialProfile.Name) == 0)
                    extruder = Extruder.E3;
            }

            return extruder;
        }

        /// <summary>
        /// Inverse of GetExtruderFromMaterial; None, or any value outside E1 to E3, returns null.
        /// </summary>
        internal static string GetMaterialNameFromExtruder(PrinterConfig printerConfig, Extruder extruder)
        {
            string materialName = null;
            if (extruder == Extruder.E1)
                materialName = printerConfig.Extruder1MaterialProfile.Name;
            else if (extruder == Extruder.E2)
                materialName = printerConfig.Extruder2MaterialProfile.Name;
            else if (extruder == Extruder.E3)
                materialName = printerConfig.Extruder3MaterialProfile.Name;

            return materialName;
        }

        /// <summary>
        /// Selects which temperature FirstLayerTemperature returns; Raft and Undefined both fall
        /// through to 0.
        /// </summary>
        internal enum BuildComponent
        {
            Undefined,
            Raft,
            Part,
            Support
        }

        /// <summary>
        /// For the part, the raft material name's case-sensitive prefix picks one of three
        /// first-layer temperatures from the part material's profile: ABS, PLA, or any other name
        /// including None. For example, the PLA defaults over an ABS white raft give 260. For
        /// support, the support profile's SupportTemperature is used and partMaterialIdx is
        /// ignored.
        /// </summary>
        internal static float FirstLayerTemperature(BuildStyleProfile buildStyleProfile, int partMaterialIdx, BuildComponent buildComponent)
        {
            float firstLayerTemperature = 0;
            if (buildComponent == BuildComponent.Part)
            {
                if (buildStyleProfile.RaftMaterialProfileName.StartsWith("ABS"))
                    firstLayerTemperature = buildStyleProfile.PartMaterialLayerThicknessProfile(partMaterialIdx).FirstLayerTemperatureABSraft;
                else if (buildStyleProfile.RaftMaterialProfileName.StartsWith("PLA"))
                    firstLayerTemperature = buildStyleProfile.PartMaterialLayerThicknessProfile(partMaterialIdx).FirstLayerTemperaturePLAraft;
                else
                    firstLayerTemperature = buildStyleProfile.PartMaterialLayerThicknessProfile(partMaterialIdx).FirstLayerTemperatureOtherRaft;
            }
            else if (buildComponent == BuildComponent.Support)
            {
                firstLayerTemperature = buildStyleProfile.SupportMaterialLayerThicknessProfile.SupportTemperature;
            }

            return firstLayerTemperature;
        }

        /// <summary>
        /// Builds the raft start sequence, with the extruder number inside the temperature and
        /// prime commands, e.g. E1 with RaftTemperature 260, PrimeRevs 20 and PrimeRPM 60 gives
        /// M104 S260, then M551 P64000 S600. It has no leading # marker and always ends with M107.
        /// RaftMaterialProfile has to be non-null.
        /// </summary>
        internal static List<string> GenerateMacroStartRaftMaterial(PrinterConfig printerConfig, BuildStyleProfile buildStyleProfile)
        {
            List<string> macroLines = new List<string>(20);

            macroLines.Add("M542");
            macroLines.Add("M107");

            // When the raft material is not loaded in any extruder the number is 0, and the
            // commands become M004 and M550.
            string toolCmd = ((int)GetExtruderFromMaterial(printerConfig, buildStyleProfile.RaftMaterialProfile)).ToString("d");
            macroLines.Add(String.Format("M{0}04 S{1}",
                                           toolCmd,
                                           buildStyleProfile.RaftMaterialProfile.RaftTemperature.ToString(cultureInfo)));
            macroLines.Add("M106");

            macroLines.Add(String.Format("M55{0} P{1} S{2}",
                                          toolCmd,
                                          (buildStyleProfile.RaftMaterialProfile.PrimeRevs * 3200.0f).ToString(cultureInfo),
                                          (buildStyleProfile.RaftMaterialProfile.PrimeRPM * 10.0f).ToString(cultureInfo)));
            macroLines.Add("M543");
            macroLines.Add("M107");

            return macroLines;
        }

        internal static List<string> GenerateMacroStartSupportMaterial(PrinterConfig printerConfig, BuildStyleProfile buildStyleProfile, bool firstLayer)
        {
            float temperature = 0f;
            // Both branches read the support layer thickness profile's SupportTemperature, because
            // FirstLayerTemperature returns that same value for Support, so firstLayer does not
            // change the output.
            if (!firstLayer)
                temperature = buildStyleProfile.SupportMaterialLayerThicknessProfile.SupportTemperature;
            else
                temperature = FirstLayerTemperature(buildStyleProfile, 0, BuildComponent.Support);

            List<string> macroLines = new List<string>(20);

            // Marker line; the part macro emits #StartPartMaterialA or #StartPartMaterialB in the
            // same position, and the end macro #EndMaterial.
            macroLines.Add("#StartSupportMaterial");

            macroLines.Add("M107");
            macroLines.Add("M542");

            string toolCmd = ((int)GetExtruderFromMaterial(printerConfig, buildStyleProfile.SupportMaterialProfile)).ToString("d");
            macroLines.Add(String.Format("M{0}04 S{1}",
                                         toolCmd,
                                         temperature.ToString(cultureInfo)));
            macroLines.Add("M106");

            macroLines.Add(String.Format("M55{0} P{1} S{2}",
                                          toolCmd,
                                          (buildStyleProfile.SupportMaterialProfile.PrimeRevs * 3200.0f).ToString(cultureInfo),
                                          (buildStyleProfile.SupportMaterialProfile.PrimeRPM * 10.0f).ToString(cultureInfo)));
            macroLines.Add("M543");
            // The fan is switched on with M106 before priming and left on only when this
            // material's PartFanOn is true; otherwise M107 follows M543.
            if (!buildStyleProfile.SupportMaterialProfile.PartFanOn)
                macroLines.Add("M107");

            return macroLines;
        }

        /// <summary>
        /// The temperature is the part profile's Temperature, or on the first layer the
        /// raft-dependent value from FirstLayerTemperature. The tool number comes from the part
        /// material's name, so the material has to be assigned to one of the printer's three
        /// extruders for the number to be non-zero.
        /// </summary>
        internal static List<string> GenerateMacroStartPartMaterial(PrinterConfig printerConfig, BuildStyleProfile buildStyleProfile, int partMaterialIdx, bool firstLayer)
        {
            float temperature = 0f;
            if (!firstLayer)
                temperature = buildStyleProfile.PartMaterialLayerThicknessProfile(partMaterialIdx).Temperature;
            else
            {
                temperature = FirstLayerTemperature(buildStyleProfile, partMaterialIdx, BuildComponent.Part);
            }

            List<string> macroLines = new List<string>(20);
            // Only indices 0 and 1 get a marker line; any other index produces the sequence
            // without one.
            if (partMaterialIdx == 0)
                macroLines.Add("#StartPartMaterialA");
            else if (partMaterialIdx == 1)
                macroLines.Add("#StartPartMaterialB");

            macroLines.Add("M107");
            macroLines.Add("M542");

            string toolCmd = ((int)GetExtruderFromMaterial(printerConfig, buildStyleProfile.PartMaterialProfile(partMaterialIdx))).ToString("d");
            macroLines.Add(String.Format("M{0}04 S{1}",
                                          toolCmd,
                                          temperature.ToString(cultureInfo)));
            macroLines.Add("M106");

            // Built like the other prime commands, e.g. PLA white on E2 with PrimeRevs 18 and
            // PrimeRPM 60 gives M552 P57600 S600.
            macroLines.Add(String.Format("M55{0} P{1} S{2}",
                                          toolCmd,
                                          (buildStyleProfile.PartMaterialProfile(partMaterialIdx).PrimeRevs * 3200.0f).ToString(cultureInfo),
                                          (buildStyleProfile.PartMaterialProfile(partMaterialIdx).PrimeRPM * 10.0f).ToString(cultureInfo)));
            macroLines.Add("M543");
            if (!buildStyleProfile.PartMaterialProfile(partMaterialIdx).PartFanOn)
                macroLines.Add("M107");

            return macroLines;
        }

        /// <summary>
        /// Ends a material's use: fan on, a reverse command built like the prime one (ReverseRevs 3
        /// gives P9600, ReverseRPM 90 gives S900), then a drop to StandbyTemperature, e.g. M104
        /// S170 for ABS white on E1. A null materialProfile throws once its revolutions are read.
        /// </summary>
        internal static List<string> GenerateMacroEndMaterial(PrinterConfig printerConfig, MaterialProfile materialProfile)
        {
            List<string> macroLines = new List<string>(20);

            macroLines.Add("#EndMaterial");

            string toolCmd = ((int)GetExtruderFromMaterial(printerConfig, materialProfile)).ToString("d");
            macroLines.Add("M106");
            macroLines.Add(String.Format("M56{0} P{1} S{2}",
                                          toolCmd,
                                          (materialProfile.ReverseRevs * 3200.0f).ToString(cultureInfo),
                                          (materialProfile.ReverseRPM * 10.0f).ToString(cultureInfo)));
            macroLines.Add(String.Format("M{0}04 S{1}",
                                          toolCmd,
                                          materialProfile.StandbyTemperature.ToString(cultureInfo)));
            macroLines.Add("M542");
            macroLines.Add("M543");

            return macroLines;
        }

        #endregion

        #region Default Profiles

        /// <summary>
        /// Indices 0 and 1 of each per-material array are written, so the arrays that
        /// BuildStyleProfile's constructor provides need at least two entries.
        /// </summary>
        private static BuildStyleProfile DefaultBuildStyleProfile()
        {
            BuildStyleProfile defaultProfile = new BuildStyleProfile();
            defaultProfile.Name = ProfileManager.DefaultBuildStyleProfileName;
            defaultProfile.LayerThickness = AxonDataTypes.LayerThicknessZ025;
            // ABS white is one of the material profiles InitialiseProfiles seeds, so after
            // first-run seeding every role in this default names an existing profile.
            defaultProfile.RaftMaterialProfileName = "ABS white";
            defaultProfile.SupportMaterialProfileName = "ABS white";
            defaultProfile.PartMaterialProfileName[0] = "ABS white";
            defaultProfile.PartMaterialProfileName[1] = "ABS white";
            defaultProfile.FillDensity[0] = 20;
            defaultProfile.FillDensity[1] = 20;
            defaultProfile.FillPattern[0] = AxonDataTypes.FillPattern.TypeA;
            defaultProfile.FillPattern[1] = AxonDataTypes.FillPattern.TypeA;
            defaultProfile.SpeedMultiplier[0] = 1.0f;
            defaultProfile.SpeedMultiplier[1] = 1.0f;
            defaultProfile.ThinWall[0] = false;
            defaultProfile.ThinWall[1] = false;
            defaultProfile.NumExtraSkins[0] = 2;
            defaultProfile.NumExtraSkins[1] = 2;
            defaultProfile.InfillInDirectionOfBridge[0] = true;
            defaultProfile.InfillInDirectionOfBridge[1] = true;

            return defaultProfile;
        }

        /// <summary>
        /// None gets three layer thickness entries in the same order as the real materials
        /// (support, then the 0.25 and 0.5 part entries), with every other setting left at its
        /// constructor value.
        /// </summary>
        private static MaterialProfile DefaultNoneMaterialProfile()
        {
            MaterialProfile materialProfile = new MaterialProfile();
            materialProfile.Name = "None";
            materialProfile.MaterialLayerThicknessProfiles = new ObservableCollection<MaterialLayerThicknessProfile>();
            // Support layer thickness profile
            MaterialLayerThicknessProfile materialLayerThicknessProfile = new MaterialLayerThicknessProfile();
            materialLayerThicknessProfile.LayerThickness = AxonDataTypes.LayerThicknessZ0125;
            materialProfile.MaterialLayerThicknessProfiles.Add(materialLayerThicknessProfile);
            // Part (0.25) layer thickness profile
            materialLayerThicknessProfile = new MaterialLayerThicknessProfile();
            materialLayerThicknessProfile.LayerThickness = AxonDataTypes.LayerThicknessZ025;
            materialProfile.MaterialLayerThicknessProfiles.Add(materialLayerThicknessProfile);
            // Part (0.5) layer thickness profile
            materialLayerThicknessProfile = new MaterialLayerThicknessProfile();
            materialLayerThicknessProfile.LayerThickness = AxonDataTypes.LayerThicknessZ05;
            materialProfile.MaterialLayerThicknessProfiles.Add(materialLayerThicknessProfile);

            return materialProfile;
        }

        /// <summary>
        /// ABS uses 260 for every temperature, and within each layer thickness entry
        /// SupportFlowrate equals Flowrate. Widths grow with thickness, 0.49, 0.6 and 0.675, so at
        /// 0.25 the carve ratio works out to 0.6 / 0.25 = 2.400.
        /// </summary>
        private static MaterialProfile DefaultABSmaterialProfile()
        {
            MaterialProfile materialProfile = new MaterialProfile();
            materialProfile.Name = "ABS white";
            materialProfile.NozzleDiameter = 0.5f;
            materialProfile.StandbyTemperature = 170.0f;
            materialProfile.PrimeRevs = 20.0f;
            materialProfile.PrimeRPM = 60.0f;
            materialProfile.ReverseRevs = 3.0f;
            materialProfile.ReverseRPM = 90.0f;
            materialProfile.RaftTemperature = 260.0f;
            materialProfile.SupportFanOn = false;
            materialProfile.PartFanOn = false;
            materialProfile.MaterialLayerThicknessProfiles = new ObservableCollection<MaterialLayerThicknessProfile>();
            // Support layer thickness profile
            MaterialLayerThicknessProfile materialLayerThicknessProfile = new MaterialLayerThicknessProfile();
            materialLayerThicknessProfile.LayerThickness = AxonDataTypes.LayerThicknessZ0125;
            materialLayerThicknessProfile.RaftInterfaceFlowRateMultiplier = 3.0f;
            materialLayerThicknessProfile.SupportFlowrate = 8.0f;
            materialLayerThicknessProfile.SupportTemperature = 260.0f;
            materialLayerThicknessProfile.FirstLayerTemperatureABSraft = 260.0f;
            materialLayerThicknessProfile.FirstLayerTemperaturePLAraft = 260.0f;
            materialLayerThicknessProfile.FirstLayerTemperatureOtherRaft = 260.0f;
            materialLayerThicknessProfile.Temperature = 260.0f;
            materialLayerThicknessProfile.Feedrate = 16.0f;
            materialLayerThicknessProfile.Flowrate = 8.0f;
            materialLayerThicknessProfile.InfillWidth = 0.49f;
            materialLayerThicknessProfile.PerimeterWidth = 0.49f;
            materialLayerThicknessProfile.NumSurfaces = 8;
            materialProfile.MaterialLayerThicknessProfiles.Add(materialLayerThicknessProfile);
            // Part (0.25) layer thickness profile
            materialLayerThicknessProfile = new MaterialLayerThicknessProfile();
            materialLayerThicknessProfile.LayerThickness = AxonDataTypes.LayerThicknessZ025;
            materialLayerThicknessProfile.RaftInterfaceFlowRateMultiplier = 2.0f;
            materialLayerThicknessProfile.SupportFlowrate = 20.0f;
            materialLayerThicknessProfile.SupportTemperature = 260.0f;
            materialLayerThicknessProfile.FirstLayerTemperatureABSraft = 260.0f;
            materialLayerThicknessProfile.FirstLayerTemperaturePLAraft = 260.0f;
            materialLayerThicknessProfile.FirstLayerTemperatureOtherRaft = 260.0f;
            materialLayerThicknessProfile.Temperature = 260.0f;
            materialLayerThicknessProfile.Feedrate = 16.0f;
            materialLayerThicknessProfile.Flowrate = 20.0f;
            materialLayerThicknessProfile.InfillWidth = 0.6f;
            materialLayerThicknessProfile.PerimeterWidth = 0.6f;
            materialLayerThicknessProfile.NumSurfaces = 4;
            materialProfile.MaterialLayerThicknessProfiles.Add(materialLayerThicknessProfile);
            // Part (0.5) layer thickness profile
            materialLayerThicknessProfile = new MaterialLayerThicknessProfile();
            materialLayerThicknessProfile.LayerThickness = AxonDataTypes.LayerThicknessZ05;
            materialLayerThicknessProfile.RaftInterfaceFlowRateMultiplier = 1.0f;
            materialLayerThicknessProfile.SupportFlowrate = 40.0f;
            materialLayerThicknessProfile.SupportTemperature = 260.0f;
            materialLayerThicknessProfile.FirstLayerTemperatureABSraft = 260.0f;
            materialLayerThicknessProfile.FirstLayerTemperaturePLAraft = 260.0f;
            materialLayerThicknessProfile.FirstLayerTemperatureOtherRaft = 260.0f;
            materialLayerThicknessProfile.Temperature = 260.0f;
            materialLayerThicknessProfile.Feedrate = 16.0f;
            materialLayerThicknessProfile.Flowrate = 40.0f;
            materialLayerThicknessProfile.InfillWidth = 0.675f;
            materialLayerThicknessProfile.PerimeterWidth = 0.675f;
            materialLayerThicknessProfile.NumSurfaces = 4;
            materialProfile.MaterialLayerThicknessProfiles.Add(materialLayerThicknessProfile);

            return materialProfile;
        }

        /// <summary>
        /// PLA differs from ABS in lower standby and raft temperatures, fans switched on for part
        /// and support, and first-layer temperatures that depend on the raft: 260 over an ABS raft,
        /// 190 over a PLA raft and 195 otherwise.
        /// </summary>
        private static MaterialProfile DefaultPLAmaterialProfile()
        {
            MaterialProfile materialProfile = new MaterialProfile();
            materialProfile.Name = "PLA white";
            materialProfile.NozzleDiameter = 0.5f;
            materialProfile.StandbyTemperature = 140.0f;
            materialProfile.PrimeRevs = 18.0f;
            materialProfile.PrimeRPM = 60.0f;
            materialProfile.ReverseRevs = 3.0f;
            materialProfile.ReverseRPM = 90.0f;
            materialProfile.RaftTemperature = 220.0f;
            materialProfile.SupportFanOn = true;
            materialProfile.PartFanOn = true;
            materialProfile.MaterialLayerThicknessProfiles = new ObservableCollection<MaterialLayerThicknessProfile>();
            // Support layer thickness profile
            MaterialLayerThicknessProfile materialLayerThicknessProfile = new MaterialLayerThicknessProfile();
            materialLayerThicknessProfile.LayerThickness = AxonDataTypes.LayerThicknessZ0125;
            materialLayerThicknessProfile.RaftInterfaceFlowRateMultiplier = 4.0f;
            materialLayerThicknessProfile.SupportFlowrate = 7.0f;
            materialLayerThicknessProfile.SupportTemperature = 195.0f;
            materialLayerThicknessProfile.FirstLayerTemperatureABSraft = 260.0f;
            materialLayerThicknessProfile.FirstLayerTemperaturePLAraft = 190.0f;
            materialLayerThicknessProfile.FirstLayerTemperatureOtherRaft = 195.0f;
            materialLayerThicknessProfile.Temperature = 195.0f;
            materialLayerThicknessProfile.Feedrate = 16.0f;
            materialLayerThicknessProfile.Flowrate = 8.0f;
            materialLayerThicknessProfile.InfillWidth = 0.4f;
            materialLayerThicknessProfile.PerimeterWidth = 0.4f;
            materialLayerThicknessProfile.NumSurfaces = 8;
            materialProfile.MaterialLayerThicknessProfiles.Add(materialLayerThicknessProfile);
            // Part (0.25) layer thickness profile
            materialLayerThicknessProfile = new MaterialLayerThicknessProfile();
            materialLayerThicknessProfile.LayerThickness = AxonDataTypes.LayerThicknessZ025;
            materialLayerThicknessProfile.RaftInterfaceFlowRateMultiplier = 1.5f;
            materialLayerThicknessProfile.SupportFlowrate = 20.0f;
            materialLayerThicknessProfile.SupportTemperature = 195.0f;
            materialLayerThicknessProfile.FirstLayerTemperatureABSraft = 260.0f;
            materialLayerThicknessProfile.FirstLayerTemperaturePLAraft = 190.0f;
            materialLayerThicknessProfile.FirstLayerTemperatureOtherRaft = 195.0f;
            materialLayerThicknessProfile.Temperature = 195.0f;
            materialLayerThicknessProfile.Feedrate = 16.0f;
            materialLayerThicknessProfile.Flowrate = 20.0f;
            materialLayerThicknessProfile.InfillWidth = 0.5f;
            materialLayerThicknessProfile.PerimeterWidth = 0.5f;
            materialLayerThicknessProfile.NumSurfaces = 4;
            materialProfile.MaterialLayerThicknessProfiles.Add(materialLayerThicknessProfile);
            // Part (0.5) layer thickness profile
            materialLayerThicknessProfile = new MaterialLayerThicknessProfile();
            materialLayerThicknessProfile.LayerThickness = AxonDataTypes.LayerThicknessZ05;
            materialLayerThicknessProfile.RaftInterfaceFlowRateMultiplier = 0.75f;
            materialLayerThicknessProfile.SupportFlowrate = 45.0f;
            materialLayerThicknessProfile.SupportTemperature = 195.0f;
            materialLayerThicknessProfile.FirstLayerTemperatureABSraft = 260.0f;
            materialLayerThicknessProfile.FirstLayerTemperaturePLAraft = 190.0f;
            materialLayerThicknessProfile.FirstLayerTemperatureOtherRaft = 195.0f;
            materialLayerThicknessProfile.Temperature = 195.0f;
            materialLayerThicknessProfile.Feedrate = 16.0f;
            materialLayerThicknessProfile.Flowrate = 45.0f;
            materialLayerThicknessProfile.InfillWidth = 0.65f;
            materialLayerThicknessProfile.PerimeterWidth = 0.65f;
            materialLayerThicknessProfile.NumSurfaces = 4;
            materialProfile.MaterialLayerThicknessProfiles.Add(materialLayerThicknessProfile);

            return materialProfile;
        }

        #endregion
    }
}
