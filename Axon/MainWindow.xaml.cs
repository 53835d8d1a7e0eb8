/*
 * Hosts a 3D print preparation view. An STL model is loaded into a WPF scene together with a
 * print-bed mesh and margin boxes, and the user can rotate, scale, drag and flatten the model and
 * turn the camera around it. A build (single or multi-material) turns the model into a gcode file,
 * and any gcode file is shown as per-layer, per-extruder meshes browsed with a slider. The model's
 * Transform3DGroup, with its alignZToBed and centreToBed translates, is the shared state: every
 * edit ends in UpdateObjectSizeAndPosition, which recomputes translatedMesh and
 * translatedMeshLimits, and CheckPrintMargins reads those limits. Draw order is kept by removing
 * models from myModel3DGroup and adding them back at the end. An .ini file on the command line
 * runs an unattended build that writes its result to a given path and then shuts the application
 * down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static Axon.AxonDataTypes;
using System.IO;
using System.Diagnostics.Contracts;
using System.Windows.Media.Media3D;
using Petzold.Media3D;
using System.Reflection;

namespace Axon
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Given to the About dialog together with AxonReleaseDate in MnuAbout_Click.
        /// </summary>
        public const string AxonVersion = "2.1.0";
        public const string AxonReleaseDate = "10 September 2012";
        /// <summary>
        /// Appended to the title set in XAML by the constructor; it currently adds a single space.
        /// </summary>
        public const string WindowTitleMessage = " ";

        /// <summary>
        /// Every key that AutomatedBuild reads from the .ini file is looked up under this section.
        /// </summary>
        const string BuildIniFileSection = "Axon Build";

        /// <summary>
        /// Millimetres per inch, 25.4; RdoScale_Checked scales the model by it for inch input and
        /// by its reciprocal for millimetre input.
        /// </summary>
        const float MmToInch = 25.40F;

        /// <summary>
        /// Z shift put on every gcode layer model by CreateLayerExtruderGeometryModel3D, so the
        /// drawn toolpaths sit one unit lower than their file coordinates.
        /// </summary>
        const float GcodeZOffset = -1;

        /// <summary>
        /// Set in the constructor so other code can reach the main window without holding a
        /// reference.
        /// </summary>
        public static Window MainWindowInst { get; set; }

        /// <summary>
        /// Bed model that LoadBed rebuilds from the STL file chosen by printer type;
        /// AddBedVertexPoints fills its mesh.
        /// </summary>
        GeometryModel3D bedGeometryModel3D = null;
        /// <summary>
        /// Printer-wide margin box; CheckPrintMargins keeps it in the scene only while the model
        /// lies outside the printer-wide margins.
        /// </summary>
        GeometryModel3D boundBoxGeometryModel3D = null;
        /// <summary>
        /// Per-extruder margin boxes built by CreateBoundBox; CheckExtruderMargins adds one to the
        /// scene when the model leaves that extruder's margins.
        /// </summary>
        GeometryModel3D boundBoxE1GeometryModel3D = null;
        GeometryModel3D boundBoxE2GeometryModel3D = null;
        GeometryModel3D boundBoxE3GeometryModel3D = null;

        /// <summary>
        /// Untransformed mesh of the loaded STL; HitTestDown reads clicked triangle vertices from
        /// it by the hit's vertex indices.
        /// </summary>
        MeshGeometry3D objectMesh = null;
        /// <summary>
        /// Copy of the model's vertices with the whole current transform group applied, rebuilt on
        /// each UpdateObjectSizeAndPosition; SaveStlFile writes these points, so a saved file keeps
        /// every placement and rotation.
        /// </summary>
        MeshGeometry3D translatedMesh = null;
        /// <summary>
        /// The single-material model in the scene; its Transform is always a Transform3DGroup that
        /// holds the translates, scales and rotations added by the handlers below.
        /// </summary>
        GeometryModel3D objectGeometryModel3D = null;

        /// <summary>
        /// Axis-aligned bounds of translatedMesh, written by UpdateObjectSizeAndPosition and
        /// compared with the printer margins by CheckPrintMargins and CheckExtruderMargins.
        /// </summary>
        private struct TranslatedMeshLimits
        {
            public double MinZ;
            public double MaxZ;
            public double MinX;
            public double MaxX;
            public double MinY;
            public double MaxY;
        }

        TranslatedMeshLimits translatedMeshLimits;

        /// <summary>
        /// X/Y offsets that CentreObjectOnBed sets to centre the model on the origin; HitTestDown
        /// reuses it to move a clicked vertex to the origin.
        /// </summary>
        TranslateTransform3D centreToBedTranslateTransform3D;
        /// <summary>
        /// Its Z offset lifts the model so its lowest point is at 0, and a right-drag moves it in X
        /// and Y. Handlers remove it before appending a rotation or scale and
        /// UpdateObjectSizeAndPosition appends it again, so after an edit it comes last and applies
        /// after them.
        /// </summary>
        TranslateTransform3D alignZToBedTranslateTransform3D;
        /// <summary>
        /// Unit conversion scale, reset to 1 on each STL open; RdoScale_Checked inserts it at index
        /// 0 so it applies to the raw mesh before every other transform.
        /// </summary>
        ScaleTransform3D inchUnitsScaleTransform = new ScaleTransform3D(MmToInch, MmToInch, MmToInch);

        /// <summary>
        /// Read cursor into translatedMesh.Positions for GetVertexPoints; SaveStlFile sets it to 0
        /// before each write.
        /// </summary>
        int saveStlFileCurrentlyReadPosition;

        /// <summary>
        /// Path of the loaded single STL, null when there is none. A right press only starts a drag
        /// while it is set, and a path containing "(rebuilt)" is not recentred on open.
        /// </summary>
        string stlFilePath = null;
        /// <summary>
        /// Gcode file of the last build; BtnGcodeSaveAs copies it to the chosen path, and it is
        /// deleted on exit and in some cases when the gcode view is closed.
        /// </summary>
        string exportedSolmelorFilePath = null;
        /// <summary>
        /// Output path from the .ini file; while it is set, builds show no dialogs, move their
        /// result to it and then shut the application down.
        /// </summary>
        string automatedBuildFilePath = null;

        /// <summary>
        /// Kept so a running build can be killed on cancel or when the window closes.
        /// </summary>
        private SkeinforgeGcodeBuild skeinforgeGcodeBuild = null;
        /// <summary>
        /// One array per gcode layer, with entries 1 to 3 holding that extruder's model or null
        /// when it has no moves; the whole list is null when no gcode is loaded, which many
        /// handlers test.
        /// </summary>
        List<GeometryModel3D[]> gcodeLayers;
        /// <summary>
        /// Highest layer index the slider handler has shown; set to -1 on load so the first slider
        /// change adds every layer from 0.
        /// </summary>
        int gcodeLastLayerSlider;

        /// <summary>
        /// Combined and per-material models of a multi-material build. The combined model is never
        /// added to the scene; its bounds and lift are used for placement and the build.
        /// </summary>
        GeometryModel3D multiCombinedGeometryModel3D = null;
        GeometryModel3D multiMaterial1GeometryModel3D = null;
        GeometryModel3D multiMaterial2GeometryModel3D = null;
        /// <summary>
        /// Z lift that AlignObjectToBed gave the combined model; the two material models are given
        /// the same lift so their heights stay matched.
        /// </summary>
        double multiCombinedZoffset = 0;

        /// <summary>
        /// Profile set by the build settings dialog or, for an unattended build, the first gallery
        /// item with the .ini values written into it.
        /// </summary>
        BuildStyleProfile selectedBuildStyleProfile = null;
        /// <summary>
        /// True while a freshly built gcode file has not been saved; CloseGcodeModel asks before
        /// discarding it.
        /// </summary>
        bool warnSaveBuildFile = false;

        /// <summary>
        /// Modal progress dialog of the current interactive build; build callbacks reach it only
        /// through the dispatcher.
        /// </summary>
        DlgBuildProgress dlgBuildProgress = null;

        /// <summary>
        /// Loaded once at startup and edited in place by the setup dialog; supplies margins,
        /// extruder count and material profiles.
        /// </summary>
        PrinterConfig printerConfig;

        /// <summary>
        /// Last accepted text of the scale and rotation boxes; the LostKeyboardFocus validators put
        /// it back when new text is rejected.
        /// </summary>
        string previousScalePC;
        string previousRotateX;
        string previousRotateY;
        string previousRotateZ;

        // mouse drags
        bool leftMouseDown;
        /// <summary>
        /// Set by every mouse move and cleared on a left press, so a left release with no move in
        /// between counts as a click and triggers a hit test.
        /// </summary>
        Boolean mouseDrag;
        bool rightMouseDown;
        /// <summary>
        /// Last mouse position with the viewport centre as origin and Y pointing up; camera
        /// rotation uses the move from it.
        /// </summary>
        Point mouseMoveLastPosition;
        /// <summary>
        /// Drag-plane point under the cursor and the translate offsets at the moment a right drag
        /// began; each move adds the cursor's displacement to these start values.
        /// </summary>
        Point3D pointOriginal;
        TranslateTransform3D transOriginal;
        /// <summary>
        /// Camera state saved on a right press, because the drag switches to the top view, and put
        /// back on release.
        /// </summary>
        Transform3D dragOriginalCameraTransform;
        Point3D dragOriginalCameraPosition;

        #region Constructors / loaders

        //
        // CONSTRUCTORS
        //
        public MainWindow()
        {
            InitializeComponent();
            // Published before any loaded handler runs.
            MainWindowInst = this;
            Title += WindowTitleMessage;
        }

        /// <summary>
        /// Window placement is restored here, after the base handler, from the value
        /// RibbonWindow_Closing saves.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // restore window size and position
            WindowPlacement.SetPlacement(this, Axon.Properties.Settings.Default.MainWindowPlacement);
        }

        /// <summary>
        /// Loads profiles, the printer configuration, the bed and the margin boxes. A bed failure
        /// is reported on its own so the default view is still set; any other ApplicationException
        /// skips the rest of that block, while the text box setup below always runs.
        /// </summary>
        private void RibbonWindow_Loaded(object sender, RoutedEventArgs e)
        {
            DiagsLog.WriteLine("Loaded");

            try
            {
                // Initialise profiles
                ProfileManager.InitialiseProfiles();
                // The gallery lists build style profiles; ShowBuildSettingsDialog later casts
                // ItemsSource back to List<BuildStyleProfile>.
                GalCatProfile.ItemsSource = ProfileManager.LoadBuildStyleProfiles();

                // Create printer configuration
                printerConfig = PrinterConfig.Load();
                // ShowPrinterConfigDialog sets this DataContext to null and back to the same
                // object so the grid re-reads values edited in place.
                GrdPrinterConfig.DataContext = printerConfig;

                // load the selected printer's bed
                try
                {
                    // LoadBed and CreateBoundBox both read printerConfig, so they must follow its
                    // load; at startup no model exists, so CheckPrintMargins returns without doing
                    // anything.
                    LoadBed();
                    CreateBoundBox();
                    CheckPrintMargins();
                }
                catch (ApplicationException ex)
                {
                    new DlgMessage(this, "Error loading print bed data: " + ex.Message).ShowDialog();
                    DiagsLog.WriteLine("Error loading printbed data", ex);
                }

                // Starts the camera in the top view at Z 900 with an identity rotation.
                ViewDefault();
            }
            catch (ApplicationException ex)
            {
                new DlgMessage(this,"Error initialising: " + ex.Message).ShowDialog();
                DiagsLog.WriteLine("Error initialising", ex);
            }

                // auto set scroll bar to content width
                TxtRotateX.Command = ApplicationCommands.Close;
                TxtRotateX.Command = null;
                TxtRotateY.Command = ApplicationCommands.Close;
                TxtRotateY.Command = null;
                TxtRotateZ.Command = ApplicationCommands.Close;
                TxtRotateZ.Command = null;
                TxtScalePC.Command = ApplicationCommands.Close;
                TxtScalePC.Command = null;

                // Seeds the last-accepted values so the first invalid entry can be put back to the
                // initial text.
                previousScalePC = TxtScalePC.Text;
                previousRotateX = TxtRotateX.Text;
                previousRotateY = TxtRotateY.Text;
                previousRotateZ = TxtRotateZ.Text;

                // add text selection handlers
                EventManager.RegisterClassHandler(typeof(System.Windows.Controls.Ribbon.RibbonTextBox), System.Windows.Controls.Ribbon.RibbonTextBox.MouseUpEvent, new RoutedEventHandler(TextBox_GotFocus));
        }

        /// <summary>
        /// Runs after first render. FirstRunCheck is queued on the dispatcher so its dialogs open
        /// after this handler, and the command line is then read once.
        /// </summary>
        private void RibbonWindow_ContentRendered(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(FirstRunCheck));

            // Only the default install folder on the system drive is checked; a missing
            // interpreter is reported but nothing is blocked.
            if (!File.Exists(Environment.GetEnvironmentVariable("SYSTEMDRIVE") + @"\Python27\python.exe"))
                new DlgMessage(this, "Python does not appear to be installed in the default location: \n\n\t" + Environment.GetEnvironmentVariable("SYSTEMDRIVE") + @"\Python27\" + " \n\nThis will prevent generation of printer build files.").ShowDialog();

            // Check the command line and open file if necessary
            string[] commandLineArgs = Environment.GetCommandLineArgs();
            // Only the first argument after the executable is used, chosen by extension; the .stl
            // and .solmelor tests ignore case, the .ini test does not.
            if (commandLineArgs.Length > 1)
            {
                if (commandLineArgs[1].EndsWith(".stl", StringComparison.OrdinalIgnoreCase))
                    OpenStlFile(commandLineArgs[1]);
                else if (commandLineArgs[1].EndsWith(".solmelor", StringComparison.OrdinalIgnoreCase))
                    OpenGcodeFile(commandLineArgs[1]);
                else if (commandLineArgs[1].EndsWith(".ini"))
                {
                    try
                    {
                        // AutomatedBuild throws ApplicationException for any invalid setting; it
                        // is only logged, and the window stays open without a build.
                        AutomatedBuild(commandLineArgs[1]);
                    }
                    catch (ApplicationException ex)
                    {
                        DiagsLog.WriteLine(ex.Message);
                    }
                }
            }
        }
        #endregion

        // load the currently selected printer profile's print bed
        private void LoadBed()
        {
            // Removes the previous bed so reloading after a printer change does not leave two beds
            // in the scene.
            if (bedGeometryModel3D != null)
            {
                myModel3DGroup.Children.Remove(bedGeometryModel3D);
            }

            // The empty mesh must be attached to bedGeometryModel3D before reading, because
            // AddBedVertexPoints reaches it through bedGeometryModel3D.Geometry.
            MeshGeometry3D bedMesh = new MeshGeometry3D();

            SolidColorBrush bedBrush = new SolidColorBrush(Brushes.LightGray.Color);
            bedBrush.Opacity = 0.4;

            DiffuseMaterial bedMaterial = new DiffuseMaterial(bedBrush);
            bedGeometryModel3D = new GeometryModel3D(bedMesh, bedMaterial);

            Transform3DGroup transform3DGroup = new Transform3DGroup();

            // Bed STL files are looked up beside the executing assembly; cutting the path at its
            // last backslash gives that folder.
            string executableLocation = Assembly.GetExecutingAssembly().Location;
            executableLocation = executableLocation.Remove(executableLocation.LastIndexOf(@"\"));

            string bedFilePath = String.Empty;
            // Both RapMan types share one bed file; a printer type not listed here leaves the path
            // empty.
            if (printerConfig.PrinterType == PrinterType.RapMan30)
                bedFilePath = executableLocation + @"\BedRapMan.stl";
            else if (printerConfig.PrinterType == PrinterType.RapMan31)
                bedFilePath = executableLocation + @"\BedRapMan.stl";
            else if (printerConfig.PrinterType == PrinterType.SOLMELOR3000BedV1)
                bedFilePath = executableLocation + @"\BedSOLMELOR3000V1.stl";
            else if (printerConfig.PrinterType == PrinterType.SOLMELOR3000BedV2)
                bedFilePath = executableLocation + @"\BedSOLMELOR3000V2.stl";

            try
            {
                // Each vertex read is passed to AddBedVertexPoints; any exception is wrapped in an
                // ApplicationException naming the file, which the callers catch and show.
                StlFileReaderWriter.ReadBinaryStlFile(bedFilePath, new StlFileReaderWriter.AddVertexPointsDelegate(AddBedVertexPoints));
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error opening bed STL file: \r\n" + bedFilePath, ex);
            }

            // The bed enters the scene only after a successful read.
            myModel3DGroup.Children.Add(bedGeometryModel3D);

            // Later children of a Model3DGroup are drawn later, which lets translucent models
            // blend over what is already drawn; with gcode loaded the translucent STL model is
            // moved after the new bed.
            if (gcodeLayers != null)
            {
                // move object to front
                if (myModel3DGroup.Children.Contains(objectGeometryModel3D))
                {
                    myModel3DGroup.Children.Remove(objectGeometryModel3D);
                    myModel3DGroup.Children.Add(objectGeometryModel3D);
                }
            }
        }

        /// <summary>
        /// Does nothing without a loaded model. It runs the three extruder checks, then compares
        /// translatedMeshLimits from the last UpdateObjectSizeAndPosition with the printer-wide
        /// margins; that check includes a maximum Z but no minimum Z.
        /// </summary>
        private void CheckPrintMargins()
        {
            if (objectGeometryModel3D != null)
            {
                // Check if extruder margins have been exceeded
                CheckExtruderMargins(boundBoxE1GeometryModel3D, printerConfig, Extruder.E1);
                CheckExtruderMargins(boundBoxE2GeometryModel3D, printerConfig, Extruder.E2);
                CheckExtruderMargins(boundBoxE3GeometryModel3D, printerConfig, Extruder.E3);

                // Check if printbed margins have been exceeded
                if (translatedMeshLimits.MinX < PrinterConfig.Margin(printerConfig,Extruder.None,PrinterConfig.Margins.Xmin) ||
                    translatedMeshLimits.MaxX > PrinterConfig.Margin(printerConfig,Extruder.None,PrinterConfig.Margins.Xmax) ||
                    translatedMeshLimits.MinY < PrinterConfig.Margin(printerConfig,Extruder.None,PrinterConfig.Margins.Ymin) ||
                    translatedMeshLimits.MaxY > PrinterConfig.Margin(printerConfig,Extruder.None,PrinterConfig.Margins.Ymax) ||
                    translatedMeshLimits.MaxZ > PrinterConfig.Margin(printerConfig,Extruder.None,PrinterConfig.Margins.Zmax))
                {
                    if (!myModel3DGroup.Children.Contains(boundBoxGeometryModel3D))
                        myModel3DGroup.Children.Add(boundBoxGeometryModel3D);
                }
                else if (myModel3DGroup.Children.Contains(boundBoxGeometryModel3D))
                    myModel3DGroup.Children.Remove(boundBoxGeometryModel3D);

                // Move bound box and margins to front of model
                if (myModel3DGroup.Children.Contains(boundBoxGeometryModel3D))
                {
                    myModel3DGroup.Children.Remove(boundBoxGeometryModel3D);
                    myModel3DGroup.Children.Add(boundBoxGeometryModel3D);
                }
            }
        }

        /// <summary>
        /// The printerConfig parameter hides the field of the same name; callers pass the field.
        /// Only X and Y limits are checked. CheckBounds reads the material labels set here, so
        /// their visibility is also what the build settings dialog receives.
        /// </summary>
        private void CheckExtruderMargins(GeometryModel3D boundBoxGeometryModel3D, PrinterConfig printerConfig, Extruder extruder)
        {
            if (translatedMeshLimits.MinX < PrinterConfig.Margin(printerConfig, extruder, PrinterConfig.Margins.Xmin) ||
                    translatedMeshLimits.MaxX > PrinterConfig.Margin(printerConfig, extruder, PrinterConfig.Margins.Xmax) ||
                    translatedMeshLimits.MinY < PrinterConfig.Margin(printerConfig, extruder, PrinterConfig.Margins.Ymin) ||
                    translatedMeshLimits.MaxY > PrinterConfig.Margin(printerConfig, extruder, PrinterConfig.Margins.Ymax))
            {
                // Boxes are added only once; while a box is in the scene a further out-of-bounds
                // call changes nothing.
                if (!myModel3DGroup.Children.Contains(boundBoxGeometryModel3D))
                {
                    if (extruder == Extruder.E1)
                    {
                        LblE1Material.Visibility = System.Windows.Visibility.Collapsed;
                        LblE1OOB.Visibility = System.Windows.Visibility.Visible;
                        myModel3DGroup.Children.Add(boundBoxGeometryModel3D);
                    }
                    else if (extruder == Extruder.E2)
                    {
                        LblE2Material.Visibility = System.Windows.Visibility.Collapsed;
                        // The material label of E2 or E3 is collapsed whatever the extruder count,
                        // but the box and the out-of-bounds label appear only if the printer has
                        // that extruder.
                        if (printerConfig.NumExtruders >= 2)
                        {
                            LblE2OOB.Visibility = System.Windows.Visibility.Visible;
                            myModel3DGroup.Children.Add(boundBoxGeometryModel3D);
                        }
                    }
                    else if (extruder == Extruder.E3)
                    {
                        LblE3Material.Visibility = System.Windows.Visibility.Collapsed;
                        if (printerConfig.NumExtruders == 3)
                        {
                            LblE3OOB.Visibility = System.Windows.Visibility.Visible;
                            myModel3DGroup.Children.Add(boundBoxGeometryModel3D);
                        }
                    }
                }
            }
            else if (myModel3DGroup.Children.Contains(boundBoxGeometryModel3D))
            {
                // Labels are restored only when the box was in the scene, so for an extruder the
                // printer lacks the material label stays collapsed.
                myModel3DGroup.Children.Remove(boundBoxGeometryModel3D);
                if (extruder == Extruder.E1)
                {
                    LblE1Material.Visibility = System.Windows.Visibility.Visible;
                    LblE1OOB.Visibility = System.Windows.Visibility.Collapsed;
                }
                else if (extruder == Extruder.E2)
                {
                    LblE2Material.Visibility = System.Windows.Visibility.Visible;
                    LblE2OOB.Visibility = System.Windows.Visibility.Collapsed;
                }
                else if (extruder == Extruder.E3)
                {
                    LblE3Material.Visibility = System.Windows.Visibility.Visible;
                    LblE3OOB.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Rebuilds all four boxes from printerConfig, first removing old ones from the scene. New
        /// boxes are not added here; CheckPrintMargins adds them when the model crosses a margin.
        /// The E1, E2 and E3 colours match the gcode layer colours in
        /// CreateLayerExtruderGeometryModel3D.
        /// </summary>
        private void CreateBoundBox()
        {
            // Create overall print marging bound box
            if (myModel3DGroup.Children.Contains(boundBoxGeometryModel3D))
                myModel3DGroup.Children.Remove(boundBoxGeometryModel3D);

            MeshGeometry3D boundsMesh = new MeshGeometry3D();
            // MeshGeometryCreator fills the empty mesh from the printer margins; DrawMarginBox
            // does the same per extruder below.
            MeshGeometryCreator.DrawBoundBox(printerConfig, boundsMesh);

            // Note: Some Drivers will cull the back mesh if not specified which hides the box when looked at from inside
            SolidColorBrush boundsBrush = new SolidColorBrush(Brushes.Red.Color);
            boundsBrush.Opacity = 0.3;
            DiffuseMaterial boundsMaterial = new DiffuseMaterial(boundsBrush);
            boundBoxGeometryModel3D = new GeometryModel3D(boundsMesh, boundsMaterial);
            boundBoxGeometryModel3D.BackMaterial = boundsMaterial;

            // Create E1 print bound box
            if (myModel3DGroup.Children.Contains(boundBoxE1GeometryModel3D))
                myModel3DGroup.Children.Remove(boundBoxE1GeometryModel3D);

            boundsMesh = new MeshGeometry3D();
            MeshGeometryCreator.DrawMarginBox(printerConfig, Extruder.E1, boundsMesh);

            // Note: Some Drivers will cull the back mesh if not specified which hides the box when looked at from inside
            boundsBrush = new SolidColorBrush(Brushes.Blue.Color);
            boundsBrush.Opacity = 0.5;
            boundsMaterial = new DiffuseMaterial(boundsBrush);
            boundBoxE1GeometryModel3D = new GeometryModel3D(boundsMesh, boundsMaterial);
            boundBoxE1GeometryModel3D.BackMaterial = boundsMaterial;

            // Create E2 print bound box
            if (myModel3DGroup.Children.Contains(boundBoxE2GeometryModel3D))
                myModel3DGroup.Children.Remove(boundBoxE2GeometryModel3D);

            boundsMesh = new MeshGeometry3D();
            MeshGeometryCreator.DrawMarginBox(printerConfig, Extruder.E2, boundsMesh);

            // Note: Some Drivers will cull the back mesh if not specified which hides the box when looked at from inside
            boundsBrush = new SolidColorBrush(Brushes.Red.Color);
            boundsBrush.Opacity = 0.5;
            boundsMaterial = new DiffuseMaterial(boundsBrush);
            boundBoxE2GeometryModel3D = new GeometryModel3D(boundsMesh, boundsMaterial);
            boundBoxE2GeometryModel3D.BackMaterial = boundsMaterial;

            // Create E3 print bound box
            if (myModel3DGroup.Children.Contains(boundBoxE3GeometryModel3D))
                myModel3DGroup.Children.Remove(boundBoxE3GeometryModel3D);

            boundsMesh = new MeshGeometry3D();
            MeshGeometryCreator.DrawMarginBox(printerConfig, Extruder.E3, boundsMesh);

            // Note: Some Drivers will cull the back mesh if not specified which hides the box when looked at from inside
            boundsBrush = new SolidColorBrush(Brushes.Green.Color);
            boundsBrush.Opacity = 0.5;
            boundsMaterial = new DiffuseMaterial(boundsBrush);
            boundBoxE3GeometryModel3D = new GeometryModel3D(boundsMesh, boundsMaterial);
            boundBoxE3GeometryModel3D.BackMaterial = boundsMaterial;
        }

        #region Load / Save files
        /// <summary>
        /// Every vertex gets its own index, so each three consecutive points form one triangle and
        /// no vertex is shared; the percent argument is not used here.
        /// </summary>
        private void AddBedVertexPoints(double pointX, double pointY, double pointZ, byte percent)
        {
            MeshGeometry3D mesh = (MeshGeometry3D)bedGeometryModel3D.Geometry;
            mesh.TriangleIndices.Add(mesh.Positions.Count);
            mesh.Positions.Add(new Point3D(pointX, pointY, pointZ));
        }

        //
        // OPEN STL FILE
        //
        private void OpenStlFile(string filePath)
        {
            // CloseStlModel sets stlFilePath to null, so the new path must be stored after it.
            CloseStlModel();
            stlFilePath = filePath;

            progLoadSTL.Visibility = Visibility.Visible;
            txtSTLfilename.Text = Path.GetFileName(filePath);

            StlFileLoader stlFileLoader = new StlFileLoader();
            // Loading runs asynchronously; OpenStlFile_CompletedEventHandler builds the scene
            // model when it finishes.
            stlFileLoader.BeginLoadStlFile(filePath, OpenFile_ProgressChangedEventHandler, OpenStlFile_CompletedEventHandler);
        }

        private void OpenFile_ProgressChangedEventHandler(object sender, ProgressChangedEventArgs e)
        {
            // Shared with gcode loading. Progress is scaled to 90 percent so the bar reaches 100
            // only in a completion handler; 50 percent shows as 45.
            progLoadSTL.Value = e.ProgressPercentage * 0.9;
        }
 
        private void OpenStlFile_CompletedEventHandler(List<Point3D> loadThreadStlMeshPositions)
        {
            // A null list is how the loader reports a failed read; the previous model has already
            // been closed.
            if (loadThreadStlMeshPositions == null)
            {
                new DlgMessage(this, "Error loading STL file").ShowDialog();
                progLoadSTL.Visibility = Visibility.Hidden;
                return;
            }

            objectMesh = new MeshGeometry3D();
            // Indices 0 to n-1 make every three positions a separate triangle, as in the bed mesh.
            objectMesh.TriangleIndices = new Int32Collection(loadThreadStlMeshPositions.Count);
            for (int i = 0; i < loadThreadStlMeshPositions.Count; i++)
                objectMesh.TriangleIndices.Add(i);
            objectMesh.Positions = new Point3DCollection(loadThreadStlMeshPositions);

            SolidColorBrush objectBrush = new SolidColorBrush(Brushes.Blue.Color);
            Material objectBackMaterial = null;

            // With gcode shown the model is translucent and one-sided so the layers show through;
            // otherwise it is opaque blue with red back faces, so inner faces seen through an
            // opening appear red.
            if (gcodeLayers != null)  // A gcode file is loaded
            {
                objectBrush.Opacity = 0.3;
            }
            else
            {
                objectBrush.Opacity = 1.0;
                objectBackMaterial = new DiffuseMaterial(new SolidColorBrush(Brushes.Red.Color));
            }

            DiffuseMaterial objectMaterial = new DiffuseMaterial(objectBrush);

            objectGeometryModel3D = new GeometryModel3D(objectMesh, objectMaterial);
            objectGeometryModel3D.BackMaterial = objectBackMaterial;
            // The group must exist before the two translates are added; the align translate is
            // added first, then the centring one.
            objectGeometryModel3D.Transform = new Transform3DGroup();
            myModel3DGroup.Children.Add(objectGeometryModel3D);

            Transform3DGroup transform3DGroup = objectGeometryModel3D.Transform as Transform3DGroup;
            alignZToBedTranslateTransform3D = new TranslateTransform3D();
            transform3DGroup.Children.Add(alignZToBedTranslateTransform3D);
            centreToBedTranslateTransform3D = new TranslateTransform3D();
            transform3DGroup.Children.Add(centreToBedTranslateTransform3D);

            // If a rebuilt save file is loaded, we do not want to centre the object
            if (!stlFilePath.Contains("(rebuilt)"))
                CentreObjectOnBed(objectGeometryModel3D);
            // Runs after centring so the Z lift is measured on the centred model; it also fills
            // translatedMeshLimits, which CheckPrintMargins needs.
            AlignObjectToBed(objectGeometryModel3D);

            // Move bed to front
            if (gcodeLayers == null)
            {
                // Without gcode the model is opaque, and the translucent bed is drawn after it.
                myModel3DGroup.Children.Remove(bedGeometryModel3D);
                myModel3DGroup.Children.Add(bedGeometryModel3D);
            }

            // move bound box and margins to front
            if (boundBoxGeometryModel3D != null && myModel3DGroup.Children.Contains(boundBoxGeometryModel3D))
            {
                myModel3DGroup.Children.Remove(boundBoxGeometryModel3D);
                myModel3DGroup.Children.Add(boundBoxGeometryModel3D);
            }

            CheckPrintMargins();

            // Loading is complete; the bar is hidden at the end of this handler.
            progLoadSTL.Value = 100;

            txtSTLfilename.Visibility = Visibility.Visible;

            // Fix labels in case no translationNeeded was done
            LblPositionX.Content = "0 mm"; ;
            LblPositionY.Content = "0 mm"; ;

            // Files ending in _v.stl are the copies the verify handler offers, so opening one does
            // not start another verify.
            if (!stlFilePath.EndsWith("_v.stl"))
            {
                TDVerify tdVerify = new TDVerify();
                tdVerify.Begin3DVerify(stlFilePath, new TDVerify.TDVerifyCompletedEventHandler(TDVerifyCompletedEventHandler));
            }

            // Enable the ribbon buttons
            BtnStlClose.IsEnabled = true;
            BtnStlSaveAs.IsEnabled = true;
            GrpGeometryRotate.IsEnabled = true;
            GrpGeometryScale.IsEnabled = true;
            GrpBuildGcode.IsEnabled = true;

            // Reset the inch transform matrix
            inchUnitsScaleTransform.ScaleX = 1;
            inchUnitsScaleTransform.ScaleY = 1;
            inchUnitsScaleTransform.ScaleZ = 1;

            // Turn off the file load indicator
            progLoadSTL.Visibility = Visibility.Hidden;
        }

        // After 3DVerifyCompletedEvent if good we just ignore closing, delete the fixed file and continue, if bad we close, prompt to open fixed file.

        private void TDVerifyCompletedEventHandler(TDVerify.TDVerifyResult tdVerifyResult)
        {
            // Both paths assume a four-character extension: "part.stl" gives "part_v.stl" and
            // "part.vmf".
            string verifyFilePath = stlFilePath.Insert(stlFilePath.Length - 4, "_v");
            string vmfFile = stlFilePath.Remove(stlFilePath.Length - 4) + ".vmf";

            switch (tdVerifyResult)
            {
                case TDVerify.TDVerifyResult.Undefined:
                    break;

                case TDVerify.TDVerifyResult.Good:
                    {
                        if (File.Exists(verifyFilePath))
                        {
                            try { File.Delete(verifyFilePath); }
                            catch { }
                        }
                    }
                    break;

                case TDVerify.TDVerifyResult.Bad:
                    // Yes reopens the _v copy through OpenStlFile, which closes the current model;
                    // No deletes the copy.
                    bool? dlgMessageBoxResult = new DlgMessage(this, "3D Verify has determined your STL file is bad, do you want to open and continue with the 3D Verify fixed STL file?", true).ShowDialog();
                    if (dlgMessageBoxResult == true)
                    {
                        stlFilePath = verifyFilePath;
                        txtSTLfilename.Text = Path.GetFileName(stlFilePath);
                        OpenStlFile(stlFilePath);
                    }
                    else
                    {
                        if (File.Exists(verifyFilePath))
                        {
                            try { File.Delete(verifyFilePath); }
                            catch { }
                        }
                    }
                    break;
            }

            // The .vmf file is deleted whatever the result, including Undefined.
            if (File.Exists(vmfFile))
            {
                try { File.Delete(vmfFile); }
                catch { }
            }
        }

        //
        // SAVE STL FILE
        //
        private void SaveStlFile(string filePath)
        {
            // Without a model nothing is written.
            if (translatedMesh != null)
            {
                // Refreshes translatedMesh so the written vertices include every current
                // transform.
                UpdateObjectSizeAndPosition(objectGeometryModel3D);

                saveStlFileCurrentlyReadPosition = 0;
                // The triangle count is vertices over three; 300 positions give 100 triangles.
                StlFileReaderWriter.WriteBinaryStlFile(filePath, translatedMesh.Positions.Count / 3, new StlFileReaderWriter.GetVertexPointsDelegate(GetVertexPoints));
            }
        }

        /// <summary>
        /// Pull callback for WriteBinaryStlFile: fills the refs with the next vertex and returns
        /// false, leaving them unchanged, once every position has been read.
        /// </summary>
        private bool GetVertexPoints(ref double pointX, ref double pointY, ref double pointZ)
        {
            bool moreVertexPointsAvailable = false;

            if (saveStlFileCurrentlyReadPosition < translatedMesh.Positions.Count)
            {
                pointX = translatedMesh.Positions[saveStlFileCurrentlyReadPosition].X;
                pointY = translatedMesh.Positions[saveStlFileCurrentlyReadPosition].Y;
                pointZ = translatedMesh.Positions[saveStlFileCurrentlyReadPosition].Z;

                moreVertexPointsAvailable = true;
                saveStlFileCurrentlyReadPosition++;
            }

            return moreVertexPointsAvailable;
        }

        #endregion

        #region Close things
        
        // Close the profile/3d model
        private void CloseStlModel()
        {
            // Removes the single model and any multi-material set from the scene and resets the
            // size and position labels.
            if (objectGeometryModel3D != null)
            {
                myModel3DGroup.Children.Remove(objectGeometryModel3D);
                objectGeometryModel3D = null;
                translatedMesh = null;
                stlFilePath = null;
                // Calling UpdateObjectSizeAndPosition with the now null model sets the size and
                // position labels to "-".
                alignZToBedTranslateTransform3D.OffsetZ = 0;
                UpdateObjectSizeAndPosition(objectGeometryModel3D);
            }

            // Opening a single STL therefore also clears a multi-material set.
            if (multiCombinedGeometryModel3D != null)
            {
                myModel3DGroup.Children.Remove(multiCombinedGeometryModel3D);
                multiCombinedGeometryModel3D = null;
            }

            if (multiMaterial1GeometryModel3D != null)
            {
                myModel3DGroup.Children.Remove(multiMaterial1GeometryModel3D);
                multiMaterial1GeometryModel3D = null;
            }

            if (multiMaterial2GeometryModel3D != null)
            {
                myModel3DGroup.Children.Remove(multiMaterial2GeometryModel3D);
                multiMaterial2GeometryModel3D = null;
            }


            // Only the printer-wide box is removed; the per-extruder boxes and labels keep their
            // state.
            if (myModel3DGroup.Children.Contains(boundBoxGeometryModel3D))
                myModel3DGroup.Children.Remove(boundBoxGeometryModel3D);
            txtSTLfilename.Visibility = Visibility.Hidden;

        }

        /// <summary>
        /// Returns true when the user chooses to keep an unsaved build, and callers then stop;
        /// after a completed close it returns false.
        /// </summary>
        private bool CloseGcodeModel()
        {
            if (gcodeLayers != null)
            {
                // The question is asked only when the loaded gcode came from a build and has not
                // been saved.
                if (warnSaveBuildFile)
                {
                    bool? dlgMessageBoxResult = new DlgMessage(this, "The build file has not been saved, do you wish to continue and loose the build?", true).ShowDialog();
                    if (dlgMessageBoxResult != true) // Cancel
                        return true;
                }

                // Every layer model present is removed from the scene whatever its visibility;
                // Remove on a model not in the scene does nothing.
                warnSaveBuildFile = false;
                // Free or remove 3d gcode geometry
                foreach (GeometryModel3D[] layerModelArray in gcodeLayers)
                {
                    foreach (GeometryModel3D geometryModelExtruder in layerModelArray)
                        if (geometryModelExtruder != null)
                            myModel3DGroup.Children.Remove(geometryModelExtruder);
                }
                // Setting the list to null marks that no gcode is loaded; the slider and checkbox
                // handlers test for this.
                gcodeLayers.Clear();
                gcodeLayers = null;

                BtnGcodeClose.IsEnabled = false;
                GrpGcode.IsEnabled = false;

                GrpBuildFile.Visibility = System.Windows.Visibility.Hidden;

                //Restore model colour
                if (objectGeometryModel3D != null)
                {
                    // Undoes the translucency that OpenGcodeFile_CompletedEventHandler applied,
                    // and redraws the bed and box after the opaque model again.
                    DiffuseMaterial brush = (DiffuseMaterial)objectGeometryModel3D.Material;
                    brush.Brush.Opacity = 1;
                    objectGeometryModel3D.BackMaterial = new DiffuseMaterial(new SolidColorBrush(Brushes.Red.Color));
                    myModel3DGroup.Children.Remove(bedGeometryModel3D);
                    myModel3DGroup.Children.Add(bedGeometryModel3D);
                    if (myModel3DGroup.Children.Contains(boundBoxGeometryModel3D))
                    {
                        myModel3DGroup.Children.Remove(boundBoxGeometryModel3D);
                        myModel3DGroup.Children.Add(boundBoxGeometryModel3D);
                    }
                }

                //Turn off gcode UI items
                BtnGcodeSaveAs.IsEnabled = false;

                txtBFBfilename.Visibility = Visibility.Hidden;

                // Before any build has run, dlgBuildProgress is null and nothing is deleted.
                if ((exportedSolmelorFilePath != null) &&
                    (dlgBuildProgress != null) &&
                    !dlgBuildProgress.IsVisible &&
                    File.Exists(exportedSolmelorFilePath)) // Gcode has been loaded, not a build that is in progress
                {
                    try { File.Delete(exportedSolmelorFilePath); }
                    catch { }
                }
            }
            return warnSaveBuildFile;
        }
        #endregion


        /// <summary>
        /// Keeps the camera's X and Y, sets Z to 900 and gives camera and light one shared identity
        /// rotation; Grid_MouseMove changes that rotation in place, which turns both.
        /// </summary>
        private void ViewDefault()
        {
            camera.Position = new Point3D(camera.Position.X, camera.Position.Y, 900);
            RotateTransform3D rotation = new RotateTransform3D(new AxisAngleRotation3D());
            // The same RotateTransform3D instance is given to the light, so lighting follows the
            // view.
            camera.Transform = rotation;
            myPointLight.Transform = rotation;
        }

        /// <summary>
        /// Ensures the align translate is in the group, then maps every vertex through the group's
        /// combined matrix into a new translatedMesh while tracking the bounds. The limits start at
        /// plus and minus 9999, so an empty mesh leaves them there and the sizes show as
        /// -19998.00mm.
        /// </summary>
        private void UpdateObjectSizeAndPosition(GeometryModel3D geometryModel3D)
        {
            if (geometryModel3D != null)
            {
                MeshGeometry3D mesh = (MeshGeometry3D)geometryModel3D.Geometry;
                Transform3DGroup transform3DGroup = geometryModel3D.Transform as Transform3DGroup;
                // Callers remove the align translate before appending a rotation or scale;
                // appending it here puts it back last.
                if (!transform3DGroup.Children.Contains(alignZToBedTranslateTransform3D))
                    transform3DGroup.Children.Add(alignZToBedTranslateTransform3D);

                translatedMeshLimits.MinZ = 9999;
                translatedMeshLimits.MaxZ = -9999;
                translatedMeshLimits.MinX = 9999;
                translatedMeshLimits.MaxX = -9999;
                translatedMeshLimits.MinY = 9999;
                translatedMeshLimits.MaxY = -9999;

                translatedMesh = new MeshGeometry3D();
                translatedMesh.Positions = new Point3DCollection(mesh.Positions.Count);

                for (int i = 0; i < mesh.Positions.Count; i++)
                {
                    translatedMesh.Positions.Add(transform3DGroup.Value.Transform(mesh.Positions[i]));

                    // Min and max are checked apart, so the first vertex sets both.
                    if (translatedMesh.Positions[i].Z < translatedMeshLimits.MinZ)
                        translatedMeshLimits.MinZ = translatedMesh.Positions[i].Z;
                    if (translatedMesh.Positions[i].Z > translatedMeshLimits.MaxZ)
                        translatedMeshLimits.MaxZ = translatedMesh.Positions[i].Z;

                    if (translatedMesh.Positions[i].X < translatedMeshLimits.MinX)
                        translatedMeshLimits.MinX = translatedMesh.Positions[i].X;
                    if (translatedMesh.Positions[i].X > translatedMeshLimits.MaxX)
                        translatedMeshLimits.MaxX = translatedMesh.Positions[i].X;

                    if (translatedMesh.Positions[i].Y < translatedMeshLimits.MinY)
                        translatedMeshLimits.MinY = translatedMesh.Positions[i].Y;
                    if (translatedMesh.Positions[i].Y > translatedMeshLimits.MaxY)
                        translatedMeshLimits.MaxY = translatedMesh.Positions[i].Y;
                }

                // With MinX -20 and MaxX 20 the label reads "40.00mm".
                LblSizeX.Content = (translatedMeshLimits.MaxX - translatedMeshLimits.MinX).ToString("F2") + "mm";
                LblSizeY.Content = (translatedMeshLimits.MaxY - translatedMeshLimits.MinY).ToString("F2") + "mm";
                LblSizeZ.Content = (translatedMeshLimits.MaxZ - translatedMeshLimits.MinZ).ToString("F2") + "mm";
            }
            else
            {
                LblSizeX.Content = "-";
                LblSizeY.Content = "-";
                LblSizeZ.Content = "-";
                LblPositionX.Content = "-";
                LblPositionY.Content = "-";
            }
        }

        /// <summary>
        /// Measures with a zero lift, sets the lift to minus the lowest Z, then measures again so
        /// translatedMesh and the limits match the final placement. With MinZ -12.5 the offset
        /// becomes 12.5. X and Y offsets from a drag are kept.
        /// </summary>
        private double AlignObjectToBed(GeometryModel3D geometryModel3D)
        {
            alignZToBedTranslateTransform3D.OffsetZ = 0;
            UpdateObjectSizeAndPosition(geometryModel3D); // Required after a translation

            // Measured with the lift at zero, so repeated calls give the same result.
            alignZToBedTranslateTransform3D.OffsetZ = -translatedMeshLimits.MinZ;
            UpdateObjectSizeAndPosition(geometryModel3D); // Required after a translation

            // The lift that was applied; after the second update MinZ is about 0.
            return alignZToBedTranslateTransform3D.OffsetZ;
        }

        /// <summary>
        /// Zeroes the X/Y offsets, then reads the model's bounds, which include its transform, and
        /// moves the bounds centre to the origin. Bounds from X 10 to 50 give an offset of -20 - 10
        /// = -30, placing the model from -20 to 20. The Z offset is not touched.
        /// </summary>
        private void CentreObjectOnBed(GeometryModel3D geometryModel3D)
        {
            Transform3DGroup transform3DGroup = geometryModel3D.Transform as Transform3DGroup;

            // Clear transBed so the centre is done on the original
            centreToBedTranslateTransform3D.OffsetX = 0;
            centreToBedTranslateTransform3D.OffsetY = 0;

            // Only the centring offsets were zeroed; the align translate's X/Y are still part of
            // the bounds read here.
            centreToBedTranslateTransform3D.OffsetX = ((geometryModel3D.Bounds.SizeX / -2) - geometryModel3D.Bounds.X);
            centreToBedTranslateTransform3D.OffsetY = ((geometryModel3D.Bounds.SizeY / -2) - geometryModel3D.Bounds.Y);
        }

        private void OpenExportedGcodeFile(string filePath)
        {
            // The load runs asynchronously, so the flag is set before the layers arrive.
            OpenGcodeFile(filePath);
            warnSaveBuildFile = true;
            BtnGcodeSaveAs.IsEnabled = true;
        }

        private void OpenGcodeFile(string filePath)
        {
            // Closing first may ask about an unsaved build. If the user cancels, the old build
            // stays and nothing is loaded.
            if (CloseGcodeModel())
                return;

            // gcodeLayers is null here after the close, so the slider handler skips its layer
            // logic for this change.
            SldZlayerHeight.Value = 0;

            // Layers are added by the completion handler.
            gcodeLayers = new List<GeometryModel3D[]>();

            progLoadSTL.Visibility = Visibility.Visible;
            // The name label changes only for .solmelor files; a .gcode file keeps the previous
            // text.
            if (filePath.EndsWith(".solmelor", StringComparison.OrdinalIgnoreCase))
                txtBFBfilename.Text = Path.GetFileName(filePath);

            GcodeFileLoader gcodeFileLoader = new GcodeFileLoader();
            // Uses the same progress handler as STL loading.
            gcodeFileLoader.BeginLoadGcodeFile(filePath, OpenFile_ProgressChangedEventHandler, OpenGcodeFile_CompletedEventHandler);
        }

        /// <summary>
        /// Turns each layer's position and index lists into one model per extruder, 1 to 3,
        /// skipping extruders with no moves. Each layer's arrays are read at indices 1 to 3 only.
        /// </summary>
        private void OpenGcodeFile_CompletedEventHandler(List<List<Point3D>[]> loadThreadGcodeLayersPositions, List<List<int>[]> loadThreadGcodeLayersTriangleIndicies, GcodeStatistics solmelorFileGcodeStatistics)
        {
            if (loadThreadGcodeLayersPositions == null)
            {
                new DlgMessage(this, "Error loading Gcode file").ShowDialog();
                progLoadSTL.Visibility = Visibility.Hidden;
                txtBFBfilename.Visibility = Visibility.Visible;
                return;
            }

            for (int layer = 0; layer < loadThreadGcodeLayersPositions.Count; layer++)
            {
                // Four slots so entries can be indexed by extruder number; slot 0 is left null.
                GeometryModel3D[] layerExtruders = new GeometryModel3D[4];

                // Only render layer extruders if they have moves
                if (loadThreadGcodeLayersPositions[layer][1].Count > 0)
                    layerExtruders[1] = CreateLayerExtruderGeometryModel3D(loadThreadGcodeLayersPositions, loadThreadGcodeLayersTriangleIndicies, layer, 1);
                if (loadThreadGcodeLayersPositions[layer][2].Count > 0)
                    layerExtruders[2] = CreateLayerExtruderGeometryModel3D(loadThreadGcodeLayersPositions, loadThreadGcodeLayersTriangleIndicies, layer, 2);
                if (loadThreadGcodeLayersPositions[layer][3].Count > 0)
                    layerExtruders[3] = CreateLayerExtruderGeometryModel3D(loadThreadGcodeLayersPositions, loadThreadGcodeLayersTriangleIndicies, layer, 3);

                gcodeLayers.Add(layerExtruders);
            }

            // Setting Value to the top index raises ValueChanged, and with the last layer at -1
            // the handler adds layers from 0 upward; with 120 layers, Maximum and Value become
            // 119.
            gcodeLastLayerSlider = -1; // Force a layer observable update on the slider
            SldZlayerHeight.Maximum = gcodeLayers.Count - 1;
            SldZlayerHeight.Value = gcodeLayers.Count - 1;

            BtnGcodeClose.IsEnabled = true;
            GrpGcode.IsEnabled = true;

            // If multimaterial stl loaded, re-origin layer in front of mutli model
            if (multiMaterial1GeometryModel3D != null)
            {
                myModel3DGroup.Children.Remove(multiMaterial1GeometryModel3D);
                myModel3DGroup.Children.Add(multiMaterial1GeometryModel3D);
            }
            if (multiMaterial2GeometryModel3D != null)
            {
                myModel3DGroup.Children.Remove(multiMaterial2GeometryModel3D);
                myModel3DGroup.Children.Add(multiMaterial2GeometryModel3D);
            }

            // Move bed to front
            if (bedGeometryModel3D != null)
            {
                myModel3DGroup.Children.Remove(bedGeometryModel3D);
                myModel3DGroup.Children.Add(bedGeometryModel3D);
            }

            // stl model, set it to be seethru so we can see the gcode
            if (objectGeometryModel3D != null)
            {
                // Makes the STL model translucent and one-sided so the layers inside it stay
                // visible; CloseGcodeModel reverses this.
                DiffuseMaterial brush = (DiffuseMaterial)objectGeometryModel3D.Material;
                brush.Brush.Opacity = 0.3;
                objectGeometryModel3D.BackMaterial = null;
                myModel3DGroup.Children.Remove(objectGeometryModel3D);
                myModel3DGroup.Children.Add(objectGeometryModel3D);
            }

            if (myModel3DGroup.Children.Contains(boundBoxGeometryModel3D))
            {
                myModel3DGroup.Children.Remove(boundBoxGeometryModel3D);
                myModel3DGroup.Children.Add(boundBoxGeometryModel3D);
            }

            progLoadSTL.Value = 100;

            // Material values from printerConfig are set on the statistics before they are bound
            // to the build file group.
            solmelorFileGcodeStatistics.SetMaterialParameters(printerConfig);
            GrpBuildFile.DataContext = solmelorFileGcodeStatistics;
            GrpBuildFile.Visibility = System.Windows.Visibility.Visible;

            progLoadSTL.Visibility = Visibility.Hidden;
            txtBFBfilename.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Blue, red and green for extruders 1, 2 and 3 match the margin box colours; the back
        /// faces share the brush so paths stay visible from below, and each layer is moved by
        /// GcodeZOffset.
        /// </summary>
        private static GeometryModel3D CreateLayerExtruderGeometryModel3D(List<List<Point3D>[]> loadThreadGcodeLayersPositions, List<List<int>[]> loadThreadGcodeLayersTriangleIndicies, int layer, int extruderNum)
        {
            MeshGeometry3D meshGeometry3D = new MeshGeometry3D();
            meshGeometry3D.Positions = new Point3DCollection(loadThreadGcodeLayersPositions[layer][extruderNum]);
            meshGeometry3D.TriangleIndices = new Int32Collection(loadThreadGcodeLayersTriangleIndicies[layer][extruderNum]);

            // The shared Brushes instances are used directly, with no copy per layer.
            SolidColorBrush brush = Brushes.Blue;
            if (extruderNum == 2)
                brush = Brushes.Red;
            else if (extruderNum == 3)
                brush = Brushes.Green;

            GeometryModel3D geometryModel3DLayer = new GeometryModel3D(meshGeometry3D, new DiffuseMaterial(brush));
            geometryModel3DLayer.BackMaterial = new DiffuseMaterial(brush);

            Transform3DGroup transGroup = new Transform3DGroup();
            // Each layer gets its own group holding only the Z shift.
            transGroup.Children.Add(new TranslateTransform3D(0, 0, GcodeZOffset));
            geometryModel3DLayer.Transform = transGroup;
            return geometryModel3DLayer;
        }

        //
        // Automated file building
        //
        private void AutomatedBuild(string settingsFilePath)
        {
            // Every key is read from the BuildIniFileSection section of this file.
            IniFile.IniFile iniFile = new IniFile.IniFile(settingsFilePath);

            // Setup the buildstyle profile. Just use tge first profile at present, there is only one.
            selectedBuildStyleProfile = (BuildStyleProfile)GalCatProfile.Items[0];

            // If we are creating multimaterial STL files we need to find Combined / A / B files
            // Combined
            stlFilePath = iniFile.IniReadString(BuildIniFileSection, "STL file");
            // A single STL key takes precedence. When it is empty the build is multi-material, and
            // the combined, A and B paths are written into the settings; empty entries are not
            // checked, but any path given must exist.
            if (stlFilePath != string.Empty)
            {
                if (!File.Exists(stlFilePath)) throw new ApplicationException("STL file path invalid");
            }
            else
            {
                Axon.Properties.Settings.Default.CombinedSTLfilepath = iniFile.IniReadString(BuildIniFileSection, "STL file combined");
                if (Axon.Properties.Settings.Default.CombinedSTLfilepath != string.Empty)
                {
                    if (!File.Exists(Axon.Properties.Settings.Default.CombinedSTLfilepath)) throw new ApplicationException("STL file combined path invalid");
                }

                Axon.Properties.Settings.Default.Material1STLfilepath = iniFile.IniReadString(BuildIniFileSection, "STL file material A");
                if (Axon.Properties.Settings.Default.Material1STLfilepath != string.Empty)
                {
                    if (!File.Exists(Axon.Properties.Settings.Default.Material1STLfilepath)) throw new ApplicationException("STL file material A path invalid");
                }

                Axon.Properties.Settings.Default.Material2STLfilepath = iniFile.IniReadString(BuildIniFileSection, "STL file material B");
                if (Axon.Properties.Settings.Default.Material2STLfilepath != string.Empty)
                {
                    if (!File.Exists(Axon.Properties.Settings.Default.Material2STLfilepath)) throw new ApplicationException("STL file material B path invalid");
                }
            }

            automatedBuildFilePath = iniFile.IniReadString(BuildIniFileSection, "SOLMELOR file");
            // The output path is required; the finished build is moved there.
            if (automatedBuildFilePath == null || automatedBuildFilePath.Length == 0) throw new ApplicationException("SOLMELOR file path error");

            // Build settings
            float layerThickness = iniFile.IniReadFloat(BuildIniFileSection, "layer thickness", 0);
            // Check layer thickness
            if (layerThickness != LayerThicknessZ0125 && layerThickness != LayerThicknessZ025 && layerThickness != LayerThicknessZ05)
                throw new ApplicationException("Layer thickness must be 0.125 or 0.25 or 0.5");
            // Only the three layer thickness constants of AxonDataTypes pass the check above.
            selectedBuildStyleProfile.LayerThickness = layerThickness;

            // Make sure specified material profiles exist
            string extruder1MaterialProfileName = iniFile.IniReadString(BuildIniFileSection, "extruder 1 material");
            if (extruder1MaterialProfileName == null || extruder1MaterialProfileName.Length == 0) throw new ApplicationException("Extruder 1 material invalid");
            // Each extruder needs a material name that ProfileManager can load; an empty name or a
            // failed load stops the build.
            printerConfig.Extruder1MaterialProfile = ProfileManager.LoadMaterialProfile(extruder1MaterialProfileName);
            if (printerConfig.Extruder1MaterialProfile == null) throw new ApplicationException("Error loading extruder 1 material");

            string extruder2MaterialProfileName = iniFile.IniReadString(BuildIniFileSection, "extruder 2 material");
            if (extruder2MaterialProfileName == null || extruder2MaterialProfileName.Length == 0) throw new ApplicationException("Extruder 2 material invalid");
            printerConfig.Extruder2MaterialProfile = ProfileManager.LoadMaterialProfile(extruder2MaterialProfileName);
            if (printerConfig.Extruder2MaterialProfile == null) throw new ApplicationException("Error loading extruder 2 material");

            string extruder3MaterialProfileName = iniFile.IniReadString(BuildIniFileSection, "extruder 3 material");
            if (extruder3MaterialProfileName == null || extruder3MaterialProfileName.Length == 0) throw new ApplicationException("Extruder 3 material invalid");
            printerConfig.Extruder3MaterialProfile = ProfileManager.LoadMaterialProfile(extruder3MaterialProfileName);
            if (printerConfig.Extruder3MaterialProfile == null) throw new ApplicationException("Error loading extruder 3 material");

            string raftMaterialProfileName = iniFile.IniReadString(BuildIniFileSection, "raft material");
            if (raftMaterialProfileName == null || raftMaterialProfileName.Length == 0) throw new ApplicationException("Raft material invalid");
            // Raft and support names are stored as given, without loading a profile.
            selectedBuildStyleProfile.RaftMaterialProfileName = raftMaterialProfileName;
            string supportMaterialProfileName = iniFile.IniReadString(BuildIniFileSection, "support material");
            if (supportMaterialProfileName == null || supportMaterialProfileName.Length == 0) throw new ApplicationException("Support material invalid");
            selectedBuildStyleProfile.SupportMaterialProfileName = supportMaterialProfileName;
            string partMaterial1ProfileName = iniFile.IniReadString(BuildIniFileSection, "part material");
            if (partMaterial1ProfileName == null || partMaterial1ProfileName.Length == 0) throw new ApplicationException("Part material A invalid");
            // Part material A fills slot 0; slot 1 changes only when "part material B" is present.
            selectedBuildStyleProfile.PartMaterialProfileName[0] = partMaterial1ProfileName;
            string partMaterial2ProfileName = iniFile.IniReadString(BuildIniFileSection, "part material B");
            if (partMaterial2ProfileName != string.Empty)
                selectedBuildStyleProfile.PartMaterialProfileName[1] = partMaterial2ProfileName;
            // fill density
            int fillDensity = iniFile.IniReadInt(BuildIniFileSection, "fill density %", 0);
            if (fillDensity < 0 || fillDensity > 100)
                throw new ApplicationException("Fill density must be between 0 and 100");
            // The per-material settings below fill slot 0 only.
            selectedBuildStyleProfile.FillDensity[0] = fillDensity;
            // fill pattern
            string fillPattern = iniFile.IniReadString(BuildIniFileSection, "fill pattern");
            if (fillPattern != "A" && fillPattern != "B" && fillPattern != "C" && fillPattern != "D")
                throw new ApplicationException("Fill pattern must be either A B C D");
            // Letters map to enum values by offset from 'A': "A" is 0 and "D" is 3.
            selectedBuildStyleProfile.FillPattern[0] = (FillPattern)(fillPattern[0] - 'A');
            // speed multiplier
            float speedMultiplier = iniFile.IniReadFloat(BuildIniFileSection, "speed multiplier", 0);
            // Accepted from 0.5 to 3.0, both ends included.
            if (speedMultiplier < 0.5F || speedMultiplier > 3.0F)
                throw new ApplicationException("Speed multiplier must be between 0.5 and 3.0");
            selectedBuildStyleProfile.SpeedMultiplier[0] = speedMultiplier;
            // extra skins
            int numExtraSkins = iniFile.IniReadInt(BuildIniFileSection, "extra skins", 0);
            if (numExtraSkins < 0 || numExtraSkins > 10)
                throw new ApplicationException("Extra skins must be between 0 and 10");
            // From 0 to 10 extra skins, both ends included.
            selectedBuildStyleProfile.NumExtraSkins[0] = numExtraSkins;

            // Proceed to building, single material build
            if (stlFilePath != string.Empty)
            {
                // The STL file is built as it is, without being opened, moved or saved first; with
                // automatedBuildFilePath set, no progress dialog opens.
                SingleMaterialBuild(stlFilePath);
            }
            else
            {
                // Multimaterial build
                // Open the combined file, thsi will invoke two more model openings for the material A and B files
                StlFileLoader stlFileLoader = new StlFileLoader();
                // OpenMultiStlFile_CompletedEventHandler then loads files A and B in turn and
                // starts MultiMaterialBuild after the last one, because automatedBuildFilePath is
                // set.
                stlFileLoader.BeginLoadStlFile(Axon.Properties.Settings.Default.CombinedSTLfilepath, OpenFile_ProgressChangedEventHandler, OpenMultiStlFile_CompletedEventHandler);
            }
        }


        /// <summary>
        /// Registered in RibbonWindow_Loaded as a class handler for MouseUp on every RibbonTextBox,
        /// not for focus.
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Select text when TextBox is selected with the mouse, delay the selection.
            Dispatcher.BeginInvoke(new Action<object>(SelectAll), sender);
        }

        /// <summary>
        /// Only called for RibbonTextBox senders, since the class handler is registered on that
        /// type.
        /// </summary>
        private void SelectAll(object sender)
        {
            (sender as System.Windows.Controls.Ribbon.RibbonTextBox).SelectAll();
        }

        /// <summary>
        /// Runs once, queued by RibbonWindow_ContentRendered, and asks for the printer
        /// configuration.
        /// </summary>
        private void FirstRunCheck()
        {
            if (Axon.Properties.Settings.Default.FirstRun)
            {
                // open the printer config dialog on first run
                Axon.Properties.Settings.Default.SkeinforgeFolder = Axon.Properties.Settings.Default.SkeinforgeFolder;
                // The flag is cleared and saved before the dialogs open, so cancelling them does
                // not bring them back on the next start.
                Axon.Properties.Settings.Default.FirstRun = false;
                Axon.Properties.Settings.Default.Save();

                DlgMessage dlgMessageBox = new DlgMessage(this, "Please set your printer configuration in the following dialog");
                dlgMessageBox.ShowDialog();
                ShowPrinterConfigDialog();
            }
        }

        //
        // CLOSING
        //
        private void RibbonWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Gcode
            if (CloseGcodeModel() == true)
            {
                // The user chose to keep an unsaved build, so the window stays open.
                e.Cancel = true;
                return;
            }

            // Kills a running build so it does not outlive the window.
            if (skeinforgeGcodeBuild != null)
                skeinforgeGcodeBuild.KillBuildProcess();

            // STL
            CloseStlModel();

            // Stores the gallery selection for the next start.
            Axon.Properties.Settings.Default.SelectedBuildStyleProfileName = (string)GalProfile.SelectedValue;
            Axon.Properties.Settings.Default.Save();

            // Delete the exported build file on exit
            try
            {
                // File.Exists returns false for a null path, so nothing happens when no build was
                // run.
                if (File.Exists(exportedSolmelorFilePath))
                    File.Delete(exportedSolmelorFilePath);
            }
            catch { }

            // save our size and location
            Axon.Properties.Settings.Default.MainWindowPlacement = WindowPlacement.GetPlacement(this);
            // Saved last, together with everything set above.
            Axon.Properties.Settings.Default.Save();
        }

        //
        // MENU HANDLERS
        //

        //
        // About
        //
        private void MnuAbout_Click(object sender, RoutedEventArgs e)
        {
            DlgAbout aboutBox = new DlgAbout();
            aboutBox.Owner = this;
            // The About box shows the two constants at the top of the class.
            aboutBox.Version = AxonVersion;
            aboutBox.ReleaseDate = AxonReleaseDate;
            aboutBox.ShowDialog();
        }

        //
        // Close
        //
        private void MnuClose_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }


        //
        // MOUSE EVENT HANDLING
        //

        //
        // Zoom with mouse wheel
        //
        private void Grid_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Caalculate new camera width, 500 delta (-120), at 0.75
            double relWidth = 1 - ((double)e.Delta / 500);
            // Wheel deltas come in steps of 120: 120 gives a factor of 0.76 and shrinks a 500-wide
            // view to 380, and -120 gives 1.24.
            double camWidth = camera.Width * relWidth;

            // Each clamp applies only in its own direction: 30 when zooming in and 3000 when
            // zooming out.
            if (e.Delta > 0 && camWidth < 30)     // Zoom in until we can't see the print bed
                camWidth = 30;
            else if (e.Delta < 0 && camWidth > 3000) // Zoom out until the camera is +3 on Z from the print bed
                camWidth = 3000;

            camera.Width = camWidth;
        }

        //
        //	Rotate the camera, Mouse left button down and drag, rotation only done on the camera
        //
        private void Grid_MouseMove(object sender, MouseEventArgs e)
        {
            // difference between MouseDown and MouseUp determines mouseDrag
            mouseDrag = true;


            if (leftMouseDown)
            {
                // Converts to coordinates centred on the viewport with Y up, as Grid_MouseDown
                // stores them, so the first delta is measured from the press point.
                Point mousePointClicked = Mouse.GetPosition(viewport);
                Point mousePointAdjusted = new Point(mousePointClicked.X -
                    (viewport.ActualWidth / 2),
                    (viewport.ActualHeight / 2) - mousePointClicked.Y);

                // A move with both deltas zero leaves quadRads at 0 and gives a zero rotation
                // below.
                double mouseMoveDeltaX = mousePointAdjusted.X - mouseMoveLastPosition.X;
                double mouseMoveDeltaY = mousePointAdjusted.Y - mouseMoveLastPosition.Y;

                // Calulate the quadrant of motion (direction) 
                double quadRads = 0;
                if (mouseMoveDeltaX != 0 && mouseMoveDeltaY != 0)
                {
                    // Asin of |dy| over the move length gives the angle from the X axis within the
                    // first quadrant (0 to 90 degrees). The branches below then take it from 180,
                    // add it to 180 or take it from 360 degrees for the other three quadrants, so
                    // quadRads covers 0 to 2π. For example, dx = -3 and dy = 4 gives asin(0.8),
                    // about 53 degrees, taken from 180, about 127 degrees.
                    quadRads = Math.Asin(Math.Abs(mouseMoveDeltaY) / Math.Sqrt((Math.Pow(mouseMoveDeltaX, 2)) + (Math.Pow(mouseMoveDeltaY, 2))));
                    if (mouseMoveDeltaX < 0 && mouseMoveDeltaY > 0)
                        quadRads = (Math.PI / 2 * 2) - quadRads; // 180 degrees
                    else if (mouseMoveDeltaX < 0 && mouseMoveDeltaY < 0)
                        quadRads = quadRads + (Math.PI / 2 * 2); // 180
                    else if (mouseMoveDeltaX > 0 && mouseMoveDeltaY < 0)
                        quadRads = (Math.PI / 2 * 4) - quadRads; // 360 degrees
                }
                else if (mouseMoveDeltaX == 0 && mouseMoveDeltaY != 0)
                    quadRads = (Math.Sign(mouseMoveDeltaY) > 0) ?
                        Math.PI / 2 : (Math.PI / 2) * 3;
                else if (mouseMoveDeltaX != 0 && mouseMoveDeltaY == 0)
                    quadRads = (Math.Sign(mouseMoveDeltaX) > 0) ?
                        0 : (Math.PI / 2) * 2;

                // Add 90 degrees to calculate axis
                double quadAxisRads = quadRads + (Math.PI / 2);

                // Calc the vector of rotation axis
                Vector3D axisOfRotation = new Vector3D(Math.Cos(quadAxisRads) * 1, Math.Sin(quadAxisRads) * 1, 0);
                // The axis lies in the screen plane at right angles to the drag, and the angle is
                // 0.7 degrees per pixel: a 10-pixel move to the right gives the Y axis and 7
                // degrees.
                double moveAmount = 0.7 * Math.Sqrt((Math.Pow(mouseMoveDeltaX, 2)) + (Math.Pow(mouseMoveDeltaY, 2)));

                // Create a the axis of rotation and add it to the current quaternion
                Quaternion amountQuaternion = new Quaternion(axisOfRotation, -moveAmount);
                // These casts assume the camera holds a RotateTransform3D with an
                // AxisAngleRotation3D, which ViewDefault, the view buttons and Grid_MouseUp always
                // assign.
                RotateTransform3D cameraTransform = (RotateTransform3D)camera.Transform;
                AxisAngleRotation3D cameraAARotation = (AxisAngleRotation3D)cameraTransform.Rotation;
                Quaternion cameraQuaternion = new Quaternion(cameraAARotation.Axis, cameraAARotation.Angle);
                // Adds the new turn to the current orientation and writes the result back into the
                // existing rotation, which the light shares.
                cameraQuaternion *= amountQuaternion;
                cameraAARotation.Axis = cameraQuaternion.Axis;
                cameraAARotation.Angle = cameraQuaternion.Angle;

                // Stored only while rotating; a right drag measures from pointOriginal instead.
                mouseMoveLastPosition = mousePointAdjusted;
            }
            else if (rightMouseDown && (objectGeometryModel3D != null)) // Mouse right button is being held down, translate the print object
            {
                // The cursor ray is cut with the plane at the model's current lift, and the
                // displacement from the press point moves the align translate.
                Point pointCurrent = Mouse.GetPosition(viewport);

                LineRange lineRange;
                ViewportInfo.Point2DtoPoint3D(viewport, pointCurrent, out lineRange);

                // Both points lie on the plane at this Z, so translate.Z is zero and the lift
                // stays as it was.
                Point3D point3DCurrent = lineRange.PointFromZ(alignZToBedTranslateTransform3D.OffsetZ);
                Vector3D translate = point3DCurrent - pointOriginal;

                // Translate based on the translation difference, work out the new translate values.
                alignZToBedTranslateTransform3D.OffsetX = transOriginal.OffsetX + translate.X;
                alignZToBedTranslateTransform3D.OffsetY = transOriginal.OffsetY + translate.Y;
                // Offsets are set from the start values each time, so small errors do not add up
                // over a long drag.
                alignZToBedTranslateTransform3D.OffsetZ = transOriginal.OffsetZ + translate.Z;

                LblPositionX.Content = alignZToBedTranslateTransform3D.OffsetX.ToString("F1") + " mm";
                LblPositionY.Content = alignZToBedTranslateTransform3D.OffsetY.ToString("F1") + " mm";

                // Limits are refreshed first so the margin boxes and labels follow the drag.
                UpdateObjectSizeAndPosition(objectGeometryModel3D);
                CheckPrintMargins();
            }
        }

        //
        // Mouse left button down, record current mouse position
        //
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the left button resets mouseDrag, so click detection in Grid_MouseUp follows
            // left presses.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                leftMouseDown = true;
                mouseDrag = false;        // inhibit mouseClick event
            }
            else if (e.RightButton == MouseButtonState.Pressed)
            {
                // Right drags move the model; with no STL path only the flag is set and
                // Grid_MouseMove skips translation if no model exists.
                rightMouseDown = true;
                // Translate the bed onto the drag plane (for 3 plane viewing)
                if (stlFilePath != null)
                {
                    // Saved so Grid_MouseUp can put the view back after the drag.
                    dragOriginalCameraTransform = camera.Transform;
                    dragOriginalCameraPosition = camera.Position;

                    // Drags work on the top view; any other view is replaced by ViewDefault for
                    // the drag.
                    if (!camera.Transform.Value.IsIdentity)
                    {
                        ViewDefault();
                    }

                    Point pointDrag = Mouse.GetPosition(viewport);

                    LineRange lineRange;
                    ViewportInfo.Point2DtoPoint3D(viewport, pointDrag, out lineRange);

                    // Plane for third dimension is on a z-plane, plus display active plane offset
                    pointOriginal = lineRange.PointFromZ(alignZToBedTranslateTransform3D.OffsetZ);

                    // A clone, because the align translate changes during the drag and the start
                    // offsets must stay fixed.
                    transOriginal = alignZToBedTranslateTransform3D.Clone();
                }
            }

            Point mousePointClicked = Mouse.GetPosition(viewport);
            // Same centred coordinates as Grid_MouseMove, so a rotation starts from the press
            // point.
            mouseMoveLastPosition = new Point(mousePointClicked.X - (viewport.ActualWidth / 2), (viewport.ActualHeight / 2) - mousePointClicked.Y);
        }

        //
        // Mouse left button up, determine if it was a click or a mouse drag
        //
        private void Grid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The hit test calls HitTestDown for each hit until it returns Stop.
            if (!mouseDrag)
            {
                Point pointClicked = e.GetPosition(viewport);

                // find out if a 3d object was clicked
                VisualTreeHelper.HitTest(viewport, null, new HitTestResultCallback(HitTestDown), new PointHitTestParameters(pointClicked));
            }

            // Restore camera
            if (rightMouseDown && (dragOriginalCameraTransform != null) && (stlFilePath != null))
            {
                // Restores the view saved on the right press; the light gets the same transform so
                // lighting follows the view again.
                camera.Position = dragOriginalCameraPosition;
                camera.Transform = dragOriginalCameraTransform;
                myPointLight.Transform = dragOriginalCameraTransform;
            }

            leftMouseDown = false;
            rightMouseDown = false;
        }

        //
        // Mouse left button lost focus, cancel the button down 
        //
        private void Grid_MouseLeave(object sender, MouseEventArgs e)
        {
            // A release outside the grid is never seen, so leaving clears both flags; the camera
            // is not restored here.
            leftMouseDown = false;
            rightMouseDown = false;
        }


        //
        // determine if an object was clicked and rotate it so the two vertices clicked
        // are on a plane paralell to the bed
        //
        private HitTestResultBehavior HitTestDown(HitTestResult result)
        {
            // Lays the clicked triangle flat. Rotations are cleared, the first vertex is moved to
            // the origin, and up to four rotations are appended before the model is lifted back
            // onto the bed.
            HitTestResultBehavior behavior = HitTestResultBehavior.Continue;
            RayMeshGeometry3DHitTestResult rayResult = result as RayMeshGeometry3DHitTestResult;
            GeometryModel3D geometryHit = rayResult.ModelHit as GeometryModel3D;

            // Only the STL model reacts; hits on the bed, boxes or layers let the test continue to
            // the next hit.
            if (geometryHit == objectGeometryModel3D)
            {
                // Vertex indices of the clicked triangle, read from the untransformed mesh.
                Point3D point1 = objectMesh.Positions[rayResult.VertexIndex1];
                Point3D point2 = objectMesh.Positions[rayResult.VertexIndex2];
                Point3D point3 = objectMesh.Positions[rayResult.VertexIndex3];

                // This will revert all initial translations and rotations
                RevertRotations();

                // The align translate is taken out so the rotations below are applied before it
                // when AlignObjectToBed appends it again.
                Transform3DGroup transform3DGroup = objectGeometryModel3D.Transform as Transform3DGroup;
                transform3DGroup.Children.Remove(alignZToBedTranslateTransform3D);
                alignZToBedTranslateTransform3D.OffsetZ = 0;

                // translate object so these 2 points are on the origin (for rotation calc)
                // or rotate about the point its sitting on
                centreToBedTranslateTransform3D.OffsetX = -point1.X;
                // With the first vertex at the origin, the rotations below turn the model about
                // that vertex.
                centreToBedTranslateTransform3D.OffsetY = -point1.Y;
                centreToBedTranslateTransform3D.OffsetZ = -point1.Z;

                // Rotate object so these 2 points are on a plane parallel to the print bed.
                double yDiff = point2.Y - point1.Y;
                double xDiff = point2.X - point1.X;

                // rotate object zz, so that difference between xx is 0
                double angleBasedOnDiff = yDiff / xDiff;
                // The first rotation, by minus atan(dy/dx) about Z, makes edge 1-2 parallel to X:
                // dx 3 and dy 3 give 45 degrees and a turn of -45. A dx of zero gives plus or
                // minus 90 degrees through an infinite ratio.
                double angleBasedOnDiffRadians = Math.Atan(angleBasedOnDiff);
                double angleBasedOnDiffAngle = angleBasedOnDiffRadians * (180 / Math.PI);

                RotateTransform3D rotateTransform3D1 = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), -(angleBasedOnDiffAngle)));
                transform3DGroup.Children.Add(rotateTransform3D1);


                // Rotate object again, yy axis so that the difference on the first y axis points is 0
                MeshGeometry3D originalMesh = (MeshGeometry3D)objectGeometryModel3D.Geometry;
                // Vertices are recomputed with the rotation just added, since the next angle must
                // be measured on the turned model.
                Transform3DGroup currentTransformation3DGroup = objectGeometryModel3D.Transform as Transform3DGroup;
                translatedMesh = new MeshGeometry3D();
                translatedMesh.Positions = new Point3DCollection(originalMesh.Positions.Count);
                for (int i = 0; i < originalMesh.Positions.Count; i++)
                {
                    translatedMesh.Positions.Add(currentTransformation3DGroup.Value.Transform(originalMesh.Positions[i]));
                }
                point1 = translatedMesh.Positions[rayResult.VertexIndex1];
                point2 = translatedMesh.Positions[rayResult.VertexIndex2];
                point3 = translatedMesh.Positions[rayResult.VertexIndex3];

                // The second rotation, by atan(dz/dx) about Y, brings vertex 2 to the Z of vertex
                // 1: dx 4 and dz 4 give 45 degrees.
                double zDiff = point2.Z - point1.Z;
                xDiff = point2.X - point1.X;

                // rotate object about zz, so that difference between xx is 0
                double angleBasedOnDiff2 = zDiff / xDiff;
                double angleBasedOnDiffRadians2 = Math.Atan(angleBasedOnDiff2);
                double angleBasedOnDiffAngle2 = angleBasedOnDiffRadians2 * (180 / Math.PI);

                RotateTransform3D rotateTransform3D2 = new RotateTransform3D(new AxisAngleRotation3D(
                    new Vector3D(0, 1, 0), angleBasedOnDiffAngle2));
                transform3DGroup.Children.Add(rotateTransform3D2);


                // Rotate object a third time, coline the third point for stability
                originalMesh = (MeshGeometry3D)objectGeometryModel3D.Geometry;
                currentTransformation3DGroup = objectGeometryModel3D.Transform as Transform3DGroup;
                translatedMesh = new MeshGeometry3D();
                translatedMesh.Positions = new Point3DCollection(originalMesh.Positions.Count);
                for (int i = 0; i < originalMesh.Positions.Count; i++)
                {
                    translatedMesh.Positions.Add(currentTransformation3DGroup.Value.Transform(originalMesh.Positions[i]));
                }
                point1 = translatedMesh.Positions[rayResult.VertexIndex1];
                point2 = translatedMesh.Positions[rayResult.VertexIndex2];
                point3 = translatedMesh.Positions[rayResult.VertexIndex3];

                // rotate object so these 3 points are on a plane parallel to the bed.
                zDiff = point3.Z - point2.Z;
                yDiff = point3.Y - point2.Y;

                double angleBasedOnDiff3 = zDiff / yDiff;
                double angleBasedOnDiffRadians3 = Math.Atan(angleBasedOnDiff3);
                double angleBasedOnDiffAngle3 = angleBasedOnDiffRadians3 * (180 / Math.PI);

                // Second vertex has to remain in the first two quadrants
                if ((point2.X < point1.X && yDiff < 0) || (point2.X >= point1.X && yDiff >= 0))
                    angleBasedOnDiffAngle3 += 180;

                // Turning about X by the angle of edge 2-3 in the YZ plane puts vertex 3 at the
                // same Z, so the whole triangle lies parallel to the bed.
                RotateTransform3D rotateTransform3D3 = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), -angleBasedOnDiffAngle3));
                transform3DGroup.Children.Add(rotateTransform3D3);

                // Revert first Z axis plane angle
                RotateTransform3D rotateTransform3D4 = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), angleBasedOnDiffAngle));
                // Undoes the first Z turn, so the model keeps its heading around Z while the face
                // stays flat.
                transform3DGroup.Children.Add(rotateTransform3D4);

                // Update the bed alignment, calc the size of the selected plane
                centreToBedTranslateTransform3D.OffsetZ = 0;
                // With the centring Z cleared, the clicked vertex keeps X/Y at the origin, and
                // AlignObjectToBed re-adds the align translate and lifts the lowest point to Z 0.
                AlignObjectToBed(objectGeometryModel3D);
                CheckPrintMargins();

                // Stops at the first model hit so lower hits do not rotate it again.
                behavior = HitTestResultBehavior.Stop;
            }
            return behavior;
        }

        /// <summary>
		/// Zoom in and out with the keyboard
		/// </summary>
		private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // The minus key on the keypad might also require this as OemMinus
            if (e.Key == Key.OemMinus)
                camera.Width *= 1.2;

            // The minus key on the keypad might also require this as OemPlus
            else if (e.Key == Key.OemPlus)
                camera.Width /= 1.2;
        }

        //
        // Open a file dropped onto the view
        //
        private void Grid_Drop(object sender, DragEventArgs e)
        {
            // Only the first dropped file is used, chosen by extension as on the command line.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] droppedFilePaths = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (droppedFilePaths[0].EndsWith(".stl", StringComparison.OrdinalIgnoreCase))
                    OpenStlFile(droppedFilePaths[0]);
                else if (droppedFilePaths[0].EndsWith(".solmelor", StringComparison.OrdinalIgnoreCase))
                    OpenGcodeFile(droppedFilePaths[0]);
            }
        }

        #region Gcode layer view
        /// <summary>
        /// Updates layers by difference from gcodeLastLayerSlider. Moving up from 5 to 8 with all
        /// layers shown adds 6, 7 and 8; with one layer shown it hides 5, 6 and 7 and then shows 8.
        /// Moving down from 8 to 5 hides 6 through 9 where they exist.
        /// </summary>
        private void SldZlayerHeight_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (gcodeLayers != null)
            {
                // Values are truncated, as on the slider's integer range.
                int sliderLayer = (int)SldZlayerHeight.Value;

                if (sliderLayer > gcodeLastLayerSlider)
                {
                    // Slider moved up, add the new layers
                    for (int layer = gcodeLastLayerSlider + 1; layer <= sliderLayer; layer++)
                    {
                        if (ChkGcodeShowAllLayers.IsChecked == true)
                            ShowGcodeLayer(layer);

                        if (ChkGcodeShowAllLayers.IsChecked == false && layer > 0)
                            HideGcodeLayer(layer - 1);
                    }

                    if (ChkGcodeShowAllLayers.IsChecked == false)
                        ShowGcodeLayer(sliderLayer);

                    gcodeLastLayerSlider = sliderLayer;
                }
                else if (sliderLayer < gcodeLastLayerSlider)
                {
                    // Slider moved down, remove the layers above the slider
                    for (int layer = gcodeLastLayerSlider; layer >= sliderLayer; layer--)
                    {
                        // The top layer has nothing above it to hide.
                        if (layer < gcodeLayers.Count - 1)
                            HideGcodeLayer(layer + 1);
                    }

                    if (ChkGcodeShowAllLayers.IsChecked == false)
                        ShowGcodeLayer(sliderLayer);

                    gcodeLastLayerSlider = sliderLayer;
                }

                // Show the height of the top layer
                GeometryModel3D[] topLayerExtruders = gcodeLayers[gcodeLastLayerSlider];
                int extruderNum = 0;
                if (topLayerExtruders[1] != null)
                    extruderNum = 1;
                else if (topLayerExtruders[2] != null)
                    extruderNum = 2;
                else if (topLayerExtruders[3] != null)
                    extruderNum = 3;
                // Bottom plus height of the layer geometry gives its top: bounds at Z 4.75 with
                // size 0.25 read "5.00mm".
                LblZlayerHeight.Content = (topLayerExtruders[extruderNum].Geometry.Bounds.Z + topLayerExtruders[extruderNum].Geometry.Bounds.SizeZ).ToString("F2") + "mm";
            }

            // Move bed, model and bound box to front
            if (bedGeometryModel3D != null)
            {
                // After any layer change the translucent models are moved after the layers again.
                myModel3DGroup.Children.Remove(bedGeometryModel3D);
                myModel3DGroup.Children.Add(bedGeometryModel3D);
            }
            if (objectGeometryModel3D != null)
            {
                myModel3DGroup.Children.Remove(objectGeometryModel3D);
                myModel3DGroup.Children.Add(objectGeometryModel3D);
            }
            if (myModel3DGroup.Children.Contains(boundBoxGeometryModel3D))
            {
                myModel3DGroup.Children.Remove(boundBoxGeometryModel3D);
                myModel3DGroup.Children.Add(boundBoxGeometryModel3D);
            }
            if (multiMaterial1GeometryModel3D != null)
            {
                myModel3DGroup.Children.Remove(multiMaterial1GeometryModel3D);
                myModel3DGroup.Children.Add(multiMaterial1GeometryModel3D);
            }
            if (multiMaterial2GeometryModel3D != null)
            {
                myModel3DGroup.Children.Remove(multiMaterial2GeometryModel3D);
                myModel3DGroup.Children.Add(multiMaterial2GeometryModel3D);
            }
        }

        private void ChkGcodeShowAllLayers_Click(object sender, RoutedEventArgs e)
        {
            if (gcodeLayers != null)
            {
                // One-layer mode hides everything and shows only the slider's layer.
                if (ChkGcodeShowAllLayers.IsChecked == false)
                {
                    // Only show the current layer
                    for (int layer = 0; layer < gcodeLayers.Count; layer++)
                        HideGcodeLayer(layer);
                    ShowGcodeLayer((int)SldZlayerHeight.Value);
                }
                else
                {
                    // Show the layers below the current layer
                    for (int layer = 0; layer < (int)SldZlayerHeight.Value; layer++)
                        ShowGcodeLayer(layer);
                }

                // Move bed, model and bound box to front
                if (bedGeometryModel3D != null)
                {
                    myModel3DGroup.Children.Remove(bedGeometryModel3D);
                    myModel3DGroup.Children.Add(bedGeometryModel3D);
                }
                if (objectGeometryModel3D != null)
                {
                    myModel3DGroup.Children.Remove(objectGeometryModel3D);
                    myModel3DGroup.Children.Add(objectGeometryModel3D);
                }
                if (myModel3DGroup.Children.Contains(boundBoxGeometryModel3D))
                {
                    myModel3DGroup.Children.Remove(boundBoxGeometryModel3D);
                    myModel3DGroup.Children.Add(boundBoxGeometryModel3D);
                }
            }
        }

        private void ChkGcodeShowE1_Click(object sender, RoutedEventArgs e)
        {
            ReloadGcodeView();
        }

        private void ChkGcodeShowE2_Click(object sender, RoutedEventArgs e)
        {
            ReloadGcodeView();
        }

        private void ChkGcodeShowE3_Click(object sender, RoutedEventArgs e)
        {
            ReloadGcodeView();
        }

        /// <summary>
        /// Runs after any extruder checkbox changes, rebuilding the visible layers from scratch so
        /// ShowGcodeLayer applies the new filter.
        /// </summary>
        private void ReloadGcodeView()
        {
            if (gcodeLayers != null)
            {
                for (int layer = 0; layer < gcodeLayers.Count; layer++)
                    HideGcodeLayer(layer);

                int currentLayer = (int)SldZlayerHeight.Value;
                ShowGcodeLayer(currentLayer);

                // In all-layers mode every layer below the current one is added too; the current
                // one is already shown.
                if (ChkGcodeShowAllLayers.IsChecked == true)
                {
                    for (int layer = 0; layer < (int)SldZlayerHeight.Value; layer++)
                        ShowGcodeLayer(layer);
                }

                // Move bed, model and bound box to front
                if (bedGeometryModel3D != null)
                {
                    myModel3DGroup.Children.Remove(bedGeometryModel3D);
                    myModel3DGroup.Children.Add(bedGeometryModel3D);
                }
                if (objectGeometryModel3D != null)
                {
                    myModel3DGroup.Children.Remove(objectGeometryModel3D);
                    myModel3DGroup.Children.Add(objectGeometryModel3D);
                }
                if (myModel3DGroup.Children.Contains(boundBoxGeometryModel3D))
                {
                    myModel3DGroup.Children.Remove(boundBoxGeometryModel3D);
                    myModel3DGroup.Children.Add(boundBoxGeometryModel3D);
                }
            }
        }

        // Add the extruder models of a layer whose extruders are selected for display
        private void ShowGcodeLayer(int layer)
        {
            // The extruder checkboxes filter what is added; HideGcodeLayer below ignores them so
            // every model of a layer leaves the scene.
            if (gcodeLayers[layer][1] != null && ChkGcodeShowE1.IsChecked == true)
                myModel3DGroup.Children.Add(gcodeLayers[layer][1]);
            if (gcodeLayers[layer][2] != null && ChkGcodeShowE2.IsChecked == true)
                myModel3DGroup.Children.Add(gcodeLayers[layer][2]);
            if (gcodeLayers[layer][3] != null && ChkGcodeShowE3.IsChecked == true)
                myModel3DGroup.Children.Add(gcodeLayers[layer][3]);
        }

        // Remove all extruder models of a layer
        private void HideGcodeLayer(int layer)
        {
            if (gcodeLayers[layer][1] != null)
                myModel3DGroup.Children.Remove(gcodeLayers[layer][1]);
            if (gcodeLayers[layer][2] != null)
                myModel3DGroup.Children.Remove(gcodeLayers[layer][2]);
            if (gcodeLayers[layer][3] != null)
                myModel3DGroup.Children.Remove(gcodeLayers[layer][3]);
        }
        #endregion

        #region Ribbon Document commands
        private void BtnStlOpen_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog();
            fileDialog.Filter = "STL files|*.stl";

            // The dialog result is nullable; only true opens the file.
            bool? result = fileDialog.ShowDialog();
            if (result == true)
                OpenStlFile(fileDialog.FileName);
        }

        private void BtnStlMultiBuildOpen_Click(object sender, RoutedEventArgs e)
        {
            DlgMultiBuildFiles dialogMultiFiles = new DlgMultiBuildFiles();
            dialogMultiFiles.Owner = this;
            // The dialog starts with the last paths used and, on OK, its paths are saved before
            // loading starts.
            dialogMultiFiles.CombinedSTLfilepath = Axon.Properties.Settings.Default.CombinedSTLfilepath;
            dialogMultiFiles.Material1STLfilepath = Axon.Properties.Settings.Default.Material1STLfilepath;
            dialogMultiFiles.Material2STLfilepath = Axon.Properties.Settings.Default.Material2STLfilepath;
            bool? result = dialogMultiFiles.ShowDialog();
            if (result == true)
            {
                Axon.Properties.Settings.Default.CombinedSTLfilepath = dialogMultiFiles.CombinedSTLfilepath;
                Axon.Properties.Settings.Default.Material1STLfilepath = dialogMultiFiles.Material1STLfilepath;
                Axon.Properties.Settings.Default.Material2STLfilepath = dialogMultiFiles.Material2STLfilepath;
                Axon.Properties.Settings.Default.Save();

                // Clears the single model and any earlier multi set before the chain of three
                // loads starts.
                CloseStlModel();

                OpenMultiBuildSTLfiles();
            }
        }

        /// <summary>
        /// Disables the model controls that OpenStlFile_CompletedEventHandler enables.
        /// </summary>
        private void BtnStlClose_Click(object sender, RoutedEventArgs e)
        {
            CloseStlModel();
            BtnStlClose.IsEnabled = false;
            BtnStlSaveAs.IsEnabled = false;
            GrpGeometryRotate.IsEnabled = false;
            GrpGeometryScale.IsEnabled = false;
            GrpBuildGcode.IsEnabled = false;
        }

        /// <summary>
        /// Saves the model with its current transforms through SaveStlFile.
        /// </summary>
        private void BtnStlSaveAs_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog fileDialog = new Microsoft.Win32.SaveFileDialog();
            fileDialog.Filter = "STL files|*.stl";

            bool? result = fileDialog.ShowDialog();
            if (result == true)
                SaveStlFile(fileDialog.FileName);
        }

        private void BtnGcodeOpen_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog();
            // The filter also accepts .gcode, unlike drag and drop and the command line.
            fileDialog.Filter = "Gcode files|*.solmelor;*.gcode";

            bool? result = fileDialog.ShowDialog();
            if (result == true)
                OpenGcodeFile(fileDialog.FileName);
        }

        private void BtnGcodeClose_Click(object sender, RoutedEventArgs e)
        {
            // The return value is not used; if the user keeps an unsaved build, it simply stays
            // loaded.
            CloseGcodeModel();
        }

        private void BtnGcodeSaveAs_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog fileDialog = new Microsoft.Win32.SaveFileDialog();
            // The default name drops " (rebuilt)" and the extension: "part (rebuilt).stl" gives
            // "part".
            if (stlFilePath != null)
                fileDialog.FileName = Path.GetFileNameWithoutExtension(stlFilePath.Replace(" (rebuilt)", ""));
            fileDialog.Filter = "SOLMELOR Gcode files|*.solmelor";

            bool? result = fileDialog.ShowDialog();
            if (result == true)
            {
                try
                {
                    // Copies the build output over any existing file at the chosen path.
                    if (File.Exists(exportedSolmelorFilePath))
                        File.Copy(exportedSolmelorFilePath, fileDialog.FileName, true);
                    warnSaveBuildFile = false;
                }
                catch (Exception ex)
                {
                    new DlgMessage(this, "Error saving build file: " + ex.Message).ShowDialog();
                }
            }
        }

        /// <summary>
        /// Inch input scales the model by 25.4, so 2 units become 50.8; mm input divides by 25.4.
        /// Both remove the align translate first so AlignObjectToBed appends it again last.
        /// </summary>
        private void RdoScale_Checked(object sender, RoutedEventArgs e)
        {
            if (objectGeometryModel3D != null)
            {
                System.Windows.Controls.Ribbon.RibbonRadioButton radioButton = sender as System.Windows.Controls.Ribbon.RibbonRadioButton;
                Transform3DGroup transform3DGroup = objectGeometryModel3D.Transform as Transform3DGroup;
                // Removing first keeps only one copy of the unit scale in the group.
                transform3DGroup.Children.Remove(alignZToBedTranslateTransform3D);
                transform3DGroup.Children.Remove(inchUnitsScaleTransform);

                if (radioButton == RdoScaleMm)
                {
                    inchUnitsScaleTransform.ScaleX = 1 / MmToInch;
                    inchUnitsScaleTransform.ScaleY = 1 / MmToInch;
                    inchUnitsScaleTransform.ScaleZ = 1 / MmToInch;
                    // Index 0 applies the unit scale to the raw mesh before centring, rotations
                    // and other scales.
                    transform3DGroup.Children.Insert(0, inchUnitsScaleTransform);
                }
                else if (radioButton == RdoScaleInch)
                {
                    inchUnitsScaleTransform.ScaleX = MmToInch;
                    inchUnitsScaleTransform.ScaleY = MmToInch;
                    inchUnitsScaleTransform.ScaleZ = MmToInch;
                    transform3DGroup.Children.Insert(0, inchUnitsScaleTransform);
                }

                AlignObjectToBed(objectGeometryModel3D);
                CheckPrintMargins();
            }
        }

        private void RdoScale_Unchecked(object sender, RoutedEventArgs e)
        {
            // Both radio buttons are unchecked when a model is opened or a scale is undone, so
            // this also runs with no model in some sequences, and then has nothing to undo.
            if (objectGeometryModel3D != null)
            {
                Transform3DGroup transform3DGroup = objectGeometryModel3D.Transform as Transform3DGroup;
                // Only removes the unit scale; its values stay as set and are reset on open or by
                // BtnScaleUndo_Click.
                transform3DGroup.Children.Remove(inchUnitsScaleTransform);
            }
        }

        /// <summary>
        /// The percent box holds text accepted by TxtScalePC_LostKeyboardFocus: 150 gives a factor
        /// of 1.5 on every axis.
        /// </summary>
        private void BtnScaleUp_Click(object sender, RoutedEventArgs e)
        {
            float ScaleSTL = float.Parse(TxtScalePC.Text);

            // Each press multiplies the current size again, so two presses at 150 give 2.25.
            ScaleSTL = ScaleSTL / 100;

            ScaleSTLobject(ScaleSTL, ScaleSTL, ScaleSTL);
        }

        /// <summary>
        /// Appends the scale after existing transforms, so it scales about the world origin and
        /// moves the model as well as resizing it. Any exception, such as having no model, is
        /// swallowed and nothing changes.
        /// </summary>
        private void ScaleSTLobject(double scaleMultiplierX, double scaleMultiplierY, double scaleMultiplierZ)
        {
            try
            {
                Transform3DGroup transform3DGroup = objectGeometryModel3D.Transform as Transform3DGroup;
                // A new transform on each call, so BtnScaleUndo_Click can find and remove every
                // one.
                ScaleTransform3D scale = new ScaleTransform3D(scaleMultiplierX, scaleMultiplierY, scaleMultiplierZ);

                transform3DGroup.Children.Remove(alignZToBedTranslateTransform3D);
                transform3DGroup.Children.Add(scale);

                AlignObjectToBed(objectGeometryModel3D);
                CheckPrintMargins();
            }
            catch { }
        }

        private void BtnScaleUndo_Click(object sender, RoutedEventArgs e)
        {
            //Remove stl Scaling
            Transform3DGroup modelTransform3DGroup = objectGeometryModel3D.Transform as Transform3DGroup;

            Transform3DGroup tempTransform3DGroup = new Transform3DGroup();
            // Scales are collected first because removing from Children while enumerating it would
            // break the enumeration; this also catches the unit scale.
            foreach (Transform3D transform3D in modelTransform3DGroup.Children)
            {
                if (transform3D.GetType() == typeof(ScaleTransform3D))
                    tempTransform3DGroup.Children.Add(transform3D);
            }
            foreach (Transform3D transform3D in tempTransform3DGroup.Children)
            {
                modelTransform3DGroup.Children.Remove(transform3D);
            }
            //Reset the inch/mm transform matrix
            inchUnitsScaleTransform.ScaleX = 1;
            inchUnitsScaleTransform.ScaleY = 1;
            inchUnitsScaleTransform.ScaleZ = 1;
            // Unchecking a checked radio raises RdoScale_Unchecked, which removes the unit scale
            // again before it is added back below.
            RdoScaleInch.IsChecked = false;
            RdoScaleMm.IsChecked = false;
            // The unit scale comes back at the end with factor 1, so it changes nothing until a
            // radio is chosen.
            modelTransform3DGroup.Children.Add(inchUnitsScaleTransform); // Add back any user mm<>inch matrix
            AlignObjectToBed(objectGeometryModel3D);
            CheckPrintMargins();
        }

        /// <summary>
        /// Accepts values strictly between 1 and 10000: "1" and "0.5" are rejected and put back to
        /// the last accepted text.
        /// </summary>
        private void TxtScalePC_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            bool invalid = true;
            try
            {
                float scalePC = float.Parse(TxtScalePC.Text);
                if (scalePC > 1 && scalePC < 10000)
                    invalid = false;
            }
            catch { }
            if (invalid == true)
                TxtScalePC.Text = previousScalePC;
            else
                previousScalePC = TxtScalePC.Text;
        }

        /// <summary>
        /// The X and Z handlers negate the typed angle and the Y handler does not. Each rotation is
        /// appended, so it turns about a world axis through the origin on top of earlier ones; a
        /// parse error or missing model is swallowed.
        /// </summary>
        private void BtnRotateX_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                float rotateX = float.Parse(TxtRotateX.Text);
                RotateTransform3D rotation = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), -rotateX));
                Transform3DGroup transform3DGroup = objectGeometryModel3D.Transform as Transform3DGroup;
                transform3DGroup.Children.Remove(alignZToBedTranslateTransform3D);
                transform3DGroup.Children.Add(rotation);

                AlignObjectToBed(objectGeometryModel3D);

                CheckPrintMargins();
            }
            catch { }
        }

        private void BtnRotateY_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                float rotateY = float.Parse(TxtRotateY.Text);
                // The Y angle is used with its sign as typed.
                RotateTransform3D rotation = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), rotateY));
                Transform3DGroup transform3DGroup = objectGeometryModel3D.Transform as Transform3DGroup;
                transform3DGroup.Children.Remove(alignZToBedTranslateTransform3D);
                transform3DGroup.Children.Add(rotation);

                AlignObjectToBed(objectGeometryModel3D);
                CheckPrintMargins();
            }
            catch { }
        }

        private void BtnRotateZ_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                float rotateZ = float.Parse(TxtRotateZ.Text);
                RotateTransform3D rotation = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), -rotateZ));
                Transform3DGroup transform3DGroup = objectGeometryModel3D.Transform as Transform3DGroup;
                transform3DGroup.Children.Remove(alignZToBedTranslateTransform3D);
                transform3DGroup.Children.Add(rotation);

                // A turn about Z leaves every Z value as it was, so the bed lift stays right and
                // only a refresh is needed, which also appends the align translate again.
                UpdateObjectSizeAndPosition(objectGeometryModel3D);
                CheckPrintMargins();
            }
            catch { }
        }

        private void BtnRotateUndo_Click(object sender, RoutedEventArgs e)
        {
            RevertRotations();
        }

        /// <summary>
        /// Removes every RotateTransform3D, including those from HitTestDown, then lifts and checks
        /// the model again; translates and scales remain, so the centring set by a flatten click
        /// stays.
        /// </summary>
        private void RevertRotations()
        {
            //Remove stl Rotation
            Transform3DGroup modelTransform3DGroup = objectGeometryModel3D.Transform as Transform3DGroup;

            // Collected first for the same enumeration reason as in BtnScaleUndo_Click.
            Transform3DGroup tempTransform3DGroup = new Transform3DGroup();
            foreach (Transform3D transform3D in modelTransform3DGroup.Children)
            {
                if (transform3D.GetType() == typeof(RotateTransform3D))
                    tempTransform3DGroup.Children.Add(transform3D);
            }
            foreach (Transform3D transform3D in tempTransform3DGroup.Children)
            {
                modelTransform3DGroup.Children.Remove(transform3D);
            }

            AlignObjectToBed(objectGeometryModel3D);
            CheckPrintMargins();
        }

        //
        // Rotate text box validation
        // 

        private void TxtRotateX_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            ValidateRotationAmount(TxtRotateX, ref previousRotateX);
        }

        private void TxtRotateY_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            ValidateRotationAmount(TxtRotateY, ref previousRotateY);
        }

        private void TxtRotateZ_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            ValidateRotationAmount(TxtRotateZ, ref previousRotateZ);
        }

        /// <summary>
        /// Accepts angles strictly between -360 and 360; the ref parameter updates the matching
        /// previous-value field directly.
        /// </summary>
        private void ValidateRotationAmount(System.Windows.Controls.Ribbon.RibbonTextBox textBox, ref string previousValue)
        {
            bool invalid = true;
            try
            {
                float rotate = float.Parse(textBox.Text);
                if (rotate > -360 && rotate < 360)
                    invalid = false;
            }
            catch
            {
            }
            if (invalid)
                textBox.Text = previousValue;   // Restore to the old value
            else
                previousValue = textBox.Text;           // Save it
        }

        private void BtnZoomIn_Click(object sender, RoutedEventArgs e)
        {
            // Each step divides the width by 1.2, so 500 becomes about 416.7; unlike the mouse
            // wheel there are no limits.
            camera.Width /= 1.2;
        }

        private void BtnZoomOut_Click(object sender, RoutedEventArgs e)
        {
            camera.Width *= 1.2;
        }

        private void BtnViewTop_Click(object sender, RoutedEventArgs e)
        {
            ViewDefault();
        }

        private void BtnViewFront_Click(object sender, RoutedEventArgs e)
        {
            ViewDefault();
            // Starts from ViewDefault so the camera is back at Z 900 before the 90-degree turn
            // about X.
            camera.Transform = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), 90));
            myPointLight.Transform = camera.Transform;
        }

        private void BtnViewRight_Click(object sender, RoutedEventArgs e)
        {
            ViewDefault();
            // A 120-degree turn about (1,1,1) maps X to Y, Y to Z and Z to X.
            camera.Transform = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 1, 1), 120));
            myPointLight.Transform = camera.Transform;
        }

        private void BtnViewLeft_Click(object sender, RoutedEventArgs e)
        {
            ViewDefault();
            // Camera and light again get the same instance, so mouse rotation keeps turning both.
            camera.Transform = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(-1, 1, 1), -120));
            myPointLight.Transform = camera.Transform;
        }

        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            // Any failure to start the help page is ignored.
            try
            {
                System.Diagnostics.Process.Start("http://help.example/display/Axon+2+help?os_username=USERNAME_PLACEHOLDER&os_password=PASSWORD_PLACEHOLDER");
            }
            catch
            {
            }
        }
        #endregion

        #region configuration tab
        private void BtnPrinterConfig_Click(object sender, RoutedEventArgs e)
        {
            ShowPrinterConfigDialog();
        }

        private void ShowPrinterConfigDialog()
        {
            // Don't create a new printerConfig class or we will loose the MaterialProfiles the first one will be used to update the new one
            DlgPrinterSetup dlgPrinterSetup = new DlgPrinterSetup(printerConfig);
            dlgPrinterSetup.Owner = this;

            bool? result = dlgPrinterSetup.ShowDialog();
            if (result == true)
            {
                // Resetting to null and back makes the grid re-read values the dialog changed in
                // place on the same object.
                GrdPrinterConfig.DataContext = null;
                GrdPrinterConfig.DataContext = printerConfig;

                // update 3d model
                try
                {
                    // The printer type and margins may have changed, so the bed and boxes are
                    // rebuilt and the margins rechecked.
                    LoadBed();
                    CreateBoundBox();
                    CheckPrintMargins();
                }
                catch (ApplicationException ex)
                {
                    new DlgMessage(this, "Error loading print bed data: " + ex.Message).ShowDialog();
                    DiagsLog.WriteLine("Error loading printbed data", ex);
                }
            }
        }
        #endregion

        /// <summary>
        /// Hands the dialog the printer configuration, whether a multi-material set is loaded and a
        /// CheckBounds value per extruder. On OK the chosen profile is saved and becomes
        /// selectedBuildStyleProfile.
        /// </summary>
        private bool? ShowBuildSettingsDialog(string okButtonText)
        {
            bool? returnDlgValue = false;

            // CheckBounds is read at this moment, from the labels CheckExtruderMargins last set.
            DlgBuildSettings dlgBuildSettings = new DlgBuildSettings(printerConfig, multiCombinedGeometryModel3D != null, CheckBounds(1), CheckBounds(2), CheckBounds(3));
            dlgBuildSettings.Owner = this;
            dlgBuildSettings.MaterialProfiles = ProfileManager.LoadMaterialProfiles();
            dlgBuildSettings.BuildStyleProfiles = (List<BuildStyleProfile>)GalCatProfile.ItemsSource;
            dlgBuildSettings.SelectedBuildStyleProfileName = (string)GalProfile.SelectedValue;
            dlgBuildSettings.OKbuttonText = okButtonText;
            returnDlgValue = dlgBuildSettings.ShowDialog();
            // A result of false or null leaves the previous profile selection in place.
            if (returnDlgValue == true)
            {
                selectedBuildStyleProfile = dlgBuildSettings.SelectedBuildStyleProfile;
                selectedBuildStyleProfile.Save();

                GalCatProfile.ItemsSource = dlgBuildSettings.BuildStyleProfiles;
                GalProfile.SelectedItem = selectedBuildStyleProfile;
            }
            return returnDlgValue;
        }

        /// <summary>
        /// Returns true when that extruder's material label is not visible; IsVisible is also false
        /// while the label's ancestors or the window are hidden. Any other extruder number gives
        /// false.
        /// </summary>
        private bool CheckBounds(int extruder)
        {
            bool pass = false;
            if(extruder == 1)
                pass = !LblE1Material.IsVisible;
            else if (extruder == 2)
                pass = !LblE2Material.IsVisible;
            else if (extruder == 3)
                pass = !LblE3Material.IsVisible;
            return pass;
        }

        private void BtnBuildSettings_Click(object sender, RoutedEventArgs e)
        {
            ShowBuildSettingsDialog("OK");
        }

        private void BtnMaterialProfileEditor_Click(object sender, RoutedEventArgs e)
        {
            DlgMaterialProfileEditor editor = new DlgMaterialProfileEditor();
            editor.Owner = this;
            editor.MaterialProfiles = ProfileManager.LoadMaterialProfiles();
            // Index 1 requires at least two material profiles to be loaded.
            editor.SelectedMaterialProfile = editor.MaterialProfiles[1];
            editor.SelectedMaterialProfileName = "ABS white";
            editor.ShowDialog();
        }

        private void BtnBuild_Click(object sender, RoutedEventArgs e)
        {
            // Show the build settings dialog to the user
            bool? returnDlgValue = ShowBuildSettingsDialog("Build");

            // Without a multi set the loaded STL is saved with its transforms and that file is
            // built; with one, MultiMaterialBuild uses the three paths in the settings.
            if (returnDlgValue == true)
            {
                // If stlFilePath is not null then we will only print this file
                if (multiCombinedGeometryModel3D == null)
                {
                    // Drops the four-character extension: "part.stl" becomes "part".
                    string currentStlFilePath = stlFilePath.Remove(stlFilePath.Length - 4);
                    string savedStlFilePath;

                    // "part.stl" saves "part (rebuilt).stl"; an already rebuilt file is saved over
                    // itself. Both give "part (rebuilt)_export_p.gcode" as the export path.
                    if (!currentStlFilePath.Contains("(rebuilt)"))  // Make sure that "(rebuilt)" is only appended once
                    {
                        //Set a new (rebuilt) save file
                        savedStlFilePath = currentStlFilePath + " (rebuilt).stl";
                        exportedSolmelorFilePath = currentStlFilePath + " (rebuilt)_export_p.gcode";
                    }
                    else
                    {
                        savedStlFilePath = stlFilePath;
                        exportedSolmelorFilePath = currentStlFilePath + "_export_p.gcode";
                    }

                    // An old file at the export path is removed before the build starts.
                    if (File.Exists(exportedSolmelorFilePath))
                        File.Delete(exportedSolmelorFilePath);

                    // The saved file carries every placement, which is why OpenStlFile does not
                    // recentre "(rebuilt)" files.
                    SaveStlFile(savedStlFilePath);

                    SingleMaterialBuild(savedStlFilePath);
                }
                else
                {
                    // Multimaterial build
                    MultiMaterialBuild();
                }
            }

            // The settings dialog was given printerConfig and may have changed it, so the grid
            // re-reads it.
            GrdPrinterConfig.DataContext = null;
            GrdPrinterConfig.DataContext = printerConfig;

        }

        /// <summary>
        /// The parameter hides the field of the same name. Prepares the "Current" profile from slot
        /// 0, starts the build with progress and completion callbacks, and in interactive use
        /// blocks on the modal progress dialog. Unattended builds return at once and end in the
        /// completion handler.
        /// </summary>
        private void SingleMaterialBuild(string stlFilePath)
        {
            if (stlFilePath != null)
            {
                try
                {
                    // Writes the profile files the build reads under the name "Current", so it
                    // must run before BuildSkeinforgeGcode.
                    ProfileManager.InitialiseSkeinforgeProfile(selectedBuildStyleProfile, 0, "Current");

                    warnSaveBuildFile = false;
                    skeinforgeGcodeBuild = new SkeinforgeGcodeBuild();
                    skeinforgeGcodeBuild.BuildSkeinforgeGcode(stlFilePath, "Current", new SkeinforgeGcodeBuild.SkeinforgeProgressEventHandler(SkeinforgeBuildProgressEventHandler), new SkeinforgeGcodeBuild.SkeinforgeBuildCompletedEventHandler(SkeinforgeBuildEndedEventHandler));

                    // Unattended builds show no dialog; progress updates are skipped because
                    // dlgBuildProgress is null.
                    if (automatedBuildFilePath == null)         // Not automatic build
                    {
                        dlgBuildProgress = new DlgBuildProgress();
                        dlgBuildProgress.Owner = this;
                        // Layer count is height over thickness: a 20 mm model at 0.25 gives 80.
                        if (objectGeometryModel3D != null)
                            dlgBuildProgress.MaxLayers = objectGeometryModel3D.Bounds.SizeZ / selectedBuildStyleProfile.LayerThickness;
                        else if (multiCombinedGeometryModel3D != null)
                            dlgBuildProgress.MaxLayers = multiCombinedGeometryModel3D.Bounds.SizeZ / selectedBuildStyleProfile.LayerThickness;
                        dlgBuildProgress.SelectedBuildStyleProfile = selectedBuildStyleProfile;

                        GrpBuildFile.Visibility = System.Windows.Visibility.Hidden;

                        bool? dlgBuildProgressResult = dlgBuildProgress.ShowDialog();

                        // Any result other than true, including closing the dialog, kills the
                        // build.
                        if (dlgBuildProgressResult != true)
                        {
                            // Build cancelled
                            if (skeinforgeGcodeBuild != null)
                                skeinforgeGcodeBuild.KillBuildProcess();
                        }
                    }
                }
                catch (ApplicationException ex)
                {
                    // Native error 2 is the Windows file-not-found code, here reported as a
                    // missing Python executable.
                    if (ex.InnerException != null && ex.InnerException.GetType() == typeof(Win32Exception))
                    {
                        if (((Win32Exception)ex.InnerException).NativeErrorCode == 2)
                            MessageBox.Show(this, "Error starting Python, executable not found.");
                        else
                            MessageBox.Show(this, "Build error: " + ex);
                    }
                    else
                        MessageBox.Show(this, "Build error: " + ex);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Build error: " + ex);
                }
            }
        }

        private void MultiMaterialBuild()
        {
            try
            {
                MultiMaterialBuilder multiMaterialBuilder = new MultiMaterialBuilder();
                // Each STL path goes with its model's lowest Z after its lift, so the builder can
                // match the heights of the three parts.
                multiMaterialBuilder.MultiMaterialBuild(printerConfig, selectedBuildStyleProfile,
                    Axon.Properties.Settings.Default.CombinedSTLfilepath, multiCombinedGeometryModel3D.Bounds.Z,
                    Axon.Properties.Settings.Default.Material1STLfilepath, multiMaterial1GeometryModel3D.Bounds.Z,
                    Axon.Properties.Settings.Default.Material2STLfilepath, multiMaterial2GeometryModel3D.Bounds.Z,
                    new SkeinforgeGcodeBuild.SkeinforgeProgressEventHandler(MultiMaterialBuildProgressEventHandler),
                    new MultiMaterialBuilder.MultiMaterialBuildCompleteEvent(MultiMaterialBuildCompleted));

                if (automatedBuildFilePath == null)         // Not automatic build
                {
                    dlgBuildProgress = new DlgBuildProgress();
                    dlgBuildProgress.Owner = this;
                    if (objectGeometryModel3D != null)
                        dlgBuildProgress.MaxLayers = objectGeometryModel3D.Bounds.SizeZ / selectedBuildStyleProfile.LayerThickness;
                    else if (multiCombinedGeometryModel3D != null)
                        dlgBuildProgress.MaxLayers = multiCombinedGeometryModel3D.Bounds.SizeZ / selectedBuildStyleProfile.LayerThickness;
                    dlgBuildProgress.SelectedBuildStyleProfile = selectedBuildStyleProfile;

                    bool? dlgBuildProgressResult = dlgBuildProgress.ShowDialog();

                    // Only an explicit false kills the build.
                    if (dlgBuildProgressResult == false)
                    {
                        // Build cancelled
                        if (multiMaterialBuilder != null)
                            multiMaterialBuilder.KillBuildProcess();
                    }
                }
            }
            catch (ApplicationException ex)
            {
                new DlgMessage(this, "Multi material build error: " + ex).ShowDialog();
            }
        }


        private void MultiMaterialBuildProgressEventHandler(string progress)
        {
            // Progress arrives through a callback; BeginInvoke moves the update onto the window's
            // dispatcher.
            Dispatcher.BeginInvoke(new Action<string>(UpdateMultiMaterialBuildProgress), progress);
        }

        private void UpdateMultiMaterialBuildProgress(string progress)
        {
            // A leading '^' marks progress for the multi-material part of the dialog; it is
            // stripped, so "^x" is shown as "x", and other text goes to the ordinary progress
            // line.
            if (!progress.StartsWith("^"))
                UpdateBuildProgress(progress);
            else if (dlgBuildProgress != null)
                dlgBuildProgress.UpdateMultiMaterialBuildProgress(progress.Remove(0, 1));
        }


        private void SkeinforgeBuildProgressEventHandler(string progress)
        {
            Dispatcher.BeginInvoke(new Action<string>(UpdateBuildProgress), progress);
        }

        private void UpdateBuildProgress(string progress)
        {
            // Null in unattended builds, so updates are dropped.
            if (dlgBuildProgress != null)
                dlgBuildProgress.UpdateBuildProgress(progress);
        }

        /// <summary>
        /// The parameter is the build's raw output and hides the field of the same name; null means
        /// the build failed. Post-processing runs here; window work is queued through the
        /// dispatcher. The raw file is deleted at the end in every case.
        /// </summary>
        private void SkeinforgeBuildEndedEventHandler(string exportedSolmelorFilePath)
        {
            // Place the file into the place where the user wants it
            if (exportedSolmelorFilePath != null) // Build OK
            {
                SkeinforgeBuildProgressEventHandler("Running SolmeLor Gcode post processor...");

                SkeinforgeGcodeProcessor skeinforgeGcodeProcessor = new SkeinforgeGcodeProcessor();
                // The post-processor writes the processed gcode to the path it returns.
                string gcodeFilePath = skeinforgeGcodeProcessor.ProcessGcodeFile(printerConfig, selectedBuildStyleProfile, 0, exportedSolmelorFilePath);


                if (automatedBuildFilePath == null)         // Not automatic build
                {
                    SkeinforgeBuildProgressEventHandler("Opening built Gcode...");
                    // The open and the verify are queued in this order, so the check runs after
                    // the loaded view has been set up.
                    Dispatcher.BeginInvoke(new Action<string>(OpenExportedGcodeFile), gcodeFilePath);

                    // Verification only warns; the loaded gcode stays open on failure.
                    Dispatcher.BeginInvoke(new Action<string>(VerifySolmelorGcode), gcodeFilePath);

                    SkeinforgeBuildProgressEventHandler("Build complete");

                    if (dlgBuildProgress != null)
                        Dispatcher.BeginInvoke(new Action<GcodeStatistics>(dlgBuildProgress.SetBuildStatistics), skeinforgeGcodeProcessor.GcodeStatistics);
                }
                else
                {
                    // Automatic build, rename output file to the correct file
                    if (File.Exists(gcodeFilePath))
                    {
                        try
                        {
                            if (File.Exists(automatedBuildFilePath))
                                File.Delete(automatedBuildFilePath);
                            File.Move(gcodeFilePath, automatedBuildFilePath);
                        }
                        catch { }
                    }
                    // An unattended build ends the application whether or not the move succeeded.
                    Dispatcher.BeginInvoke(new Action(OnBuildEndExitApplication));
                }
            }
            else
            {
                // The failure is handled on the dispatcher by OnBuildEndNoExportedFile.
                Dispatcher.BeginInvoke(new Action(OnBuildEndNoExportedFile));
            }

            // Delete the unprocessed exported file
            try
            {
                // Removes the raw output; the processed file at gcodeFilePath is kept.
                if (File.Exists(exportedSolmelorFilePath))
                    File.Delete(exportedSolmelorFilePath);
            }
            catch { }

        }

        private void OnBuildEndNoExportedFile()
        {
            // An unattended build has no progress dialog: the failure is logged and the application
            // exits, as it does when such a build ends well.
            if (automatedBuildFilePath != null)
            {
                DiagsLog.WriteLine("The build process has encountered a problem and has halted.");
                OnBuildEndExitApplication();
                return;
            }
            // True or null means the user did not cancel, so the failure is reported; after a
            // cancel the dialog is only hidden.
            bool? dlgBuildProgressResult = dlgBuildProgress.DialogResult;
            if (dlgBuildProgressResult == true || dlgBuildProgressResult == null)
                new DlgMessage(this, "The build process has encountered a problem and has halted. This could be due to a faulty STL file, or problem starting Skeinforge.").ShowDialog();
            dlgBuildProgress.Hide();
        }

        // GCode is fiddled with and moved to a new file,  Now we have exported_p file ready for verification tests.
        // The non _p file has not been modified.
        private void VerifySolmelorGcode(string gcodeFilePath)
        {
            try
            {
                // Any exception from the checks becomes a warning that names its message.
                Tests.VerifySolmelorGcode(gcodeFilePath);
            }
            catch (Exception ex)
            {
                new DlgMessage(this, "Warning: SOLMELOR build file verify fail, this build may not print properly.\n" + ex.Message).ShowDialog();
            }
        }

        private void OnBuildEndExitApplication()
        {
            // Used at the end of every unattended build.
            Application.Current.Shutdown();
        }

        private void MultiMaterialBuildCompleted(string mergedFilePath, GcodeStatistics gcodeStatistics)
        {
            // A null path means one of the slicer builds failed, which ends as a single build does
            if (mergedFilePath == null)
                Dispatcher.BeginInvoke(new Action(OnBuildEndNoExportedFile));
            // Place the file into the place where the user wants it
            else if (automatedBuildFilePath == null)         // Not automatic build
            {
                // The merged file becomes the build output, so Save As copies it and closing
                // deletes it.
                exportedSolmelorFilePath = mergedFilePath;
                Dispatcher.BeginInvoke(new Action<string>(OpenExportedGcodeFile), mergedFilePath);

                SkeinforgeBuildProgressEventHandler("Build complete");

                if (dlgBuildProgress != null)
                    Dispatcher.BeginInvoke(new Action<GcodeStatistics>(dlgBuildProgress.SetBuildStatistics), gcodeStatistics);
            }
            else
            {
                // Automatic build, rename output file to the correct file
                if (File.Exists(mergedFilePath))
                {
                    try
                    {
                        if (File.Exists(automatedBuildFilePath))
                            File.Delete(automatedBuildFilePath);
                        File.Move(mergedFilePath, automatedBuildFilePath);
                    }
                    catch { }
                }
                Dispatcher.BeginInvoke(new Action(OnBuildEndExitApplication));
            }
        }

        private void OpenMultiBuildSTLfiles()
        {
            // Removing and nulling all three fields makes the completion handler fill the combined
            // slot first.
            myModel3DGroup.Children.Remove(multiCombinedGeometryModel3D);
            myModel3DGroup.Children.Remove(multiMaterial1GeometryModel3D);
            myModel3DGroup.Children.Remove(multiMaterial2GeometryModel3D);
            // Which slot a finished load fills depends only on which of these fields is still
            // null.
            multiCombinedGeometryModel3D = null;
            multiMaterial1GeometryModel3D = null;
            multiMaterial2GeometryModel3D = null;
            txtSTLfilename.Text = Path.GetFileName(Axon.Properties.Settings.Default.CombinedSTLfilepath);
            progLoadSTL.Visibility = Visibility.Visible;

            StlFileLoader stlFileLoader = new StlFileLoader();
            // Starts the chain combined, then A, then B; each completion starts the next load.
            stlFileLoader.BeginLoadStlFile(Axon.Properties.Settings.Default.CombinedSTLfilepath, OpenFile_ProgressChangedEventHandler, OpenMultiStlFile_CompletedEventHandler);
        }

        private void OpenMultiStlFile_CompletedEventHandler(List<Point3D> loadThreadStlMeshPositions)
        {
            if (loadThreadStlMeshPositions == null)
            {
                // A failed load stops the chain; models loaded earlier are kept.
                new DlgMessage(this, "Error loading STL file").ShowDialog();
                return;
            }

            // The same code for both
            MeshGeometry3D objectMesh = new MeshGeometry3D();
            // Same one-index-per-vertex layout as the single STL load.
            objectMesh.TriangleIndices = new Int32Collection(loadThreadStlMeshPositions.Count);
            for (int i = 0; i < loadThreadStlMeshPositions.Count; i++)
                objectMesh.TriangleIndices.Add(i);
            objectMesh.Positions = new Point3DCollection(loadThreadStlMeshPositions);

            // Combined is red at 0.2, material A blue at 0.3 and material B green at 0.3; the
            // green starting brush is replaced in every branch.
            SolidColorBrush objectBrush = new SolidColorBrush(Brushes.Green.Color);
            if (multiCombinedGeometryModel3D == null)
            {
                objectBrush.Opacity = 0.2;
                objectBrush.Color = Brushes.Red.Color;
            }
            else if (multiMaterial1GeometryModel3D == null)
            {
                objectBrush.Opacity = 0.3;
                objectBrush.Color = Brushes.Blue.Color;
            }
            else if (multiMaterial2GeometryModel3D == null)
            {
                objectBrush.Opacity = 0.3;
                objectBrush.Color = Brushes.Green.Color;
            }
            DiffuseMaterial objectMaterial = new DiffuseMaterial(objectBrush);

            GeometryModel3D geometry3DModel = new GeometryModel3D(objectMesh, objectMaterial);
            geometry3DModel.Transform = new Transform3DGroup();

            // Checked before the combined field is set, so the combined model is never added to
            // the scene.
            if (multiCombinedGeometryModel3D != null)
                myModel3DGroup.Children.Add(geometry3DModel);

            // Each model gets a new translate; after the third load the field holds the one given
            // to model B.
            alignZToBedTranslateTransform3D = new TranslateTransform3D();

            Transform3DGroup transform3DGroup = geometry3DModel.Transform as Transform3DGroup;
            transform3DGroup.Children.Add(alignZToBedTranslateTransform3D);

            if (multiCombinedGeometryModel3D == null)
            {
                multiCombinedGeometryModel3D = geometry3DModel;
                // The combined lift is recorded; AlignObjectToBed also updates the size labels and
                // limits for this model.
                multiCombinedZoffset = AlignObjectToBed(multiCombinedGeometryModel3D);
                // Open next file, recursion pattern
                StlFileLoader stlFileLoader = new StlFileLoader();
                // Material A is loaded next into the same handler.
                stlFileLoader.BeginLoadStlFile(Axon.Properties.Settings.Default.Material1STLfilepath, OpenFile_ProgressChangedEventHandler, OpenMultiStlFile_CompletedEventHandler);
            }
            else if (multiMaterial1GeometryModel3D == null)
            {
                multiMaterial1GeometryModel3D = geometry3DModel;
                // Open next file, recursion pattern
                StlFileLoader stlFileLoader = new StlFileLoader();
                stlFileLoader.BeginLoadStlFile(Axon.Properties.Settings.Default.Material2STLfilepath, OpenFile_ProgressChangedEventHandler, OpenMultiStlFile_CompletedEventHandler);
            }
            else if (multiMaterial2GeometryModel3D == null)
            {
                multiMaterial2GeometryModel3D = geometry3DModel;
                // B's translate gets the combined lift, and UpdateAlignToBed also appends it to
                // A's group, so both material models share one translate and sit at the combined
                // model's lift; A's own translate stays at zero.
                alignZToBedTranslateTransform3D.OffsetZ = multiCombinedZoffset;
                UpdateAlignToBed(multiMaterial1GeometryModel3D);
                UpdateAlignToBed(multiMaterial2GeometryModel3D);

                BtnStlClose.IsEnabled = true;
                GrpBuildGcode.IsEnabled = true;

                progLoadSTL.Value = 100;

                progLoadSTL.Visibility = Visibility.Hidden;
                txtSTLfilename.Visibility = Visibility.Visible;

                // Add other objects to the model, order them so the big vertex object is first
                // This speeds up graphics rendering
                if (bedGeometryModel3D != null)
                {
                    myModel3DGroup.Children.Remove(bedGeometryModel3D);
                    myModel3DGroup.Children.Add(bedGeometryModel3D);
                }

                if (myModel3DGroup.Children.Contains(boundBoxGeometryModel3D))
                {
                    myModel3DGroup.Children.Remove(boundBoxGeometryModel3D);
                    myModel3DGroup.Children.Add(boundBoxGeometryModel3D);
                }

                // Unattended builds go straight into the build once all three models are ready.
                if (automatedBuildFilePath != null)
                    MultiMaterialBuild();
            }
        }

        /// <summary>
        /// Removes and appends the current align translate so it comes last in the group, or adds
        /// it if it was not there.
        /// </summary>
        private void UpdateAlignToBed(GeometryModel3D geometryModel3D)
        {
            // Transform the mesh with the current translations
            MeshGeometry3D originalMesh = (MeshGeometry3D)geometryModel3D.Geometry;
            Transform3DGroup currentTransformation3DGroup = geometryModel3D.Transform as Transform3DGroup;

            // Apply the translations
            currentTransformation3DGroup.Children.Remove(alignZToBedTranslateTransform3D);
            // After the remove, Add places the translate at the end, after every other transform.
            currentTransformation3DGroup.Children.Add(alignZToBedTranslateTransform3D);
        }

        /// <summary>
        /// Treats the given file as a fresh build output that must be saved before it is discarded.
        /// </summary>
        private void NORLAVEXBuildCompletedEventHandler(string exportedSolmelorFilePath)
        {
            // Open the newly built gcode file
            Dispatcher.BeginInvoke(new Action<string>(OpenExportedGcodeFile), exportedSolmelorFilePath);
        }

        #region Test routines
        private void BtnTest1_Click(object sender, RoutedEventArgs e)
        {

        }

        private void BtnTest2_Click(object sender, RoutedEventArgs e)
        {

        }
        #endregion

    }
}
