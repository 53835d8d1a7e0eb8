using System;
using System.Globalization;
using System.Text;

namespace Axon
{
    /// <summary>
    /// Gathers statistics from the lines of a build file as they are written or read: the number of
    /// layers, the build time from the G1 moves and their F feed rates (mm/min), and the length
    /// each extruder lays down between its on command (M101, M201, M301) and M103.
    /// </summary>
    public class GcodeStatistics
    {
        private const int NumExtruders = 3;

        /// <summary>
        /// en-GB gives a '.' decimal separator whatever the user's regional settings.
        /// </summary>
        private static readonly CultureInfo cultureInfo = new CultureInfo("en-GB", false);

        private int layers;
        private double buildTimeMinutes;
        private double[] extrudedLength = new double[NumExtruders];
        private string[] materialNames = new string[NumExtruders];

        // Moves are measured from the machine origin; X, Y, Z and F carry over to later G1 lines
        // that leave them out.
        private double x, y, z, feedRate;
        private bool zSet;
        // 0 when no extruder is on, otherwise 1 to 3.
        private int activeExtruder;

        /// <summary>
        /// Takes the material of each extruder, named in the summary.
        /// </summary>
        internal void SetMaterialParameters(PrinterConfig printerConfig)
        {
            materialNames[0] = printerConfig.Extruder1MaterialProfile != null ? printerConfig.Extruder1MaterialProfile.Name : null;
            materialNames[1] = printerConfig.Extruder2MaterialProfile != null ? printerConfig.Extruder2MaterialProfile.Name : null;
            materialNames[2] = printerConfig.Extruder3MaterialProfile != null ? printerConfig.Extruder3MaterialProfile.Name : null;
        }

        /// <summary>
        /// Takes one line, or a block of lines as the merge writes them.
        /// </summary>
        internal void ProcessLine(string text)
        {
            if (text == null) return;

            foreach (string rawLine in text.Split('\n'))
            {
                string line = rawLine.Trim();

                if (line.StartsWith("M101")) activeExtruder = 1;
                else if (line.StartsWith("M201")) activeExtruder = 2;
                else if (line.StartsWith("M301")) activeExtruder = 3;
                else if (line.StartsWith("M103")) activeExtruder = 0;
                else if (line.StartsWith("G1 ")) ProcessMove(line);
            }
        }

        private void ProcessMove(string line)
        {
            double newX = x, newY = y, newZ = z;
            bool hasZ = false;

            foreach (string word in line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                double value;
                if (word.Length < 2 || !double.TryParse(word.Substring(1), NumberStyles.Float, cultureInfo, out value))
                    continue;

                switch (word[0])
                {
                    case 'X': newX = value; break;
                    case 'Y': newY = value; break;
                    case 'Z': newZ = value; hasZ = true; break;
                    case 'F': feedRate = value; break;
                }
            }

            // Each new Z height starts a layer.
            if (hasZ && (!zSet || newZ != z))
            {
                layers++;
                zSet = true;
            }

            double length = Math.Sqrt((newX - x) * (newX - x) + (newY - y) * (newY - y) + (newZ - z) * (newZ - z));
            if (feedRate > 0)
                buildTimeMinutes += length / feedRate;
            if (activeExtruder != 0)
                extrudedLength[activeExtruder - 1] += length;

            x = newX;
            y = newY;
            z = newZ;
        }

        /// <summary>
        /// The summary shown in the main window's "Build file" panel: layers, build time, and the
        /// extruded length of each extruder that laid any down.
        /// </summary>
        public override string ToString()
        {
            StringBuilder summary = new StringBuilder();

            TimeSpan buildTime = TimeSpan.FromMinutes(buildTimeMinutes);
            summary.AppendLine("Layers: " + layers.ToString(cultureInfo));
            summary.Append("Build time: " + ((int)buildTime.TotalHours).ToString(cultureInfo) + buildTime.ToString(@"\:mm\:ss", cultureInfo));

            for (int extruder = 0; extruder < NumExtruders; extruder++)
            {
                if (extrudedLength[extruder] > 0)
                {
                    summary.AppendLine();
                    summary.Append("Extruder " + (extruder + 1).ToString(cultureInfo));
                    if (materialNames[extruder] != null)
                        summary.Append(" (" + materialNames[extruder] + ")");
                    summary.Append(": " + (extrudedLength[extruder] / 1000.0).ToString("F2", cultureInfo) + " m");
                }
            }

            return summary.ToString();
        }
    }
}
