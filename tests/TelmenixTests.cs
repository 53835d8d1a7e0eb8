/*
 * Tests the telmenix program in two ways. One runs the built telmenix.exe under mono in a fresh
 * folder and checks that it stops at its expiry message. The rest create Program in-process, call
 * its private methods and read its private ModelList through reflection. They feed it XML job
 * files that name pyramid STL files from StlFiles. readXmlFile loads the models, autoPartPlacement
 * and WriteSTL prepare them, and PrintModels writes the .cube file. The checks cover cube
 * contents, return codes and progress phases on failure, and which files stay in the job folder.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Norvirex;
using telmenix;
using Xunit;

namespace Tests
{
    public class TelmenixTests
    {
        static (string output, int code) RunTelmenix(string args)
        {
            // The exe path is quoted so a temp path with spaces stays one argument; the working
            // directory is a new empty folder.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(TestEnv.Bin, "telmenix.exe") + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = TestEnv.Dir("telmenix-run"),
            };
            using (Process p = Process.Start(start))
            {
                // Output is read to the end before WaitForExit, so a child filling the pipe cannot
                // leave both processes waiting.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (output, p.ExitCode);
            }
        }

        [Theory]
        [InlineData("job.xml")]
        [InlineData("")]
        public void RunEndsAtTheExpiryCheck(string args)
        {
            // With a job name or with no argument at all, the process prints the expiry message
            // and exits with 255.
            var (output, code) = RunTelmenix(args);
            Assert.Contains("Software Expired!", output);
            Assert.Equal(255, code);
        }

        /// <summary>
        /// Finds a non-public instance method by name and returns its boxed result; an overloaded
        /// name would make GetMethod throw.
        /// </summary>
        static object Call(Program prog, string name, params object[] args) =>
            typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(prog, args);

        /// <summary>
        /// ModelList is a private ArrayList; the copied list lets tests count and inspect the
        /// loaded models.
        /// </summary>
        static List<Model> Models(Program prog) =>
            ((ArrayList) typeof(Program).GetField("ModelList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(prog)).Cast<Model>().ToList();

        // Job paths as the program expects them, with '\' separators.
        static string Win(string path) => path.Replace('/', '\\');

        static string Job(string dir, params string[] models)
        {
            string job = Path.Combine(dir, "job.xml");
            // Writes firmware 2.50, key K7 and MM default units, then wraps each given string in
            // one Model element.
            File.WriteAllText(job, "<?xml version=\"1.0\"?>\n<Job><firmware_version>2.50</firmware_version><key_id>K7</key_id>"
                + "<default_units>MM</default_units>" + string.Concat(models.Select(m => "<Model>" + m + "</Model>")) + "</Job>");
            return job;
        }

        /// <summary>NORLAVEXBuild's steps behind its expiry check, from the abort resets to WriteSTL.</summary>
        static (Program, Config) ReadPlaceAndWrite(string job)
        {
            // The static abort calls run first, before the config is loaded and the job read.
            Program.zsliceAbortAPI(0);
            Program.AbortCtl2odf(false);
            Program.AbortGenDefaults(false);
            Program.ConvergeAbort(0);
            Config config = Config.Load();
            var prog = new Program();

            // readXmlFile answers 0 when every model loads.
            Assert.Equal(0, Call(prog, "readXmlFile", job, config));
            // With MM default units the build extents and placement spacings are multiplied by
            // 25.4, inch to mm; with other units they are used unchanged.
            float conv = config.DefaultUnits == Units.MM ? 25.4f : 1f;
            prog.m_PlatformExtents[0] = config.BuildExtentX * conv;
            prog.m_PlatformExtents[1] = config.BuildExtentY * conv;
            prog.m_PlatformExtents[2] = config.BuildExtentZ * conv;
            Model first = Models(prog)[0];
            // The offsets are the negated centre of the first model's x and y extents; for
            // example, min x -1 and width 2 give 0.
            Program.SetPlatformCenterOffsets(-(first.MinExtents[0] + first.ExtentX / 2f), -(first.MinExtents[1] + first.ExtentY / 2f));
            Call(prog, "autoPartPlacement", config.CUBE_AUTO_PLACE_XSPACING * conv, config.CUBE_AUTO_PLACE_YSPACING * conv);
            // Only plain STL models are written, and each write must answer OK.
            foreach (Model m in Models(prog).Where(m => m.ModelType == MODEL_TYPE.STL))
            {
                Assert.Equal("OK", Call(prog, "WriteSTL", m));
            }
            return (prog, config);
        }

        [Fact]
        public void JobOfTwoModelsEndsInCubeFile()
        {
            string dir = TestEnv.Dir("job");
            // a: upside-down pyramid 1 × 1 × 0.5 inch, supported over its whole height.
            StlFiles.WriteBinary(Path.Combine(dir, "a.stl"), StlFiles.Pyramid(0.5f, 0.5f), 6);
            // b: 10.2 × 10.2 × 5.1 mm, doubled and turned over: only its flat base is supported.
            StlFiles.WriteBinary(Path.Combine(dir, "b.stl"), StlFiles.Pyramid(5.1f, 5.1f), 6);
            // a is read in inches, so its 0.5 height becomes 12.7 mm; b's 5.1 mm height doubled
            // gives 10.2 mm.
            string job = Job(dir,
                "<id>1</id><name>" + Win(Path.Combine(dir, "a.stl")) + "</name><type>STL</type><units>Inch</units>",
                "<id>2</id><name>" + Win(Path.Combine(dir, "b.stl")) + "</name><type>STL</type><units>MM</units><scale>2</scale><rotateX>180</rotateX>");
            var (prog, config) = ReadPlaceAndWrite(job);
            List<Model> models = Models(prog);
            Assert.Equal(12.7f, models[0].ExtentZ, 3);
            Assert.Equal(10.2f, models[1].ExtentZ, 3);

            Call(prog, "PrintModels", Path.GetDirectoryName(job) + "\\a.cube", config, null, null, (byte) 0);

            string[] cube = File.ReadAllLines(Path.Combine(dir, "a.cube"));
            Assert.Equal(new[] { "firmware 2.50", "units 0", "platform 5.5 5.5" }, cube.Take(3));
            Assert.Contains("drm K7", cube);
            Assert.Contains("SET_CUBE_EXTRUDER_1_BUILD_TEMP 260", cube);
            // Parts a and b, then their supports: layers of 0.25 mm over each height, after 4 raft layers.
            var layers = new List<int>();
            var rafts = new List<int>();
            // Header lines before the first model line are skipped; each model line opens a new
            // count, and raft lines count only before that section's first layer line.
            foreach (string line in cube.SkipWhile(l => !l.StartsWith("model ")))
            {
                if (line.StartsWith("model "))
                {
                    layers.Add(0);
                    rafts.Add(0);
                }
                else if (line.StartsWith("layer "))
                {
                    layers[layers.Count - 1]++;
                }
                else if (line.StartsWith("raft ") && layers[layers.Count - 1] == 0)
                {
                    rafts[rafts.Count - 1]++;
                }
            }
            // Heights over 0.25 mm layers round up: 12.7/0.25 = 50.8 gives 51 and 10.2/0.25 = 40.8
            // gives 41; a's support spans its full height (51), b's only its base (1).
            Assert.Equal(new[] { 51, 41, 51, 1 }, layers);
            Assert.Equal(new[] { 4, 4, 4, 4 }, rafts);
            // After printing only the cube and the inputs remain, so the _norvirex work files are
            // gone, and the supports did not join ModelList.
            Assert.Equal(new[] { "a.cube", "a.stl", "b.stl", "job.xml" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f));
            Assert.Equal(2, Models(prog).Count);
        }

        [Fact]
        public void ReadXmlFileFailsOnMissingStl()
        {
            string dir = TestEnv.Dir("job");
            string job = Job(dir, "<id>1</id><name>" + Win(Path.Combine(dir, "none.stl")) + "</name><type>STL</type><units>MM</units>");

            // A missing STL makes readXmlFile answer 1.
            Assert.Equal(1, Call(new Program(), "readXmlFile", job, Config.Load()));
        }

        [Fact]
        public void ReadXmlFileStartsEachModelFromDefaults()
        {
            string dir = TestEnv.Dir("job");
            StlFiles.WriteBinary(Path.Combine(dir, "a.stl"), StlFiles.Pyramid(1, 3), 6);
            string a = "<id>1</id><name>" + Win(Path.Combine(dir, "a.stl")) + "</name><type>STL</type><units>MM</units>";
            // The same file twice, first with scale 2: heights 6 and 3 show the second model does
            // not inherit the first one's scale.
            string job = Job(dir, a + "<scale>2</scale>", a);

            var prog = new Program();
            Assert.Equal(0, Call(prog, "readXmlFile", job, Config.Load()));
            Assert.Equal(new[] { 6f, 3f }, Models(prog).Select(m => m.ExtentZ));
        }

        [Fact]
        public void WriteSTLAndPrintModelsReportFailures()
        {
            string dir = TestEnv.Dir("job");
            StlFiles.WriteBinary(Path.Combine(dir, "a.stl"), StlFiles.Pyramid(3, 4), 6);
            string job = Job(dir, "<id>1</id><name>" + Win(Path.Combine(dir, "a.stl")) + "</name><type>STL</type><units>MM</units>");
            var (prog, config) = ReadPlaceAndWrite(job);
            Model model = Models(prog)[0];
            string work = model.ModelWorkName;
            // A folder that does not exist makes WriteSTL fail; the work name is put back
            // afterwards.
            model.ModelWorkName = Win(Path.Combine(dir, "none", "a_norvirex.stl"));
            Assert.NotEqual("OK", Call(prog, "WriteSTL", model));
            model.ModelWorkName = work;

            var phases = new List<string>();
            prog.OnProgressUpdate += (phase, percent) => phases.Add(phase);
            // Printing to a cube in a missing folder reaches the slicing phase but never reports
            // Build complete.
            Call(prog, "PrintModels", Win(Path.Combine(dir, "none", "a.cube")), config, null, null, (byte) 0);
            Assert.Contains("Slicing layers", phases);
            Assert.DoesNotContain("Build complete", phases);
        }

        [Fact]
        public void AbortBuildRemovesWorkFiles()
        {
            string dir = TestEnv.Dir("job");
            StlFiles.WriteBinary(Path.Combine(dir, "a.stl"), StlFiles.Pyramid(3, 4), 6);
            string job = Job(dir, "<id>1</id><name>" + Win(Path.Combine(dir, "a.stl")) + "</name><type>STL</type><units>MM</units>");
            var (prog, config) = ReadPlaceAndWrite(job);
            // The work copy, named after the source with _norvirex, sits beside it; AbortBuild
            // must delete it, leaving only the inputs.
            Assert.True(File.Exists(Path.Combine(dir, "a_norvirex.stl")));

            prog.AbortBuild();

            Assert.Equal(new[] { "a.stl", "job.xml" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f));
        }
    }
}
