using System;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Runtime.InteropServices;
using BlowFishCSharp;

namespace Axon
{
    /// <summary>
    /// Generic Gcode file reader
    /// </summary>
    class GcodeFile
    {
        /// <summary>
        /// Delegate for the readinbg of lines from the gcode file
        /// </summary>
        /// <param name="pointX">X co-ordiate</param>
        /// <param name="pointY">Y co-ordinate</param>
        /// <param name="pointZ">Z co-ordinate</param>
        /// <param name="activeExtruder">Illuminated extruder</param>
        /// <param name="percent">% of file processed</param>
        public delegate void AddG1PointDelegate(double pointX, double pointY, double pointZ, byte activeExtruder, byte percent);

        /// <summary>
        /// The key is stored scrambled and is passed through UnScrambleKey before every encrypt or
        /// decrypt.
        /// </summary>
        private const string ScrambledBlowfishKey = "BLOWFISH_KEY_PLACEHOLDER";
        private const string BfbFileEncrypted = ".bfbe"; 

        [DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Blowfish(string key);  //Initialise blowfish algorithm with an encryption key

        [DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void BlowfishEncipher(byte[] data, int length);  //Encrypt byte[]

        [DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void BlowfishDecipher(byte[] data, int length);  //Decrypt byte[]  


        internal static void WriteEncrypted(MemoryStream gcode, string filePath)
        {
            // The cipher works on 8-byte blocks, so the data is padded with spaces. When the
            // length is already a multiple of 8, fill is 8 and a whole block of spaces is added,
            // e.g. 16 bytes become 24 and 13 bytes become 16.
            int fill = 8 - (int)gcode.Length % 8; // fill to multiple of 8
            while (fill-- != 0) gcode.WriteByte((byte)' ');

            byte[] fileData = gcode.ToArray();

            string unScrambledBlowfishKey = BlowFishCSharp.Blowfish.UnScrambleKey(ScrambledBlowfishKey);//restore encryption key

            // The native cipher is re-keyed before every use, so encrypt and decrypt calls don't
            // depend on each other's state.
            Blowfish(unScrambledBlowfishKey);//initialise encryption
            BlowfishEncipher(fileData, fileData.Length);//encrypt gcode

            //Write out the encrypted file
            FileStream outputFileStream = new FileStream(filePath, FileMode.Create);
            outputFileStream.Write(fileData, 0, fileData.Length);
            outputFileStream.Close();
        }

        /// <summary>
        /// Files not ending in ".bfbe" (any case) are read as plain text. Otherwise the whole file
        /// is decrypted in memory.
        /// </summary>
        internal static StreamReader OpenEncrypted(string filePath)
        {
            StreamReader gcodeFileStreamReader = null;

            if (!filePath.EndsWith(BfbFileEncrypted, StringComparison.OrdinalIgnoreCase))
                gcodeFileStreamReader = File.OpenText(filePath);  // gcodeFilePath is not an encrypted file
            else
            {
                // Get size of files and pad to block size
                FileStream inputFileStream = File.OpenRead(filePath);
                int extra = (int)inputFileStream.Length % 8;
                // The buffer is rounded up to whole blocks and the tail is left as zero bytes. A
                // length that is already a multiple of 8 gains nothing.
                byte[] fileData = new byte[inputFileStream.Length + (8 - extra) % 8];
                inputFileStream.Read(fileData, 0, (int)inputFileStream.Length);
                inputFileStream.Close();

                //Deliver Key, entangled in code
                string unScrambledBlowfishKey = BlowFishCSharp.Blowfish.UnScrambleKey(ScrambledBlowfishKey);

                //Initalise and decipher
                Blowfish(unScrambledBlowfishKey);
                BlowfishDecipher(fileData, fileData.Length);

                // The reader wraps the decrypted buffer, padding included, so trailing zero bytes
                // may appear on the last line.
                gcodeFileStreamReader = new StreamReader(new MemoryStream(fileData));
            }

            return gcodeFileStreamReader;
        }

        /// <summary>
        /// Reports every line to the statistics and every G1 point to the delegate, tagged with the
        /// extruder active at that point.
        /// </summary>
        internal static GcodeStatistics Read(string filePath, AddG1PointDelegate addG1PointDelegate)
        {
            GcodeStatistics gcodeStatistics = new GcodeStatistics();

            CultureInfo enGbCultureInfo = new CultureInfo("en-GB", false);  // to force use of point charater instead of comma(,)
            Regex g1Match = new Regex(@"^G1\sX(.*)\sY(.*)\sZ(\S*)\s");
            // The digit 0 to 3 before "01" in an M?01 command is parsed as the extruder number.
            Regex mMatch = new Regex(@"^M([0-3])01");  // for extruder control commands, and use the first snipet ([0-3]) to track which extruder is active
            Regex m103Match = new Regex(@"^M103");  // for extruder turn off command
            
            StreamReader gcodeFileStreamReader = null;
            try
            {
                gcodeFileStreamReader = GcodeFile.OpenEncrypted(filePath);
            }
            catch (Exception e)
            {
                throw new ApplicationException("Error opening Gcode file", e);
			}
            
			try
			{
                // Points before any extruder command are tagged with extruder 0.
                byte activeExtruder = 0;  // Extruder0 by default, so that adhesion layers has its extruder activated

                while (!gcodeFileStreamReader.EndOfStream)
                {
                    string gcodeLine = gcodeFileStreamReader.ReadLine();
                    gcodeStatistics.ProcessLine(gcodeLine);

                    Match regExMatch = mMatch.Match(gcodeLine);
                    if (regExMatch.Success == true) activeExtruder = byte.Parse(regExMatch.Groups[1].Value, enGbCultureInfo);
                    else
                    {
                        regExMatch = m103Match.Match(gcodeLine);
                        // After M103, points are tagged 0 until the next M?01 command.
                        if (regExMatch.Success == true) activeExtruder = 0;  // No extruders are active
                        else
                        {
                            regExMatch = g1Match.Match(gcodeLine);
                            if (regExMatch.Success == true)
                            {
                                // Percent comes from the underlying stream's position. Because the
                                // reader buffers ahead, it can run ahead of the line being
                                // processed.
                                addG1PointDelegate(double.Parse(regExMatch.Groups[1].Value, enGbCultureInfo), double.Parse(regExMatch.Groups[2].Value, enGbCultureInfo),
                                                    double.Parse(regExMatch.Groups[3].Value, enGbCultureInfo), activeExtruder,
                                                    (byte)(100 * gcodeFileStreamReader.BaseStream.Position / gcodeFileStreamReader.BaseStream.Length));
                            }
                        }
                    }
                }
            }
            catch (IOException e)
            {
                // Only IOException is wrapped. Parse errors propagate unchanged, but the finally
                // block still closes the reader.
                throw new ApplicationException("Error processing Gcode file", e);
            }
            finally
            {
                if (gcodeFileStreamReader != null) gcodeFileStreamReader.Close();
            }

            return gcodeStatistics;
        }
    }
}
