/*
 * Loads a triangle mesh from ASCII or binary STL (from a file, a byte array or a memory stream)
 * into m_Triangles, and tracks its axis-aligned bounding box in MinExtents/MaxExtents and its
 * signed volume. Translations, rotations and scales do not move the vertices at once. Each one
 * pushes a new composed ModelMatrix onto m_MatrixList, and CurrentMatrix, the top entry, is what
 * ComputeExtents, ApplyModelMatrix and WriteSTL apply. Translations shift the stored extents
 * directly, while rotations and scales set ModifiedExtentState to show that ComputeExtents is due.
 * CreateSliceParamsFile writes the per-model slicing settings and some derived file names into a
 * .crg option file.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Norvirex
{
    public class Model
    {
        /// <summary>
        /// Sentinel meaning no vertex seen yet: minima start at +1e30 and maxima at -1e30, so the
        /// first vertex compared replaces both. A model with no triangles keeps these values, which
        /// makes its extents hugely negative.
        /// </summary>
        public const float TD_INFINIT = 1.0e+30F;
        /// <summary>
        /// Stays BINARY unless IsSTLFileASCII recognises an ASCII file; nothing in this class sets
        /// it back to BINARY.
        /// </summary>
        public ModelFormat Format = ModelFormat.BINARY;
        public uint EndDisplayList;
        public uint StartDisplayList;
        public int m_NumberOfTriangles;        // number of triangles in the model.
        /// <summary>
        /// An 80-byte header, either copied from a binary file or built by ReadASCIISTL. WriteSTL
        /// writes it back unchanged as its first 80 bytes.
        /// </summary>
        public byte[] m_header;
        public Triangle[] m_Triangles;         // list of triangles.
        /// <summary>
        /// Set to true by the rotation and scale methods, because their effect on the bounding box
        /// cannot be found by shifting it. Within this class it is cleared by ComputeExtents,
        /// ApplyModelMatrix and a successful WriteSTL.
        /// </summary>
        public bool ModifiedExtentState;             // to store if the model is scaled, translated or rotated.
        /// <summary>
        /// Set to true by every translate, rotate and scale method. Within this class it is cleared
        /// only by ApplyModelMatrix and a successful WriteSTL.
        /// </summary>
        public bool ModifiedState;             // to store if the model is scaled, translated or rotated.
        public string m_ModelWorkName;               // working filename.
        public string m_ModelNameOnly;               // filename without path. 
        private float m_Volume;                // volume of the model.
        /// <summary>
        /// A percentage updated inside the binary read and write loops, so it can be polled while
        /// they run; ReadBinarySTL shows the values it takes.
        /// </summary>
        private double m_Progress;              // progres for read/write operation.
        public bool Selected;                        // to store if the model is selected.

        private double TD_PI = Math.PI;

        private int m_ModelID;                   // unique identifier for the model in the scene.
        private string m_ModelName;                  // full path name for the model as loaded.
        private MODEL_TYPE m_modelType;                     // part/support flag for the model.
        private float[] m_SelectedColor = { 1F, 0.5F, 0.5F, 0.5F };
        public float unitScale = 1.0F;
        private Units m_modelUnits;

        public float[] MinExtents = new float[3];    // to store x,y,z extensts of model.
        public float[] MaxExtents = new float[3];
        /// <summary>
        /// A stack of ModelMatrix objects whose bottom entry is the identity pushed by the
        /// constructor. Each transform pushes the product of its own matrix and the current top, so
        /// the top alone describes the whole transform. ResetMatrixList keeps the bottom entry, so
        /// the stack is never empty and CurrentMatrix can index Count - 1.
        /// </summary>
        private ArrayList m_MatrixList = new ArrayList();    // stack of model matrix.
        public string crgFileName = "";                      // temporary parameters files.
        public string sliFileName = "";                      // temporary parameters files.
        public string sliMessageFileName = "";                      // temporary parameters files.

        //model slicing parameters.
        float m_lineWidthCompensation;               // line width compensation. mm         (-lbo)
        bool m_newComp = false;                      // newComp. T/F                       (-newComp)
        bool m_randomizeBoundaries;                  // randomize Z start/stop points (T/F) (-RandomizePolylists)
        bool m_newRetraction = false;                // new retraction method (T/F)        (-newRetraction)
        float m_hatchRetraction = 0.0F;              // retraction for hatches. mm         (-reHatch)
        float m_fillRetraction = 0.0F;               // retraction for hatches. mm         (-reFill)
        float m_fillSpacing;                         // hatch spacing. mm                  (-fillSpacing)
        float m_fillDownSpacing;                     // half hatch spacing. mm             (-fillDownSpacing)
        float m_fillMinimum;                          // minimum hatch length to fill. mm   (-fillMinimum)
        int m_numberOfSkins = 2;                     // number of skins.                   (-fill)
        int m_multipleBorders = 2;                   // nubmer of border to be printed.    (-mb)
        float m_multipleBorderOffset = 0.4F;         // border offset                      (-mb)
        bool m_createRaft = true;                    // create raft substrate.             (-raft)
        bool m_createSupports = true;                // supports needed or not.            (-Supports)
        float m_supportAngle = 30.0F;                // Maximum overhang angle for supports woing down
        float m_layerThickness = 0.25F;               // Layer thickness for the model.     (-z)
        bool m_OverrideConfigurationParams = false;
        /// <summary>
        /// Builds the name by cutting m_ModelWorkName at its last dot and appending ".ctl", so
        /// "parts/gear.stl" gives "parts/gear.ctl". With no dot at all, LastIndexOf returns -1 and
        /// Substring throws ArgumentOutOfRangeException. If a folder name has a dot and the file
        /// name has none, the cut falls inside the folder name.
        /// </summary>
        public String CTLFileName
        {
            get
            {
                String fname;
                int Start;
                Start = m_ModelWorkName.LastIndexOf(@".");
                fname = m_ModelWorkName.Substring(0, Start);
                fname += ".ctl";
                return fname;
            }
        }

        /// <summary>
        /// Same rule as CTLFileName, with ".odf" as the new extension.
        /// </summary>
        public String ODFFileName
        {
            get
            {
                String fname;

                int Start;
                Start = m_ModelWorkName.LastIndexOf(@".");
                fname = m_ModelWorkName.Substring(0, Start);
                fname += ".odf";
                return fname;
            }
        }

        /// <summary>
        /// The top of m_MatrixList, which is the combined transform of all operations since the
        /// last ResetMatrixList. It is the object held in the list itself.
        /// </summary>
        public ModelMatrix CurrentMatrix
        {
            get
            {
                return (ModelMatrix)(m_MatrixList[m_MatrixList.Count - 1]);
            }
        }

        public int NumberOfSkins
        {
            get
            {
                return (m_numberOfSkins);
            }
            set
            {
                m_numberOfSkins = value;
            }
        }

        public int ModelID
        {
            get
            {
                return (m_ModelID);
            }
            set
            {
                m_ModelID = value;
            }
        }

        public double Progress
        {
            get
            {
                return (m_Progress);
            }
        }

        public float[] ModelColor
        {
            get
            {
                return (m_ModelColor);
            }
        }

        public float MinExtentX
        {
            get
            {
                return (MinExtents[0]);
            }
        }

        public float MinExtentY
        {
            get
            {
                return (MinExtents[1]);
            }
        }

        public float MinExtentZ
        {
            get
            {
                return (MinExtents[2]);
            }
        }

        public float MaxExtentX
        {
            get
            {
                return (MaxExtents[0]);
            }
        }

        public float MaxExtentY
        {
            get
            {
                return (MaxExtents[1]);
            }
        }

        public float MaxExtentZ
        {
            get
            {
                return (MaxExtents[2]);
            }
        }

        /// <summary>
        /// Width along X of the stored extents, so it is only as current as MinExtents/MaxExtents.
        /// After a rotate or scale it is stale until ComputeExtents runs. With no vertices read it
        /// is -1e30 - 1e30 = -2e30.
        /// </summary>
        public float ExtentX
        {
            get
            {
                return (MaxExtents[0] - MinExtents[0]);
            }
        }

        public float ExtentY
        {
            get
            {
                return (MaxExtents[1] - MinExtents[1]);
            }
        }

        public float ExtentZ
        {
            get
            {
                return (MaxExtents[2] - MinExtents[2]);
            }
        }

        /// <summary>
        /// Midpoint of the X extents: MinExtentX 10 and MaxExtentX 50 give 30. The rotate methods
        /// use these same midpoints as their pivot.
        /// </summary>
        public float CenterX
        {
            get
            {
                return ((MaxExtents[0] + MinExtents[0]) / 2.0F);
            }
        }

        public float CenterY
        {
            get
            {
                return ((MaxExtents[1] + MinExtents[1]) / 2.0F);
            }
        }

        public float CenterZ
        {
            get
            {
                return ((MaxExtents[2] + MinExtents[2]) / 2.0F);
            }
        }

        /// <summary>
        /// Signed value set by the binary readers or recalcVolume from the untransformed vertices;
        /// no transform method updates it. It is positive for a closed mesh whose triangles wind
        /// counter-clockwise seen from outside, and negative if the winding is reversed.
        /// ReadASCIISTL does not set it.
        /// </summary>
        public float Volume
        {
            get
            {
                return (m_Volume);
            }
        }

        public string ModelName
        {
            get
            {
                return (m_ModelName);
            }
            set
            {
                m_ModelName = value;
            }
        }

        public string ModelWorkName
        {
            get
            {
                return (m_ModelWorkName);
            }
            set
            {
                m_ModelWorkName = value;
            }
        }

        public string ModelNameOnly
        {
            get
            {
                return (m_ModelNameOnly);
            }
            set
            {
                m_ModelNameOnly = value;
            }
        }

        public Triangle[] Triangles
        {
            get
            {
                return (m_Triangles);
            }
            set
            {
                m_Triangles = value;
            }
        }

        public int NumberOfTriangles
        {
            get
            {
                return (m_NumberOfTriangles);
            }
            set
            {
                m_NumberOfTriangles = value;
            }
        }

        public Units ModelUnits
        {
            get
            {
                return (m_modelUnits);
            }
            set
            {
                m_modelUnits = value;
            }
        }

        public MODEL_TYPE ModelType
        {
            get
            {
                return (m_modelType);
            }
            set
            {
                m_modelType = value;
            }
        }

        public bool CreateRaft
        {
            get
            {
                return (m_createRaft);
            }
            set
            {
                m_createRaft = value;
            }
        }

        public bool CreateSupports
        {
            get
            {
                return (m_createSupports);
            }
            set
            {
                m_createSupports = value;
            }
        }

        public float SupportAngle
        {
            get
            {
                return (m_supportAngle);
            }
            set
            {
                m_supportAngle = value;
            }
        }

        public float LayerThickness
        {
            get
            {
                return (m_layerThickness);
            }
            set
            {
                m_layerThickness = value;
            }
        }

        public float[] m_ModelColor = new float[4];
        public float[] ModelSelectColor = new float[4];

        public float FillDownSpacing
        {
            get
            {
                return (m_fillDownSpacing);
            }
            set
            {
                m_fillDownSpacing = value;
            }
        }

        public float FillSpacing
        {
            get
            {
                return (m_fillSpacing);
            }
            set
            {
                m_fillSpacing = value;
            }
        }

        public float FillMinimum
        {
            get
            {
                return (m_fillMinimum);
            }
            set
            {
                m_fillMinimum = value;
            }
        }

        public float FillRetraction
        {
            get
            {
                return (m_fillRetraction);
            }
            set
            {
                m_fillRetraction = value;
            }
        }

        public float HatchRetraction
        {
            get
            {
                return (m_hatchRetraction);
            }
            set
            {
                m_hatchRetraction = value;
            }
        }

        public bool RandomizeBoundaries
        {
            get
            {
                return (m_randomizeBoundaries);
            }
            set
            {
                m_randomizeBoundaries = value;
            }
        }

        public bool NewRetraction
        {
            get
            {
                return (m_newRetraction);
            }
            set
            {
                m_newRetraction = value;
            }
        }

        public int MultipleBorders
        {
            get
            {
                return (m_multipleBorders);
            }
            set
            {
                m_multipleBorders = value;
            }
        }

        public float LineWidthCompensation
        {
            get
            {
                return (m_lineWidthCompensation);
            }
            set
            {
                m_lineWidthCompensation = value;
            }
        }

        public float MultipleBorderOffset
        {
            get
            {
                return (m_multipleBorderOffset);
            }
            set
            {
                m_multipleBorderOffset = value;
            }
        }

        public bool NewComp
        {
            get
            {
                return (m_newComp);
            }
            set
            {
                m_newComp = value;
            }
        }

        /// <summary>
        /// Millimetres per inch.
        /// </summary>
        public float IN_MM = 25.4F;

        /// <summary>
        /// Starts the model with sentinel extents, no triangles and a single identity matrix. color
        /// must hold at least three entries; only its RGB is used, and alpha is set to 1. The
        /// selection colour is fixed to RGBA (1, 1, 0, 1).
        /// </summary>
        public Model(float[] color, float layerThickness, MODEL_TYPE modelType, int modelID)
        {
            m_ModelID = modelID;
            m_layerThickness = layerThickness;
            ModelType = modelType;
            MinExtents[0] = TD_INFINIT;
            MinExtents[1] = TD_INFINIT;
            MinExtents[2] = TD_INFINIT;
            MaxExtents[0] = -TD_INFINIT;
            MaxExtents[1] = -TD_INFINIT;
            MaxExtents[2] = -TD_INFINIT;
            m_ModelColor[0] = color[0];
            m_ModelColor[1] = color[1];
            m_ModelColor[2] = color[2];
            m_ModelColor[3] = 1.0F;
            ModelSelectColor[0] = 1.0F;
            ModelSelectColor[1] = 1.0F;
            ModelSelectColor[2] = 0.0F;
            ModelSelectColor[3] = 1.0F;
            // The list is already empty on a new object. Clearing before the push keeps the
            // identity as the single bottom entry that CurrentMatrix and ResetMatrixList rely on.
            m_MatrixList.Clear();
            m_NumberOfTriangles = 0;
            ModelMatrix MatIdentity = new ModelMatrix();
            m_MatrixList.Add(MatIdentity);
        }

        /// <summary>
        /// Drops every matrix above the bottom identity, which returns CurrentMatrix to the
        /// untransformed state. It also zeroes the rotate and translate fields and sets Scale back
        /// to 1. When only the identity is present nothing changes, including those fields.
        /// MinExtents/MaxExtents are not recomputed here.
        /// </summary>
        public void ResetMatrixList()
        {
            if (m_MatrixList.Count > 1)
            {
                m_MatrixList.RemoveRange(1, (m_MatrixList.Count - 1));
                m_Scale = 1.0F;
                m_TranslateX = 0.0F;
                m_TranslateY = 0.0F;
                m_RotateX = 0.0F;
                m_RotateY = 0.0F;
                m_RotateZ = 0.0F;
            }
        }

        /// <summary>
        /// Recomputes m_Volume from m_Triangles as the sum of the signed volumes of tetrahedra
        /// spanned by the origin and each triangle. Each term is the 3x3 determinant of the three
        /// vertices, the triple product v1 · (v2 × v3); dividing the sum by 6 turns it into a
        /// volume. For example, vertices (1,0,0), (0,1,0) and (0,0,1) give determinant 1, so that
        /// triangle adds 1/6 ≈ 0.1667. For a closed mesh the choice of origin cancels out. Raw
        /// vertices are used, not CurrentMatrix.
        /// </summary>
        public void recalcVolume()
        {
            Vertex v1;
            Vertex v2;
            Vertex v3;
            int i;
            // Reset before summing, so zero triangles give 0.
            m_Volume = 0;
            for (i = 0; i < m_NumberOfTriangles; i++)
            {
                v1 = m_Triangles[i].Vertices[0];
                v2 = m_Triangles[i].Vertices[1];
                v3 = m_Triangles[i].Vertices[2];
                m_Volume += (v1.x * v2.y * v3.z + v1.y * v2.z * v3.x + v1.z * v2.x * v3.y - v1.z * v2.y * v3.x - v1.y * v2.x * v3.z - v1.x * v2.z * v3.y);
            }
            m_Volume = m_Volume / 6.0F;
        }

        /// <summary>
        /// Reports whether filename looks like ASCII STL: the first word of the first line must be
        /// "solid" in any case, and the first word of the next line must be "facet". Format is set
        /// to ASCII only when the result is true. Any exception is swallowed and gives false, so
        /// ReadSTL then tries the binary reader. Examples are a missing file, an empty file
        /// (ReadLine returns null) or a blank line (no words[0]).
        /// </summary>
        private bool IsSTLFileASCII(String filename)
        {
            string line;
            string[] words;
            try
            {
                using (StreamReader sr = new StreamReader(filename))
                {
                    line = sr.ReadLine();
                    words = line.Split(new Char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words[0].ToLower() == "solid")
                    {
                        // The second line is checked as well because the free-form 80-byte header
                        // of a binary STL may itself begin with the word "solid".
                        line = sr.ReadLine();
                        words = line.Split(new Char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (words[0].ToLower() == "facet")
                        {
                            Format = ModelFormat.ASCII;
                            return true;
                        }
                        else return false;
                    }
                    else return false;
                }
            }
            catch (Exception e)
            {
                string message = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Parses ASCII STL text into m_Triangles and the extents, and returns "OK" or the message
        /// of the first exception. Only lines of exactly five tokens, "facet normal nx ny nz",
        /// start a triangle; lines such as "solid", "endloop" or "endfacet" are skipped. Numbers
        /// are parsed with the invariant culture, so a decimal point is required whatever the
        /// machine's locale. m_Volume is not updated; recalcVolume computes it from the result.
        /// </summary>
        public string ReadASCIISTL(string filename)
        {
            string line;
            // ASCII files have no binary header, so one is built for WriteSTL: 80 spaces with a
            // fixed text written over the start.
            m_header = new byte[80];
            const string magic = "Sample Print Works Ltd";
            int i;
            for (i = 0; i < 80; i++)
            {
                m_header[i] = Convert.ToByte(' ');
            }
            for (i = 0; i < magic.Length; i++)
            {
                m_header[i] = Convert.ToByte(magic[i]);
            }
            // Reset so the extents describe only this file's vertices. After a parse error they
            // hold whatever was seen before the failure.
            MinExtents[0] = TD_INFINIT;
            MinExtents[1] = TD_INFINIT;
            MinExtents[2] = TD_INFINIT;
            MaxExtents[0] = -TD_INFINIT;
            MaxExtents[1] = -TD_INFINIT;
            MaxExtents[2] = -TD_INFINIT;

            Vertex v;
            Triangle t;
            List<Triangle> triangles = new List<Triangle>();
            try
            {
                using (StreamReader sr = new StreamReader(filename))
                {
                    while (sr.Peek() >= 0)
                    {
                        line = sr.ReadLine();
                        string[] words = line.Split(new Char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if ((words.Length == 5) && (words[0].ToLower() == "facet") && (words[1].ToLower() == "normal"))
                        {
                            t = new Triangle();
                            t.Vertices = new Vertex[3];
                            v = new Vertex();
                            double normalx, normaly, normalz;
                            double x, y, z;
                            normalx = Convert.ToDouble(words[2], CultureInfo.InvariantCulture);
                            normaly = Convert.ToDouble(words[3], CultureInfo.InvariantCulture);
                            normalz = Convert.ToDouble(words[4], CultureInfo.InvariantCulture);
                            // The normal from the file is kept as read; the binary readers replace
                            // theirs.
                            v.x = (float)normalx;
                            v.y = (float)normaly;
                            v.z = (float)normalz;
                            t.normal = v;
                            line = sr.ReadLine();
                            words = line.Split(new Char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                            // The line after the facet line must start with "outer". The three
                            // lines after that are read in order as vertex lines, with x, y and z
                            // at token positions 1 to 3, after the keyword.
                            if (words[0].ToLower() == "outer")
                            {
                                int j;
                                for (j = 0; j < 3; j++)
                                {
                                    line = sr.ReadLine();
                                    string[] vertexWords = line.Split(new Char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                                    x = Convert.ToDouble(vertexWords[1], CultureInfo.InvariantCulture);
                                    y = Convert.ToDouble(vertexWords[2], CultureInfo.InvariantCulture);
                                    z = Convert.ToDouble(vertexWords[3], CultureInfo.InvariantCulture);
                                    v = new Vertex();
                                    v.x = (float)x;
                                    v.y = (float)y;
                                    v.z = (float)z;
                                    if (v.x < MinExtents[0])
                                        MinExtents[0] = v.x;
                                    if (v.y < MinExtents[1])
                                        MinExtents[1] = v.y;
                                    if (v.z < MinExtents[2])
                                        MinExtents[2] = v.z;
                                    if (v.x > MaxExtents[0])
                                        MaxExtents[0] = v.x;
                                    if (v.y > MaxExtents[1])
                                        MaxExtents[1] = v.y;
                                    if (v.z > MaxExtents[2])
                                        MaxExtents[2] = v.z;
                                    t.Vertices[j] = v;
                                }
                            }
                            triangles.Add(t);
                        }
                    }
                }
                // m_Triangles and m_NumberOfTriangles are assigned only after the whole file has
                // been read, so a failure leaves the previous mesh in place.
                m_NumberOfTriangles = triangles.Count;
                m_Triangles = triangles.ToArray();
            }
            catch (Exception e)
            {
                return (e.Message);
            }
            return ("OK");
        }

        // Each binary triangle record takes 50 bytes: normal, three vertices and the attribute.
        private static void CheckTriangleCount(int count, long remainingBytes)
        {
            // Rejects a negative count, or one needing more bytes than remain at 50 bytes per
            // triangle, by throwing InvalidDataException; each binary reader catches it and
            // returns its message. The product is computed in long, so a count near int.MaxValue
            // cannot overflow and slip through. For example, 10 triangles need 500 bytes: 500
            // remaining passes and 499 throws. Extra bytes beyond the needed amount are allowed.
            if (count < 0 || (long)count * 50L > remainingBytes)
                throw new InvalidDataException("The triangle count does not match the size of the STL data.");
        }

        /// <summary>
        /// Uses the ASCII reader when IsSTLFileASCII accepts the file, and the binary reader
        /// otherwise, including when that check failed with an exception. Returns the chosen
        /// reader's "OK" or error message.
        /// </summary>
        public string ReadSTL(string filename)
        {
            if (IsSTLFileASCII(filename))
            {
                return (ReadASCIISTL(filename));
            }
            else
            {
                return (ReadBinarySTL(filename));
            }
        }


        /// <summary>
        /// Parses a binary STL held in memory: an 80-byte header and a 4-byte triangle count, then
        /// for each triangle 12 floats (the normal and three vertices) and a 2-byte attribute.
        /// Extents, m_Volume (as in recalcVolume) and m_Progress are built in the same pass.
        /// Returns "OK" or the exception message; after a failure the fields may be partly
        /// overwritten.
        /// </summary>
        public string ReadBinarySTL(byte[] stlArray)
        {
            try
            {
                Vertex v;
                Triangle t;
                Byte[] word = new Byte[4];
                int pos, i, j;
                pos = 0;
                MinExtents[0] = TD_INFINIT;
                MinExtents[1] = TD_INFINIT;
                MinExtents[2] = TD_INFINIT;
                MaxExtents[0] = -TD_INFINIT;
                MaxExtents[1] = -TD_INFINIT;
                MaxExtents[2] = -TD_INFINIT;
                m_header = new byte[80];

                // If the array is shorter than 84 bytes, Array.Copy throws here, and the catch
                // returns that message.
                Array.Copy(stlArray, 0, m_header, 0, 80);
                pos = 80;
                Array.Copy(stlArray, pos, word, 0, 4);
                pos += 4;
                m_NumberOfTriangles = BitConverter.ToInt32(word, 0);
                // Checked before allocating, so a bad count cannot request a huge array, and every
                // Array.Copy in the loop stays inside stlArray.
                CheckTriangleCount(m_NumberOfTriangles, stlArray.Length - pos);
                m_Triangles = new Triangle[m_NumberOfTriangles];
                m_Volume = 0;

                for (i = 0; i < m_NumberOfTriangles; i++)
                {
                    t = new Triangle();
                    t.Vertices = new Vertex[3];
                    v = new Vertex();
                    Array.Copy(stlArray, pos, word, 0, 4);
                    pos += 4;
                    v.x = BitConverter.ToSingle(word, 0);
                    Array.Copy(stlArray, pos, word, 0, 4);
                    pos += 4;
                    v.y = BitConverter.ToSingle(word, 0);
                    Array.Copy(stlArray, pos, word, 0, 4);
                    pos += 4;
                    v.z = BitConverter.ToSingle(word, 0);
                    t.normal = v;
                    for (j = 0; j < 3; j++)
                    {
                        v = new Vertex();
                        Array.Copy(stlArray, pos, word, 0, 4);
                        pos += 4;
                        v.x = BitConverter.ToSingle(word, 0);
                        Array.Copy(stlArray, pos, word, 0, 4);
                        pos += 4;
                        v.y = BitConverter.ToSingle(word, 0);
                        Array.Copy(stlArray, pos, word, 0, 4);
                        pos += 4;
                        v.z = BitConverter.ToSingle(word, 0);
                        if (v.x < MinExtents[0]) MinExtents[0] = v.x;
                        if (v.y < MinExtents[1]) MinExtents[1] = v.y;
                        if (v.z < MinExtents[2]) MinExtents[2] = v.z;
                        if (v.x > MaxExtents[0]) MaxExtents[0] = v.x;
                        if (v.y > MaxExtents[1]) MaxExtents[1] = v.y;
                        if (v.z > MaxExtents[2]) MaxExtents[2] = v.z;
                        t.Vertices[j] = v;
                    }
                    Array.Copy(stlArray, pos, word, 0, 2);
                    pos += 2;
                    // The two bytes are read as signed and then cast to UInt16, which keeps the
                    // bit pattern: bytes FF FF give -1 and then 65535.
                    t.attribute = (UInt16)(BitConverter.ToInt16(word, 0));

                    m_Triangles[i] = t;
                    // The normal read from the data is replaced by what find_normal returns for
                    // this triangle.
                    m_Triangles[i].normal = m_Triangles[i].find_normal();
                    Vertex a, b, c;
                    a = t.Vertices[0];
                    b = t.Vertices[1];
                    c = t.Vertices[2];
                    // The same signed determinant term as in recalcVolume, summed while reading so
                    // that no second pass is needed.
                    m_Volume += (a.x * b.y * c.z + a.y * b.z * c.x + a.z * b.x * c.y - a.z * b.y * c.x - a.y * b.x * c.z - a.x * b.z * c.y);
                    // Set from i before the triangle at i counts as done, so with 4 triangles it
                    // takes 0, 25, 50 and 75 and never reaches 100 inside the loop.
                    m_Progress = ((double)i / (double)m_NumberOfTriangles) * 100.0F;

                }
                m_Volume = m_Volume / 6.0F;
            }
            catch (Exception e)
            {
                return (e.Message);
            }
            return ("OK");

        }

        /// <summary>
        /// Same layout and results as the byte-array overload, read from the stream's current
        /// position. The count check uses Length - Position, which is the bytes left after the
        /// count field.
        /// </summary>
        public string ReadBinarySTL(ref MemoryStream s)
        {
            try
            {
                Vertex v;
                Triangle t;
                Byte[] word = new Byte[4];
                int i, j;

                MinExtents[0] = TD_INFINIT;
                MinExtents[1] = TD_INFINIT;
                MinExtents[2] = TD_INFINIT;
                MaxExtents[0] = -TD_INFINIT;
                MaxExtents[1] = -TD_INFINIT;
                MaxExtents[2] = -TD_INFINIT;
                m_header = new byte[80];
                s.Read(m_header, 0, 80);
                s.Read(word, 0, 4);
                m_NumberOfTriangles = BitConverter.ToInt32(word, 0);
                CheckTriangleCount(m_NumberOfTriangles, s.Length - s.Position);
                m_Triangles = new Triangle[m_NumberOfTriangles];
                m_Volume = 0;

                for (i = 0; i < m_NumberOfTriangles; i++)
                {
                    t = new Triangle();
                    t.Vertices = new Vertex[3];
                    v = new Vertex();
                    s.Read(word, 0, 4);
                    v.x = BitConverter.ToSingle(word, 0);
                    s.Read(word, 0, 4);
                    v.y = BitConverter.ToSingle(word, 0);
                    s.Read(word, 0, 4);
                    v.z = BitConverter.ToSingle(word, 0);
                    t.normal = v;
                    for (j = 0; j < 3; j++)
                    {
                        v = new Vertex();
                        s.Read(word, 0, 4);
                        v.x = BitConverter.ToSingle(word, 0);
                        s.Read(word, 0, 4);
                        v.y = BitConverter.ToSingle(word, 0);
                        s.Read(word, 0, 4);
                        v.z = BitConverter.ToSingle(word, 0);
                        if (v.x < MinExtents[0]) MinExtents[0] = v.x;
                        if (v.y < MinExtents[1]) MinExtents[1] = v.y;
                        if (v.z < MinExtents[2]) MinExtents[2] = v.z;
                        if (v.x > MaxExtents[0]) MaxExtents[0] = v.x;
                        if (v.y > MaxExtents[1]) MaxExtents[1] = v.y;
                        if (v.z > MaxExtents[2]) MaxExtents[2] = v.z;
                        t.Vertices[j] = v;
                    }
                    s.Read(word, 0, 2);
                    t.attribute = (UInt16)(BitConverter.ToInt16(word, 0));

                    m_Triangles[i] = t;
                    m_Triangles[i].normal = m_Triangles[i].find_normal();
                    Vertex v1, v2, v3;
                    v1 = t.Vertices[0];
                    v2 = t.Vertices[1];
                    v3 = t.Vertices[2];
                    m_Volume += (v1.x * v2.y * v3.z + v1.y * v2.z * v3.x + v1.z * v2.x * v3.y - v1.z * v2.y * v3.x - v1.y * v2.x * v3.z - v1.x * v2.z * v3.y);
                    m_Progress = ((double)i / (double)m_NumberOfTriangles) * 100.0F;
                }
                m_Volume = m_Volume / 6.0F;
            }
            catch (Exception e)
            {
                return (e.Message);
            }
            return ("OK");

        }

        /// <summary>
        /// Same layout and results as the other binary readers, read from a file through
        /// BinaryReader, whose ReadInt32, ReadSingle and ReadUInt16 decode little-endian values. A
        /// file shorter than 84 bytes fails in ReadInt32 with EndOfStreamException, which is
        /// returned as the message.
        /// </summary>
        public string ReadBinarySTL(string filename)
        {
            BinaryReader b = null;

            try
            {
                using (b = new BinaryReader(File.OpenRead(filename)))
                {
                    Vertex v;
                    Triangle t;
                    int i, j;

                    MinExtents[0] = TD_INFINIT;
                    MinExtents[1] = TD_INFINIT;
                    MinExtents[2] = TD_INFINIT;
                    MaxExtents[0] = -TD_INFINIT;
                    MaxExtents[1] = -TD_INFINIT;
                    MaxExtents[2] = -TD_INFINIT;
                    m_header = new byte[80];
                    m_header = b.ReadBytes(80);
                    m_NumberOfTriangles = b.ReadInt32();
                    CheckTriangleCount(m_NumberOfTriangles, b.BaseStream.Length - b.BaseStream.Position);
                    m_Triangles = new Triangle[m_NumberOfTriangles];
                    m_Volume = 0;

                    for (i = 0; i < m_NumberOfTriangles; i++)
                    {
                        t = new Triangle();
                        t.Vertices = new Vertex[3];
                        v = new Vertex();
                        v.x = b.ReadSingle();
                        v.y = b.ReadSingle();
                        v.z = b.ReadSingle();
                        t.normal = v;
                        for (j = 0; j < 3; j++)
                        {
                            v = new Vertex();
                            v.x = b.ReadSingle();
                            v.y = b.ReadSingle();
                            v.z = b.ReadSingle();
                            if (v.x < MinExtents[0]) MinExtents[0] = v.x;
                            if (v.y < MinExtents[1]) MinExtents[1] = v.y;
                            if (v.z < MinExtents[2]) MinExtents[2] = v.z;
                            if (v.x > MaxExtents[0]) MaxExtents[0] = v.x;
                            if (v.y > MaxExtents[1]) MaxExtents[1] = v.y;
                            if (v.z > MaxExtents[2]) MaxExtents[2] = v.z;
                            t.Vertices[j] = v;
                        }
                        t.attribute = b.ReadUInt16();

                        m_Triangles[i] = t;
                        m_Triangles[i].normal = m_Triangles[i].find_normal();
                        Vertex v1, v2, v3;
                        v1 = t.Vertices[0];
                        v2 = t.Vertices[1];
                        v3 = t.Vertices[2];
                        m_Volume += (v1.x * v2.y * v3.z + v1.y * v2.z * v3.x + v1.z * v2.x * v3.y - v1.z * v2.y * v3.x - v1.y * v2.x * v3.z - v1.x * v2.z * v3.y);
                        m_Progress = ((double)i / (double)m_NumberOfTriangles) * 100.0F;
                    }
                    m_Volume = m_Volume / 6.0F;
                    // Closing inside the using block and nulling b keeps the finally block from
                    // closing it a second time; the using block also disposes the reader when it
                    // exits.
                    b.Close();
                    b = null;
                }
            }
            catch (Exception e)
            {
                return (e.Message);
            }
            finally
            {
                // b is still set here only when an exception left the reader open.
                if (b != null)
                    b.Close();
            }
            return ("OK");
        }


        /// <summary>
        /// Writes the mesh as binary STL with CurrentMatrix applied to each vertex, so the file
        /// holds the model as currently placed without a call to ApplyModelMatrix. FileMode.Create
        /// replaces any existing file. Requires m_header to hold at least 80 bytes, as it does
        /// after a successful read, and m_Triangles to hold m_NumberOfTriangles entries. Returns
        /// "OK" or the exception message.
        /// </summary>
        public string WriteSTL(string filename)
        {
            Triangle t;
            BinaryWriter b = null;
            float[] v1 = new float[3];
            float[] v2 = new float[3];
            m_Progress = 0.0F;

            try
            {
                using (b = new BinaryWriter(File.Open(filename, FileMode.Create)))
                {
                    b.Write(this.m_header, 0, 80);
                    b.Write(m_NumberOfTriangles);
                    for (int i = 0; i < m_NumberOfTriangles; i++)
                    {
                        // Each triangle is copied with the Triangle copy constructor, and the
                        // copy's vertices are replaced by the transformed positions before
                        // writing.
                        t = new Triangle(m_Triangles[i]);
                        for (int j = 0; j < 3; j++)
                        {
                            v1[0] = t.Vertices[j].x;
                            v1[1] = t.Vertices[j].y;
                            v1[2] = t.Vertices[j].z;
                            CurrentMatrix.GetTransformedVertex(v1, v2);

                            t.Vertices[j].x = v2[0];
                            t.Vertices[j].y = v2[1];
                            t.Vertices[j].z = v2[2];
                        }
                        // The normal written is the one find_normal returns for the transformed
                        // copy, not the stored one.
                        t.normal = t.find_normal();
                        b.Write(t.normal.x);
                        b.Write(t.normal.y);
                        b.Write(t.normal.z);
                        for (int j = 0; j < 3; j++)
                        {
                            b.Write(t.Vertices[j].x);
                            b.Write(t.Vertices[j].y);
                            b.Write(t.Vertices[j].z);
                        }
                        // Each record is 12 floats followed by the attribute, in the order the
                        // binary readers expect.
                        b.Write(t.attribute);
                        m_Progress = ((double)i / (double)m_NumberOfTriangles) * 100.0F;
                    }
                    b.Close();
                    b = null;
                }
            }
            catch (Exception e)
            {
                return (e.Message);
            }
            finally
            {
                if (b != null)
                {
                    b.Close();
                }
            }
            // Both flags are cleared only when the write succeeded; on an error the method has
            // already returned, leaving them as they were.
            ModifiedExtentState = false;
            ModifiedState = false;
            return ("OK");
        }

        /// <summary>
        /// Replaces every triangle's normal with the value from find_normal; ApplyModelMatrix calls
        /// it after moving the vertices.
        /// </summary>
        public void Calculate_normals()
        {
            for (int i = 0; i < m_NumberOfTriangles; i++)
            {
                m_Triangles[i].normal = m_Triangles[i].find_normal();
            }
        }


        /// <summary>
        /// Bakes CurrentMatrix into the vertex data: each vertex in m_Triangles is replaced by its
        /// transformed position, the extents are rebuilt from those positions, and the normals are
        /// recomputed. The matrix stack is not changed here. A later ComputeExtents or WriteSTL
        /// applies CurrentMatrix again on top of the moved vertices unless ResetMatrixList has
        /// returned the stack to the identity.
        /// </summary>
        public void ApplyModelMatrix()
        {


            Triangle t;
            float[] v1 = new float[3];
            float[] v2 = new float[3];
            float inf = TD_INFINIT;
            float minX = inf;
            float minY = inf;
            float minZ = inf;
            float ninf = -TD_INFINIT;
            float maxX = ninf;
            float maxY = ninf;
            float maxZ = ninf;
            for (int i = 0; i < m_NumberOfTriangles; i++)
            {
                // t.Vertices is the same array that m_Triangles[i] holds, so writing to its
                // elements updates the model in place.
                t = m_Triangles[i];
                for (int j = 0; j < 3; j++)
                {
                    v1[0] = t.Vertices[j].x;
                    v1[1] = t.Vertices[j].y;
                    v1[2] = t.Vertices[j].z;
                    CurrentMatrix.GetTransformedVertex(v1, v2);

                    t.Vertices[j].x = v2[0];
                    t.Vertices[j].y = v2[1];
                    t.Vertices[j].z = v2[2];

                    if (v2[0] < minX) minX = v2[0];
                    if (v2[1] < minY) minY = v2[1];
                    if (v2[2] < minZ) minZ = v2[2];
                    if (v2[0] > maxX) maxX = v2[0];
                    if (v2[1] > maxY) maxY = v2[1];
                    if (v2[2] > maxZ) maxZ = v2[2];
                }
            }

            // With no triangles the loop never runs, and the extents are set to the ±1e30
            // sentinels.
            MinExtents[0] = minX;
            MinExtents[1] = minY;
            MinExtents[2] = minZ;

            MaxExtents[0] = maxX;
            MaxExtents[1] = maxY;
            MaxExtents[2] = maxZ;

            Calculate_normals();
            ModifiedState = false;
            ModifiedExtentState = false;
        }

        /// <summary>
        /// Rebuilds MinExtents/MaxExtents from every vertex passed through CurrentMatrix, without
        /// changing the vertices, and clears ModifiedExtentState. It is needed after a rotation or
        /// scale, which only flag the extents as stale. It costs one matrix transform per vertex,
        /// so three per triangle.
        /// </summary>
        public void ComputeExtents()
        {
            Triangle t;
            float[] v1 = new float[3];
            float[] v2 = new float[3];
            float inf = TD_INFINIT;
            float minX = inf;
            float minY = inf;
            float minZ = inf;
            float ninf = -TD_INFINIT;
            float maxX = ninf;
            float maxY = ninf;
            float maxZ = ninf;
            for (int i = 0; i < m_NumberOfTriangles; i++)
            {
                t = m_Triangles[i];
                for (int j = 0; j < 3; j++)
                {
                    v1[0] = t.Vertices[j].x;
                    v1[1] = t.Vertices[j].y;
                    v1[2] = t.Vertices[j].z;
                    CurrentMatrix.GetTransformedVertex(v1, v2);
                    if (v2[0] < minX) minX = v2[0];
                    if (v2[1] < minY) minY = v2[1];
                    if (v2[2] < minZ) minZ = v2[2];
                    if (v2[0] > maxX) maxX = v2[0];
                    if (v2[1] > maxY) maxY = v2[1];
                    if (v2[2] > maxZ) maxZ = v2[2];
                }
            }

            MinExtents[0] = minX;
            MinExtents[1] = minY;
            MinExtents[2] = minZ;
            MaxExtents[0] = maxX;
            MaxExtents[1] = maxY;
            MaxExtents[2] = maxZ;
            ModifiedExtentState = false;
        }
        /// <summary>
        /// Pushes a translation by (dx, dy, dz) combined with the current matrix, so dx = 5 moves
        /// every vertex 5 units along X on top of earlier transforms. The extents shift by the same
        /// amounts, which is exact for a translation, so ModifiedExtentState is not set.
        /// </summary>
        public void RelativeTranslate(double dx, double dy, double dz)
        {
            ModelMatrix TranslateMatrix = new ModelMatrix();
            ModelMatrix newMatrix = new ModelMatrix();
            ModelMatrix tempMatrix = (ModelMatrix)(m_MatrixList[m_MatrixList.Count - 1]);
            TranslateMatrix.SetElementValue(0, 3, dx);
            TranslateMatrix.SetElementValue(1, 3, dy);
            TranslateMatrix.SetElementValue(2, 3, dz);
            // The translation is placed on the left of the current matrix, so it acts after the
            // transforms already held in tempMatrix.
            newMatrix = TranslateMatrix * tempMatrix;
            m_MatrixList.Add(newMatrix);
            MinExtents[0] += (float)dx;
            MinExtents[1] += (float)dy;
            MinExtents[2] += (float)dz;
            MaxExtents[0] += (float)dx;
            MaxExtents[1] += (float)dy;
            MaxExtents[2] += (float)dz;
            ModifiedState = true;
        }

        /// <summary>
        /// Planar variant: the translation has zero Z, and only the X and Y extents shift; the Z
        /// extents stay as they were.
        /// </summary>
        public void RelativeTranslate(double dx, double dy)
        {
            ModelMatrix TranslateMatrix = new ModelMatrix();
            ModelMatrix newMatrix = new ModelMatrix();
            ModelMatrix tempMatrix = (ModelMatrix)(m_MatrixList[m_MatrixList.Count - 1]);
            TranslateMatrix.SetElementValue(0, 3, dx);
            TranslateMatrix.SetElementValue(1, 3, dy);
            TranslateMatrix.SetElementValue(2, 3, 0.0);
            newMatrix = TranslateMatrix * tempMatrix;
            m_MatrixList.Add(newMatrix);
            MinExtents[0] += (float)dx;
            MinExtents[1] += (float)dy;
            MaxExtents[0] += (float)dx;
            MaxExtents[1] += (float)dy;
            ModifiedState = true;
        }

        /// <summary>
        /// Moves the model so that its minimum corner lands on (0, 0, 0): extents starting at (-10,
        /// 5, 2) give a move of (10, -5, -2). It uses the stored extents, so they must be current.
        /// </summary>
        public void TranslateToOrigin(float MinZHt)
        {
            RelativeTranslate((-MinExtents[0]), (-MinExtents[1]), (-MinExtents[2]));
        }

        /// <summary>
        /// Centres the model in X and Y on a platform taken to span 0 to PlatformExtents[0] and 0
        /// to PlatformExtents[1], and lifts it to sit on Z = 0. For example, platform width 200 and
        /// X extents 10 to 50 give dx = 100 - 30 = 70, moving X to 80 to 120.
        /// </summary>
        public void TranslateToCenter(float[] PlatformExtents)
        {
            float dx = (PlatformExtents[0] / 2.0F) - (MaxExtents[0] + MinExtents[0]) / 2.0F;
            float dy = (PlatformExtents[1] / 2.0F) - (MaxExtents[1] + MinExtents[1]) / 2.0F;
            // Leaves the lowest point 0.0001 above Z = 0 rather than exactly on it.
            float dz = -MinExtents[2] + 0.0001F;
            RelativeTranslate(dx, dy, dz);
        }

        /// <summary>
        /// Moves the minimum corner to the given absolute position by translating by the
        /// difference: MinExtentX 5 and dx 20 give a move of 15 along X.
        /// </summary>
        public void AbsoluteTranslate(double dx, double dy, double dz)
        {
            float tfx = (float)dx - MinExtents[0];
            float tfy = (float)dy - MinExtents[1];
            float tfz = (float)dz - MinExtents[2];
            RelativeTranslate(tfx, tfy, tfz);
        }

        /// <summary>
        /// Planar variant: only X and Y of the minimum corner are placed, and Z is untouched.
        /// </summary>
        public void AbsoluteTranslate(double dx, double dy)
        {
            float tfx = (float)dx - MinExtents[0];
            float tfy = (float)dy - MinExtents[1];
            RelativeTranslate(tfx, tfy);
        }

        /// <summary>
        /// Rotates about the centre of the current bounding box by three angles in degrees and
        /// pushes the result. The pivot comes from MinExtents/MaxExtents, so after an earlier
        /// rotate or scale, ComputeExtents must run first for the pivot to be correct. The extents
        /// are not updated here; ModifiedExtentState is set instead.
        /// </summary>
        public void RotateAboutExtentsCenter(double AngleX, double AngleY, double AngleZ, double ShrinkX, double ShrinkY, double ShrinkZ)
        {
            ModelMatrix temp = CurrentMatrix;
            ModelMatrix newMatrix = new ModelMatrix();
            ModelMatrix TransToOrigin = new ModelMatrix();
            ModelMatrix RotateMatrixX = new ModelMatrix();
            ModelMatrix RotateMatrixY = new ModelMatrix();
            ModelMatrix RotateMatrixZ = new ModelMatrix();

            //trans
            TransToOrigin.SetElementValue(0, 3, -((MaxExtents[0] + MinExtents[0]) / 2.0F));
            TransToOrigin.SetElementValue(1, 3, -((MaxExtents[1] + MinExtents[1]) / 2.0F));
            TransToOrigin.SetElementValue(2, 3, -((MaxExtents[2] + MinExtents[2]) / 2.0F));

            // Degrees are converted to radians, so 90 gives π/2, cos ≈ 0 and sin = 1. For a
            // positive angle the X block maps Y onto Z; the Y and Z blocks below follow the same
            // pattern for their own axes.
            double cx = Math.Cos(AngleX / 180.0 * TD_PI);
            double sx = Math.Sin(AngleX / 180.0 * TD_PI);
            RotateMatrixX.SetElementValue(1, 1, cx);
            RotateMatrixX.SetElementValue(2, 1, sx);
            RotateMatrixX.SetElementValue(1, 2, -sx);
            RotateMatrixX.SetElementValue(2, 2, cx);

            double cy = Math.Cos(AngleY / 180.0 * TD_PI);
            double sy = Math.Sin(AngleY / 180.0 * TD_PI);

            RotateMatrixY.SetElementValue(0, 0, cy);
            RotateMatrixY.SetElementValue(2, 0, -sy);
            RotateMatrixY.SetElementValue(0, 2, sy);
            RotateMatrixY.SetElementValue(2, 2, cy);

            double cz = Math.Cos(AngleZ / 180.0 * TD_PI);
            double sz = Math.Sin(AngleZ / 180.0 * TD_PI);
            RotateMatrixZ.SetElementValue(0, 0, cz);
            RotateMatrixZ.SetElementValue(1, 0, sz);
            RotateMatrixZ.SetElementValue(0, 1, -sz);
            RotateMatrixZ.SetElementValue(1, 1, cz);

            newMatrix.SetElementValue(0, 3, (MaxExtents[0] + MinExtents[0]) / 2.0F);
            newMatrix.SetElementValue(1, 3, (MaxExtents[1] + MinExtents[1]) / 2.0F);
            newMatrix.SetElementValue(2, 3, (MaxExtents[2] + MinExtents[2]) / 2.0F);

            // Read right to left, the product applies the existing transform, moves the box centre
            // to the origin, rotates about X, then Y, then Z, and moves the centre back.
            newMatrix = newMatrix * (RotateMatrixZ);   //z rotation
            newMatrix = newMatrix * (RotateMatrixY);   //y rotation
            newMatrix = newMatrix * (RotateMatrixX);   //x rotation
            newMatrix = newMatrix * TransToOrigin;   //revers translation
            newMatrix = newMatrix * temp;
            // If the three scale entries of the combined matrix are not all equal, all are set to
            // 1.0. Equal entries, such as those after a uniform scale, are kept.
            if ((newMatrix.scale[0] != newMatrix.scale[1])
                || (newMatrix.scale[0] != newMatrix.scale[2])
                || (newMatrix.scale[1] != newMatrix.scale[2]))
            {
                newMatrix.scale[0] = 1.0;
                newMatrix.scale[1] = 1.0;
                newMatrix.scale[2] = 1.0;
            }
            m_MatrixList.Add(newMatrix);
            ModifiedState = true;
            // A rotation changes the bounding box in a way that shifting the extents cannot
            // follow, so they are left as they were and flagged for ComputeExtents.
            ModifiedExtentState = true;
        }

        /// <summary>
        /// Same pivot, composition and flags as the angle overload, with the caller's matrix as the
        /// rotation. All 16 elements are copied into a new matrix before multiplying, so RotMatrix
        /// itself takes no part in the product.
        /// </summary>
        public void RotateAboutExtentsCenter(ModelMatrix RotMatrix)
        {
            ModelMatrix temp = CurrentMatrix;
            ModelMatrix newMatrix = new ModelMatrix();
            ModelMatrix TransToOrigin = new ModelMatrix();
            ModelMatrix RotationMatrix = new ModelMatrix();

            //trans
            TransToOrigin.SetElementValue(0, 3, -((MaxExtents[0] + MinExtents[0]) / 2.0F));
            TransToOrigin.SetElementValue(1, 3, -((MaxExtents[1] + MinExtents[1]) / 2.0F));
            TransToOrigin.SetElementValue(2, 3, -((MaxExtents[2] + MinExtents[2]) / 2.0F));
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    RotationMatrix.SetElementValue(i, j, RotMatrix.GetElementValue(i, j));
                }
            }
            newMatrix.SetElementValue(0, 3, (MaxExtents[0] + MinExtents[0]) / 2.0F);
            newMatrix.SetElementValue(1, 3, (MaxExtents[1] + MinExtents[1]) / 2.0F);
            newMatrix.SetElementValue(2, 3, (MaxExtents[2] + MinExtents[2]) / 2.0F);

            newMatrix = newMatrix * (RotationMatrix);   //rotation
            newMatrix = newMatrix * TransToOrigin;   //revers translation
            newMatrix = newMatrix * temp;
            if ((newMatrix.scale[0] != newMatrix.scale[1])
                || (newMatrix.scale[0] != newMatrix.scale[2])
                || (newMatrix.scale[1] != newMatrix.scale[2]))
            {
                newMatrix.scale[0] = 1.0;
                newMatrix.scale[1] = 1.0;
                newMatrix.scale[2] = 1.0;
            }
            m_MatrixList.Add(newMatrix);
            ModifiedState = true;
            ModifiedExtentState = true;
        }

        /// <summary>
        /// Scales by a separate factor per axis about the minimum corner of the current extents,
        /// which therefore stays in place. For example, with MinExtentX 10 and ScaleX 2, a vertex
        /// at X 30 moves to 50. The extents are not updated and are flagged stale.
        /// </summary>
        public void XYZScaleParts(double ScaleX, double ScaleY, double ScaleZ)
        {
            ModelMatrix temp = CurrentMatrix;
            ModelMatrix newMatrix = new ModelMatrix();
            ModelMatrix TransToOrigin = new ModelMatrix();
            ModelMatrix ScaleMatrix = new ModelMatrix();

            TransToOrigin.SetElementValue(0, 3, -MinExtents[0]);
            TransToOrigin.SetElementValue(1, 3, -MinExtents[1]);
            TransToOrigin.SetElementValue(2, 3, -MinExtents[2]);
            ScaleMatrix.SetElementValue(0, 0, ScaleX);
            ScaleMatrix.SetElementValue(1, 1, ScaleY);
            ScaleMatrix.SetElementValue(2, 2, ScaleZ);
            newMatrix.SetElementValue(0, 3, MinExtents[0]);
            newMatrix.SetElementValue(1, 3, MinExtents[1]);
            newMatrix.SetElementValue(2, 3, MinExtents[2]);

            newMatrix = newMatrix * ScaleMatrix;   //scale matrix
            newMatrix = newMatrix * TransToOrigin;   //revers translation
            newMatrix = newMatrix * temp;
            // The scale record is the earlier record times the new factors, so 2 followed by 1.5
            // records 3. It is set after the multiplication, so it replaces whatever the product
            // left there.
            newMatrix.scale[0] = temp.scale[0] * ScaleX;
            newMatrix.scale[1] = temp.scale[1] * ScaleY;
            newMatrix.scale[2] = temp.scale[2] * ScaleZ;
            m_MatrixList.Add(newMatrix);
            ModifiedExtentState = true;
            ModifiedState = true;
        }


        /// <summary>
        /// Scales about the origin rather than about the model's corner, so positions away from the
        /// origin move as well: ScaleX 2 takes X from 10–20 to 20–40. The scale record and the
        /// flags are handled as in XYZScaleParts.
        /// </summary>
        public void XYZAbsoluteScale(double ScaleX, double ScaleY, double ScaleZ)
        {
            ModelMatrix temp = CurrentMatrix;
            ModelMatrix newMatrix = new ModelMatrix();
            newMatrix.SetElementValue(0, 0, ScaleX);
            newMatrix.SetElementValue(1, 1, ScaleY);
            newMatrix.SetElementValue(2, 2, ScaleZ);
            newMatrix = newMatrix * temp;

            newMatrix.scale[0] = temp.scale[0] * ScaleX;
            newMatrix.scale[1] = temp.scale[1] * ScaleY;
            newMatrix.scale[2] = temp.scale[2] * ScaleZ;
            m_MatrixList.Add(newMatrix);
            ModifiedState = true;
            ModifiedExtentState = true;
        }

        /// <summary>
        /// Compares the platform size with the model's extents on each axis. Returns true when each
        /// ratio is at least 1, leaving ScaleToFitModel untouched; otherwise stores the smallest
        /// ratio there and returns false. For example, platform (200, 200, 150) and model (400,
        /// 100, 100) give ratios 0.5, 2 and 1.5, so the result is false with 0.5. A zero model
        /// extent gives an infinite ratio, which counts as fitting.
        /// </summary>
        public bool RangeChecktoPlatform(float[] PlatformExtents, ref float ScaleToFitModel)
        {
            float rx = PlatformExtents[0] / ExtentX;
            float ry = PlatformExtents[1] / ExtentY;
            float rz = PlatformExtents[2] / ExtentZ;
            if ((rx >= 1.0F) && (ry >= 1.0F) && (rz >= 1.0F))
            {
                return (true);
            }
            else
            {
                ScaleToFitModel = rx;
                if (ry < ScaleToFitModel) ScaleToFitModel = ry;
                if (rz < ScaleToFitModel) ScaleToFitModel = rz;
                return (false);
            }
        }

        /// <summary>
        /// Writes the option file for slicing fileName. The .crg name, and the .sli and .smf names
        /// written into it, are fileName with its extension replaced: "gear.stl" gives "gear.crg",
        /// "gear.sli" and "gear.smf". These names are kept in crgFileName, sliFileName and
        /// sliMessageFileName. STL models get smoothing, border and "-sla500 0" lines; any other
        /// type gets "-raw T", and support models also get "-asgstl". A fileName with no dot throws
        /// from Substring before any file is opened.
        /// </summary>
        public int CreateSliceParamsFile(string fileName, MODEL_TYPE type)
        {
            int dotIndex;
            string line;
            // The en-US number format keeps a point as the decimal separator in the numbers
            // written, whatever the current culture.
            NumberFormatInfo nfi = new CultureInfo("en-US", false).NumberFormat;
            CultureInfo cul = CultureInfo.GetCultureInfo("");
            dotIndex = fileName.LastIndexOf(@".");
            sliFileName = fileName.Substring(0, dotIndex);
            sliFileName += ".sli";

            sliMessageFileName = fileName.Substring(0, dotIndex);
            sliMessageFileName += ".smf";
            //-------------------------------------------------
            crgFileName = fileName.Substring(0, dotIndex);
            crgFileName += ".crg";
            try
            {
                using (TextWriter crgFile = File.CreateText(crgFileName))
                {
                    line = "-stlFile " + fileName;
                    crgFile.WriteLine(line);
                    crgFile.WriteLine("-data T");
                    crgFile.WriteLine("-HiFi T");
                    if (type == MODEL_TYPE.STL_SUPPORTS)
                    {
                        crgFile.WriteLine("-asgstl");
                    }

                    int unitsFlag;
                    unitsFlag = 0;
                    // The units flag is 1 for millimetres and 0 for any other unit.
                    if (m_modelUnits == Units.MM)
                        unitsFlag = 1;
                    line = string.Format("-units {0}", unitsFlag);
                    crgFile.WriteLine(line);
                    crgFile.WriteLine("-res 400");
                    line = "-zs " + m_layerThickness.ToString(nfi);
                    string strLineWidthComp = m_lineWidthCompensation.ToString("0.000", nfi);
                    crgFile.WriteLine(line);
                    string rangeLine;
                    // The range line embeds the whole "-zs" line built above. With layer 0.25 and
                    // compensation 0.05 it reads "-range -0.0 -zs 0.25 -lbo 0.050 -rmInterior 0";
                    // the compensation is always written with three decimals.
                    rangeLine = "-range -0.0 " + line + " -lbo " + strLineWidthComp + " -rmInterior 0";
                    crgFile.WriteLine(rangeLine);
                    crgFile.WriteLine("-axis z");

                    if (type == MODEL_TYPE.STL)
                    {
                        crgFile.WriteLine("-zSmooth T");
                        crgFile.WriteLine("-zFilter T");
                        crgFile.WriteLine("-rmInterior 0");
                        crgFile.WriteLine("-patternStyle 1");

                        // Write the multiple border command
                        line = string.Format(cul, "-mb {0} ", m_multipleBorders) + m_multipleBorderOffset.ToString(nfi) + " " + m_numberOfSkins;
                        // The border line holds the border count, the offset and the skin count,
                        // so the defaults produce "-mb 2 0.4 2".
                        crgFile.WriteLine(line);
                        if (NewComp)
                        {
                            crgFile.WriteLine("-newComp T");
                        }

                    }
                    else
                    {
                        crgFile.WriteLine("-raw T");
                    }
                    if (type == MODEL_TYPE.STL)
                        crgFile.WriteLine("-sla500 0");
                    crgFile.WriteLine("-reorient F");
                    crgFile.WriteLine("-bfb T");
                    if (this.m_randomizeBoundaries)
                    {
                        crgFile.WriteLine("-RandomizePolylists T");
                    }
                    // The raft is written as 4 layers when enabled and 0 otherwise.
                    int numberOfRaftLayers = 0;
                    if (m_createRaft)
                    {
                        numberOfRaftLayers = 4;     // Number of layers desired in the raft.
                    }
                    line = string.Format("-raft {0}", numberOfRaftLayers);
                    crgFile.WriteLine(line);
                    line = "-sliceFile " + this.sliFileName;
                    crgFile.WriteLine(line);

                    line = "-messageFile " + this.sliMessageFileName;
                    crgFile.WriteLine(line);
                    crgFile.Close();
                }
            }
            catch (IOException e)
            {
                // An IOException while writing is caught here and not passed to the caller.
                string s = e.Message;
            }
            // 1 is the only value this method returns.
            return (1);
        }

        /// <summary>
        /// Appends the string as given; ArrayList keeps duplicates and null entries.
        /// </summary>
        public void AddDRM(String drm)
        {
            listDRMKeyValues.Add(drm);
        }

        public int GetDRMCount()
        {
            return listDRMKeyValues.Count;
        }

        /// <summary>
        /// Scale and the translate and rotate properties below are stored values only. The matrix
        /// methods here do not read them; ResetMatrixList resets them.
        /// </summary>
        public float Scale
        {
            get
            {
                return (m_Scale);
            }
            set
            {
                m_Scale = value;
            }
        }

        public float TranslateX
        {
            get
            {
                return (m_TranslateX);
            }
            set
            {
                m_TranslateX = value;
            }
        }

        public float TranslateY
        {
            get
            {
                return (m_TranslateY);
            }
            set
            {
                m_TranslateY = value;
            }
        }

        public float RotateX
        {
            get
            {
                return (m_RotateX);
            }
            set
            {
                m_RotateX = value;
            }
        }

        public float RotateY
        {
            get
            {
                return (m_RotateY);
            }
            set
            {
                m_RotateY = value;
            }
        }

        public float RotateZ
        {
            get
            {
                return (m_RotateZ);
            }
            set
            {
                m_RotateZ = value;
            }
        }

        public bool OverrideConfigurationParams
        {
            get
            {
                return (this.m_OverrideConfigurationParams);
            }
            set
            {
                m_OverrideConfigurationParams = value;
            }
        }

        /// <summary>
        /// Holds the strings added by AddDRM and counted by GetDRMCount; nothing in this class
        /// removes entries.
        /// </summary>
        private ArrayList listDRMKeyValues = new ArrayList();
        private float m_TranslateX;
        private float m_TranslateY;
        private float m_RotateX;
        private float m_RotateY;
        private float m_RotateZ;
        private float m_Scale = 1.0f;
        private bool m_RemoveOverhangRegions = true;
        public bool RemoveOverhangRegions
        {
            get
            {
                return (this.m_RemoveOverhangRegions);
            }
            set
            {
                m_RemoveOverhangRegions = value;
            }
        }

        private double m_OverhangRegionThresholdMM = 2.0d;
        public double OverhangRegionThresholdMM
        {
            get
            {
                return (this.m_OverhangRegionThresholdMM);
            }
            set
            {
                m_OverhangRegionThresholdMM = value;
            }
        }


    } // end of class Model
} //end of namespace norvirex
