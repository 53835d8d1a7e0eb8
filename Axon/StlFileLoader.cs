using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media.Media3D;

namespace Axon
{
    /// <summary>
    /// Loads an STL file on a BackgroundWorker, reports progress and hands the collected vertex
    /// list to a completion callback. Each call runs on its own copy of the fields, so a load begun
    /// before the previous one ends keeps its own mesh, progress and callback.
    /// </summary>
    class StlFileLoader
    {
        public delegate void LoadStlFileCompletedEventHandler(List<Point3D> loadThreadStlMeshPositions);

        private LoadStlFileCompletedEventHandler loadStlFileCompletedEventHandler = null;

        private BackgroundWorker loadThreadBgWorker = null;
        private int lastLoadPercent;
        private List<Point3D> loadThreadStlMeshPositions;


        internal void BeginLoadStlFile(string filePath, ProgressChangedEventHandler progressChangedEventHandler,
            LoadStlFileCompletedEventHandler loadStlFileCompletedEventHandler)
        {
            this.loadStlFileCompletedEventHandler = loadStlFileCompletedEventHandler;

            // Reset so that every load reports progress again from the start.
            lastLoadPercent = 0;

            loadThreadBgWorker = new BackgroundWorker();
            StlFileLoader load = (StlFileLoader)MemberwiseClone();
            loadThreadBgWorker.DoWork += new DoWorkEventHandler(load.LoadStlFileThreadProc);
            loadThreadBgWorker.WorkerReportsProgress = true;
            loadThreadBgWorker.ProgressChanged += progressChangedEventHandler;
            loadThreadBgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(load.loadThreadBgWorker_RunWorkerCompleted);
            loadThreadBgWorker.RunWorkerAsync(filePath); // String file path is the argument to the background thread.
        }


        /// <summary>
        /// Tries ASCII first and falls back to binary only when the ASCII reader returns false.
        /// Both readers add into the same list.
        /// </summary>
        private void LoadStlFileThreadProc(Object sender, DoWorkEventArgs stateInfo) // Must return void.
        {
            loadThreadStlMeshPositions = new List<Point3D>();

            try
            {
                bool fileLoaded = StlFileReaderWriter.ReadAsciiStlFile((string)stateInfo.Argument,
                    new StlFileReaderWriter.AddVertexPointsDelegate(AddVertexPoints));

                if (!fileLoaded)
                {
                    fileLoaded = StlFileReaderWriter.ReadBinaryStlFile((string)stateInfo.Argument,
                        new StlFileReaderWriter.AddVertexPointsDelegate(AddVertexPoints));
                }
            }
            catch (Exception e)
            {
                // On any error, such as a vertex that fails to parse, the completion callback
                // receives null instead of a partial mesh.
                loadThreadStlMeshPositions = null;

                throw e;
            }
        }


        private void AddVertexPoints(double pointX, double pointY, double pointZ, byte percent)
        {
            loadThreadStlMeshPositions.Add(new Point3D(pointX, pointY, pointZ));

            // Reports only when the percent rises, so repeated values from many vertices do not
            // flood the UI thread with progress events.
            if (loadThreadBgWorker != null && lastLoadPercent < percent)
            {
                lastLoadPercent = percent;

                loadThreadBgWorker.ReportProgress(percent);
            }
        }


        private void loadThreadBgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Errors are logged only. The callback still runs, with null after an error.
            if (e.Error != null)
            {
                DiagsLog.WriteLine("Error loading STL file", e.Error);
            }

            if (loadStlFileCompletedEventHandler != null)
            {
                loadStlFileCompletedEventHandler(loadThreadStlMeshPositions);
            }
        }
    }
}
