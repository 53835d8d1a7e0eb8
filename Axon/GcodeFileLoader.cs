/*
 * Loads a G-code file on a BackgroundWorker and turns its extruding moves into triangle meshes
 * grouped by layer and by extruder. GcodeFileReader.ReadGcodeFile is handed AddG1Point as a
 * callback. AddG1Point opens a new layer whenever an extruding point's Z changes and has
 * DrawLineSimple turn the segment from the previous point into six vertices and two triangles.
 * Progress goes through the worker as the reader's percentage rises. On completion the layer lists
 * and the reader's statistics go to the caller's handler. BeginLoadGcodeFile resets the per-load
 * fields before the worker starts reading and writing them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Media.Media3D;

namespace Axon
{
  internal class GcodeFileLoader
  {
    /// <summary>
    /// Half-width of a drawn track: each edge is offset this far to either side of the centre line,
    /// so a track is twice this wide.
    /// </summary>
    private const double LineWidth = 0.1;
    /// <summary>
    /// How far the lower vertices of a track sit below the move's Z.
    /// </summary>
    private const double LineDepth = 0.25;
    /// <summary>
    /// Highest percentage reported so far; progress is raised only when the reader's percent goes
    /// above it.
    /// </summary>
    private int lastLoadPercent;

    /// <summary>
    /// Z of the layer being filled; it is set to -1 at the start so that the first drawn segment
    /// opens a layer.
    /// </summary>
    private double loadGcodeCurrentLayer;
    /// <summary>
    /// An X of 9999 marks that no previous point exists yet, so the first point only sets the start
    /// of the next segment.
    /// </summary>
    private double GcodePreviousX;
    private double GcodePreviousY;

    /// <summary>
    /// One entry per layer, each an array indexed by extruder number; slots 1 to 3 hold that
    /// extruder's vertices and slot 0 stays null.
    /// </summary>
    private List<List<Point3D>[]> loadThreadGcodeLayersPositions;
    /// <summary>
    /// The newest layer's arrays, which DrawLineSimple appends to.
    /// </summary>
    private List<Point3D>[] loadThreadGcodeLayerPositions;
    /// <summary>
    /// Triangle indices kept in step with the vertex lists: each index points into the vertex list
    /// of the same layer and extruder.
    /// </summary>
    private List<List<int>[]> loadThreadGcodeLayersTriangleIndicies;
    private List<int>[] loadThreadGcodeLayerTriangleIndicies;

    /// <summary>
    /// Receives null lists when the reader threw an ApplicationException; otherwise it receives the
    /// layers built so far.
    /// </summary>
    public delegate void LoadGcodeFileCompletedEventHandler(List<List<Point3D>[]> loadThreadGcodeLayersPositions, List<List<int>[]> loadThreadGcodeLayersTriangleIndicies, GcodeStatistics readGcodeStatistics);
    private LoadGcodeFileCompletedEventHandler loadGcodeFileCompletedEventHandler = null;

    /// <summary>
    /// State is reset before the worker starts because AddG1Point reads it from the worker thread;
    /// the file path goes to the worker as its argument.
    /// </summary>
    internal void BeginLoadGcodeFile(string filePath, System.ComponentModel.ProgressChangedEventHandler progressChangedEventHandler, LoadGcodeFileCompletedEventHandler loadGcodeFileCompletedEventHandler)
    {
      this.loadGcodeFileCompletedEventHandler = loadGcodeFileCompletedEventHandler;

      lastLoadPercent = 0;

      loadGcodeCurrentLayer = -1;
      GcodePreviousX = 9999;
      GcodePreviousY = 9999;

      loadThreadGcodeLayersPositions = new List<List<Point3D>[]>();
      loadThreadGcodeLayersTriangleIndicies = new List<List<int>[]>();

      loadThreadBgWorker = new BackgroundWorker();
      loadThreadBgWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(LoadGcodeFileThreadProc);
      loadThreadBgWorker.WorkerReportsProgress = true;
      loadThreadBgWorker.ProgressChanged += progressChangedEventHandler;
      loadThreadBgWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(loadThreadBgWorker_RunWorkerCompleted);
      loadThreadBgWorker.RunWorkerAsync(filePath);
    }

    private BackgroundWorker loadThreadBgWorker = null;
    private GcodeStatistics solmelorFileGcodeStatistics = null;

    private void LoadGcodeFileThreadProc(object sender, DoWorkEventArgs stateInfo)
    {
      string gcodeFilePath = (string)stateInfo.Argument;

      // A missing file raises no error, so the completion handler gets empty layer lists.
      if (File.Exists(gcodeFilePath))
      {
        try
        {
          solmelorFileGcodeStatistics = GcodeFileReader.ReadGcodeFile(gcodeFilePath, AddG1Point);
        }
        catch (ApplicationException ex)
        {
          // The lists are nulled so the handler gets no partial model, and the rethrow puts the
          // exception into RunWorkerCompleted's Error; other exception types leave the lists that
          // were built so far.
          loadThreadGcodeLayersPositions = null;
          loadThreadGcodeLayersTriangleIndicies = null;

          throw ex;
        }
      }
    }

    /// <summary>
    /// Runs when the worker finishes, whether or not it failed; errors are only logged and the
    /// handler is still called.
    /// </summary>
    private void loadThreadBgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      if (e.Error != null)
        DiagsLog.WriteLine("Error loading Gcode file", e.Error);

      if (loadGcodeFileCompletedEventHandler != null)
        loadGcodeFileCompletedEventHandler(loadThreadGcodeLayersPositions, loadThreadGcodeLayersTriangleIndicies, solmelorFileGcodeStatistics);
    }

    private void AddG1Point(double pointX, double pointY, double pointZ, byte activeExtruder, byte percent)
    {
      // Moves on extruder 0 draw nothing but still update the previous point, so the next
      // extruding move starts where this one ended.
      if (activeExtruder != 0)
      {
        if (GcodePreviousX != 9999)
        {
          // Only an extruding point whose Z differs from the current layer opens a layer, so a Z
          // change on travel moves alone opens none. For example, with points (0,0,0.3) and then
          // (10,0,0.3) on extruder 1, the first only sets the previous point and the second opens
          // a layer at 0.3 and draws from 0 to 10.
          if (loadGcodeCurrentLayer != pointZ)
          {
            // Slot 0 is left null since extruder 0 never reaches here.
            loadThreadGcodeLayerPositions = new List<Point3D>[4];
            loadThreadGcodeLayerPositions[1] = new List<Point3D>();
            loadThreadGcodeLayerPositions[2] = new List<Point3D>();
            loadThreadGcodeLayerPositions[3] = new List<Point3D>();
            loadThreadGcodeLayersPositions.Add(loadThreadGcodeLayerPositions);
            
            loadThreadGcodeLayerTriangleIndicies = new List<int>[4];
            loadThreadGcodeLayerTriangleIndicies[1] = new List<int>();
            loadThreadGcodeLayerTriangleIndicies[2] = new List<int>();
            loadThreadGcodeLayerTriangleIndicies[3] = new List<int>();
            loadThreadGcodeLayersTriangleIndicies.Add(loadThreadGcodeLayerTriangleIndicies);

            loadGcodeCurrentLayer = pointZ;
          }

          DrawLineSimple(GcodePreviousX, GcodePreviousY, pointX, pointY, pointZ, activeExtruder);
        }
      }
      GcodePreviousX = pointX;
      GcodePreviousY = pointY;

      // ReportProgress hands the percentage to ProgressChanged on the thread that started the
      // worker; only rises are reported, so repeats of the same percent are skipped.
      if (loadThreadBgWorker != null && lastLoadPercent < percent)
      {
        lastLoadPercent = percent;
        loadThreadBgWorker.ReportProgress(percent);
      }
    }

    /// <summary>
    /// Turns a move into two vertices at z and four at z - LineDepth, offset by LineWidth to either
    /// side of the centre line.
    /// </summary>
    private void DrawLineSimple(double x1, double y1, double x2, double y2, double z, byte activeExtruder)
    {
      // A vertical segment divides by zero and Atan gives ±π/2, which still gives a horizontal
      // offset. A zero-length move draws nothing, as it would give NaN vertices.
      if (x2 == x1 && y2 == y1) return;
      double theta = Math.Atan((y2 - y1) / (x2 - x1));// atan(x) return in radians

      // With phi = π - theta, X works out to LineWidth·sin theta and Y to LineWidth·cos theta,
      // which is a perpendicular offset. For (0,0) to (10,0), theta is 0, X is 0 and Y is 0.1,
      // giving the corners (0,-0.1), (10,-0.1), (10,0.1) and (0,0.1).
      double phi = Math.PI - theta;

      double X = LineWidth * Math.Sin(phi);
      double Y = -LineWidth * Math.Cos(phi);

      double p2x = x1 + X, p2y = y1 - Y;
      double p3x = x2 + X, p3y = y2 - Y;
      double p4x = x2 - X, p4y = y2 + Y;
      double p5x = x1 - X, p5y = y1 + Y;

      // Only p1 (far end, one side) and p2 (near end, other side) lie at z.
      Point3D p1 = new Point3D(p3x, p3y, z);
      Point3D p2 = new Point3D(p5x, p5y, z);

      Point3D p3 = new Point3D(p2x, p2y, z - LineDepth);
      Point3D p4 = new Point3D(p3x, p3y, z - LineDepth);

      Point3D p5 = new Point3D(p4x, p4y, z - LineDepth);
      Point3D p6 = new Point3D(p5x, p5y, z - LineDepth);

      // Indices are added before the vertices, so Count is the index that p1 will get; the
      // triangles are (p3,p4,p2) and (p6,p1,p5). Atan gives the same theta for a segment and its
      // reverse, so for leftward moves the first two indices of each triangle are swapped, which
      // reverses the winding; a vertical move takes the rightward branch.
      if (x2 - x1 >= 0)
      {
        loadThreadGcodeLayerTriangleIndicies[activeExtruder].Add(loadThreadGcodeLayerPositions[activeExtruder].Count + 2);
        loadThreadGcodeLayerTriangleIndicies[activeExtruder].Add(loadThreadGcodeLayerPositions[activeExtruder].Count + 3);
        loadThreadGcodeLayerTriangleIndicies[activeExtruder].Add(loadThreadGcodeLayerPositions[activeExtruder].Count + 1);
        loadThreadGcodeLayerTriangleIndicies[activeExtruder].Add(loadThreadGcodeLayerPositions[activeExtruder].Count + 5);
        loadThreadGcodeLayerTriangleIndicies[activeExtruder].Add(loadThreadGcodeLayerPositions[activeExtruder].Count + 0);
        loadThreadGcodeLayerTriangleIndicies[activeExtruder].Add(loadThreadGcodeLayerPositions[activeExtruder].Count + 4);
      }
      else
      {
        loadThreadGcodeLayerTriangleIndicies[activeExtruder].Add(loadThreadGcodeLayerPositions[activeExtruder].Count + 3);
        loadThreadGcodeLayerTriangleIndicies[activeExtruder].Add(loadThreadGcodeLayerPositions[activeExtruder].Count + 2);
        loadThreadGcodeLayerTriangleIndicies[activeExtruder].Add(loadThreadGcodeLayerPositions[activeExtruder].Count + 1);
        loadThreadGcodeLayerTriangleIndicies[activeExtruder].Add(loadThreadGcodeLayerPositions[activeExtruder].Count + 0);
        loadThreadGcodeLayerTriangleIndicies[activeExtruder].Add(loadThreadGcodeLayerPositions[activeExtruder].Count + 5);
        loadThreadGcodeLayerTriangleIndicies[activeExtruder].Add(loadThreadGcodeLayerPositions[activeExtruder].Count + 4);
      }

      loadThreadGcodeLayerPositions[activeExtruder].Add(p1);
      loadThreadGcodeLayerPositions[activeExtruder].Add(p2);
      loadThreadGcodeLayerPositions[activeExtruder].Add(p3);
      loadThreadGcodeLayerPositions[activeExtruder].Add(p4);
      loadThreadGcodeLayerPositions[activeExtruder].Add(p5);
      loadThreadGcodeLayerPositions[activeExtruder].Add(p6);
    }
  }
}
