using System;

namespace Norvirex
{
    /// A Triangle consists of 3 vertices, the normal of a triangle, and an attribute.  This class is meant to group these together, and perform actions like finding the normal of a triangle

    public struct Triangle
    {
        public Vertex[] Vertices;
        public Vertex normal;
        public UInt16 attribute;

         /// <summary>
         /// Copies every field into a new array so changes to the copy never reach t's vertices;
         /// t.Vertices must hold at least 3 entries.
         /// </summary>
         public Triangle (Triangle t)
        {
            //clone 
            Vertices = new Vertex[3];
            for (int i = 0; i < 3; i++)
            {
                Vertices[i].x = t.Vertices[i].x;
                Vertices[i].y = t.Vertices[i].y;
                Vertices[i].z = t.Vertices[i].z;
            }
            normal = new Vertex();
            normal.x = t.normal.x;
            normal.y = t.normal.y;
            normal.z = t.normal.z;
            attribute = t.attribute;
        }

        //find the normal of a triangle - useful for building new triangles
        public Vertex find_normal()
        {
            Vertex p, q;
            // Both edges start at corner 2, so the normal follows the winding order 0, 1, 2.
            p = Vertices[0] - Vertices[2];
            q = Vertices[1] - Vertices[2];
            Vertex xprod = cross(p,q);
            // A degenerate triangle gives norm 0, and the divisions below then yield NaN.
            float norm = xprod.length();
            //normalize now
            xprod.x = xprod.x / norm;
            xprod.y = xprod.y / norm;
            xprod.z = xprod.z / norm;

            return xprod;
        }

        private Vertex cross(Vertex p, Vertex q)
        {
            // Cross product, e.g. (1,0,0) x (0,1,0) gives (0,0,1).
            return new Vertex() { x = p.y * q.z - p.z * q.y, y = p.z * q.x - p.x * q.z, z = p.x * q.y - p.y * q.x };
        }


    }
}
