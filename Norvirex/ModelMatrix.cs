/*
 * Holds a 4x4 transform in doubles, with translation in column 3, and applies it to column
 * vectors. Matrices compose through operator *, and they transform three-element points (w taken
 * as 1), four-element homogeneous points, and direction vectors that skip the translation. Inverse
 * works in place and assumes the upper 3x3 is a pure rotation. A three-element scale array travels
 * with the matrix through copying, identity reset and multiplication.
 */
namespace Norvirex
{
    public class ModelMatrix
    {
        public float[,] fMatrixData
        {
            get
            { 
                // Builds a new float array on every read, so writes to the returned array never
                // reach matrixData, and each value loses double precision.
                float[,] retVal = new float[4,4];
                for (int i=0;i<4;i++)
                {
                    for (int j=0;j<4;j++)
                    {
                        retVal[i,j] = (float)matrixData[i,j];
                    }
                }
                return retVal;
            }
        }

        // Creates an identity matrix.
        public ModelMatrix()
        {
            SetToIdentity();
        }

        // Creates a copy of a matrix.
        public ModelMatrix(ModelMatrix src)
        {
            int i, j;
            for (i = 0; i < 4; i++)
            {
                for (j = 0; j < 4; j++)
                {
                    // Copies element by element, so the new matrix shares no array with src and
                    // later edits to either stay separate.
                    matrixData[i, j] = src.matrixData[i, j];
                }
            }
            scale[0] = src.scale[0];
            scale[1] = src.scale[1];
            scale[2] = src.scale[2];
        }

        // Sets matrix to Identity.
        public void SetToIdentity()
        {
            int i, j;
            for (i = 0; i < 4; i++)
            {
                for (j = 0; j < 4; j++)
                {
                    if (i == j)
                    {
                        matrixData[i, j] = 1.0;
                    }
                    else
                    {
                        matrixData[i, j] = 0.0;
                    }
                }
            }
            // Resetting to identity also resets scale to 1 on every axis.
            scale[0] = 1.0;
            scale[1] = 1.0;
            scale[2] = 1.0;
        }

        public static ModelMatrix operator *(ModelMatrix m1, ModelMatrix m2)
        {
            int i, j, k;
            double val;
            ModelMatrix mf = new ModelMatrix();
            for (i = 0; i < 4; i++)
            {
                for (j = 0; j < 4; j++)
                {
                    val = 0.0;
                    for (k = 0; k < 4; k++)
                    {
                        // Row i of m1 times column j of m2. With column vectors, m1 * m2 applied
                        // to a vertex transforms it by m2 first, then by m1.
                        val = val + m1.matrixData[i, k] * m2.matrixData[k, j];
                    }
                    mf.matrixData[i, j] = val;
                }
            }
            // The product takes its scale from m2 alone. Nothing is multiplied, and m1's scale is
            // dropped.
            mf.scale[0] = m2.scale[0];
            mf.scale[1] = m2.scale[1];
            mf.scale[2] = m2.scale[2];
            return mf;
        }

        // Calculates a transformed vertex (vertex = 3 float array). 
        public void GetTransformedVertex(float[] InVertex, float[] OutVertex)
        {
            // The fourth component is taken as 1, so column 3 adds the translation. Row 3 is never
            // evaluated, so no perspective divide happens. Example: identity with matrixData[0,3]
            // = 5 maps (1,2,3) to (6,2,3).
            OutVertex[0] = (float)(matrixData[0, 0] * InVertex[0] + matrixData[0, 1] * InVertex[1] + matrixData[0, 2] * InVertex[2] + matrixData[0, 3] * 1.0);
            OutVertex[1] = (float)(matrixData[1, 0] * InVertex[0] + matrixData[1, 1] * InVertex[1] + matrixData[1, 2] * InVertex[2] + matrixData[1, 3] * 1.0);
            OutVertex[2] = (float)(matrixData[2, 0] * InVertex[0] + matrixData[2, 1] * InVertex[1] + matrixData[2, 2] * InVertex[2] + matrixData[2, 3] * 1.0);
        }

        // Calculates a transformed vertex (homogenous vertex = 4 float array). 
        public void GetTransformedHVertex(float[] InVertex, float[] OutVertex)
        {
            OutVertex[0] = (float)(matrixData[0, 0] * InVertex[0] + matrixData[0, 1] * InVertex[1] + matrixData[0, 2] * InVertex[2] + matrixData[0, 3] * InVertex[3]);
            OutVertex[1] = (float)(matrixData[1, 0] * InVertex[0] + matrixData[1, 1] * InVertex[1] + matrixData[1, 2] * InVertex[2] + matrixData[1, 3] * InVertex[3]);
            OutVertex[2] = (float)(matrixData[2, 0] * InVertex[0] + matrixData[2, 1] * InVertex[1] + matrixData[2, 2] * InVertex[2] + matrixData[2, 3] * InVertex[3]);
            // All four rows are used, so OutVertex[3] holds the full computed w rather than an
            // assumed 1.
            OutVertex[3] = (float)(matrixData[3, 0] * InVertex[0] + matrixData[3, 1] * InVertex[1] + matrixData[3, 2] * InVertex[2] + matrixData[3, 3] * InVertex[3]);
        }

        // Calculates a transformed vector (vector = 3 float array).
        public void GetTransformedVector(float[] InVector, float[] OutVector)
        {
            // There is no column 3 term, so translation has no effect. A direction is only rotated
            // and scaled by the upper 3x3.
            OutVector[0] = (float)(matrixData[0, 0] * InVector[0] + matrixData[0, 1] * InVector[1] + matrixData[0, 2] * InVector[2]);
            OutVector[1] = (float)(matrixData[1, 0] * InVector[0] + matrixData[1, 1] * InVector[1] + matrixData[1, 2] * InVector[2]);
            OutVector[2] = (float)(matrixData[2, 0] * InVector[0] + matrixData[2, 1] * InVector[1] + matrixData[2, 2] * InVector[2]);
        }

        // Sets a matrix element.
        public void SetElementValue(int i, int j, double value)
        {
            // The only range check is the array's own. Indices outside 0..3 throw
            // IndexOutOfRangeException.
            matrixData[i, j] = value;
        }

        // Gets a matrix element.
        public double GetElementValue(int i, int j)
        {
            return (matrixData[i, j]);
        }

        // Inverses the matrix.
        public void Inverse()
        {
            int i, j;
            ModelMatrix res = new ModelMatrix();

            // res already starts as identity from its constructor, so these lines restate the
            // fixed bottom row.
            res.matrixData[3, 0] = 0;
            res.matrixData[3, 1] = 0;
            res.matrixData[3, 2] = 0;
            res.matrixData[3, 3] = 1;

            for (i = 0; i < 3; i++)
            {
                for (j = 0; j < 3; j++)
                {
                    // Transposing the upper 3x3 inverts it only when it is orthonormal. Any scale
                    // or shear there gives a wrong inverse.
                    res.matrixData[i, j] = matrixData[j, i];
                }
            }

            for (i = 0; i < 3; i++)
            {
                    // The new translation is minus the transposed rotation times the old
                    // translation. Example: identity rotation with translation (5,0,0) yields
                    // (-5,0,0).
                    res.matrixData[i, 3] = -(res.matrixData[i, 0] 
                                      * matrixData[0, 3]
                                      + res.matrixData[i, 1] 
                                      * matrixData[1, 3]
                                      + res.matrixData[i, 2] 
                                      * matrixData[2, 3]);
            }

            // Copying back happens last because the loop above still reads the original column 3.
            // Overwriting matrixData earlier would corrupt those reads. scale is left untouched.
            for (i = 0; i < 4; i++)
            {
                for (j = 0; j < 4; j++)
                {
                    matrixData[i, j] = res.matrixData[i, j];
                }
            }
        }

        // The matrix.
        public double[,] matrixData = new double[4, 4];
        /// <summary>
        /// Per-axis scale, set to 1 by SetToIdentity, copied by the copy constructor and taken from
        /// the right operand by operator *.
        /// </summary>
        public double[] scale = new double[3];

    }
}
