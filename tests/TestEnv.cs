using System;
using System.IO;

namespace Tests
{
    /// <summary>
    /// Points the folders the code reads (LocalApplicationData through XDG_DATA_HOME, USERPROFILE)
    /// at one temporary folder, before any class under test reads them.
    /// </summary>
    static class TestEnv
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "axon-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string AppData = Path.Combine(Root, "appdata");
        public static readonly string Bin = Path.GetDirectoryName(typeof(TestEnv).Assembly.Location);

        static TestEnv()
        {
            Directory.CreateDirectory(AppData);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
            Environment.SetEnvironmentVariable("USERPROFILE", Dir("userprofile"));
        }

        public static string Dir(string name)
        {
            string dir = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
