/*
 * Builds WPF mesh geometry for a printer's working volume from the margins that PrinterConfig
 * reports. DrawBoundBox appends a box with four walls and a lid to a given MeshGeometry3D, and
 * leaves the bottom at Z = 0 open. DrawMarginBox appends a flat rectangular outline for one
 * extruder's X/Y margins and hands each of its four thin strips to DrawVerticalMarginLine or
 * DrawHorizontalMarginLine. Every method only appends, giving each triangle three new positions
 * that it shares with no other triangle. Each new index is the TriangleIndices count at the moment
 * it is added, so the numbering holds only while the mesh has exactly one index per position, as
 * in an empty mesh or one built the same way.
 */
using System;
using System.Linq;
using System.Windows.Media.Media3D;
using static Axon.AxonDataTypes;

namespace Axon
{
    class MeshGeometryCreator
    {
        /// <summary>
        /// Reads the extents with Extruder.None and adds five faces of six positions each, two
        /// triangles per face. Starting from an empty mesh, this gives 30 positions and indices 0
        /// to 29.
        /// </summary>
        internal static void DrawBoundBox(PrinterConfig printerConfig, MeshGeometry3D boundBoxMesh)
        {
            // The floor is fixed at 0 rather than read from the config, so the box always starts
            // at the origin plane in Z.
            const float ZminPos = 0;
            float ZmaxPos = PrinterConfig.Margin(printerConfig, Extruder.None, PrinterConfig.Margins.Zmax);
            float XminPos = PrinterConfig.Margin(printerConfig,Extruder.None,PrinterConfig.Margins.Xmin);
            float XmaxPos = PrinterConfig.Margin(printerConfig, Extruder.None, PrinterConfig.Margins.Xmax);
            float YminPos = PrinterConfig.Margin(printerConfig, Extruder.None, PrinterConfig.Margins.Ymin);
            float YmaxPos = PrinterConfig.Margin(printerConfig, Extruder.None, PrinterConfig.Margins.Ymax);

            // The wall in the Ymin plane. Its corners run from (Xmin, Ymin, 0) to (Xmax, Ymin, 0)
            // to (Xmax, Ymin, Zmax), a winding whose normal points toward -Y, outward, when Xmax >
            // Xmin and Zmax > 0.
            boundBoxMesh.Positions.Add(new Point3D(XminPos, YminPos, ZminPos));
            boundBoxMesh.Positions.Add(new Point3D(XmaxPos, YminPos, ZminPos));
            boundBoxMesh.Positions.Add(new Point3D(XmaxPos, YminPos, ZmaxPos));
            boundBoxMesh.Positions.Add(new Point3D(XmaxPos, YminPos, ZmaxPos));
            boundBoxMesh.Positions.Add(new Point3D(XminPos, YminPos, ZmaxPos));
            boundBoxMesh.Positions.Add(new Point3D(XminPos, YminPos, ZminPos));
            // Each index equals the count before it is added, so on an empty mesh this face gets 0
            // to 5, matching the six positions just added. A position added without an index would
            // shift every later triangle.
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);

            // The Xmax wall. It starts at the Ymin wall's far bottom corner, so the four walls go
            // around the perimeter in one direction and all face outward, with this one toward +X.
            boundBoxMesh.Positions.Add(new Point3D(XmaxPos, YminPos, ZminPos));
            boundBoxMesh.Positions.Add(new Point3D(XmaxPos, YmaxPos, ZminPos));
            boundBoxMesh.Positions.Add(new Point3D(XmaxPos, YmaxPos, ZmaxPos));
            boundBoxMesh.Positions.Add(new Point3D(XmaxPos, YmaxPos, ZmaxPos));
            boundBoxMesh.Positions.Add(new Point3D(XmaxPos, YminPos, ZmaxPos));
            boundBoxMesh.Positions.Add(new Point3D(XmaxPos, YminPos, ZminPos));
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);

            // The Ymax wall, which continues the same walk around the perimeter from (Xmax, Ymax,
            // 0).
            boundBoxMesh.Positions.Add(new Point3D(XmaxPos, YmaxPos, ZminPos));
            boundBoxMesh.Positions.Add(new Point3D(XminPos, YmaxPos, ZminPos));
            boundBoxMesh.Positions.Add(new Point3D(XminPos, YmaxPos, ZmaxPos));
            boundBoxMesh.Positions.Add(new Point3D(XminPos, YmaxPos, ZmaxPos));
            boundBoxMesh.Positions.Add(new Point3D(XmaxPos, YmaxPos, ZmaxPos));
            boundBoxMesh.Positions.Add(new Point3D(XmaxPos, YmaxPos, ZminPos));
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);

            // The Xmin wall, which ends back at (Xmin, Ymin) and closes the ring of walls. No face
            // is added in the Z = 0 plane.
            boundBoxMesh.Positions.Add(new Point3D(XminPos, YmaxPos, ZminPos));
            boundBoxMesh.Positions.Add(new Point3D(XminPos, YminPos, ZminPos));
            boundBoxMesh.Positions.Add(new Point3D(XminPos, YminPos, ZmaxPos));
            boundBoxMesh.Positions.Add(new Point3D(XminPos, YminPos, ZmaxPos));
            boundBoxMesh.Positions.Add(new Point3D(XminPos, YmaxPos, ZmaxPos));
            boundBoxMesh.Positions.Add(new Point3D(XminPos, YmaxPos, ZminPos));
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);

            // The top face lies in the plane at the Zmax height. Its two triangles share the
            // (Xmin, Ymin) and (Xmax, Ymax) corners, which are added twice.
            boundBoxMesh.Positions.Add(new Point3D(XminPos, YminPos, ZmaxPos));
            boundBoxMesh.Positions.Add(new Point3D(XmaxPos, YminPos, ZmaxPos));
            boundBoxMesh.Positions.Add(new Point3D(XmaxPos, YmaxPos, ZmaxPos));
            boundBoxMesh.Positions.Add(new Point3D(XminPos, YminPos, ZmaxPos));
            boundBoxMesh.Positions.Add(new Point3D(XmaxPos, YmaxPos, ZmaxPos));
            boundBoxMesh.Positions.Add(new Point3D(XminPos, YmaxPos, ZmaxPos));
            // On an empty mesh these are indices 24 to 29. The lid's corners run counterclockwise
            // seen from +Z, which WPF treats as the front face, so the lid faces up.
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);
            boundBoxMesh.TriangleIndices.Add(boundBoxMesh.TriangleIndices.Count);
        }

        /// <summary>
        /// Unlike DrawBoundBox, this uses the given extruder's margins, so different extruders can
        /// give different outlines. Z is not read because the strips are drawn flat at a fixed
        /// height.
        /// </summary>
        internal static void DrawMarginBox(PrinterConfig printerConfig, Extruder extruder, MeshGeometry3D marginMeshGeometry3D)
        {
            float XminPos = PrinterConfig.Margin(printerConfig, extruder, PrinterConfig.Margins.Xmin);
            float XmaxPos = PrinterConfig.Margin(printerConfig, extruder, PrinterConfig.Margins.Xmax);
            float YminPos = PrinterConfig.Margin(printerConfig, extruder, PrinterConfig.Margins.Ymin);
            float YmaxPos = PrinterConfig.Margin(printerConfig, extruder, PrinterConfig.Margins.Ymax);

            // Each strip extends half a line width past its end coordinates, so the four strips
            // overlap at the corners and the outline has no gaps there.
            DrawVerticalMarginLine(marginMeshGeometry3D, XminPos, YminPos, YmaxPos);
            DrawVerticalMarginLine(marginMeshGeometry3D, XmaxPos, YminPos, YmaxPos);
            DrawHorizontalMarginLine(marginMeshGeometry3D, XminPos, XmaxPos, YminPos);
            DrawHorizontalMarginLine(marginMeshGeometry3D, XminPos, XmaxPos, YmaxPos);
        }

        /// <summary>
        /// Adds one flat strip that runs along Y at x. For example, x = 10, yMin = 0 and yMax = 200
        /// give a rectangle from 9.5 to 10.5 in X and from -0.5 to 200.5 in Y, at Z = 0.5.
        /// </summary>
        private static void DrawVerticalMarginLine(MeshGeometry3D lineMeshGeometry3D, double x, double yMin, double yMax)
        { 
            // This is the half-width: the strip spans x ± 0.5, so it is 1.0 wide in total.
            const float LineWidth = 0.5f;
            const double HeightZ = 0.5;
            // Both triangles start at (x - w, yMin - w) and run counterclockwise seen from +Z, so
            // the strip faces up.
            lineMeshGeometry3D.Positions.Add(new Point3D(x - LineWidth, yMin - LineWidth, HeightZ));
            lineMeshGeometry3D.Positions.Add(new Point3D(x + LineWidth, yMin - LineWidth, HeightZ));
            lineMeshGeometry3D.Positions.Add(new Point3D(x + LineWidth, yMax + LineWidth, HeightZ));
            lineMeshGeometry3D.Positions.Add(new Point3D(x - LineWidth, yMin - LineWidth, HeightZ));
            lineMeshGeometry3D.Positions.Add(new Point3D(x + LineWidth, yMax + LineWidth, HeightZ));
            lineMeshGeometry3D.Positions.Add(new Point3D(x - LineWidth, yMax + LineWidth, HeightZ));
            lineMeshGeometry3D.TriangleIndices.Add(lineMeshGeometry3D.TriangleIndices.Count);
            lineMeshGeometry3D.TriangleIndices.Add(lineMeshGeometry3D.TriangleIndices.Count);
            lineMeshGeometry3D.TriangleIndices.Add(lineMeshGeometry3D.TriangleIndices.Count);
            lineMeshGeometry3D.TriangleIndices.Add(lineMeshGeometry3D.TriangleIndices.Count);
            lineMeshGeometry3D.TriangleIndices.Add(lineMeshGeometry3D.TriangleIndices.Count);
            lineMeshGeometry3D.TriangleIndices.Add(lineMeshGeometry3D.TriangleIndices.Count);
        }

        /// <summary>
        /// Adds the matching strip that runs along X at y. It spans xMin - 0.5 to xMax + 0.5 and y
        /// ± 0.5, at Z = 0.5.
        /// </summary>
        private static void DrawHorizontalMarginLine(MeshGeometry3D lineMeshGeometry3D, double xMin, double xMax, double y)
        { 
            const float LineWidth = 0.5f;
            const double HeightZ = 0.5;
            // The corners come in a different order than in the vertical strip. Both triangles
            // still start at (xMin - w, y - w) and run counterclockwise seen from +Z, so this
            // strip also faces up.
            lineMeshGeometry3D.Positions.Add(new Point3D(xMin - LineWidth, y - LineWidth, HeightZ));
            lineMeshGeometry3D.Positions.Add(new Point3D(xMax + LineWidth, y + LineWidth, HeightZ));
            lineMeshGeometry3D.Positions.Add(new Point3D(xMin - LineWidth, y + LineWidth, HeightZ));
            lineMeshGeometry3D.Positions.Add(new Point3D(xMin - LineWidth, y - LineWidth, HeightZ));
            lineMeshGeometry3D.Positions.Add(new Point3D(xMax + LineWidth, y - LineWidth, HeightZ));
            lineMeshGeometry3D.Positions.Add(new Point3D(xMax + LineWidth, y + LineWidth, HeightZ));

            // These six indices follow the same count-based numbering as the positions above,
            // which keeps them in step with the six positions just added.
            lineMeshGeometry3D.TriangleIndices.Add(lineMeshGeometry3D.TriangleIndices.Count);
            lineMeshGeometry3D.TriangleIndices.Add(lineMeshGeometry3D.TriangleIndices.Count);
            lineMeshGeometry3D.TriangleIndices.Add(lineMeshGeometry3D.TriangleIndices.Count);
            lineMeshGeometry3D.TriangleIndices.Add(lineMeshGeometry3D.TriangleIndices.Count);
            lineMeshGeometry3D.TriangleIndices.Add(lineMeshGeometry3D.TriangleIndices.Count);
            lineMeshGeometry3D.TriangleIndices.Add(lineMeshGeometry3D.TriangleIndices.Count);
        }
    }
}
