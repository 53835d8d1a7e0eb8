/*
 * Holds the printer type, the extruder count and three material profiles, and looks up bed travel
 * limits from a fixed table. Load fills a new instance from application settings and resolves each
 * stored profile name through ProfileManager. Save writes the values back by profile name and then
 * persists the settings. Margin chooses the table row from the printer type, the requested
 * extruder and, for RapMan printers, the extruder count.
 */
namespace Axon
{
    internal class PrinterConfig
    {
        private const int NumDimensions = 5;

        /// <summary>
        /// The declaration order must match the column order of MarginValues, because (int)margin
        /// is used directly as the column index.
        /// </summary>
        public enum Margins
        {
            Zmax, Ymin, Ymax, Xmin, Xmax
        };

        /// <summary>
        /// Indexed by [printer family, extruder row, margin]. Family 0 covers RapMan 3.0/3.1 and
        /// family 1 covers the SOLMELOR 3000 beds. Row 0 is used when no other case matches, row 1
        /// is a single extruder, and rows 2 and 3 are E1 and E2 of a two-extruder printer.
        /// </summary>
        static readonly float[,,] MarginValues = new float[,,]
        {
            // RAP/RAP3
            {   
                {210.0f, -85.0f, 110.0f, -130.0f, 130.0f},
                {210.0f, -85.0f, 110.0f, -130.0f, 130.0f},
                {210.0f, -85.0f, 110.0f, -130.0f, 51.0f},
                {210.0f, -85.0f, 110.0f, -51.0f,  130.0f}
            },

            // SOLMELOR 3000
            {
                {210.0f, -130.0f, 135.0f, -165.0f, 188.6f},
                {210.0f, -130.0f, 135.0f, -165.0f,  100.0f},
                {210.0f, -130.0f, 135.0f, -120.7f, 144.3f},
                {210.0f, -130.0f, 135.0f, -76.4f, 188.6f}
            }
        };

        private AxonDataTypes.PrinterType printerType;
        private int numExtruders;
        private MaterialProfile extruder1MaterialProfile;
        private MaterialProfile extruder2MaterialProfile;
        private MaterialProfile extruder3MaterialProfile;


        /// <summary>
        /// Reads one limit from MarginValues, or returns 0 for any printer type other than the four
        /// named here. For example, RapMan31 with two extruders, E2 and Margins.Xmin gives row 3,
        /// column 3, which is -51.0.
        /// </summary>
        internal static float Margin(PrinterConfig printerConfig, 
                                     AxonDataTypes.Extruder extruder, Margins margin)
        {
            // Left at 0.0 when the printer type matches neither branch.
            float margins = 0.0f;

            // SOLMELOR
            if (printerConfig.PrinterType == AxonDataTypes.PrinterType.SOLMELOR3000BedV2 ||
                printerConfig.PrinterType == AxonDataTypes.PrinterType.SOLMELOR3000BedV1)
            {
                // SOLMELOR uses (byte)extruder directly as the row, so the enum's values must stay
                // within 0 to 3.
                margins = MarginValues[1, (byte)extruder, (int)margin];
            }

            // RAP 3x1, 3x2
            else if (printerConfig.PrinterType == AxonDataTypes.PrinterType.RapMan31 ||
                     printerConfig.PrinterType == AxonDataTypes.PrinterType.RapMan30)
            {
                // Row 0 is the fallback when no case below matches, for example NumExtruders of 3,
                // or E2 on a single-extruder printer.
                byte extruderIndex = 0;

                // First index - Printer type
                // Second index - Extruder mode
                // Third index - Margin
                
                // 3x1 Printer
                if (printerConfig.NumExtruders == 1 && extruder == AxonDataTypes.Extruder.E1)
                {
                    extruderIndex = 1;
                }

                // 3x2 Printer
                else if (printerConfig.NumExtruders == 2 && extruder == AxonDataTypes.Extruder.E1)
                {
                    extruderIndex = 2;
                }
                else if (printerConfig.NumExtruders == 2 && extruder == AxonDataTypes.Extruder.E2)
                {
                    extruderIndex = 3;
                }

                // For example, RapMan30 with one extruder and E1 selects row 1, so Margins.Xmax
                // reads 130.0.
                margins = MarginValues[0, extruderIndex, (int)margin];
            }

            return margins;
        }


        public PrinterConfig()
        {
        }


        public AxonDataTypes.PrinterType PrinterType
        {
            get { return printerType; } set { printerType = value; }
        }


        public int NumExtruders
        {
            get { return numExtruders; } set { numExtruders = value; }
        }


        public MaterialProfile Extruder1MaterialProfile 
        {
            get { return extruder1MaterialProfile; } set { extruder1MaterialProfile = value; }
        }


        public MaterialProfile Extruder2MaterialProfile 
        {
            get { return extruder2MaterialProfile; } set { extruder2MaterialProfile = value; }
        }


        public MaterialProfile Extruder3MaterialProfile
        {
            get { return extruder3MaterialProfile; } set { extruder3MaterialProfile = value; }
        }


        /// <summary>
        /// Each material profile is looked up by its stored name, so what the three properties end
        /// up holding depends on what LoadMaterialProfile returns for that name.
        /// </summary>
        internal static PrinterConfig Load()
        {
            PrinterConfig printerConfig = new PrinterConfig();

            // The setting stores the enum's integer value, which matches the cast used in Save.
            printerConfig.PrinterType = (AxonDataTypes.PrinterType)Properties.Settings.Default.PrinterType;
            printerConfig.NumExtruders = Properties.Settings.Default.NumExtruders;
            printerConfig.Extruder1MaterialProfile = ProfileManager.LoadMaterialProfile(Properties.Settings.Default.Extruder1MaterialProfileName);
            printerConfig.Extruder2MaterialProfile = ProfileManager.LoadMaterialProfile(Properties.Settings.Default.Extruder2MaterialProfileName);
            printerConfig.Extruder3MaterialProfile = ProfileManager.LoadMaterialProfile(Properties.Settings.Default.Extruder3MaterialProfileName);

            return printerConfig;
        }


        /// <summary>
        /// All three material profiles must be set before calling, since each one's Name is read.
        /// </summary>
        internal void Save()
        {
            Properties.Settings.Default.PrinterType = (int)PrinterType;
            Properties.Settings.Default.NumExtruders = NumExtruders;
            Properties.Settings.Default.Extruder1MaterialProfileName = Extruder1MaterialProfile.Name;
            Properties.Settings.Default.Extruder2MaterialProfileName = Extruder2MaterialProfile.Name;
            Properties.Settings.Default.Extruder3MaterialProfileName = Extruder3MaterialProfile.Name;

            // Until this runs, the assignments above exist only in memory for the current run.
            Properties.Settings.Default.Save();
        }
    }
}
