/*
 * Builds small STL files in code and checks Model and ModelMatrix against them. StlFiles makes an
 * upside-down square pyramid and writes it as binary or ASCII STL into a fresh TestEnv folder. It
 * reads the file back with Model.ReadSTL, which must answer "OK". The tests compare extents,
 * volume and vertices with values worked out from the pyramid's size. They also push a model
 * through scaling, rotation, translation and WriteSTL and read the output again. The rest check
 * platform fitting, matrix inversion and the slice parameter file written under a German culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Norvirex;
using Xunit;

namespace Tests
{
    /// <summary>STL files built in code: an upside-down square pyramid, apex at the origin.</summary>
    static class StlFiles
    {
        /// <summary>Six triangles, wound outward: the top square (z = h) and four sides down to the apex.</summary>
        public static float[][] Pyramid(float a, float h)
        {
            // Corners run counter-clockwise seen from +z, so the first two triangles face up; with
            // a = 1, h = 3 they span x and y from -1 to 1 at z = 3.
            float[][] c = { new[] { -a, -a, h }, new[] { a, -a, h }, new[] { a, a, h }, new[] { -a, a, h } };
            float[] o = { 0, 0, 0 };
            var tris = new List<float[]> { Tri(c[0], c[1], c[2]), Tri(c[0], c[2], c[3]) };
            for (int i = 0; i < 4; i++)
            {
                // Taking corner i+1 before corner i keeps each side wound outward; for i = 0 the
                // normal of (o, c1, c0) is (0, -2ah, -2a²), pointing away in -y and down.
                tris.Add(Tri(o, c[(i + 1) % 4], c[i]));
            }
            return tris.ToArray();
        }

        /// <summary>
        /// Flattens three points into the nine floats one facet needs, in vertex order.
        /// </summary>
        static float[] Tri(float[] p, float[] q, float[] r) => p.Concat(q).Concat(r).ToArray();

        /// <summary>
        /// Layout is an 80-byte header, a 4-byte triangle count, then per triangle a zero normal,
        /// nine floats and a 2-byte attribute word; the count is a separate argument so a header
        /// can claim more triangles than follow.
        /// </summary>
        public static void WriteBinary(string path, float[][] tris, int count)
        {
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(new byte[80]);
                w.Write(count);
                foreach (float[] t in tris)
                {
                    w.Write(new byte[12]);
                    foreach (float f in t)
                    {
                        w.Write(f);
                    }
                    w.Write((ushort) 0);
                }
            }
        }

        public static void WriteAscii(string path, float[][] tris)
        {
            var lines = new List<string> { "solid pyramid" };
            foreach (float[] t in tris)
            {
                // Normals are written as zeros, as in the binary writer.
                lines.Add("facet normal 0 0 0");
                lines.Add("outer loop");
                for (int i = 0; i < 9; i += 3)
                {
                    // InvariantCulture keeps '.' as the decimal mark whatever the current culture
                    // is.
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "vertex {0} {1} {2}", t[i], t[i + 1], t[i + 2]));
                }
                lines.AddRange(new[] { "endloop", "endfacet" });
            }
            lines.Add("endsolid pyramid");
            File.WriteAllLines(path, lines);
        }

        public static Model Read(string path)
        {
            var model = new Model(new float[3], 0.25f, MODEL_TYPE.STL, 1);
            // Every test reads through this, so any answer but OK from ReadSTL fails the test
            // right here.
            Assert.Equal("OK", model.ReadSTL(path));
            return model;
        }
    }

    public class NorvirexTests
    {
        static void AssertExtents(Model m, float[] min, float[] max)
        {
            for (int i = 0; i < 3; i++)
            {
                // Each axis is compared to three decimal places.
                Assert.Equal(min[i], m.MinExtents[i], 3);
                Assert.Equal(max[i], m.MaxExtents[i], 3);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ReadSTLReadsAsciiAndBinary(bool ascii)
        {
            string path = Path.Combine(TestEnv.Dir("stl"), "p.stl");
            float[][] tris = StlFiles.Pyramid(1, 3);
            if (ascii)
            {
                StlFiles.WriteAscii(path, tris);
            }
            else
            {
                StlFiles.WriteBinary(path, tris, tris.Length);
            }

            Model m;
            // Read while another program holds the file open for reading.
            using (File.OpenRead(path))
            {
                m = StlFiles.Read(path);
            }

            Assert.Equal(ascii ? ModelFormat.ASCII : ModelFormat.BINARY, m.Format);
            Assert.Equal(6, m.NumberOfTriangles);
            AssertExtents(m, new float[] { -1, -1, 0 }, new float[] { 1, 1, 3 });
            // Triangle 2 is the first side, (apex, c1, c0), so its vertex 1 is corner (1,-1,3).
            Assert.Equal(3f, m.Triangles[2].Vertices[1].z);
            // Volume straight after reading is checked only for the binary file; recalcVolume must
            // then give 4 for both formats.
            if (!ascii)
            {
                // (1/3) · base 2×2 · height 3
                Assert.Equal(4f, m.Volume, 4);
            }
            m.recalcVolume();
            Assert.Equal(4f, m.Volume, 4);
        }

        [Fact]
        public void ReadSTLReportsTooShortBinary()
        {
            string path = Path.Combine(TestEnv.Dir("stl"), "short.stl");
            // The header claims six triangles but only two follow, so ReadSTL runs out of data and
            // must report something other than OK.
            StlFiles.WriteBinary(path, StlFiles.Pyramid(1, 3).Take(2).ToArray(), 6);

            var m = new Model(new float[3], 0.25f, MODEL_TYPE.STL, 1);
            Assert.NotEqual("OK", m.ReadSTL(path));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void WriteSTLWritesTransformedVertices(bool rotationMatrix)
        {
            string dir = TestEnv.Dir("stl");
            StlFiles.WriteBinary(Path.Combine(dir, "p.stl"), StlFiles.Pyramid(1, 3), 6);
            Model m = StlFiles.Read(Path.Combine(dir, "p.stl"));

            // Scaling by 2 about the minimum corner (-1,-1,0) turns the 2×2×3 pyramid into 4×4×6,
            // spanning x and y -1..3 and z 0..6; ComputeExtents runs before the rotation, whose
            // centre comes from the extents, here (1,1).
            m.XYZScaleParts(2, 2, 2);
            m.ComputeExtents();
            if (rotationMatrix)
            {
                // Rows (0,-1) and (1,0) form the same 90° turn about z as the angle call below.
                var rz = new ModelMatrix();
                rz.SetElementValue(0, 0, 0);
                rz.SetElementValue(0, 1, -1);
                rz.SetElementValue(1, 0, 1);
                rz.SetElementValue(1, 1, 0);
                m.RotateAboutExtentsCenter(rz);
            }
            else
            {
                m.RotateAboutExtentsCenter(0, 0, 90, 1, 1, 1);
            }
            m.RelativeTranslate(10, 0, 5);
            Assert.Equal("OK", m.WriteSTL(Path.Combine(dir, "out.stl")));
            // A successful write must leave the model unmodified.
            Assert.False(m.ModifiedState);

            Model written = StlFiles.Read(Path.Combine(dir, "out.stl"));
            AssertExtents(written, new float[] { 9, -1, 5 }, new float[] { 13, 3, 11 });
            // Corner (1,-1,3): scaled about (-1,-1,0) to (3,-1,6), turned 90° about (1,1) to
            // (3,3,6), moved to (13,3,11).
            Vertex v = written.Triangles[0].Vertices[1];
            Assert.Equal(new[] { 13f, 3f, 11f }, new[] { v.x, v.y, v.z }, new Near());
            // The source normals are zero, so a unit +z normal on the top triangle shows WriteSTL
            // writes computed normals; a turn about z keeps the top face pointing up.
            Assert.Equal(1f, written.Triangles[0].normal.z, 4);
        }

        class Near : IEqualityComparer<float>
        {
            /// <summary>
            /// A tolerance of 1e-3 absorbs float rounding from the transforms.
            /// </summary>
            public bool Equals(float a, float b) => Math.Abs(a - b) < 1e-3;
            /// <summary>
            /// One hash for every value, so near-equal floats never disagree on hash.
            /// </summary>
            public int GetHashCode(float f) => 0;
        }

        /// <summary>
        /// The pyramid is 2×2×3; a 10×10×10 platform holds it, so the answer is true and scaleToFit
        /// stays -1; on 10×1×6 the y span fails, the ratios are 5, 0.5 and 2, and the smallest,
        /// 0.5, comes back.
        /// </summary>
        [Theory]
        [InlineData(10f, 10f, 10f, true, -1f)]
        [InlineData(10f, 1f, 6f, false, 0.5f)]
        public void RangeChecktoPlatformGivesScaleToFit(float x, float y, float z, bool fits, float scale)
        {
            string path = Path.Combine(TestEnv.Dir("stl"), "p.stl");
            StlFiles.WriteBinary(path, StlFiles.Pyramid(1, 3), 6);
            Model m = StlFiles.Read(path);

            float scaleToFit = -1f;
            Assert.Equal(fits, m.RangeChecktoPlatform(new[] { x, y, z }, ref scaleToFit));
            Assert.Equal(scale, scaleToFit, 4);
        }

        [Fact]
        public void InverseUndoesRigidTransform()
        {
            var m = new ModelMatrix();
            // Rotation by 0.5 rad about z plus translation (2,3,4); a point mapped there and back
            // must return, and m times its inverse must be the identity to six places.
            double c = Math.Cos(0.5), s = Math.Sin(0.5);
            m.SetElementValue(0, 0, c);
            m.SetElementValue(0, 1, -s);
            m.SetElementValue(1, 0, s);
            m.SetElementValue(1, 1, c);
            m.SetElementValue(0, 3, 2);
            m.SetElementValue(1, 3, 3);
            m.SetElementValue(2, 3, 4);
            // Inverse works in place, so the copy leaves m unchanged for the product check.
            var inverse = new ModelMatrix(m);
            inverse.Inverse();

            var back = new float[3];
            var moved = new float[3];
            m.GetTransformedVertex(new[] { 1f, -2f, 5f }, moved);
            inverse.GetTransformedVertex(moved, back);
            Assert.Equal(new[] { 1f, -2f, 5f }, back, new Near());
            ModelMatrix product = m * inverse;
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    Assert.Equal(i == j ? 1.0 : 0.0, product.GetElementValue(i, j), 6);
                }
            }
        }

        /// <summary>
        /// Each row lists, split by '|', the lines expected between the three fixed leading lines
        /// and the five fixed trailing ones.
        /// </summary>
        [Theory]
        [InlineData(MODEL_TYPE.STL, "-units 1|-res 400|-zs 0.25|-range -0.0 -zs 0.25 -lbo 0.000 -rmInterior 0|-axis z|-zSmooth T|-zFilter T|-rmInterior 0|-patternStyle 1|-mb 2 0.4 2|-sla500 0")]
        [InlineData(MODEL_TYPE.STL_SUPPORTS, "-asgstl|-units 1|-res 400|-zs 0.25|-range -0.0 -zs 0.25 -lbo 0.000 -rmInterior 0|-axis z|-raw T")]
        public void CreateSliceParamsFileWritesCrgLines(MODEL_TYPE type, string middle)
        {
            string work = Path.Combine(TestEnv.Dir("crg"), "p_norvirex.stl");
            // Strips ".stl"; the .crg, .sli and .smf names all derive from this stem.
            string stem = work.Substring(0, work.Length - 4);
            var m = new Model(new float[3], 0.25f, type, 1) { ModelUnits = Units.MM };

            CultureInfo culture = CultureInfo.CurrentCulture;
            // German culture writes decimal commas, so lines such as -range -0.0, -lbo 0.000 and
            // -mb 2 0.4 2 show the file is formatted apart from the current culture; finally
            // restores the culture even if writing throws.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                m.CreateSliceParamsFile(work, type);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            var expected = new List<string> { "-stlFile " + work, "-data T", "-HiFi T" };
            expected.AddRange(middle.Split('|'));
            expected.AddRange(new[] { "-reorient F", "-bfb T", "-raft 4", "-sliceFile " + stem + ".sli", "-messageFile " + stem + ".smf" });
            Assert.Equal(stem + ".crg", m.crgFileName);
            Assert.Equal(expected, File.ReadAllLines(m.crgFileName));
        }
    }
}
