/*
 * Reads a G-code file line by line, passes every line to a GcodeStatistics object and reports each
 * matching G1 move to the caller's delegate. Each report carries the active extruder and how far
 * through the file the reader is. The active extruder is state carried between lines: it starts at
 * 0, an M<n>01 line sets it to n and M103 resets it to 0. Failures to open the file, and
 * IOExceptions while reading, are wrapped in ApplicationException; the reader is closed in finally
 * and the filled statistics are returned.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Media.Media3D;


namespace Axon
{
    internal class GcodeFileReader
    {

        /// <summary>
        /// Captures the extruder digit, 0 to 3, before "01". For example, M201 makes extruder 2
        /// active and M101 makes extruder 1 active.
        /// </summary>
        private static Regex Mn01MatchRegex = new Regex(@"^M([0-3])01");
        private static Regex M103MatchRegex = new Regex(@"^M103");
        /// <summary>
        /// Matches only lines with X, Y and Z in that order and whitespace after the Z value, so
        /// "G1 X1.0 Y2.0 Z0.3 F1200" reports Z 0.3, but a line ending right after the Z number is
        /// not reported.
        /// </summary>
        private static Regex G1MatchRegex = new Regex(@"^G1\sX(.*)\sY(.*)\sZ(\S*)\s");

        public delegate void AddG1PointDelegate(double pointX, double pointY, double pointZ, byte activeExtruder, byte percent);

      
        public static GcodeStatistics ReadGcodeFile(string filepath, AddG1PointDelegate addG1PointDelegate)
        {
            // Read our numbers with a decimal point, independent of the user's culture.
            CultureInfo enGbCultureInfo = new CultureInfo("en-GB", false);

            GcodeStatistics statsOut = new GcodeStatistics();

            byte activeExtruder = 0;

            // Tis section opens our Gcode file.                        
            StreamReader gcodeFileStreamReader = null;
            try
            {                        
                gcodeFileStreamReader = File.OpenText(filepath);
            }
            catch (Exception e)
            {
                throw new ApplicationException("Error opening Gcode file", e);
            }
            // This section reads our Gcode file.
            try
            {

                while (!gcodeFileStreamReader.EndOfStream)
                {
                    string line = gcodeFileStreamReader.ReadLine();
                    Match match;
                    statsOut.ProcessLine(line);

                    // The three checks are exclusive, so a line counts as a move only if it is
                    // neither an extruder-select nor an M103 line; a number that fails to parse
                    // propagates unwrapped, because only IOException is caught below.
                    match = Mn01MatchRegex.Match(line);
                    if (match.Success)
                        activeExtruder = byte.Parse(match.Groups[1].Value, enGbCultureInfo);
                    else
                    {
                        match = M103MatchRegex.Match(line);
                        if (match.Success)
                            activeExtruder = 0;
                        else
                        {
                            match = G1MatchRegex.Match(line);
                            if (match.Success)
                                addG1PointDelegate((double.Parse(match.Groups[1].Value, enGbCultureInfo)),
                                    (double.Parse(match.Groups[2].Value, enGbCultureInfo)),
                                    (double.Parse(match.Groups[3].Value, enGbCultureInfo)),
                                    activeExtruder,
                                    (byte) (100*gcodeFileStreamReader.BaseStream.Position/gcodeFileStreamReader.BaseStream.Length)
                                );
                        }
                    }

                }
            }
            catch (IOException e)
            {
                throw new ApplicationException("Error processing Gcode file", e);
            }
            finally
            {
                if (gcodeFileStreamReader != null)
                    gcodeFileStreamReader.Close();
            }
            return statsOut;
        }
    }
}
