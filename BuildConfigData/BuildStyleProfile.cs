/*
 * Stores and loads material and build-style settings as XML that native Blowfish entry points
 * encipher and decipher. MaterialProfile holds per-material settings and a list of
 * MaterialLayerThicknessProfile entries keyed by layer thickness. BuildStyleProfile saves only the
 * names of its raft, support and three part materials. LoadMaterials turns those names into
 * MaterialProfile objects, and its getters then pick each material's entry for the profile's own
 * LayerThickness. Saving serializes to memory, pads to whole 8-byte blocks, enciphers and writes,
 * while loading reads the whole file, deciphers and deserializes. Load failures come back as null
 * and Save failures are rethrown.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Serialization;

namespace BuildConfigData
{
    [Serializable]
    public class MaterialProfile
    {
        #region DLLImports
        /// <summary>
        /// Each Load and Save here calls Blowfish with the unscrambled key just before
        /// BlowfishEncipher or BlowfishDecipher, which change the passed buffer in place over the
        /// given length.
        /// </summary>
        [DllImport("convergecube.dll", EntryPoint = "Blowfish", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Blowfish(string key);
        [DllImport("convergecube.dll", EntryPoint = "BlowfishEncipher", CallingConvention = CallingConvention.Cdecl)]
        public static extern void BlowfishEncipher(byte[] data, int length);
        [DllImport("convergecube.dll", EntryPoint = "BlowfishDecipher", CallingConvention = CallingConvention.Cdecl)]
        public static extern void BlowfishDecipher(byte[] data, int length);
        #endregion

        #region Constants
        /// <summary>
        /// Never given to the cipher as it stands; UnScrambleKey turns it into the key passed to
        /// Blowfish.
        /// </summary>
        const string ScrambledBlowfishKey = "BLOWFISH_KEY_PLACEHOLDER";
        const string MaterialProfileDirectory = "Material Profiles v1";
        const string MaterialProfileExt = ".axm";

        /// <summary>
        /// Computed once when the type is first used; MaterialProfilePath and
        /// GetMaterialProfilePaths both resolve against it, and Save writes into it without
        /// creating it.
        /// </summary>
        public static readonly string MaterialProfilesDirectory =
            Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Axon 3"),
            MaterialProfileDirectory);
        #endregion

        #region Properties
        public string Name { get; set; }
        public float CostPerKg { get; set; }
        public float NozzleDiameter { get; set; }
        public int StandbyTemperature { get; set; }
        public bool SupportFanOn { get; set; }
        public bool PartFanOn { get; set; }
        public float PrimeRevs { get; set; }
        public float PrimeRPM { get; set; }
        public float ReverseRevs { get; set; }
        public float ReverseRPM { get; set; }
        /// <summary>
        /// Searched by GetMaterialLayerThicknessProfile, which needs this collection to be
        /// non-null.
        /// </summary>
        public ObservableCollection<MaterialLayerThicknessProfile> MaterialLayerThicknessProfiles { get; set; }
        #endregion

        #region Static Methods
        /// <summary>
        /// Appends only the extension, so the profile name is the file's base name: "PLA" gives
        /// &lt;profiles folder&gt;/PLA.axm.
        /// </summary>
        static public string MaterialProfilePath(string profileName)
        {
            return Path.Combine(MaterialProfilesDirectory, profileName + MaterialProfileExt);
        }
        /// <summary>
        /// Returns full paths of every file in the folder, whatever its extension; throws
        /// DirectoryNotFoundException when the folder does not exist.
        /// </summary>
        static public string[] GetMaterialProfilePaths()
        {
            return Directory.GetFiles(MaterialProfilesDirectory);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Linear scan that returns the first entry whose LayerThickness equals the argument under
        /// exact float equality, with no tolerance, or null when none matches.
        /// </summary>
        public MaterialLayerThicknessProfile GetMaterialLayerThicknessProfile(float layerThickness)
        {
            foreach (MaterialLayerThicknessProfile mlp in MaterialLayerThicknessProfiles)
            {
                if (mlp.LayerThickness == layerThickness)
                    return mlp;
            }
            return null;
        }

        /// <summary>
        /// Two steps: reverse the ASCII bytes, then add each byte's new index to it. For "ABC"
        /// (65,66,67) the reversal gives 67,66,65, and adding 0,1,2 gives 67,67,67, that is "CCC".
        /// </summary>
        static string UnScrambleKey(string key)
        {
            string devKey = "";
            byte[] keybytes = Encoding.ASCII.GetBytes(key);
            byte[] keybytes2 = new byte[keybytes.Length];

            for (int i = (keybytes.Length - 1); i >= 0; i--)
            {
                // Byte at position i lands at position Length-1-i.
                keybytes2[keybytes.Length - i - 1] = keybytes[i];
            }

            for (int i = 0; i < keybytes2.Length; i++)
            {
                int b = keybytes2[i];
                b += i;
                // The cast keeps only the low 8 bits, so 250 plus index 10 becomes 4.
                keybytes2[i] = (byte)b;
            }

            // ASCII decoding turns any byte above 127 into '?', so the returned key can differ
            // from the computed bytes.
            devKey = Encoding.ASCII.GetString(keybytes2);
            return devKey;
        }

        /// <summary>
        /// Takes a profile name, not a path. Every failure is swallowed and gives null, so callers
        /// must check the result: a missing file, a file under 21 bytes, a bad decipher, or XML
        /// that does not match the type.
        /// </summary>
        static public MaterialProfile Load(string materialProfileName)
        {
            MaterialProfile returnValue = null;
            FileStream fs = null;
            
            try
            {
                // FileMode.Open throws when the file is absent; the catch below turns that into a
                // null result.
                fs = new FileStream(MaterialProfilePath(materialProfileName), FileMode.Open);
                byte[] data = new byte[fs.Length];
                fs.Read(data, 0, data.Length);

                // A file that starts with the plain XML declaration is deserialized as it is, and
                // anything else is treated as enciphered. A file shorter than 21 bytes throws here
                // and ends as null.
                string header = Encoding.ASCII.GetString(data, 0, 21);
                if (header != "<?xml version=\"1.0\"?>")
                {
                    string devKey = UnScrambleKey(ScrambledBlowfishKey);
                    Blowfish(devKey);
                    // Deciphers the whole buffer in place; the trailing spaces that Save added
                    // stay after the closing root element.
                    BlowfishDecipher(data, data.Length);
                }
                XmlSerializer profileSerializer = new XmlSerializer(typeof(MaterialProfile));
                MemoryStream stream = new MemoryStream(data);
                returnValue = (MaterialProfile)profileSerializer.Deserialize(stream);
                stream.Close();
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs on success and failure alike, so the file handle is released even when
                // deserialization throws.
                if (fs != null)
                    fs.Close();
            }
            return returnValue;
        }

        /// <summary>
        /// Writes &lt;profiles folder&gt;/&lt;Name&gt;.axm, replacing any existing file; the folder
        /// must already exist. Every exception is rethrown to the caller after finally closes the
        /// stream.
        /// </summary>
        public void Save()
        {
            FileStream fs = null;

            string filename =
            Path.Combine(MaterialProfilesDirectory, Name + MaterialProfileExt);

            try
            {
                XmlSerializer profileSerializer = new XmlSerializer(typeof(MaterialProfile));
                MemoryStream stream = new MemoryStream();

                profileSerializer.Serialize(stream, this);
                // pad to a multiple of 8 bytes for blowfish encryption/decryption
                int length = 8 - (int)stream.Length % 8;
                // When the length is already a multiple of 8, this adds a full 8 spaces rather
                // than none. For example, 1003 bytes gets 5 spaces to reach 1008, and 1000 bytes
                // gets 8 spaces to also reach 1008.
                while (length-- != 0)
                    stream.WriteByte(32);

                // Taken after padding, so the buffer handed to the cipher has a length divisible
                // by 8.
                byte[] data = stream.ToArray();
                stream.Close();

                string devKey = UnScrambleKey(ScrambledBlowfishKey);
                Blowfish(devKey);
                BlowfishEncipher(data, data.Length);

                // Opened only after enciphering succeeds, so a serialization failure leaves any
                // existing file untouched; FileMode.Create truncates it otherwise.
                fs = new FileStream(filename, FileMode.Create);
                fs.Write(data, 0, data.Length);
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
        }
        #endregion
    }

    /// <summary>
    /// Names one raft material, one support material and up to three part materials, plus layer
    /// thickness, detail/accuracy mode and support type. Only the names persist through
    /// XmlSerializer. LoadMaterials resolves them into MaterialProfile objects, and the
    /// layer-thickness getters then look up each material's entry for this profile's LayerThickness
    /// on every read.
    /// </summary>
    public class BuildStyleProfile : ICloneable
    {
        #region DLLImports
        /// <summary>
        /// Same native entry points and key-then-cipher call order as in MaterialProfile.
        /// </summary>
        [DllImport("convergecube.dll", EntryPoint = "Blowfish", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Blowfish(string key);
        [DllImport("convergecube.dll", EntryPoint = "BlowfishEncipher", CallingConvention = CallingConvention.Cdecl)]
        public static extern void BlowfishEncipher(byte[] data, int length);
        [DllImport("convergecube.dll", EntryPoint = "BlowfishDecipher", CallingConvention = CallingConvention.Cdecl)]
        public static extern void BlowfishDecipher(byte[] data, int length);
        #endregion

        #region Constants
        const string ScrambledBlowfishKey = "BLOWFISH_KEY_PLACEHOLDER";
        const string BuildStyleProfileDirectory = "Build Style Profiles v1";
        /// <summary>
        /// Used by BuildStyleProfilePath and Save to form file names.
        /// </summary>
        public const string BuildStyleProfileExt = ".axbs";
        /// <summary>
        /// Fixes the length of both part arrays and matches the three indexes LoadMaterials fills.
        /// </summary>
        const int MaxMaterials = 3;

        /// <summary>
        /// Default folder only; Save takes its folder as an argument, so callers pass this one or
        /// another.
        /// </summary>
        public static readonly string BuildStyleProfilesDirectory =
            Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Axon 3"),
            BuildStyleProfileDirectory);
        #endregion

        #region Enums
        public enum DetailAccuracyMode_ { Accuracy, Detail };
        public enum SupportType_ { Points, Lines };
        #endregion

        #region Properties
        public string Name { get; set; }

        public float LayerThickness { get; set; }

        public DetailAccuracyMode_ DetailAccuracyMode { get; set; }
        public SupportType_ SupportType { get; set; }
        public string RaftMaterialProfileName { get; set; }
        public string SupportMaterialProfileName { get; set; }
        public string[] PartMaterialProfileName { get; set; } // align with MaterialProfile[]

        public MaterialProfile RaftMaterialProfile { get; set; }
        /// <summary>
        /// Recomputed on each read from RaftMaterialProfile and LayerThickness. Throws
        /// NullReferenceException while RaftMaterialProfile is null, for example before
        /// LoadMaterials or after that material failed to load, and returns null when no entry has
        /// this thickness.
        /// </summary>
        public MaterialLayerThicknessProfile RaftMaterialLayerThicknessProfile { 
            get
            {
                return RaftMaterialProfile.GetMaterialLayerThicknessProfile(LayerThickness);
            }
        }
        public MaterialProfile SupportMaterialProfile { get; set; }
        /// <summary>
        /// Same lookup and null rules as RaftMaterialLayerThicknessProfile, applied to
        /// SupportMaterialProfile.
        /// </summary>
        public MaterialLayerThicknessProfile SupportMaterialLayerThicknessProfile
        {
            get
            {
                return SupportMaterialProfile.GetMaterialLayerThicknessProfile(LayerThickness);
            }
        }
        /// <summary>
        /// Index must be 0 to 2, otherwise IndexOutOfRangeException. The slot is null until
        /// LoadMaterials fills it, and stays null when that material's file could not be loaded.
        /// </summary>
        public MaterialProfile PartMaterialProfile(int partMaterialIdx)
        {
            return partMaterialProfile[partMaterialIdx];
        }
        public MaterialLayerThicknessProfile PartMaterialLayerThicknessProfile(int partMaterialIdx)
        {
            // Throws when the slot is null; returns null when that material has no entry for
            // LayerThickness.
            return PartMaterialProfile(partMaterialIdx).GetMaterialLayerThicknessProfile(LayerThickness);
        }
        #endregion

        #region Static Methods
        /// <summary>
        /// Private, so XmlSerializer neither writes nor reads it; after Load, LoadMaterials must
        /// rebuild it from PartMaterialProfileName.
        /// </summary>
        private MaterialProfile[] partMaterialProfile = new MaterialProfile[MaxMaterials];

        /// <summary>
        /// Both arrays start with MaxMaterials null slots, so LoadMaterials can index 0 to 2 on a
        /// fresh instance.
        /// </summary>
        public BuildStyleProfile() { PartMaterialProfileName = new string[MaxMaterials]; partMaterialProfile = new MaterialProfile[MaxMaterials]; }

        /// <summary>
        /// Load expects a full path, so pass this method's result to Load rather than a bare name.
        /// </summary>
        static public string BuildStyleProfilePath(string profileName)
        {
            return Path.Combine(BuildStyleProfilesDirectory, profileName + BuildStyleProfileExt);
        }

        static public string[] GetBuildStyleProfilePaths()
        {
            // Returns full paths of every file in the folder, whatever its extension; throws when
            // the folder is missing.
            return Directory.GetFiles(BuildStyleProfilesDirectory);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Replaces every held material with the result of MaterialProfile.Load. A name whose file
        /// cannot be read leaves that slot null instead of throwing.
        /// </summary>
        public void LoadMaterials()
        {
            RaftMaterialProfile = MaterialProfile.Load(RaftMaterialProfileName);
            SupportMaterialProfile = MaterialProfile.Load(SupportMaterialProfileName);
            partMaterialProfile[0] = MaterialProfile.Load(PartMaterialProfileName[0]);
            partMaterialProfile[1] = MaterialProfile.Load(PartMaterialProfileName[1]);
            partMaterialProfile[2] = MaterialProfile.Load(PartMaterialProfileName[2]);
        }

        /// <summary>
        /// The name array and the private part array are copied so that editing a clone's part
        /// names, or loading its materials, leaves the original unchanged. The MaterialProfile
        /// references stay shared with the original.
        /// </summary>
        public object Clone()
        {
            BuildStyleProfile ret = (BuildStyleProfile)this.MemberwiseClone();
            ret.PartMaterialProfileName = (string[])ret.PartMaterialProfileName.Clone();
            ret.partMaterialProfile = (MaterialProfile[])ret.partMaterialProfile.Clone();
            return ret;
        }

        /// <summary>
        /// Same reverse-then-add-index transformation as MaterialProfile.UnScrambleKey.
        /// </summary>
        static string UnScrambleKey(string key)
        {
            string devKey = "";
            byte[] keybytes = Encoding.ASCII.GetBytes(key);
            byte[] keybytes2 = new byte[keybytes.Length];

            for (int i = (keybytes.Length - 1); i >= 0; i--)
            {
                keybytes2[keybytes.Length - i - 1] = keybytes[i];
            }

            for (int i = 0; i < keybytes2.Length; i++)
            {
                int b = keybytes2[i];
                b += i;
                keybytes2[i] = (byte)b;
            }

            devKey = Encoding.ASCII.GetString(keybytes2);
            return devKey;
        }

        /// <summary>
        /// Takes a full path. Returns null when the file is missing and also when reading,
        /// deciphering or deserializing fails. Unlike MaterialProfile.Load, there is no plain-XML
        /// fallback: every file is deciphered. The result holds only material names, so call
        /// LoadMaterials before using the material getters.
        /// </summary>
        static public BuildStyleProfile Load(string buildStyleProfilePath)
        {
            BuildStyleProfile returnValue = null;
            if (File.Exists(buildStyleProfilePath))
            {
                FileStream fs = null;

                try
                {
                    fs = new FileStream(buildStyleProfilePath, FileMode.Open);
                    byte[] data = new byte[fs.Length];
                    fs.Read(data, 0, data.Length);

                    string devKey = UnScrambleKey(ScrambledBlowfishKey);
                    Blowfish(devKey);
                    BlowfishDecipher(data, data.Length);

                    XmlSerializer profileSerializer = new XmlSerializer(typeof(BuildStyleProfile));
                    MemoryStream stream = new MemoryStream(data);
                    returnValue = (BuildStyleProfile)profileSerializer.Deserialize(stream);
                    stream.Close();
                }
                catch (Exception)
                {
                }
                finally
                {
                    if (fs != null)
                        fs.Close();
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Creates the target folder when needed, then writes &lt;folder&gt;/&lt;Name&gt;.axbs
        /// enciphered. Every exception is rethrown.
        /// </summary>
        public void Save(string buildStyleProfilesDirectory)
        {
            if (!Directory.Exists(buildStyleProfilesDirectory))
                Directory.CreateDirectory(buildStyleProfilesDirectory);

            FileStream fs = null;

            string filename =
            Path.Combine(buildStyleProfilesDirectory, Name + BuildStyleProfileExt);

            try
            {
                // Deleted before serializing, so a failure later in this block leaves no file at
                // all under this name.
                if (File.Exists(filename))
                    File.Delete(filename);

                XmlSerializer buildStyleProfileSerializer = new XmlSerializer(typeof(BuildStyleProfile));
                MemoryStream stream = new MemoryStream();

                buildStyleProfileSerializer.Serialize(stream, this);
                // pad to a multiple of 8 bytes for blowfish encryption/decryption
                int length = 8 - (int)stream.Length % 8;
                // Same padding as MaterialProfile.Save: always 1 to 8 spaces, never zero.
                while (length-- != 0)
                    stream.WriteByte(32);

                byte[] data = stream.ToArray();
                stream.Close();

                string devKey = UnScrambleKey(ScrambledBlowfishKey);
                Blowfish(devKey);
                BlowfishEncipher(data, data.Length);

                fs = new FileStream(filename, FileMode.Create);
                fs.Write(data, 0, data.Length);
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
        }
        #endregion
    }

    /// <summary>
    /// Flat per-material settings for one layer thickness, grouped into raft, support and part
    /// values; it has no behaviour and is read and written by XmlSerializer inside a
    /// MaterialProfile.
    /// </summary>
    [Serializable]
    public class MaterialLayerThicknessProfile
    {
        /// <summary>
        /// Lookup key for GetMaterialLayerThicknessProfile, compared with exact float equality; if
        /// two entries share a value, the later one is never returned.
        /// </summary>
        public float LayerThickness { get; set; }

        // Support
        public string SupportTypeLinesFileName { get; set; }
        public string SupportTypePointsFileName { get; set; }

        // Raft
        public float Raft_Prime_Revs { get; set; }
        public float Raft_Reverse_Revs { get; set; }
        public float Raft_PrimeHoldoff_Revs { get; set; }
        public float Raft_ReverseHoldoff_Revs { get; set; }
        public float Raft_Platform_Speed { get; set; }
        public float Raft_Speed { get; set; }
        public float Raft_Part_Speed { get; set; }
        public float Raft_Platform_ExtruderRPM { get; set; }
        public float Raft_ExtruderRPM { get; set; }
        public float Raft_Part_ExtruderRPM { get; set; }
        public int Raft_Temperature { get; set; }
        public float Raft_Platform_Spacing { get; set; }
        public float Raft_Spacing { get; set; }
        public float Raft_Interface_Spacing { get; set; }

        // support
        public float Support_Prime_Revs { get; set; }
        public float Support_Reverse_Revs { get; set; }
        public float Support_PrimeHoldoff_Revs { get; set; }
        public float Support_ReverseHoldoff_Revs { get; set; }
        public float Support_FirstLayer_NoRaft_Speed { get; set; }
        public float Support_FirstLayer_ABSRaft_Speed { get; set; }
        public float Support_FirstLayer_PLARaft_Speed { get; set; }
        public float Support_Short_Speed { get; set; }
        public float Support_Speed { get; set; }
        public float Support_ExtruderRPM { get; set; }
        public int Support_FirstLayer_NoRaft_Temperature { get; set; }
        public int Support_FirstLayer_ABSRaft_Temperature { get; set; }
        public int Support_FirstLayer_PLARaft_Temperature { get; set; }
        public int Support_Temperature { get; set; }
        public float Support_AngleDeg { get; set; }

        // part
        public float Part_Prime_Revs { get; set; }
        public float Part_Reverse_Revs { get; set; }
        public float Part_PrimeHoldoff_Revs { get; set; }
        public float Part_ReverseHoldoff_Revs { get; set; }
        public float Part_FirstLayer_NoRaft_Border_Speed { get; set; }
        public float Part_FirstLayer_NoRaft_Fill_Speed { get; set; }
        public float Part_FirstLayer_NoRaft_Short_Speed { get; set; }
        public float Part_FirstLayer_ABSRaft_Border_Speed { get; set; }
        public float Part_FirstLayer_ABSRaft_Fill_Speed { get; set; }
        public float Part_FirstLayer_ABSRaft_Short_Speed { get; set; }
        public float Part_FirstLayer_PLARaft_Border_Speed { get; set; }
        public float Part_FirstLayer_PLARaft_Fill_Speed { get; set; }
        public float Part_Border_Speed { get; set; }
        public float Part_Hatch_Speed { get; set; }
        public float Part_Fill_Speed { get; set; }
        public float Part_Border_ExtruderRPM { get; set; }
        public float Part_Hatch_ExtruderRPM { get; set; }
        public float Part_Fill_ExtruderRPM { get; set; }
        public int Part_FirstLayer_NoRaft_Temperature { get; set; }
        public int Part_FirstLayer_ABSRaft_Temperature { get; set; }
        public int Part_FirstLayer_PLARaft_Temperature { get; set; }
        public int Part_Temperature { get; set; }

        public float FillSpacing { get; set; }
        public float DownSpacing { get; set; }
        public float FillDownAngle { get; set; }
        public float HatchSpacing { get; set; }

        public float MinFillVector { get; set; }
        public float MultipleBoundersOffset { get; set; }
        public float LineWidthCompensation { get; set; }
        public bool NewComp { get; set; }
        public int MultipleBoundaries { get; set; }
        public int MultipleSkins { get; set; }
        public bool RandomizePolylists { get; set; }

        public float HatchRetraction { get; set; }
        public float FillRetraction { get; set; }
        public bool NewRetraction { get; set; }

        public float QuickLayerMaxTime { get; set; }
        public int QuickLayerTemperature { get; set; }
        public float QuickLayerDwellTime { get; set; }
        public float JumpSpeed { get; set; }

    }
}
