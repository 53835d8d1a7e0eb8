/*
 * Shared constants and enums for the application: the name of the Skeinforge profile that is
 * generated at run time, the list of material profile names, three fixed layer thickness values,
 * and enums for material, fill pattern, extruder and printer type.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Axon
{
    // Axon data types

    public class AxonDataTypes
    {
        internal const string DynamicSkeinforgeProfileName = "Current";

        /// <summary>
        /// The first entry is "None", and the extruder material defaults in Settings ("ABS white",
        /// "PLA white", "None") are all entries of this list.
        /// </summary>
        internal static readonly List<String> SolmeLorMaterialProfiles = new List<string>()
            {"None", "ABS black", "ABS blue", "ABS green", "ABS red", "ABS white", "ABS yellow",
             "PLA black", "PLA blue", "PLA green", "PLA purple", "PLA white", "PLA yellow",
             "PLA blue translucent", "PLA clear translucent", "PLA green translucent", "PLA red translucent" }; 

        /// <summary>
        /// Layer thickness choices, where the digits in each name match the value.
        /// </summary>
        internal const float LayerThicknessZ0125 = 0.125f;
        internal const float LayerThicknessZ025  = 0.25f;
        internal const float LayerThicknessZ05   = 0.50f;

        public enum MaterialType { ABS, PLA, None };
        public enum FillPattern { TypeA, TypeB, TypeC, TypeD };
        public enum Extruder { None, E1, E2, E3 };
        /// <summary>
        /// Settings store PrinterType as an int, default 3 meaning SOLMELOR3000BedV2, so reordering
        /// members changes saved values.
        /// </summary>
        public enum PrinterType { RapMan30, RapMan31, SOLMELOR3000BedV1, SOLMELOR3000BedV2, Undefined };
    }
}
