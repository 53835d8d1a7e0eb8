/*
 * Enumerations for model kind, shell thickness, fill density, support angle, measurement units and
 * model file encoding.
 */
namespace Norvirex
{
#region ENUMS
    public enum MODEL_TYPE { STL, STL_SUPPORTS };
    public enum OUTSIDESHELL { Thin = 0 ,Medium = 1, Thick = 2}
    public enum PRINTFILL { AlmostHollow = 0, SemiHollow = 1, SemiSolid = 2 }
    public enum SUPPORTANGLE { Low = 0, Medium = 1, High = 2 }
    public enum Units { Inch, MM }
    public enum ModelFormat { ASCII, BINARY }
#endregion
    
}
