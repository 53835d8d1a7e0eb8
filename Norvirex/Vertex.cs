/*
 * Holds a three-float point or vector with its Euclidean length and componentwise subtraction,
 * which Triangle uses to build edge vectors for its normal.
 */
using System;

namespace Norvirex
{
    public struct Vertex
    {
        //3 floats
        public float x;
        public float y;
        public float z;

        public Vertex(float _x, float _y, float _z)
        {
            x = _x;
            y = _y;
            z = _z;
        }

        public float length()
        {
            return (float)Math.Sqrt(x * x + y * y + z * z);
        }

        /// <summary>
        /// Order matters: a - b points from b to a, for example (3,4,0) - (1,1,0) gives (2,3,0).
        /// </summary>
        public static Vertex operator -(Vertex lpt, Vertex rpt)
        {
            return new Vertex(lpt.x - rpt.x, lpt.y - rpt.y, lpt.z - rpt.z);
        }
    }
}
