/*
 * Checks a G-code file line by line and throws an ApplicationException at the first rule broken,
 * naming the line number and its text. G1 moves carrying X, Y, Z and F must parse as numbers, and
 * Z must never go down. M101/M201/M301 and M551/M552/M553 are allowed only when the matching heat
 * command M104/M204/M304 was the most recent heat command seen. The reader is closed before each
 * throw and at the end.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Axon
{
    class Tests
    {
        /// <summary>
        /// Records which extruder's heat command came last. It is Undefined until the first M104,
        /// M204 or M304.
        /// </summary>
        private enum Extruder
        {
            Undefined,
            Extruder1,
            Extruder2,
            Extruder3
        }

        /// <summary>
        /// Returns normally once every line has passed; throwing is the only way a failure is
        /// reported.
        /// </summary>
        public static void VerifySolmelorGcode(string gcodeFilePath)
        {
            StreamReader sr = File.OpenText(gcodeFilePath);
            
            string line = sr.ReadLine();
            
            // One-based, and counts every line, including those that match no rule.
            Int32 lineNumber = 1;
            Extruder lastHeatedExtruder = Extruder.Undefined;

            // Needs X, Y, Z and F in that order, each after a single whitespace character. G1
            // lines in another form fall through to the non-move branch and are not checked as
            // moves.
            Regex regexJogLine = new Regex(@"^G1\sX(.*)\sY(.*)\sZ(.*)\sF(.*)");

            // Starts at 0, so a first move with a negative Z fails the check.
            float lastZ = 0;
            
            while (line != null)
            {
                Match match = regexJogLine.Match(line);
                if (match.Success)
                {
                    // G1 line parameter parsing.

                    try
                    {
                        // Parsed only to prove the value is a number; the result is discarded.
                        // Using en-GB makes '.' the decimal point whatever the machine's culture
                        // is.
                        float.Parse(match.Groups[1].Value, new CultureInfo("en-GB", false));
                    }
                    catch (FormatException)
                    {
                        sr.Close();

                        throw new ApplicationException("Gcode line " + lineNumber + ": " + line + " unable to parse X value");
                    }

                    try
                    {
                        float.Parse(match.Groups[2].Value, new CultureInfo("en-GB", false));
                    }
                    catch (FormatException)
                    {
                        sr.Close();

                        throw new ApplicationException("Gcode line " + lineNumber + ": " + line + " unable to parse Y value");
                    }

                    float currentZ = 0;
                    try
                    {
                        currentZ = float.Parse(match.Groups[3].Value, new CultureInfo("en-GB", false));
                    }
                    catch (FormatException)
                    {
                        sr.Close();

                        throw new ApplicationException("Gcode line " + lineNumber + ": " + line + " unable to parse Z value");
                    }

                    // An equal Z passes, so 0.3 after 0.3 is fine, but 0.2 after 0.3 throws.
                    if (currentZ < lastZ)
                    {
                        sr.Close();

                        throw new ApplicationException("Gcode line " + lineNumber + ": " + line + " reducing Z detected");
                    }
                    lastZ = currentZ;

                    try
                    {
                        float.Parse(match.Groups[4].Value, new CultureInfo("en-GB", false));
                    }
                    catch (FormatException)
                    {
                        sr.Close();

                        throw new ApplicationException("Gcode line " + lineNumber + ": " + line + " unable to parse F value");
                    }
                }
                else
                {
                    // Non G1 line parameter parsing.

                    if (line.StartsWith("M101") == true && lastHeatedExtruder != Extruder.Extruder1 ||
                        line.StartsWith("M201") == true && lastHeatedExtruder != Extruder.Extruder2 ||
                        line.StartsWith("M301") == true && lastHeatedExtruder != Extruder.Extruder3)
                    {
                        // Reached when M101, M201 or M301 appears while another extruder, or none,
                        // was last heated. For example, M201 right after M104 fails.
                        sr.Close();

                        throw new ApplicationException("Gcode line " + lineNumber + ": " + line + " when last heated extruder: " + 
                            lastHeatedExtruder.ToString());
                    }

                    // The check above runs first, so each line is judged against the heat state
                    // left by earlier lines. A heat line itself only updates that state.
                    if (line.StartsWith("M104"))
                    {
                        lastHeatedExtruder = Extruder.Extruder1;
                    }
                    else if (line.StartsWith("M204"))
                    {
                        lastHeatedExtruder = Extruder.Extruder2;
                    }
                    else if (line.StartsWith("M304"))
                    {
                        lastHeatedExtruder = Extruder.Extruder3;
                    }
                    else if (line.StartsWith("M551") == true && lastHeatedExtruder != Extruder.Extruder1 ||
                             line.StartsWith("M552") == true && lastHeatedExtruder != Extruder.Extruder2 ||
                             line.StartsWith("M553") == true && lastHeatedExtruder != Extruder.Extruder3)
                    {
                        // M551 to M553 follow the same rule, but are tested only when the line is
                        // not a heat command.
                        sr.Close();

                        throw new ApplicationException("Gcode line " + lineNumber + ": " + line + " when last heated extruder: " + 
                            lastHeatedExtruder.ToString());
                    }
                }

                line = sr.ReadLine();
                // Advanced with each read, so the next error message names the line just read.
                lineNumber++;
            }

            // Normal exit after the last line; each early exit closes the reader before it throws.
            sr.Close();
        }

    }
}
