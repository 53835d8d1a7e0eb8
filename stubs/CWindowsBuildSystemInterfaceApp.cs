// Stand-in for the maker's build system interface, which can't be had. A build with a style
// profile writes its cube file through the convergecube stand-in's CreateCubeFile, for the
// file, platform, units and licence flag it is given; the profiles are not read further.
using System.Runtime.InteropServices;

namespace telmenix
{
    public class CWindowsBuildSystemInterfaceApp
    {
        [DllImport("convergecube.dll", EntryPoint = "CreateCubeFile", CallingConvention = CallingConvention.Cdecl)]
        private static extern int CreateCubeFile(string fileNamePtr, float platformX, float platformY, int units, bool licenseKey);

        public int CreateCubeFile3(string fileName, float platformX, float platformY, int units, bool licenseKey,
            BuildConfigData.PrinterConfig printerConfig, BuildConfigData.BuildStyleProfile buildStyleProfile, int partIndex)
        {
            return CreateCubeFile(fileName, platformX, platformY, units, licenseKey);
        }
    }
}
