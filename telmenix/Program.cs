/*
 * Runs a command-line build that turns the models listed in an XML job file into one build file,
 * using native libraries for support generation, slicing and packaging. NORLAVEXBuild resets the
 * abort flags and loads the configuration. It then parses the job with readXmlFile into ModelList,
 * places the parts on the platform, and writes each plain model's transformed triangles to a work
 * file through WriteSTL and SaveEncryptFile. PrintModels then generates supports, slices every
 * model through zslicent.dll, hands the slice files to convergecube.dll and can delete the
 * intermediate files. ModelList, abortPrint and the key list are instance state shared by these
 * steps, and AbortBuild sets abortPrint and raises the native abort flags so the polling loops
 * stop.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Threading;
using BlowFishCSharp;
using System.IO;

namespace telmenix
{
	/// <summary>
	/// The fields below carry models, keys and options from parsing through placement, writing and
	/// printing, so one instance handles one build at a time; Main creates it and AbortBuild is
	/// public so a build in progress can be stopped.
	/// </summary>
	public class Program
	{
		#region DllImports
		/// <summary>
		/// Every import in this region uses the C calling convention, and each EntryPoint must
		/// match the symbol the DLL exports exactly, or the first call throws
		/// EntryPointNotFoundException.
		/// </summary>
		[DllImport("verify.dll", EntryPoint = "GetVerifyProgress", CallingConvention = CallingConvention.Cdecl)]
		public static extern double GetVerifyProgress();
		[DllImport("verify.dll", EntryPoint = "ClearVerifyProgress", CallingConvention = CallingConvention.Cdecl)]
		public static extern void ClearVerifyProgress();

		[DllImport("verify.dll", EntryPoint = "verifyAbort", CallingConvention = CallingConvention.Cdecl)]
		public static extern void verifyAbort(int abortState);

		/// <summary>
		/// The string array is marshaled as a native array of ANSI C string pointers; size is
		/// passed separately because the native side gets only a pointer, in the style of argc and
		/// argv.
		/// </summary>
		[DllImport("verify.dll", EntryPoint = "verify", CallingConvention = CallingConvention.Cdecl)]
		public static extern int verify(int size, [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] str);

		//zslicent.dll
		[DllImport("zslicent.dll", EntryPoint = "zsliceAbortAPI", CallingConvention = CallingConvention.Cdecl)]
		public static extern void zsliceAbortAPI(int abort);
		/// <summary>
		/// PrintModels polls getCurrentLayerAPI and getTotalLayersAPI once a second after
		/// zsliceAPI, both to report percent progress and to decide when slicing has reached its
		/// next-to-last layer.
		/// </summary>
		[DllImport("zslicent.dll", EntryPoint = "getCurrentLayerAPI", CallingConvention = CallingConvention.Cdecl)]
		public static extern int getCurrentLayerAPI();
		[DllImport("zslicent.dll", EntryPoint = "getTotalLayersAPI", CallingConvention = CallingConvention.Cdecl)]
		public static extern int getTotalLayersAPI();
		/// <summary>
		/// Takes the parameter file named by the model's crgFileName; PrintModels does not check
		/// the return value and judges progress by the layer counters instead.
		/// </summary>
		[DllImport("zslicent.dll", EntryPoint = "zsliceAPI", CallingConvention = CallingConvention.Cdecl)]
		public static extern int zsliceAPI(string crgFileName);


		/// <summary>
		/// PrintModels calls this with 0 after the layer counter reaches the next-to-last layer and
		/// before the slice file is registered with AddSliceModel.
		/// </summary>
		[DllImport("zslicent.dll", EntryPoint = "waitForSliceToComplete", CallingConvention = CallingConvention.Cdecl)]
		public static extern int waitForSliceToComplete(int millisec);

		//SupportGeneration.dll
		[DllImport("SupportGeneration.dll", EntryPoint = "AbortGenDefaults", CallingConvention = CallingConvention.Cdecl)]
		public static extern void AbortGenDefaults(bool abort);
		/// <summary>
		/// The abort setters of this library take a bool: NORLAVEXBuild clears them with false at
		/// the start of a build and AbortBuild sets them with true.
		/// </summary>
		[DllImport("SupportGeneration.dll", EntryPoint = "AbortCtl2odf", CallingConvention = CallingConvention.Cdecl)]
		public static extern void AbortCtl2odf(bool abort);
		[DllImport("SupportGeneration.dll", EntryPoint = "GetCtl2odfProgress", CallingConvention = CallingConvention.Cdecl)]
		public static extern double GetCtl2odfProgress();
		[DllImport("SupportGeneration.dll", EntryPoint = "ClearCtl2odfProgress", CallingConvention = CallingConvention.Cdecl)]
		public static extern void ClearCtl2odfProgress();
		[DllImport("SupportGeneration.dll", EntryPoint = "GetGenDefaultsProgress", CallingConvention = CallingConvention.Cdecl)]
		public static extern double GetGenDefaultsProgress();
		[DllImport("SupportGeneration.dll", EntryPoint = "ClearGenDefaultsProgress", CallingConvention = CallingConvention.Cdecl)]
		public static extern void ClearGenDefaultsProgress();

		/// <summary>
		/// Called right before each ctl2odf run with the configuration's overhang options, so every
		/// support generation run uses the current configuration.
		/// </summary>
		[DllImport("SupportGeneration.dll", EntryPoint = "SetSupportGenerationParams", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SetSupportGenerationParams(bool RemoveOverhangRegions, double Overhang_Region_Threshold_MM);
		/// <summary>
		/// Called by _ctl2odf with a five-entry argv; the float[,] model matrix is passed as a
		/// pointer to its elements, and the int parameters receive the values of LICENSE,
		/// SUPPORTTYPE and the model units after casts.
		/// </summary>
		[DllImport("SupportGeneration.dll", EntryPoint = "ctl2odf", CallingConvention = CallingConvention.Cdecl)]
		public static extern int ctl2odf(int size, [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] str, int SupportAngle, int GridSize, float BeamCompensation, float ZLayerCompensation, int SupportPattern, float MinimumSupportHeight, float MinZOfPart, int SpecialAlignLicense, int SpecialHearingAidLicense, int Units, bool GenerateCTLfile, float[,] ModelMatr);
		/// <summary>
		/// Called by _GenerateDefaults with a four-entry argv built the same way as the one for
		/// ctl2odf.
		/// </summary>
		[DllImport("SupportGeneration.dll", EntryPoint = "GenerateDefaults", CallingConvention = CallingConvention.Cdecl)]
		public static extern int GenerateDefaults(int size, [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] str, int SupportPattern, int MachineType, int ResinType, float MaxX, float MaxY, float MaxZ, float MinimumSupportHeight, float MinZOfPart, float LayerThickness, int SpecialAlignLicense, int SpecialHearingAidLicense, int SpecialOptoformLicense);

		//convergecube.dll
		[DllImport("convergecube.dll", EntryPoint = "SET_CUBE_INITIAL_DWELL_TIME", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SET_CUBE_INITIAL_DWELL_TIME(int value);
		/// <summary>
		/// PrintModels calls AddDRM once for each key_id read from the job file, after
		/// SetFirmwareVersion and before the build file is created.
		/// </summary>
		[DllImport("convergecube.dll", EntryPoint = "AddDRM", CallingConvention = CallingConvention.Cdecl)]
		public static extern void AddDRM(string Name);
		/// <summary>
		/// Receives the firmware_version element from the job file, or the default 1.00 when the
		/// job has none.
		/// </summary>
		[DllImport("convergecube.dll", EntryPoint = "SetFirmwareVersion", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SetFirmwareVersion(string version);
		/// <summary>
		/// Registers one slice file with the packaging library; a nonzero return makes PrintModels
		/// stop adding models and skip creating the build file.
		/// </summary>
		[DllImport("convergecube.dll", EntryPoint = "AddSliceModel", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AddSliceModel(string fileNamePtr, float fillSpacing, float fillDownSpacing, float fillDownAngle, float hatchSpacing, float minFillVector, float fillRetraction, float hatchRetraction, bool newRetraction, float raftBaseSpacing, float raftPlatformSpacing, float raftInterfaceSpacing);
		/// <summary>
		/// Takes an int flag: NORLAVEXBuild passes 0 at the start of a build and AbortBuild passes
		/// 1.
		/// </summary>
		[DllImport("convergecube.dll", EntryPoint = "ConvergeAbort", CallingConvention = CallingConvention.Cdecl)]
		public static extern void ConvergeAbort(int abort);
		/// <summary>
		/// Writes the build file from the slice models added so far; licenseKey receives
		/// licensKeyEnable, and 0 is the success value PrintModels checks for.
		/// </summary>
		[DllImport("convergecube.dll", EntryPoint = "CreateCubeFile", CallingConvention = CallingConvention.Cdecl)]
		public static extern int CreateCubeFile(string fileNamePtr, float platformX, float platformY, int units, bool licenseKey);

		/// <summary>
		/// The SET_ functions below copy printer settings from the configuration into the packaging
		/// library; PrintModels calls them only when no build style profile is given, before
		/// CreateCubeFile.
		/// </summary>
		[DllImport("convergecube.dll", EntryPoint = "SET_CUBE_JUMP_SPEED", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SET_CUBE_JUMP_SPEED(float value);
		[DllImport("convergecube.dll", EntryPoint = "SET_CUBE_MIN_LAYER_TIME", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SET_CUBE_MIN_LAYER_TIME(int minLayerTime, int QuickLayerMaxTime, int QuickLayerTemperature, int QuickLayerDwellTime);
		[DllImport("convergecube.dll", EntryPoint = "SET_CUBE_DRAW_RAFT_PART_SPEED", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SET_CUBE_DRAW_RAFT_PART_SPEED(float value);
		[DllImport("convergecube.dll", EntryPoint = "SET_CUBE_DRAW_RAFT_PLATFORM_SPEED", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SET_CUBE_DRAW_RAFT_PLATFORM_SPEED(float value);
		[DllImport("convergecube.dll", EntryPoint = "SET__CUBE_DRAW_RAFT_SPEED", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SET__CUBE_DRAW_RAFT_SPEED(float value);
		[DllImport("convergecube.dll", EntryPoint = "SET_CUBE_DRAW_FILL_SPEED", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SET_CUBE_DRAW_FILL_SPEED(float value);
		[DllImport("convergecube.dll", EntryPoint = "SET_CUBE_DRAW_HATCH_SPEED", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SET_CUBE_DRAW_HATCH_SPEED(float value);
		[DllImport("convergecube.dll", EntryPoint = "SET_CUBE_DRAW_SUPPORT_SPEED", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SET_CUBE_DRAW_SUPPORT_SPEED(float value);
		[DllImport("convergecube.dll", EntryPoint = "SET_CUBE_DRAW_NO_RAFT_FIRSTLAYER_BORDER_SPEED", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SET_CUBE_DRAW_NO_RAFT_FIRSTLAYER_BORDER_SPEED(float value);
		[DllImport("convergecube.dll", EntryPoint = "SET_CUBE_DRAW_NO_RAFT_FIRSTLAYER_FILL_SPEED", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SET_CUBE_DRAW_NO_RAFT_FIRSTLAYER_FILL_SPEED(float value);
		[DllImport("convergecube.dll", EntryPoint = "SET_CUBE_DRAW_BORDER_SPEED", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SET_CUBE_DRAW_BORDER_SPEED(float value);
		[DllImport("convergecube.dll", EntryPoint = "SET_CUBE_DRAW_SHORT_SPEED", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SET_CUBE_DRAW_SHORT_SPEED(float value);

		[DllImport("convergecube.dll", EntryPoint = "SET_CUBE_DRAW_RAFT_PART_EXTRUDER_SPEED", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SET_CUBE_DRAW_RAFT_PART_EXTRUDER_SPEED(float value);
		[DllImport("convergecube.dll", EntryPoint = "SET_CUBE_DRAW_RAFT_PLATFORM_EXTRUDER_SPEED", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SET_CUBE_DRAW_RAFT_PLATFORM_EXTRUDER_SPEED(float value);
		[DllImport("convergecube.dll", EntryPoint = "SET__CUBE_DRAW_RAFT_EXTRUDER_SPEED", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SET__CUBE_DRAW_RAFT_EXTRUDER_SPEED(float value);
		[DllImport("convergecube.dll", EntryPoint = "SET_CUBE_DRAW_FILL_EXTRUDER_SPEED", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SET_CUBE_DRAW_FILL_EXTRUDER_SPEED(float value);
		[DllImport("convergecube.dll", EntryPoint = "SET_CUBE_DRAW_HATCH_EXTRUDER_SPEED", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SET_CUBE_DRAW_HATCH_EXTRUDER_SPEED(float value);
		[DllImport("convergecube.dll", EntryPoint = "SET_CUBE_DRAW_SUPPORT_EXTRUDER_SPEED", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SET_CUBE_DRAW_SUPPORT_EXTRUDER_SPEED(float value);
		[DllImport("convergecube.dll", EntryPoint = "SET_CUBE_DRAW_BORDER_EXTRUDER_SPEED", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SET_CUBE_DRAW_BORDER_EXTRUDER_SPEED(float value);
		[DllImport("convergecube.dll", EntryPoint = "SET_CUBE_DRAW_SHORT_EXTRUDER_SPEED", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SET_CUBE_DRAW_SHORT_EXTRUDER_SPEED(float value);

		[DllImport("convergecube.dll", EntryPoint = "SET_CUBE_EXTRUDER_1_BUILD_TEMP", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SET_CUBE_EXTRUDER_1_BUILD_TEMP(int value);
		[DllImport("convergecube.dll", EntryPoint = "SET_CUBE_EXTRUDER_2_BUILD_TEMP", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SET_CUBE_EXTRUDER_2_BUILD_TEMP(int value);

		/// <summary>
		/// Receives a raw pointer, so the managed buffer has to stay pinned for the whole call;
		/// WriteSTL pins each chunk with a GCHandle and frees it once the chunk has also gone to
		/// the file.
		/// </summary>
		[DllImport("convergecube.dll", EntryPoint = "SaveEncryptFile", CallingConvention = CallingConvention.Cdecl)]
		public static extern int SaveEncryptFile(string filename, IntPtr encryptBuffer, int length, string password);

		/// <summary>
		/// NORLAVEXBuild passes the negated center of the first model's X and Y extents here, taken
		/// before auto-placement moves any part.
		/// </summary>
		[DllImport("convergecube.dll", EntryPoint = "SetPlatformCenterOffsets", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SetPlatformCenterOffsets(float x, float y);
		#endregion

		/// <summary>
		/// The models of the current job: filled by readXmlFile, moved by autoPartPlacement,
		/// extended with generated support models in PrintModels, and stripped of STL_SUPPORTS
		/// entries at the end of PrintModels and in AbortBuild.
		/// </summary>
		private ArrayList ModelList = new ArrayList();
		/// <summary>
		/// Every key_id value read from the job file, in order; readXmlFile appends to it without
		/// clearing it first, and PrintModels passes each entry to AddDRM.
		/// </summary>
		private ArrayList listDRMKeyValues = new ArrayList();
		/// <summary>
		/// Set by _ctl2odf before each support generation call and passed to ctl2odf as an int.
		/// </summary>
		private SUPPORTTYPE m_SupportPattern = SUPPORTTYPE.UNDEF;

		/// <summary>
		/// Holds the text of the last failure from model loading or XML parsing.
		/// </summary>
		private string errorMessage = "";
		/// <summary>
		/// An empty path makes LogMessage write to the console only; NORLAVEXBuild sets it to empty
		/// at the start of each build.
		/// </summary>
		private string LogFilePath = "";

		/// <summary>
		/// Platform size in X, Y and Z; NORLAVEXBuild scales the configured extents by 25.4 when
		/// the default units are MM, and autoPartPlacement reads the X and Y entries.
		/// </summary>
		public float[] m_PlatformExtents = new float[3];

		/// <summary>
		/// Used as the firmware version when the job file has no firmware_version element.
		/// </summary>
		private string FirmwareVersion = "1.00";

		/// <summary>
		/// Prefixes the local time, writes the line to the console, and appends it to logFile when
		/// that is not empty. File.AppendText creates a missing file, and the using block closes it
		/// after each message, so no handle stays open between calls.
		/// </summary>
		private void LogMessage(string message, string logFile)
		{
			message = System.DateTime.Now + ": " + message;
			System.Console.WriteLine(message);
			if (logFile != "")
			{
				using (StreamWriter w = File.AppendText(logFile))
				{
					w.WriteLine(message);
				}
			}
		}

		/// <summary>
		/// Requires a '.' in the name, since LastIndexOf returns −1 otherwise and Substring throws.
		/// For example, C:\a\part.stl gives C:\a\part_norvirex.stl.
		/// </summary>
		private string WorkFileName(string filename)
		{
			string work;
			work = "";

			int pos;
			pos = filename.LastIndexOf(".");
			work = filename.Substring(0, pos);
			work = work + "_norvirex.stl";

			return work;
		}

		//Read XML config file
		private int readXmlFile(string xmlFileName, Norvirex.Config config)
		{
			// Returns 0 when every model loaded, or 1 when any model's ReadSTL failed or reading
			// threw; the error is logged and kept in errorMessage. A model that fails to load is
			// left out of ModelList while the parse continues with later models.
			int retValue;
			retValue = 0;

			string value;
			bool modelNode;
			modelNode = false;
			int modelID;
			modelID = 0;
			string modelName;
			modelName = "";

			Norvirex.Units modelUnits;
			modelUnits = Norvirex.Units.MM;

			float modelLayerThickness;
			modelLayerThickness = 0.25f;

			Norvirex.MODEL_TYPE modelType;
			modelType = Norvirex.MODEL_TYPE.STL;
			int multipleBorders;
			multipleBorders = 1;
			float lineWidthCompensation;
			lineWidthCompensation = 0.0f;
			float multipleBordersOffset;
			multipleBordersOffset = 0.4f;
			bool newComp;
			newComp = false;
			bool createRaft;
			createRaft = true;
			bool createSupports;
			createSupports = true;
			float supportAngle;
			supportAngle = 30.0f;
			bool randomizeBoundaries;
			randomizeBoundaries = false;
			bool newRetraction;
			newRetraction = false;
			float hatchRetraction;
			hatchRetraction = (float) 0.0;
			float fillRetraction;
			fillRetraction = (float) 0.0;
			float fillSpacing;
			fillSpacing = (float) 0.0;
			float fillDownSpacing;
			fillDownSpacing = (float) 0.0;
			float fillMinimum;
			fillMinimum = (float) 0.0;
			bool overrideConfigurationParams;
			overrideConfigurationParams = false;


			float modelScale;
			modelScale = (float) 1.0;

			float translateX;
			translateX = (float) 0.0;

			float translateY;
			translateY = (float) 0.0;

			float rotateX;
			rotateX = (float) 0.0;

			float rotateY;
			rotateY = (float) 0.0;

			float rotateZ;
			rotateZ = (float) 0.0;

			int numberOfSkins;
			numberOfSkins = 2;

			LogMessage("Reading XML file: " + xmlFileName, LogFilePath);

			// Cleared first so a repeated read does not keep the models of an earlier job.
			ModelList.Clear();

			// Numbers are parsed with a fixed en-GB culture, so a value such as 0.25 reads with
			// '.' as the decimal separator whatever the machine's own culture is.
			System.Globalization.CultureInfo parseCulture = new System.Globalization.CultureInfo("en-GB", false);

			//Open XML file. Parse values and models to load.
			try
			{
				using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(xmlFileName))
				{
					// Each pass of the loop tests the current node against every element name in
					// turn. ReadString moves the reader past the element's text, so later tests in
					// the same pass see the node where it stopped, and more than one element can
					// be handled in one pass.
					while (reader.Read())
					{
						// IsStartElement and MoveToContent both skip white space and other
						// non-content nodes, so this condition can itself move the reader before
						// the name is compared.
						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "client_version")
							{
								value = reader.ReadString();
							}
						}

						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "firmware_version")
							{
								value = reader.ReadString();
								FirmwareVersion = value;
							}
						}


						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "key_id")
							{
								//Handle multiple key ids - to create multiple lic files with the same key
								value = reader.ReadString();
								// A repeated key_id value is added again, so AddDRM later receives
								// it once for each occurrence.
								listDRMKeyValues.Add(value);
							}
						}

						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "default_units")
							{
								value = reader.ReadString();
								// Any text other than exactly MM, lower-case mm included, selects
								// inches.
								if (value.CompareTo("MM") == 0)
								{
									config.DefaultUnits = Norvirex.Units.MM;
								}
								else
								{
									config.DefaultUnits = Norvirex.Units.Inch;
								}
							}
						}

						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "default_raft")
							{
								value = reader.ReadString();
								// Convert.ToBoolean accepts only true or false in any letter case,
								// with surrounding white space; any other text throws a
								// FormatException, which ends the whole parse through the catch
								// below.
								config.CreateRaft = System.Convert.ToBoolean(value);
							}
						}

						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "default_supports")
							{
								value = reader.ReadString();
								config.CreateSupports = System.Convert.ToBoolean(value);
							}
						}

						//"default_support_angle"
						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "default_support_angle")
							{
								value = reader.ReadString();
								// The angle is parsed as a float and truncated toward zero, so
								// 30.9 becomes 30.
								config.SupportAngleDeg = (int) System.Convert.ToSingle(value, parseCulture);
							}
						}

						//"default_linewidth_comp"
						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "default_linewidth_comp")
							{
								value = reader.ReadString();
								config.LineWidthCompensation = System.Convert.ToSingle(value, parseCulture);
							}
						}


						// Element names such as id, name and type count as model fields only
						// between <Model> and </Model>.
						// Each Model starts from the defaults above, not from the previous model's values.
						if ((reader.NodeType == System.Xml.XmlNodeType.Element) && (reader.Name == "Model"))
						{
							// Reached only on the Model start tag itself, because the test above
							// reads NodeType without moving the reader.
							modelNode = true;
							modelID = 0;
							modelName = "";
							modelUnits = Norvirex.Units.MM;
							modelLayerThickness = 0.25f;
							modelType = Norvirex.MODEL_TYPE.STL;
							multipleBorders = 1;
							multipleBordersOffset = 0.4f;
							newComp = randomizeBoundaries = newRetraction = overrideConfigurationParams = false;
							createRaft = createSupports = true;
							supportAngle = 30.0f;
							lineWidthCompensation = hatchRetraction = fillRetraction = fillSpacing = fillDownSpacing = fillMinimum = (float) 0.0;
							modelScale = (float) 1.0;
							translateX = translateY = rotateX = rotateY = rotateZ = (float) 0.0;
							numberOfSkins = 2;
						}

						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "id")
							{
								if (modelNode)
								{
									value = reader.ReadString();
									// A missing or non-numeric id throws a FormatException, which
									// ends the whole parse through the catch below; models built
									// before it stay in ModelList.
									modelID = System.Convert.ToInt32(value);
								}
							}
						}

						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "name")
							{
								if (modelNode)
								{
									// The name is the path of the STL file to load; at the close
									// of the Model it also yields the work file name and the name
									// without folders.
									modelName = reader.ReadString();
								}
							}
						}

						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "type")
							{
								if (modelNode)
								{
									value = reader.ReadString();
									// Only the exact text STL_SUPPORTS marks a model as supports;
									// such a model is not run through support generation in
									// PrintModels and is not written by WriteSTL in NORLAVEXBuild.
									if (value.CompareTo("STL_SUPPORTS") == 0)
									{
										modelType = Norvirex.MODEL_TYPE.STL_SUPPORTS;
									}
									else
									{
										modelType = Norvirex.MODEL_TYPE.STL;
									}
								}
							}
						}

						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "units")
							{
								if (modelNode)
								{
									value = reader.ReadString();
									if (value.CompareTo("MM") == 0)
									{
										modelUnits = Norvirex.Units.MM;
									}
									else
									{
										modelUnits = Norvirex.Units.Inch;
									}
								}
							}
						}


						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "override")
							{
								if (modelNode)
								{
									value = reader.ReadString();
									// When true, PrintModels keeps this model's own support
									// choice, support angle, raft, shell, skin and compensation
									// values instead of taking them from the configuration or
									// profile.
									overrideConfigurationParams = System.Convert.ToBoolean(value);
								}
							}
						}

						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "layer_thickness")
							{
								if (modelNode)
								{
									value = reader.ReadString();
									modelLayerThickness = System.Convert.ToSingle(value, parseCulture);
								}
							}
						}

						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "supports")
							{
								if (modelNode)
								{
									value = reader.ReadString();
									createSupports = System.Convert.ToBoolean(value);
								}
							}
						}

						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "support_angle")
							{
								if (modelNode)
								{
									value = reader.ReadString();
									// Kept as a float here; _ctl2odf truncates it to int when the
									// model overrides the configuration.
									supportAngle = System.Convert.ToSingle(value, parseCulture);
								}
							}
						}

						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "new_comp")
							{
								if (modelNode)
								{
									value = reader.ReadString();
									newComp = System.Convert.ToBoolean(value);
								}
							}
						}

						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "raft")
							{
								if (modelNode)
								{
									value = reader.ReadString();
									createRaft = System.Convert.ToBoolean(value);
								}
							}
						}

						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "randomize")
							{
								if (modelNode)
								{
									value = reader.ReadString();
									randomizeBoundaries = System.Convert.ToBoolean(value);
								}
							}
						}

						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "compensation")
							{
								if (modelNode)
								{
									value = reader.ReadString();
									lineWidthCompensation = System.Convert.ToSingle(value, parseCulture);
								}
							}
						}

						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "boundaries")
							{
								if (modelNode)
								{
									value = reader.ReadString();
									multipleBorders = System.Convert.ToInt32(value, parseCulture);
								}
							}
						}

						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "numberOfSkins")
							{
								if (modelNode)
								{
									value = reader.ReadString();
									numberOfSkins = System.Convert.ToInt32(value, parseCulture);
								}
							}
						}

						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "offset")
							{
								if (modelNode)
								{
									value = reader.ReadString();
									multipleBordersOffset = System.Convert.ToSingle(value, parseCulture);
								}
							}
						}

						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "retraction")
							{
								if (modelNode)
								{
									value = reader.ReadString();
									newRetraction = System.Convert.ToBoolean(value);
								}
							}
						}

						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "hatch_retraction")
							{
								if (modelNode)
								{
									value = reader.ReadString();
									hatchRetraction = System.Convert.ToSingle(value, parseCulture);
								}
							}
						}

						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "fill_retraction")
							{
								if (modelNode)
								{
									value = reader.ReadString();
									fillRetraction = System.Convert.ToSingle(value, parseCulture);
								}
							}
						}
						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "fill_spacing")
							{
								if (modelNode)
								{
									value = reader.ReadString();
									fillSpacing = System.Convert.ToSingle(value, parseCulture);
								}
							}
						}

						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "fill_down_spacing")
							{
								if (modelNode)
								{
									value = reader.ReadString();
									fillDownSpacing = System.Convert.ToSingle(value, parseCulture);
								}
							}
						}
						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "fill_minimum")
							{
								if (modelNode)
								{
									value = reader.ReadString();
									fillMinimum = System.Convert.ToSingle(value, parseCulture);
								}
							}
						}

						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "scale")
							{
								if (modelNode)
								{
									value = reader.ReadString();
									modelScale = System.Convert.ToSingle(value, parseCulture);
								}
							}
						}

						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "translateX")
							{
								if (modelNode)
								{
									value = reader.ReadString();
									translateX = System.Convert.ToSingle(value, parseCulture);
								}
							}
						}

						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "translateY")
							{
								if (modelNode)
								{
									value = reader.ReadString();
									translateY = System.Convert.ToSingle(value, parseCulture);
								}
							}
						}

						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "rotateX")
							{
								if (modelNode)
								{
									value = reader.ReadString();
									rotateX = System.Convert.ToSingle(value, parseCulture);
								}
							}
						}

						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "rotateY")
							{
								if (modelNode)
								{
									value = reader.ReadString();
									rotateY = System.Convert.ToSingle(value, parseCulture);
								}
							}
						}

						if ((reader.IsStartElement()) || (reader.MoveToContent() == System.Xml.XmlNodeType.Element))
						{
							if (reader.Name == "rotateZ")
							{
								if (modelNode)
								{
									value = reader.ReadString();
									rotateZ = System.Convert.ToSingle(value, parseCulture);
								}
							}
						}

						// The model is built when </Model> closes. Fields not given inside this
						// Model keep their defaults, because the locals are reset at <Model>.
						if ((reader.NodeType == System.Xml.XmlNodeType.EndElement) && (reader.Name == "Model"))
						{
							// Cleared first so elements that follow this Model are no longer taken
							// as model fields.
							modelNode = false;

							//Create and add model object
							float[] modelColor = new float[3];
							// A loaded model gets black; generated support models get the
							// configured model color in PrintModels.
							modelColor[0] = 0.0f;
							modelColor[1] = 0.0f;
							modelColor[2] = 0.0f;

							Norvirex.Model currentModel = new Norvirex.Model(modelColor, modelLayerThickness, modelType, modelID);

							currentModel.ModelName = modelName;
							// WorkFileName throws when the name has no dot; that exception lands
							// in the catch below and fails the whole read.
							currentModel.ModelWorkName = WorkFileName(modelName);
							// Keeps what follows the last backslash, for example part.stl from
							// C:\a\part.stl; with no backslash LastIndexOf gives -1 and the whole
							// name is kept.
							currentModel.ModelNameOnly = modelName.Substring(modelName.LastIndexOf("\\") + 1);

							currentModel.ModelUnits = modelUnits;
							currentModel.OverrideConfigurationParams = overrideConfigurationParams;
							currentModel.MultipleBorders = multipleBorders;
							currentModel.LineWidthCompensation = lineWidthCompensation;
							currentModel.MultipleBorderOffset = multipleBordersOffset;
							currentModel.NewComp = newComp;
							currentModel.CreateRaft = createRaft;
							currentModel.CreateSupports = createSupports;
							currentModel.SupportAngle = supportAngle;
							currentModel.RandomizeBoundaries = randomizeBoundaries;
							currentModel.NewRetraction = newRetraction;
							currentModel.HatchRetraction = hatchRetraction;
							currentModel.FillRetraction = fillRetraction;
							currentModel.FillDownSpacing = fillDownSpacing;
							currentModel.FillSpacing = fillSpacing;
							currentModel.FillMinimum = fillMinimum;
							currentModel.Scale = modelScale;
							currentModel.RotateX = rotateX;
							currentModel.RotateY = rotateY;
							currentModel.RotateZ = rotateZ;
							currentModel.TranslateX = translateX;
							currentModel.TranslateY = translateY;
							currentModel.NumberOfSkins = numberOfSkins;

							//Load model file
							LogMessage("Loading model file: " + currentModel.ModelName, LogFilePath);
							string retStatus;
							retStatus = currentModel.ReadSTL(currentModel.ModelName);

							//Check model units, convert if necessary
							if (currentModel.ModelUnits != config.DefaultUnits)
							{
								// When the model's units differ from the job default, the geometry
								// is scaled by IN_MM or its inverse in all three axes, baked into
								// the vertices with ApplyModelMatrix, and the matrix list is
								// reset.
								if (currentModel.ModelUnits == Norvirex.Units.MM)
								{

									// unitScale records the factor applied, so PrintModels can
									// give a generated support model the same one.
									currentModel.unitScale = 1.0f / currentModel.IN_MM;
									currentModel.XYZScaleParts(1.0f / currentModel.IN_MM, 1.0f / currentModel.IN_MM, 1.0f / currentModel.IN_MM);
									currentModel.ApplyModelMatrix();
									currentModel.ResetMatrixList();
									LogMessage("Model units MM, Platform units Inch; Model converted to inch.", LogFilePath);
								}
								else
								{

									currentModel.unitScale = currentModel.IN_MM;
									currentModel.XYZScaleParts(currentModel.IN_MM, currentModel.IN_MM, currentModel.IN_MM);
									currentModel.ApplyModelMatrix();
									currentModel.ResetMatrixList();
									LogMessage("Model units Inch, Platform units MM; Model converted to MM.", LogFilePath);
								}
							}


							// ReadSTL signals success with the text OK; any other text is the
							// error. The 1 returned for a failed load makes NORLAVEXBuild exit the
							// process.
							if (retStatus != "OK")
							{
								LogMessage("Model load error: " + retStatus, LogFilePath);
								retValue = 1;
								errorMessage = retStatus;
							}
							else
							{
								ModelList.Add(currentModel);
							}

							//ApplyModifiers
							// The job's values, not the model's: ResetMatrixList (after unit conversion or
							// scaling) sets the model's Scale and Rotate values back to 1 and 0.
							if (modelScale != (float) 1.0)
							{
								currentModel.XYZScaleParts(modelScale, modelScale, modelScale);
								currentModel.ApplyModelMatrix();
								currentModel.ResetMatrixList();
								currentModel.Scale = (float) 1.0;
							}

							if ((rotateX != (float) 0.0) || (rotateY != (float) 0.0) || (rotateZ != (float) 0.0))
							{
								// Scaling is applied and baked in before rotation, so the rotation
								// acts on geometry that is already unit-converted and scaled.
								currentModel.RotateAboutExtentsCenter(rotateX, rotateY, rotateZ, 1, 1, 1);
								currentModel.ApplyModelMatrix();
								currentModel.ResetMatrixList();
								currentModel.RotateX = (float) 0.0;
								currentModel.RotateY = (float) 0.0;
								currentModel.RotateZ = (float) 0.0;
							}

						}

					}

					reader.Close();
				}
			}
			catch (System.Exception ex)
			{
				// Any exception from the reader, number parsing or model setup ends the parse at
				// that point; models added before it stay in ModelList and 1 is returned.
				errorMessage = ex.Message;
				LogMessage("Error: " + errorMessage, LogFilePath);
				retValue = 1;
			}

			return retValue;
		}

		/// <summary>
		/// Runs support region generation for one model through ctl2odf, with an argv laid out like
		/// the command-line tool's: program name, the model's CTL file, -p, the support style file
		/// and the work STL. Returns true only when ctl2odf returns 0.
		/// </summary>
		private bool _ctl2odf(Norvirex.Model model, Norvirex.Config m_Config, BuildConfigData.BuildStyleProfile buildStyleProfile, byte partIndex)
		{
			int retStatus;

			//Generate supports
			//calling convention
			//ctl2odf [filename] [/s SupportAngle] [/g] [/m] [/l] [/a] [/p] [/unitsInches]
			//LIB uses same input data as executable; therefore first param must be filename

			string[] argv = new string[5];
			argv[0] = "ctl2odfMain";
			argv[1] = model.CTLFileName;
			argv[2] = "-p";

			string supportFile = string.Empty;
			// Without a profile the style file comes from the configuration; with a profile it
			// depends on SupportType, and stays empty when the profile has no support material
			// layer profile or the type is neither Lines nor Points. The name is joined to the
			// folder of the running executable.
			if (buildStyleProfile == null)
			{
				supportFile = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\" + m_Config.SupportStyleFile;
			}
			else
			{
				if (buildStyleProfile.SupportMaterialLayerThicknessProfile != null)
				{
					//support styles are lines(Curtain) or points(FinePoint) 
					if (buildStyleProfile.SupportType == BuildConfigData.BuildStyleProfile.SupportType_.Lines)
					{
						supportFile = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\" + buildStyleProfile.SupportMaterialLayerThicknessProfile.SupportTypeLinesFileName;
					}
					else if (buildStyleProfile.SupportType == BuildConfigData.BuildStyleProfile.SupportType_.Points)
					{
						supportFile = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\" + buildStyleProfile.SupportMaterialLayerThicknessProfile.SupportTypePointsFileName;
					}
				}
			}
			argv[3] = supportFile;
			argv[4] = model.ModelWorkName;

			int SupportAngle;
			// Angle precedence: the model's own angle when it overrides the configuration, else
			// the configuration's angle without a profile, else the part material profile for
			// partIndex; float angles are truncated to int.
			if (model.OverrideConfigurationParams)
			{
				SupportAngle = (int) model.SupportAngle;
			}
			else
			{
				if (buildStyleProfile == null)
				{
					SupportAngle = m_Config.SupportAngleDeg;
				}
				else
				{
					SupportAngle = (int) buildStyleProfile.PartMaterialLayerThicknessProfile(partIndex).Support_AngleDeg;
				}
			}

			int GridSize;
			GridSize = m_Config.GridSize;
			float BeamCompensation;
			float ZLayerCompensation;

			ZLayerCompensation = 0.0f;
			BeamCompensation = 0.0f;

			string supportStyle;
			supportStyle = ".srg";

			// With supportStyle set to .srg just above, m_SupportPattern becomes CURTAIN_SUPPORTS,
			// whose value 0 is the pattern passed to ctl2odf.
			if (supportStyle == ".srg")
			{
				m_SupportPattern = SUPPORTTYPE.CURTAIN_SUPPORTS;
			}
			else if (supportStyle == ".frg")
			{
				m_SupportPattern = SUPPORTTYPE.FINEPOINT_SUPPORTS;
			}

			float MinimumSupportHeight;
			MinimumSupportHeight = 0.0f;

			float MinZOfPart;
			MinZOfPart = 0.0f;
			LICENSE SpecialAlignLicense;
			// LICENSE_OFF has the value 1, which is what ctl2odf receives for both special license
			// arguments.
			SpecialAlignLicense = LICENSE.LICENSE_OFF;

			LICENSE SpecialHearingAidLicense;
			SpecialHearingAidLicense = LICENSE.LICENSE_OFF;

			Norvirex.ModelMatrix currentModelMatrix = new Norvirex.ModelMatrix();


			// set new support parameters
			SetSupportGenerationParams(m_Config.RemoveOverhangRegions, m_Config.OverhangRegionThresholdMM);

			// generate the supports here
			retStatus = ctl2odf(5, argv,
				SupportAngle,
				GridSize,
				BeamCompensation,
				ZLayerCompensation,
				(int) m_SupportPattern,
				MinimumSupportHeight,
				MinZOfPart,
				(int) SpecialAlignLicense,
				(int) SpecialHearingAidLicense,
				(int) model.ModelUnits,
				true,
				currentModelMatrix.fMatrixData);

			// Any nonzero result from ctl2odf becomes false, which PrintModels logs as a support
			// region error.
			if (retStatus == 0)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Runs GenerateDefaults on the ODF file of a model that ctl2odf has processed, with the
		/// configured build extents and a layer thickness divided by IN_MM; returns true only when
		/// the call returns 0. PrintModels then loads a support STL named after the work file with
		/// _s before the extension.
		/// </summary>
		private bool _GenerateDefaults(Norvirex.Model model, Norvirex.Config m_Config, BuildConfigData.BuildStyleProfile buildStyleProfile)
		{
			int retStatus;
			//Generate .fll/.ful files
			//GenerateDefaults [Filename] [/t Support Type] [/cx PlatformSizeX] [/cy PlatformsizeY] [/cz PlatformSizeZ] [/s SupportHeight] [/z MinZ] [/cl LayerThickness] [/unitsInches] [/unitsMicrons]
			string[] argv = new string[4];
			argv[0] = "GenerateDefaultsMain";
			argv[1] = model.ODFFileName;
			argv[2] = "-p";
			// Unlike in _ctl2odf, the style file name is passed as configured, without the
			// executable's folder in front.
			argv[3] = m_Config.SupportStyleFile;

			int SupportPattern;
			SupportPattern = 0;

			int machineType;
			machineType = 23;
			int ResinType;
			ResinType = 0;

			float MaxX;
			MaxX = m_Config.BuildExtentX;

			float MaxY;
			MaxY = m_Config.BuildExtentY;

			float MaxZ;
			MaxZ = m_Config.BuildExtentZ;

			float MinimumSupportHeight;
			MinimumSupportHeight = 0.0f;

			float MinZOfPart;
			MinZOfPart = 0.0f;


			float LayerThickness;
			// The layer thickness comes from the configuration without a profile and from the
			// profile otherwise, and is divided by IN_MM in both cases.
			if (buildStyleProfile == null)
			{
				LayerThickness = m_Config.CUBE_LAYER_THICKNESS / model.IN_MM;
			}
			else
			{
				LayerThickness = buildStyleProfile.LayerThickness / model.IN_MM;
			}

			int SpecialAlignLicense;
			SpecialAlignLicense = 1;

			int SpecialHearingAidLicense;
			SpecialHearingAidLicense = 1;

			int SpecialOptoformLicense;
			SpecialOptoformLicense = 1;

			//Calliing find_feedplate prior to GenerateDefaults is not necessary

			retStatus = GenerateDefaults(4, argv,
				SupportPattern,
				machineType,
				ResinType,
				MaxX,
				MaxY,
				MaxZ,
				MinimumSupportHeight,
				MinZOfPart,
				LayerThickness,
				SpecialAlignLicense,
				SpecialHearingAidLicense,
				SpecialOptoformLicense);


			if (retStatus == 0)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		#region GetProgressEvent
		/// <summary>
		/// phase names the stage, one of Generating supports, Preparing slice, Slicing layers,
		/// Build complete or Build aborted, and percent runs from 0 to 100. Handlers run on the
		/// thread doing the build, inside the polling loops, so a slow handler delays the next
		/// poll.
		/// </summary>
		public delegate void OnProgressUpdateDelegate(string phase, int percent);
		/// <summary>
		/// Each raise is preceded by a null check, so a build runs the same with no handler
		/// attached.
		/// </summary>
		public event OnProgressUpdateDelegate OnProgressUpdate = null;
		#endregion

		/// <summary>
		/// Runs the printing phases in order: support generation for each model that needs it,
		/// slicing of every model including the new support models, creation of the build file,
		/// then cleanup. A nonzero retStatus from a phase skips the later phases, and abortPrint is
		/// checked between steps so an abort breaks out of the loops. A null buildStyleProfile
		/// selects configuration values and CreateCubeFile; a profile selects its material values
		/// and CreateCubeFile3.
		/// </summary>
		private void PrintModels(string CubeFileName, Norvirex.Config m_Config, BuildConfigData.PrinterConfig printerConfig, BuildConfigData.BuildStyleProfile buildStyleProfile, byte partIndex)
		{
			bool supportGenStatus;
			bool defaultStatus;

			string zscanPlanFile;

			// Support models are gathered here and added to ModelList only after the loop, because
			// adding to an ArrayList while foreach enumerates it throws InvalidOperationException.
			ArrayList norvirexModelList = new ArrayList();
			int retStatus;
			retStatus = 0;

			BuildConfigData.MaterialLayerThicknessProfile buildMaterialProfile = null;

			if (buildStyleProfile != null)
			{
				// The part material profile for partIndex supplies the slice parameters below; it
				// stays null when there is no profile.
				buildMaterialProfile = buildStyleProfile.PartMaterialLayerThicknessProfile(partIndex);
			}


			supportGenStatus = defaultStatus = false;

			foreach (Norvirex.Model currentModel in ModelList)
			{
				// Chooses whether this model gets supports: its own CreateSupports when it
				// overrides the configuration, otherwise the configuration's CreateSupports, or,
				// with a profile, any support material profile name other than None.
				if (currentModel.OverrideConfigurationParams)
				{
					if (!currentModel.CreateSupports)
					{
						continue;
					}
				}
				else
				{
					if (buildStyleProfile == null)
					{
						if (!m_Config.CreateSupports)
						{
							continue;
						}
					}
					else
					{
						if (buildStyleProfile.SupportMaterialProfileName == "None")
						{
							continue;
						}
					}
				}

				if (abortPrint)
				{
					break;
				}

				// Models already given as STL_SUPPORTS are not run through support generation.
				if (currentModel.ModelType != Norvirex.MODEL_TYPE.STL_SUPPORTS)
				{
					// ctl2odf runs first, and GenerateDefaults runs only after it succeeds, taking
					// the model's ODF file name as its input.
					supportGenStatus = _ctl2odf(currentModel, m_Config, buildStyleProfile, partIndex);

					if (supportGenStatus)
					{
						LogMessage("Generating supports: " + currentModel.ModelNameOnly, LogFilePath);

						// This phase reports only 0 and 100, around the GenerateDefaults call.
						if (OnProgressUpdate != null)
						{
							OnProgressUpdate("Generating supports", 0);
						}

						defaultStatus = _GenerateDefaults(currentModel, m_Config, buildStyleProfile);

						if (OnProgressUpdate != null)
						{
							OnProgressUpdate("Generating supports", 100);
						}

						if (defaultStatus)
						{
							//Load support file to list
							string supportsFile;
							supportsFile = currentModel.ModelWorkName;
							// Derives the support file name from the work name. For example,
							// part_norvirex.stl becomes part_norvirex_s.stl.
							supportsFile = supportsFile.Remove(supportsFile.LastIndexOf('.')) + "_s.stl";

							float[] supportsColor = new float[3];
							supportsColor[0] = m_Config.m_ModelColor.red / 255.0f;
							supportsColor[1] = m_Config.m_ModelColor.green / 255.0f;
							supportsColor[2] = m_Config.m_ModelColor.blue / 255.0f;

							Norvirex.Model supportModel;
							// The support model gets the configured layer thickness or the
							// profile's, the ID -1, and the configured color scaled from 0–255 to
							// 0–1 per channel, so a red of 255 gives 1.0.
							if (buildStyleProfile == null)
							{
								supportModel = new Norvirex.Model(supportsColor, m_Config.CUBE_LAYER_THICKNESS, Norvirex.MODEL_TYPE.STL_SUPPORTS, -1);
							}
							else
							{
								supportModel = new Norvirex.Model(supportsColor, buildStyleProfile.LayerThickness, Norvirex.MODEL_TYPE.STL_SUPPORTS, -1);
							}

							supportModel.ModelName = supportsFile;
							supportModel.ModelWorkName = supportsFile; //needs to be the same as recently created
							supportModel.ModelUnits = currentModel.ModelUnits;
							// The support model takes its parent's units and unitScale; after this
							// loop it joins ModelList and is sliced with the rest.
							supportModel.unitScale = currentModel.unitScale;

							norvirexModelList.Add(supportModel);

							//Clean-up intermediate files
							if (m_Config.NorvirexCleanUp)
							{
								// Runs after GenerateDefaults has succeeded; FileInfo.Delete does
								// not fail on a missing file, and only IOException is caught, so
								// other delete failures propagate out of PrintModels.
								System.IO.FileInfo odfFile = new System.IO.FileInfo(currentModel.ODFFileName);
								try
								{
									odfFile.Delete();
								}
								catch (System.IO.IOException ex)
								{
									LogMessage("Error deleting intermediate file: " + ex.Message, LogFilePath);
								}

								System.IO.FileInfo ctlFile = new System.IO.FileInfo(currentModel.CTLFileName);
								try
								{
									ctlFile.Delete();
								}
								catch (System.IO.IOException ex)
								{
									LogMessage("Error deleting intermediate file: " + ex.Message, LogFilePath);
								}


							}

						}
						else
						{
							// A support failure is logged and recorded, but the loop goes on to
							// the next model; the nonzero retStatus later skips slicing and the
							// build file.
							retStatus = 1;
							LogMessage("Error generating supports.", LogFilePath);
						}
					}
					else
					{
						retStatus = 1;
						LogMessage("Error generating support regions.", LogFilePath);
					}

					if (abortPrint)
					{
						break;
					}
				}
			}

			//Hack: Add new list to ModelList
			foreach (Norvirex.Model currentModel in norvirexModelList)
			{
				ModelList.Add(currentModel);
			}


			//Prepare slice files for each model
			int totalLayers;
			totalLayers = 0;

			float percent;
			percent = 0.0f;
			// Slicing runs only when every support step succeeded.
			if (retStatus == 0)
			{
				foreach (Norvirex.Model currentModel in ModelList)
				{
					if (abortPrint)
					{
						break;
					}

					// Models that do not override the configuration take raft, shell count, border
					// offset, compensation, randomization, skins and NewComp from the
					// configuration or, with a profile, from the part material profile.
					if (!currentModel.OverrideConfigurationParams)
					{
						if (buildStyleProfile == null)
						{
							currentModel.CreateRaft = m_Config.CreateRaft;
							int BuildShells;
							// Thin shells are the default; OutsideShell Medium or Thick selects
							// the matching count.
							BuildShells = m_Config.CUBE_THIN_SHELL;

							if (m_Config.OutsideShell == Norvirex.OUTSIDESHELL.Medium)
							{
								BuildShells = m_Config.CUBE_MEDIUM_SHELL;
							}
							else if (m_Config.OutsideShell == Norvirex.OUTSIDESHELL.Thick)
							{
								BuildShells = m_Config.CUBE_THICK_SHELL;
							}

							currentModel.MultipleBorders = BuildShells;
							currentModel.MultipleBorderOffset = (float) m_Config.MultipleBoundersOffset;
							currentModel.LineWidthCompensation = m_Config.LineWidthCompensation;

							currentModel.RandomizeBoundaries = m_Config.RandomizePolylists;
							currentModel.NumberOfSkins = m_Config.NumberOfSkins;
							currentModel.NewComp = m_Config.NewComp;
						}
						else
						{
							// With a profile, a raft is made unless the raft material profile name
							// is None.
							currentModel.CreateRaft = buildStyleProfile.RaftMaterialProfileName == "None" ? false : true;
							currentModel.MultipleBorders = buildMaterialProfile.MultipleBoundaries;
							currentModel.MultipleBorderOffset = buildMaterialProfile.MultipleBoundersOffset;
							currentModel.LineWidthCompensation = buildMaterialProfile.LineWidthCompensation;

							currentModel.RandomizeBoundaries = buildMaterialProfile.RandomizePolylists;
							currentModel.NumberOfSkins = buildMaterialProfile.MultipleSkins;
							currentModel.NewComp = buildMaterialProfile.NewComp;
						}
					}



					//Create slice parameter file and collect information(slice file and message file)
					currentModel.sliMessageFileName = "";
					currentModel.sliFileName = "";
					currentModel.crgFileName = "";

					// crgFileName is read right after this call as the input for zsliceAPI and
					// sliFileName later for AddSliceModel, so this call has to fill them in; they
					// were cleared just before so CleanUpPrint sees only names set in this run.
					currentModel.CreateSliceParamsFile(currentModel.ModelWorkName, currentModel.ModelType);

					//Call zslice
					zscanPlanFile = currentModel.crgFileName;
					LogMessage("Preparing: " + currentModel.ModelName, LogFilePath);
					if (OnProgressUpdate != null)
					{
						OnProgressUpdate("Preparing slice", 0);
					}
					zsliceAPI(zscanPlanFile);

					// After a two-second pause, the loop waits in one-second steps until the
					// current layer reaches 1 or an abort comes in.
					Thread.Sleep(2000);
					while ((getCurrentLayerAPI() < 1) && (!abortPrint))
					{
						//Give zslice time to spin up
						Thread.Sleep(1000);
					}



					// The total is read once, after slicing has started, and the loop ends at
					// layer totalLayers - 1. With 200 layers, layer 50 reports (50 / 200) * 100 =
					// 25 percent and the loop stops at layer 199; with a total of 0 or 1 the loop
					// body never runs.
					totalLayers = getTotalLayersAPI();
					while ((getCurrentLayerAPI() < totalLayers - 1) && (!abortPrint))
					{
						percent = (((float) getCurrentLayerAPI()) / ((float) totalLayers)) * 100.0f;
						if (OnProgressUpdate != null)
						{
							OnProgressUpdate("Slicing layers", (int) percent);
						}
						Thread.Sleep(1000);
					}
					if (abortPrint)
					{
						break;
					}

					if (OnProgressUpdate != null)
					{
						OnProgressUpdate("Slicing layers", 100);
					}

					waitForSliceToComplete(0);
					if (abortPrint)
					{
                        break; 
					}


					// Without a profile, the hatch spacing follows PrintFill and the three raft
					// spacings are passed as 4, 2 and 1; with a profile, all values come from the
					// part material and raft profiles.
					if (buildStyleProfile == null)
					{
						float hatchSpacing;
						hatchSpacing = 0.0f;

						// AlmostHollow uses the low hatch, SemiSolid the high hatch, and any
						// other value the medium hatch.
						if (m_Config.PrintFill == Norvirex.PRINTFILL.AlmostHollow)
						{
							hatchSpacing = m_Config.CUBE_LOW_HATCH;
						}
						else if (m_Config.PrintFill == Norvirex.PRINTFILL.SemiSolid)
						{
							hatchSpacing = m_Config.CUBE_HIGH_HATCH;
						}
						else
						{
							hatchSpacing = m_Config.CUBE_MEDIUM_HATCH;
						}

						LogMessage("Adding Slice File: " + currentModel.sliFileName, LogFilePath);

						retStatus = AddSliceModel(
							currentModel.sliFileName,
							m_Config.CUBE_FILL_SPACING,
							m_Config.CUBE_FILL_DOWN_SPACING,
							m_Config.CUBE_FILL_DOWN_ANGLE,
							hatchSpacing,


							m_Config.CUBE_MIN_FILL_VECTOR,
							m_Config.CUBE_FILL_RETRACTION,
							m_Config.CUBE_HATCH_RETRACTION,
							m_Config.CUBE_NEW_RETRACTION,
							4.0f,
							2.0f,
							1.0f);
					}
					else
					{
						LogMessage("Adding Slice File: " + currentModel.sliFileName, LogFilePath);

						retStatus = AddSliceModel(currentModel.sliFileName,
							buildMaterialProfile.FillSpacing,
							buildMaterialProfile.DownSpacing,
							buildMaterialProfile.FillDownAngle,
							buildMaterialProfile.HatchSpacing,


							buildMaterialProfile.MinFillVector,
							buildMaterialProfile.FillRetraction,
							buildMaterialProfile.HatchRetraction,
							buildMaterialProfile.NewRetraction,

							buildStyleProfile.RaftMaterialLayerThicknessProfile.Raft_Platform_Spacing,
							buildStyleProfile.RaftMaterialLayerThicknessProfile.Raft_Spacing,
							buildStyleProfile.RaftMaterialLayerThicknessProfile.Raft_Interface_Spacing);
					}

					if (abortPrint)
					{
						break; 
					}

					// A nonzero AddSliceModel result stops the loop and stays in retStatus, so the
					// build file is not created.
					if (retStatus != 0)
					{
						LogMessage("Slice File Load Error: " + retStatus.ToString() + " " + currentModel.sliFileName, LogFilePath);
						break;
					}
				}
			}

			if (!abortPrint)
			{
				if (retStatus == 0)
				{
					string NewCubeFileName;
					NewCubeFileName = CubeFileName;


					NewCubeFileName = NewCubeFileName.Substring(NewCubeFileName.LastIndexOf("\\") + 1);


					// Printer settings are pushed only in configuration mode; with a profile,
					// CreateCubeFile3 receives the printer configuration and profile instead.
					if (buildStyleProfile == null)
					{
						//Set CUBE printer config settings
						SET_CUBE_MIN_LAYER_TIME(m_Config.CUBE_MIN_LAYER_TIME, m_Config.QuickLayerMaxTime, m_Config.QuickLayerTemperature, m_Config.QuickLayerDwellTime);
						SET_CUBE_JUMP_SPEED(m_Config.CUBE_JUMP_SPEED);

						SET_CUBE_DRAW_RAFT_PART_SPEED(m_Config.CUBE_DRAW_RAFT_PART_SPEED);
						SET_CUBE_DRAW_RAFT_PLATFORM_SPEED(m_Config.CUBE_DRAW_RAFT_PLATFORM_SPEED);
						SET__CUBE_DRAW_RAFT_SPEED(m_Config.CUBE_DRAW_RAFT_SPEED);

						SET_CUBE_DRAW_FILL_SPEED(m_Config.CUBE_DRAW_FILL_SPEED);
						SET_CUBE_DRAW_HATCH_SPEED(m_Config.CUBE_DRAW_HATCH_SPEED);
						SET_CUBE_DRAW_SUPPORT_SPEED(m_Config.CUBE_DRAW_SUPPORT_SPEED);

						SET_CUBE_DRAW_BORDER_SPEED(m_Config.CUBE_DRAW_BORDER_SPEED);
						SET_CUBE_DRAW_SHORT_SPEED(m_Config.CUBE_DRAW_SHORT_SPEED);
						SET_CUBE_INITIAL_DWELL_TIME(m_Config.CUBE_INITIAL_DWELL_TIME);


						SET_CUBE_DRAW_NO_RAFT_FIRSTLAYER_BORDER_SPEED(m_Config.CUBE_DRAW_NO_RAFT_FIRSTLAYER_BORDER_SPEED);
						SET_CUBE_DRAW_NO_RAFT_FIRSTLAYER_FILL_SPEED(m_Config.CUBE_DRAW_NO_RAFT_FIRSTLAYER_FILL_SPEED);



						SET_CUBE_DRAW_RAFT_PART_EXTRUDER_SPEED(m_Config.CUBE_DRAW_RAFT_PART_EXTRUDER_SPEED);
						SET_CUBE_DRAW_RAFT_PLATFORM_EXTRUDER_SPEED(m_Config.CUBE_DRAW_RAFT_PLATFORM_EXTRUDER_SPEED);
						SET__CUBE_DRAW_RAFT_EXTRUDER_SPEED(m_Config.CUBE_DRAW_RAFT_EXTRUDER_SPEED);

						SET_CUBE_DRAW_FILL_EXTRUDER_SPEED(m_Config.CUBE_DRAW_FILL_EXTRUDER_SPEED);
						SET_CUBE_DRAW_HATCH_EXTRUDER_SPEED(m_Config.CUBE_DRAW_HATCH_EXTRUDER_SPEED);
						SET_CUBE_DRAW_SUPPORT_EXTRUDER_SPEED(m_Config.CUBE_DRAW_SUPPORT_EXTRUDER_SPEED);

						SET_CUBE_DRAW_BORDER_EXTRUDER_SPEED(m_Config.CUBE_DRAW_BORDER_EXTRUDER_SPEED);
						SET_CUBE_DRAW_SHORT_EXTRUDER_SPEED(m_Config.CUBE_DRAW_SHORT_EXTRUDER_SPEED);

						SET_CUBE_EXTRUDER_1_BUILD_TEMP(m_Config.CUBE_EXTRUDER_1_BUILD_TEMP);
						SET_CUBE_EXTRUDER_2_BUILD_TEMP(m_Config.CUBE_EXTRUDER_2_BUILD_TEMP);
					}

					// The firmware version and every DRM key are set on the library before the
					// build file is written.
					SetFirmwareVersion(FirmwareVersion);

					//DRM keys
					foreach (string KeyValue in listDRMKeyValues)
					{
						AddDRM(KeyValue);
					}


					//Call convergeCube
					LogMessage("Generating cube file: " + CubeFileName, LogFilePath);
					// The units of the first entry in ModelList are passed for the whole build
					// file.
					Norvirex.Model tmpModelForUnitsInformation = (Norvirex.Model) ModelList[0];
					if (buildStyleProfile == null)
					{
						retStatus = CreateCubeFile(
						CubeFileName,
						m_Config.BuildExtentX,
						m_Config.BuildExtentY,
						(int) tmpModelForUnitsInformation.ModelUnits,
						licensKeyEnable);
					}
					else
					{
						CWindowsBuildSystemInterfaceApp cWindowsBuildSystemInterfaceApp = new CWindowsBuildSystemInterfaceApp();
						retStatus = cWindowsBuildSystemInterfaceApp.CreateCubeFile3(CubeFileName,
							m_Config.BuildExtentX,
							m_Config.BuildExtentY,
							(int) tmpModelForUnitsInformation.ModelUnits,
							licensKeyEnable,
							printerConfig,
							buildStyleProfile,
							partIndex);
					}

					if (retStatus == 0)
					{
						LogMessage("Process completed successfully", LogFilePath);
					}
					else
					{
						LogMessage("Cube file creation error: " + retStatus.ToString(), LogFilePath);
					}

					// Build complete is raised, with percent 0, only when the file was written and
					// no abort came in.
					if (retStatus == 0 && !abortPrint && OnProgressUpdate != null)
					{
						OnProgressUpdate("Build complete", 0);
					}
				}
			}

			System.Threading.Thread.Sleep(2000);
			//Clean-up intermediate files
			if (m_Config.NorvirexCleanUp)
			{
				// Runs before the support models are dropped from ModelList, so their work, slice
				// and support files are deleted too.
				CleanUpPrint();
			}

			// Walks backward so RemoveAt does not shift entries not yet visited; afterwards
			// ModelList holds no STL_SUPPORTS entries.
			for (int i = ModelList.Count - 1; i >= 0; i--)
			{
				Norvirex.Model removeModel = (Norvirex.Model) ModelList[i];
				if (removeModel.ModelType == Norvirex.MODEL_TYPE.STL_SUPPORTS)
				{
					ModelList.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Sets abortPrint, which the loops in PrintModels check, then raises the abort flags of
		/// the support, slicing and packaging libraries in pipeline order, pausing 500 ms after
		/// each. It then deletes intermediate files and drops STL_SUPPORTS models from ModelList.
		/// NORLAVEXBuild clears all of these flags when the next build starts.
		/// </summary>
		public void AbortBuild()
		{
			abortPrint = true;

			AbortCtl2odf(true);
			System.Threading.Thread.Sleep(500);
			AbortGenDefaults(true);
			System.Threading.Thread.Sleep(500);
			zsliceAbortAPI(1);
			System.Threading.Thread.Sleep(500);
			ConvergeAbort(1);
			System.Threading.Thread.Sleep(500);

			//Clean-up intermediate files
			CleanUpPrint();

			for (int i = ModelList.Count - 1; i >= 0; i--)
			{
				Norvirex.Model removeModel = (Norvirex.Model) ModelList[i];
				if (removeModel.ModelType == Norvirex.MODEL_TYPE.STL_SUPPORTS)
				{
					ModelList.RemoveAt(i);
				}
			}

		}

		/// <summary>
		/// For each model, deletes each intermediate file whose name is not empty, and for
		/// STL_SUPPORTS models also the file named by ModelName. Each delete catches only
		/// IOException and logs it, so one failure does not stop the rest.
		/// </summary>
		private void CleanUpPrint()
		{
			foreach (Norvirex.Model currentModel in ModelList)
			{
				//delete work file
				if (currentModel.ModelWorkName != "")
				{
					System.IO.FileInfo workFile = new System.IO.FileInfo(currentModel.ModelWorkName);
					try
					{
						workFile.Delete();
					}
					catch (System.IO.IOException ex)
					{
						LogMessage("Error deleting intermediate file: " + ex.Message, LogFilePath);
					}
				}

				//delete message file
				if (currentModel.sliMessageFileName != "")
				{
					System.IO.FileInfo messageFile = new System.IO.FileInfo(currentModel.sliMessageFileName);
					try
					{
						messageFile.Delete();
					}
					catch (System.IO.IOException ex)
					{
						LogMessage("Error deleting intermediate file: " + ex.Message, LogFilePath);
					}
				}


				//delete slice file
				if (currentModel.sliFileName != "")
				{
					System.IO.FileInfo sliceFile = new System.IO.FileInfo(currentModel.sliFileName);
					try
					{
						sliceFile.Delete();
					}
					catch (System.IO.IOException ex)
					{
						LogMessage("Error deleting intermediate file: " + ex.Message, LogFilePath);
					}
				}

				//delete crg file
				if (currentModel.crgFileName != "")
				{
					System.IO.FileInfo crgFile = new System.IO.FileInfo(currentModel.crgFileName);
					try
					{
						crgFile.Delete();
					}
					catch (System.IO.IOException ex)
					{
						LogMessage("Error deleting intermediate file: " + ex.Message, LogFilePath);
					}
				}

				//delete support file
				if (currentModel.ModelType == Norvirex.MODEL_TYPE.STL_SUPPORTS)
				{
					System.IO.FileInfo supportFile = new System.IO.FileInfo(currentModel.ModelName);
					try
					{
						supportFile.Delete();
					}
					catch (System.IO.IOException ex)
					{
						LogMessage("Error deleting intermediate file: " + ex.Message, LogFilePath);
					}
				}
			}
		}

		/// <summary>
		/// Lays the models out in rows from the platform origin, then centers the whole group on
		/// the platform. Rows are spaced by the largest Y size of any model plus ySpacing, and a
		/// model starts a new row when its X size would pass the platform length. With a 100 wide
		/// platform, parts 40 wide and xSpacing 5, the first two sit at X 0 and 45, and the third
		/// (90 + 40 &gt; 100) starts a new row at X 0.
		/// </summary>
		private void autoPartPlacement(float xSpacing, float ySpacing)
		{
			float xPlatformLength = m_PlatformExtents[0];
			float yPlatformLength = m_PlatformExtents[1];
			float x_pos = 0.0f;
			float y_pos = 0.0f;

			// Starts far below any real size so the first model's Y size replaces it.
			float yMaxDim = -1e30f;
			foreach (Norvirex.Model currentModel in ModelList)
			{
				if ((currentModel.MaxExtents[1] - currentModel.MinExtents[1]) > yMaxDim)
				{
					yMaxDim = (currentModel.MaxExtents[1] - currentModel.MinExtents[1]);
				}
			}

			foreach (Norvirex.Model currentModel in ModelList)
			{
				float curXMin = currentModel.MinExtents[0];
				float curYMin = currentModel.MinExtents[1];
				float curXMax = currentModel.MaxExtents[0];

				if (x_pos + (curXMax - curXMin) > xPlatformLength)
				{
					y_pos += yMaxDim + ySpacing;
					x_pos = 0;
				}

				// Moves the model's minimum corner to (x_pos, y_pos) and lifts its lowest point to
				// Z 0.0001, just above the platform.
				currentModel.RelativeTranslate(x_pos - curXMin, y_pos - curYMin, -currentModel.MinExtents[2] + (float) 0.0001);
				x_pos += (curXMax - curXMin) + xSpacing;
			}

			//Center as group after placement
			float gXMin = (float) 1.0E30;
			float gYMin = (float) 1.0E30;
			float gXMax = (float) -1.0E30;
			float gYMax = (float) -1.0E30;

			foreach (Norvirex.Model currentModel in ModelList)
			{
				if (currentModel.MinExtents[0] < gXMin)
				{
					gXMin = currentModel.MinExtents[0];
				}
				if (currentModel.MinExtents[1] < gYMin)
				{
					gYMin = currentModel.MinExtents[1];
				}
				if (currentModel.MaxExtents[0] > gXMax)
				{
					gXMax = currentModel.MaxExtents[0];
				}
				if (currentModel.MaxExtents[1] > gYMax)
				{
					gYMax = currentModel.MaxExtents[1];
				}
			}


			// Moves the group's center onto the platform's center; a group spanning X 0 to 85 on a
			// 100 wide platform moves by 50 - 42.5 = 7.5.
			float xOffset = (xPlatformLength / 2.0f) - ((gXMax + gXMin) / 2.0f);
			float yOffset = (yPlatformLength / 2.0f) - ((gYMax + gYMin) / 2.0f);


			foreach (Norvirex.Model currentModel in ModelList)
			{
				currentModel.RelativeTranslate(xOffset, yOffset);
			}

		}

		/// <summary>
		/// Writes the model's triangles, transformed by its current matrix, to the work file in
		/// binary STL layout: a header chunk, then chunks of up to 16384 triangles at 50 bytes each
		/// (normal, three vertices, 2-byte attribute). Each chunk goes to SaveEncryptFile and then
		/// to the file through writer. Returns OK or the exception's message; the finally block
		/// clears the model's modified flags in both cases.
		/// </summary>
		private string WriteSTL(Norvirex.Model model)
		{
			Norvirex.Triangle rawTriangle;
			BinaryWriter writer = null;

			float[] tempVertex = new float[3];
			float[] outVertex = new float[3];

			int FileSize;
			FileSize = 0;

			byte[] data;
			byte[] header = new byte[84];
			int i;

			for (i = 0; i < 84; i++)
			{
				header[i] = 0x00;
			}

			int j;
			// The first 80 bytes come from the model's own header, and the rest of the buffer
			// stays zero.
			for (j = 0; j < 80; j++)
			{
				header[j] = model.m_header[j];
			}

			int MaxTriangleCount;
			MaxTriangleCount = 16384;

			System.IO.MemoryStream ms = new System.IO.MemoryStream();

			try
			{
				// FileMode.Create truncates any existing work file of the same name.
				using (writer = new BinaryWriter(new FileStream(model.ModelWorkName, FileMode.Create)))
				{
					//Instead run them 16384 at a time and throw them in the memory stream, alternating between adding and writing
					ms.Write(header, 0, 84);
					FileSize = FileSize + 80;
					data = System.BitConverter.GetBytes(model.m_NumberOfTriangles);
					ms.Write(data, 0, 4);
					FileSize = FileSize + 4;

					byte[] headerBytes = ms.ToArray();
					// Pinned so the garbage collector cannot move the array while the native call
					// uses its address; the handle is freed after the bytes are also written to
					// the file.
					GCHandle headerHandle = GCHandle.Alloc(headerBytes, GCHandleType.Pinned);
					IntPtr headerPointer = headerHandle.AddrOfPinnedObject();

					// The key is unscrambled for every call; NORLAVEXBuild calls
					// Blowfish.ScrambleKey before any WriteSTL call.
					SaveEncryptFile(model.ModelWorkName, headerPointer, headerBytes.Length, Blowfish.UnScrambleKey(keyString));
					writer.Write(headerBytes, 0, headerBytes.Length);
					headerHandle.Free();

					// Triangles are processed in chunks of MaxTriangleCount: 40000 triangles give
					// chunks of 16384, 16384 and 7232, and currentChunk offsets the index into
					// m_Triangles.
					int TotalTrianglesLeft = model.m_NumberOfTriangles;
					int currentWrite = TotalTrianglesLeft;
					int currentChunk = 0;
					int g;
					while (TotalTrianglesLeft > 0)
					{
						if (TotalTrianglesLeft > MaxTriangleCount)
						{
							currentWrite = MaxTriangleCount;
							TotalTrianglesLeft = TotalTrianglesLeft - MaxTriangleCount;
						}
						else
						{
							currentWrite = TotalTrianglesLeft;
							TotalTrianglesLeft = 0;
						}

						// The memory stream is emptied and reused for every chunk, and FileSize
						// restarts at 0 to count only this chunk's bytes.
						ms.Seek(0, System.IO.SeekOrigin.Begin);
						ms.SetLength(0);
						FileSize = 0;

						for (g = 0; g < currentWrite; g++)
						{
							// Each vertex is run through CurrentMatrix and the normal is
							// recomputed from the moved vertices, so rotations show in the written
							// normals.
							rawTriangle = new Norvirex.Triangle(model.m_Triangles[g + (currentChunk * MaxTriangleCount)]);
							int k;

							for (k = 0; k < 3; k++)
							{
								tempVertex[0] = rawTriangle.Vertices[k].x;
								tempVertex[1] = rawTriangle.Vertices[k].y;
								tempVertex[2] = rawTriangle.Vertices[k].z;
								model.CurrentMatrix.GetTransformedVertex(tempVertex, outVertex);

								rawTriangle.Vertices[k].x = outVertex[0];
								rawTriangle.Vertices[k].y = outVertex[1];
								rawTriangle.Vertices[k].z = outVertex[2];
							}
							rawTriangle.normal = rawTriangle.find_normal();

							data = System.BitConverter.GetBytes(rawTriangle.normal.x);
							ms.Write(data, 0, 4);
							data = System.BitConverter.GetBytes(rawTriangle.normal.y);
							ms.Write(data, 0, 4);
							data = System.BitConverter.GetBytes(rawTriangle.normal.z);
							ms.Write(data, 0, 4);


							for (i = 0; i < 3; i++)
							{
								data = System.BitConverter.GetBytes(rawTriangle.Vertices[i].x);
								ms.Write(data, 0, 4);
								data = System.BitConverter.GetBytes(rawTriangle.Vertices[i].y);
								ms.Write(data, 0, 4);
								data = System.BitConverter.GetBytes(rawTriangle.Vertices[i].z);
								ms.Write(data, 0, 4);
							}

							data = System.BitConverter.GetBytes(rawTriangle.attribute);
							ms.Write(data, 0, 2);
							FileSize = FileSize + 50;
						}

						//Pad the chunk to a multiple of 8 bytes
						int rest;
						// FileSize & 7 is FileSize mod 8: 3 triangles give 150 bytes, which leaves
						// 6, so 2 zero bytes are added for 152. A full chunk of 16384 triangles is
						// 819200 bytes and needs no padding.
						rest = FileSize & 0x00000007;
						byte[] zero = new byte[1];
						zero[0] = 0x00;

						if (rest > 0)
						{
							int pad;
							for (pad = 0; pad < (8 - rest); pad++)
							{
								ms.Write(zero, 0, 1);
								FileSize = FileSize + 1;
							}
						}

						byte[] chunkBytes = ms.ToArray();

						GCHandle chunkHandle = GCHandle.Alloc(chunkBytes, GCHandleType.Pinned);
						IntPtr chunkPointer = chunkHandle.AddrOfPinnedObject();

						//Encrypt this chunk
						SaveEncryptFile(model.ModelWorkName, chunkPointer, chunkBytes.Length, Blowfish.UnScrambleKey(keyString));
						writer.Write(chunkBytes, 0, chunkBytes.Length);

						chunkHandle.Free();
						currentChunk++;
					}
				}
			}
			catch (Exception ex)
			{
				// On failure the writer and stream are closed here and the message returned; the
				// finally block still runs first.
				if (writer != null)
				{
					writer.Close();
				}
				ms.Close();
				ms.Dispose();
				return ex.Message;
			}
			finally
			{
				// Runs on success and on failure alike.
				model.ModifiedExtentState = false;
				model.ModifiedState = false;
			}


			writer.Close();
			ms.Close();
			ms.Dispose();
			return "OK";
		}

		/// <summary>
		/// Runs one whole build. With a null configFilePath it loads the configuration and resets
		/// state but builds nothing; otherwise it loads the job, places and writes the models and
		/// calls PrintModels. Load and write failures end the process with exit code -1 instead of
		/// returning. Without a profile it writes a .cube file next to the XML file; with one, a
		/// .bfbe file next to the first model.
		/// </summary>
		public void NORLAVEXBuild(string configFilePath, BuildConfigData.PrinterConfig printerConfig, BuildConfigData.BuildStyleProfile buildStyleProfile, byte partIndex)
		{
			//Scramble the key
			Blowfish.ScrambleKey("SCRAMBLE_KEY_PLACEHOLDER");

			// Clears the managed and native abort flags left by any earlier aborted build, so the
			// loops and native stages can run.
			abortPrint = false;
			zsliceAbortAPI(0);
			AbortCtl2odf(false);
			AbortGenDefaults(false);
			ConvergeAbort(0);

			//Read in the configuration values
			Norvirex.Config m_Config = Norvirex.Config.Load();

			string xmlFileName;
			int retStatus = 0;

			LogFilePath = string.Empty;

			//Set expiration date
			System.DateTime expireDate = new DateTime(2012, 05, 15, 0, 0, 0);
			// Ends the process when more than 180 whole days have passed since the fixed date
			// above.
			if (System.DateTime.Now.Subtract(expireDate).Days > 180)
			{
				Console.WriteLine("Software Expired!");
				Environment.Exit(-1);
			}

			if (configFilePath != null)
			{
				//Read in the XML file (model list is loaded from XMl file)
				xmlFileName = configFilePath;

				retStatus = readXmlFile(xmlFileName, m_Config);
				if (retStatus > 0)
				{
					Console.WriteLine("Abort TelmeNix");
					Environment.Exit(-1);
				}

				//Auto part placement
				float plat_conv;
				// Build extents and auto-place spacings are multiplied by 25.4 when the default
				// units are MM, so an extent of 6 becomes 152.4.
				plat_conv = 1;


				//Convert from system data type to platform scalar values gathered from cube file
				if (m_Config.DefaultUnits == Norvirex.Units.MM)
				{
					plat_conv = 25.4f;
				}

				m_PlatformExtents[0] = m_Config.BuildExtentX * plat_conv;
				m_PlatformExtents[1] = m_Config.BuildExtentY * plat_conv;
				m_PlatformExtents[2] = m_Config.BuildExtentZ * plat_conv;

				// The first model's X and Y center before placement: X from 10 to 30 gives 10 + 20
				// / 2 = 20, and -20 is passed as the X offset.
				float bXMin = ((Norvirex.Model) ModelList[0]).MinExtents[0];
				float bXMax = ((Norvirex.Model) ModelList[0]).MaxExtents[0];
				float bYMin = ((Norvirex.Model) ModelList[0]).MinExtents[1];
				float bYMax = ((Norvirex.Model) ModelList[0]).MaxExtents[1];

				//Set offset of part to center build
				SetPlatformCenterOffsets(-(bXMin + (bXMax - bXMin) / 2.0f), -(bYMin + (bYMax - bYMin) / 2.0f));

				// Placement runs after the center offsets are set, so the offsets reflect the
				// first model as loaded.
				autoPartPlacement(m_Config.CUBE_AUTO_PLACE_XSPACING * plat_conv, m_Config.CUBE_AUTO_PLACE_YSPACING * plat_conv);

				//Make sure there's somthing to print
				if (ModelList.Count > 0)
				{
					//Write each model to its own STL file
					foreach (Norvirex.Model currentModel in ModelList)
					{
						// Only plain STL models get a work file here; support models named in the
						// job keep their own file.
						if (currentModel.ModelType == Norvirex.MODEL_TYPE.STL)
						{
							string writeStatus = WriteSTL(currentModel);
							if (writeStatus != "OK")
							{
								LogMessage("Work file write error: " + writeStatus, LogFilePath);
								Console.WriteLine("Abort TelmeNix");
								Environment.Exit(-1);
							}
						}
					}

					Norvirex.Model firstModel = (Norvirex.Model) ModelList[0];
					string CubeFileName = firstModel.ModelName;
					// The build file is named after the first model without folder and extension,
					// so part.stl becomes part.cube in the XML file's folder.
					CubeFileName = CubeFileName.Substring(CubeFileName.LastIndexOf("\\") + 1);
					if (buildStyleProfile == null)
					{
						CubeFileName = CubeFileName.Remove(CubeFileName.LastIndexOf('.')) + ".cube";
						CubeFileName = System.IO.Path.GetDirectoryName(configFilePath) + "\\" + CubeFileName;
						PrintModels(CubeFileName, m_Config, null, null, 0);
					}
					else
					{
						// With a profile the extension is .bfbe and the folder is that of the
						// first model.
						CubeFileName = CubeFileName.Remove(CubeFileName.LastIndexOf('.')) + ".bfbe";
						CubeFileName = System.IO.Path.GetDirectoryName(firstModel.ModelName) + "\\" + CubeFileName;
						PrintModels(CubeFileName, m_Config, printerConfig, buildStyleProfile, partIndex);
					}
				}
			}

			// Reports Build aborted once the build has unwound, whichever step the abort
			// interrupted.
			if (abortPrint)
			{
				if (OnProgressUpdate != null)
				{
					OnProgressUpdate("Build aborted", 0);
				}
			}
		}

		/// <summary>
		/// Passes the first command-line argument as the job XML path; with no arguments
		/// NORLAVEXBuild gets null and builds nothing.
		/// </summary>
		private static void Main(string[] args)
		{
			Program prog = new Program();

			if (args != null && args.Length > 0)
			{
				prog.NORLAVEXBuild(args[0], null, null, 0);
			}
			else
			{
				prog.NORLAVEXBuild(null, null, null, 0);
			}
		}

		/// <summary>
		/// Set by AbortBuild and cleared at the start of NORLAVEXBuild; the support and slicing
		/// loops in PrintModels test it between steps.
		/// </summary>
		private bool abortPrint = false;
		/// <summary>
		/// Passed as the license key flag to both CreateCubeFile and CreateCubeFile3.
		/// </summary>
		private bool licensKeyEnable = false;

		private const string keyString = "ENCRYPTION_KEY_PLACEHOLDER";
		private BlowFishCSharp.Blowfish BlowfishEncrypt;

		/// <summary>
		/// The numbers are the values native calls receive after the int cast, so they must keep
		/// their values.
		/// </summary>
		private enum LICENSE
		{
			LICENSE_ON = 0,
			LICENSE_OFF = 1
		}

		/// <summary>
		/// CURTAIN_SUPPORTS 0 and FINEPOINT_SUPPORTS 1 reach ctl2odf as ints; UNDEF is the value
		/// until the first support run sets one.
		/// </summary>
		private enum SUPPORTTYPE
		{
			CURTAIN_SUPPORTS = 0,
			FINEPOINT_SUPPORTS = 1,
			UNDEF = 2
		}

	}//, End Of Class.

}//, End Of Namespace.
