/*
 * Holds the printer model, extruder count and the MaterialProfile loaded in each of up to three
 * extruders, kept as one Blowfish-enciphered XML file under local application data. Margin reads
 * build-area limits from a fixed table, indexed by printer family, a row chosen from the extruder,
 * and an edge. GetExtruderFromMaterial and GetMaterialFromExtruder map between extruder slots and
 * the configured profiles. Load returns a default instance when no file exists, and Save writes
 * the whole object back.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Serialization;

namespace BuildConfigData
{
    public class PrinterConfig
    {
        #region DLLImports
        /// <summary>
        /// Same native cipher calls as the profile classes: Blowfish sets the key just before each
        /// in-place encipher or decipher.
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

        /// <summary>
        /// Static initializers run in textual order, so this must stay above PrinterConfigFilePath,
        /// which is built from it.
        /// </summary>
        static string AxonAppDataDirectory = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Axon 3");
        /// <summary>
        /// Holds enciphered bytes written by Save, not readable XML, despite the extension.
        /// </summary>
        static string PrinterConfigFilePath = System.IO.Path.Combine(AxonAppDataDirectory, "PrinterConfig.xml");
        #endregion

        #region Enums
        /// <summary>
        /// Member order is the column index into MarginValues, so reordering changes which limit
        /// Margin returns.
        /// </summary>
        public enum Margins { Zmax, Ymin, Ymax, Xmin, Xmax }
        public enum PrinterType_ { RapMan30, RapMan31, BFB3000BedV1, BFB3000BedV2, Undefined };
        /// <summary>
        /// Values 0 to 3 are used directly as row indexes by Margin for BFB3000 printers, so
        /// reordering changes the lookup.
        /// </summary>
        public enum Extruder { None, E1, E2, E3 };
        #endregion

        #region Properties
        public PrinterType_ PrinterType { get; set; }
        /// <summary>
        /// Only 1 and 2 select specific RapMan margin rows; any other count falls back to row 0.
        /// </summary>
        public int NumExtruders { get; set; }
        public MaterialProfile Extruder1MaterialProfile { get; set; }
        public MaterialProfile Extruder2MaterialProfile { get; set; }
        public MaterialProfile Extruder3MaterialProfile { get; set; }
        #endregion

        #region Static Methods
        /// <summary>
        /// BFB3000 models use table 1 with the extruder's value as the row, and RapMan models use
        /// table 0 with a row picked from NumExtruders and extruder. Undefined returns 0. For
        /// example, RapMan31 with 2 extruders, E2 and Xmin reads MarginValues[0,3,3] = -51, and
        /// BFB3000BedV1 with E1 and Xmax reads [1,1,4] = 100. printerConfig must be non-null.
        /// </summary>
        public static float Margin(PrinterConfig printerConfig, PrinterConfig.Extruder extruder, PrinterConfig.Margins margin)
        {
            float rVal = 0;
            if (printerConfig.PrinterType == PrinterType_.BFB3000BedV2 ||
                printerConfig.PrinterType == PrinterType_.BFB3000BedV1)
            {
                rVal = MarginValues[1, (int)extruder, (int)margin];
            }
            else if (printerConfig.PrinterType == PrinterType_.RapMan31 ||
                printerConfig.PrinterType == PrinterType_.RapMan30)
            {
                // Stays 0 when no listed pair matches, for example one extruder with E2, or any
                // count other than 1 or 2.
                Byte marginRow = 0;
                if (printerConfig.NumExtruders == 1 &&
                    (extruder == Extruder.E1))
                {
                    marginRow = 1;
                }
                else if (printerConfig.NumExtruders == 2 &&
                    (extruder == Extruder.E1))
                {
                    marginRow = 2;
                }
                else if (printerConfig.NumExtruders == 2 &&
                    (extruder == Extruder.E2))
                {
                    marginRow = 3;
                }

                rVal = MarginValues[0, marginRow, (int)margin];
            }
            return rVal;
        }

        /// <summary>
        /// Indexed [printer family, row, margin], where family 0 is RapMan and family 1 is BFB3000.
        /// Each row lists values in Margins order, and rows in the BFB3000 block follow Extruder
        /// order None, E1, E2, E3.
        /// </summary>
        private static readonly float[,,] MarginValues = new float[,,] { 
            {  { 210f, -85f, 110f, -130f, 130f }, // no extruders
               { 210f, -85f, 110f, -130f, 130f },     // one extruder  
               { 210f, -85f, 110f, -130f, 51f },      // two extruders, 1st
               { 210f, -85f, 110f, -51f, 130f  }      // two extruders, 2nd
            },
           { { 210f, -130f, 135f, -165f, 188.6f }, 
             { 210f, -130f, 135f, -165f, 100f }, 
             { 210f, -130f, 135f, -120.7f, 144.3f }, 
             { 210f, -130f, 135f, -76.4f, 188.6f } 
           }
        }; 
        #endregion

        #region Methods
        /// <summary>
        /// Matches by Name using culture-sensitive CompareTo, testing E1, E2, then E3, so a name
        /// shared by two slots resolves to the lower one. A null profile, a profile named "None",
        /// or no match gives Extruder.None. Each slot profile tested must be non-null, or reading
        /// its Name throws.
        /// </summary>
        public PrinterConfig.Extruder GetExtruderFromMaterial(MaterialProfile materialProfile)
        {
            Extruder extruder = Extruder.None;
            if (materialProfile != null &&
                materialProfile.Name != "None")
            {
                if (materialProfile.Name.CompareTo(Extruder1MaterialProfile.Name) == 0)
                {
                    extruder = Extruder.E1;
                }
                else if (materialProfile.Name.CompareTo(Extruder2MaterialProfile.Name) == 0)
                {
                    extruder = Extruder.E2;
                }
                else if (materialProfile.Name.CompareTo(Extruder3MaterialProfile.Name) == 0)
                {
                    extruder = Extruder.E3;
                }
            }
            return extruder;
        }
        /// <summary>
        /// None gives null; the result is the configured object itself, so changes through it
        /// affect this config.
        /// </summary>
        public MaterialProfile GetMaterialFromExtruder(PrinterConfig.Extruder extruder)
        {
            MaterialProfile materialProfile = null;
            if (extruder == Extruder.E1)
            {
                materialProfile = Extruder1MaterialProfile;
            }
            else if (extruder == Extruder.E2)
            {
                materialProfile = Extruder2MaterialProfile;
            }
            else if (extruder == Extruder.E3)
            {
                materialProfile = Extruder3MaterialProfile;
            }
            return materialProfile;
        }

        /// <summary>
        /// Same reverse-then-add-index transformation as the profile classes' UnScrambleKey.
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
        /// With no file, returns a fresh instance with defaults: PrinterType RapMan30, NumExtruders
        /// 0 and null extruder materials. With a file that cannot be read, deciphered or
        /// deserialized, returns null, so callers must handle both outcomes.
        /// </summary>
        static public PrinterConfig Load()
        {
            PrinterConfig returnValue = null;
            FileStream fs = null;

            
            if (System.IO.File.Exists(PrinterConfigFilePath))
            {
                try
                {
                    fs = new FileStream(PrinterConfigFilePath, FileMode.Open);
                    byte[] data = new byte[fs.Length];
                    fs.Read(data, 0, data.Length);

                    string devKey = UnScrambleKey(ScrambledBlowfishKey);
                    Blowfish(devKey);
                    BlowfishDecipher(data, data.Length);

                    XmlSerializer profileSerializer = new XmlSerializer(typeof(PrinterConfig));
                    MemoryStream stream = new MemoryStream(data);
                    returnValue = (PrinterConfig)profileSerializer.Deserialize(stream);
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
            else
            {
                returnValue = new PrinterConfig();
            }
            return returnValue;
        }

        /// <summary>
        /// Writes to the fixed config path. The folder is not created here; any failure is
        /// rethrown to the caller.
        /// </summary>
        public void Save()
        {
            // Path.Combine with a single argument returns it unchanged, so this is just the fixed
            // config path.
            string filename =
            Path.Combine(PrinterConfigFilePath);

            FileStream fs = null;

            try
            {
                XmlSerializer profileSerializer = new XmlSerializer(typeof(PrinterConfig));
                MemoryStream stream = new MemoryStream();

                profileSerializer.Serialize(stream, this);
                // pad to a multiple of 8 bytes for blowfish encryption/decryption
                int length = 8 - (int)stream.Length % 8;
                // Appends 1 to 8 spaces: 803 bytes gets 5 and 800 bytes gets 8, both reaching the
                // block-aligned 808.
                while (length-- != 0)
                    stream.WriteByte(32);

                byte[] data = stream.ToArray();
                stream.Close();

                string devKey = UnScrambleKey(ScrambledBlowfishKey);
                Blowfish(devKey);
                BlowfishEncipher(data, data.Length);

                // Opened only after enciphering succeeds; FileMode.Create then truncates and
                // replaces any existing file.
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
}
