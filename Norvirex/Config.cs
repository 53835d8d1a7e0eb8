/*
 * Holds the application's settings (display colors, build volume, support, raft, fill, speed,
 * temperature and layer values) and persists them to a Blowfish-enciphered XML file beside the
 * executing assembly. Save serializes the object with XmlSerializer, pads the XML with zero bytes
 * to a whole number of 8-byte blocks, enciphers it and appends a 4-byte pad count. Load reverses
 * those steps in the opposite order: it reads the trailing count, deciphers everything before it,
 * and deserializes only the unpadded XML. Any failure in Load yields a freshly constructed object
 * carrying the field initializers as defaults. Both methods find the file through GetAssemblyPath.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using System.Text;
using BlowFishCSharp;


namespace Norvirex
{

 /// <summary>
 /// XmlSerializer writes only public read/write properties and public fields, so each private field
 /// reaches the file through its property; a private field without a property keeps its initializer
 /// after every Load.
 /// </summary>
 public class  Config
 {
  //
  // Default constructor
  //
  private bool m_NewComp = false;
  private bool m_RandomizePolylists = false;

  /// <summary>
  /// XmlSerializer needs this public parameterless constructor to build the object it fills, and
  /// Load's fallback calls it through reflection; field initializers therefore supply every
  /// default.
  /// </summary>
  public Config()
  {
  }
 
  //
  // Save() serializes the configuration to XML and writes it enciphered to the Configuration.xml file
  //
  // Returns: true on success, false on failure
  //
  public virtual bool Save()
  {
   string FileName;
   MemoryStream m1, m2;
   byte[] Bytes,Key,Array;
   int PadBytes;


   // Load hard-codes the same name, so both must change together.
   string filename = "Configuration.xml";

   m1 = new MemoryStream();
   m2 = new MemoryStream();
         
   // Load derives the key the same way; if the two ever differ, Load cannot read what Save wrote
   // and silently falls back to defaults.
   Key = Encoding.ASCII.GetBytes(BlowFishCSharp.Blowfish.UnScrambleKey(""));
   Blowfish b = new Blowfish(Key);

   //
   // Save config values
   //

   try {
    FileName = GetAssemblyPath();
    // The path uses a backslash separator, and the file sits in the assembly's directory, not the
    // current directory.
    FileName += "\\" + filename;

    StreamWriter writer = new StreamWriter(m1);
    // This uses the runtime type, so a derived class's extra public members are also written.
    XmlSerializer ser = new XmlSerializer(this.GetType());

    ser.Serialize(writer, this);

    Bytes = m1.ToArray();
    writer.Close();
    // The XML is copied into a second stream so that zero padding can be appended after it.
    m2.Write(Bytes,0,Bytes.Length);

    // The remainder modulo 8 is taken with a mask: 1003 bytes of XML gives 1003 & 7 = 3.
    PadBytes = Bytes.Length & 7;
 
    // Pad to multiple of 8 bytes
    Array = new Byte[1];
    Array[0] = 0;
    // With remainder 3 the loop writes 8 - 3 = 5 zero bytes, making 1008; a length already
    // divisible by 8 gets no padding and PadBytes stays 0.
    if(PadBytes>0)
    {
      for(int i=0; i<(8-PadBytes); i++)
	m2.Write(Array,0,1);
      // From here PadBytes holds the number of bytes added (5 in the example), which Load
      // subtracts to find the XML's end.
      PadBytes = 8 - PadBytes;
    }

    Bytes = m2.ToArray();
    m2.Close();    

    // Enciphering is done in place over the full padded buffer; the padding guarantees its length
    // is a multiple of the 8-byte Blowfish block.
    b.Encipher(Bytes,Bytes.Length);

    // Convert PadBytes int to blob
    byte [] PadBytesBlob = BitConverter.GetBytes(PadBytes);
    
    // FileMode.Create replaces any existing file.
    using (BinaryWriter encrypted = new BinaryWriter(File.Open(FileName,FileMode.Create)))
    {
     encrypted.Write(Bytes,0,Bytes.Length); 
     // The pad count trails the ciphertext as 4 bytes in machine byte order and is not enciphered;
     // for 1003 bytes of XML the file is 1008 + 4 = 1012 bytes.
     encrypted.Write(PadBytesBlob,0,4); 
     encrypted.Close();
    }
	
   }
   catch {
    // Every exception, from serializing, enciphering or file access, is reported only as false.
    return false;
   }

   return true; 
  }

  //
  // Load() loads the saved Configuration.xml file
  //
  // Returns: the loaded configuration, or the default one on failure
  //
  public static Config Load()
  {
   string FileName;
   byte[] Bytes,Key;
   int PadBytes;

   Type type;
   Config retval;
   string filename = "Configuration.xml";


   type = typeof(Norvirex.Config);
   // Deserialization always targets Config itself.
   XmlSerializer deser = new XmlSerializer(type);

   //
   // Load the data: if it doesn't exist, just use
   // the Config constructor to generate the default values

   try {
    FileName = GetAssemblyPath();
    FileName += "\\" + filename;

    // The file holds what Save writes: the enciphered XML padded to whole 8-byte blocks,
    // then the number of pad bytes
    Bytes = File.ReadAllBytes(FileName);
    // The last four bytes are the pad count; a file shorter than four bytes throws here and leads
    // to the defaults.
    PadBytes = BitConverter.ToInt32(Bytes, Bytes.Length - 4);
    Key = Encoding.ASCII.GetBytes(BlowFishCSharp.Blowfish.UnScrambleKey(""));
    // Only the ciphertext is deciphered, in place, leaving the trailer out.
    new Blowfish(Key).Decipher(Bytes, Bytes.Length - 4);

    // The stream stops before the trailer and the padding: a 1012-byte file with pad count 5
    // yields 1012 - 4 - 5 = 1003 bytes of XML.
    using (MemoryStream input = new MemoryStream(Bytes, 0, Bytes.Length - 4 - PadBytes))
    {
     // Read the stream, creating a config object on success
     retval = (Config)deser.Deserialize(input);

     input.Close();
    }

   } catch (Exception) {
      // Reached on a missing file, a short or undecipherable file, or XML that does not match the
      // class; the defaults come from the parameterless constructor.
      retval = (Config) type.GetConstructor(Type.EmptyTypes).Invoke(null);
   }
   return retval;
  }

  //
  // Member variables
  //

  // Default model color
  public NorvirexColor m_ModelColor = new NorvirexColor(0, 204, 255);

  // Default background color
  public NorvirexColor m_BkgrndColor = new NorvirexColor(201,211,226);

  //
  // Norvirex-specific items
  //

  private int m_SupportAngleDeg = 30;
  /// <summary>
  /// The enum choice and the degree value in SupportAngleDeg are stored independently; nothing here
  /// keeps them in step.
  /// </summary>
  private SUPPORTANGLE m_SupportAngle = SUPPORTANGLE.Medium;

  private int m_GridSize = 10;

  /// <summary>
  /// These expression-bodied properties are what serialize the quick-layer fields declared below.
  /// </summary>
  public int QuickLayerMaxTime { get => m_QuickLayerMaxTime; set => m_QuickLayerMaxTime = value; }
  public int QuickLayerTemperature { get => m_QuickLayerTemperature; set => m_QuickLayerTemperature = value; }
  public int QuickLayerDwellTime { get => m_QuickLayerDwellTime; set => m_QuickLayerDwellTime = value; }

private int m_QuickLayerMaxTime = 13;
private int m_QuickLayerTemperature = 230;
private int m_QuickLayerDwellTime = 3;

private float m_BuildExtentX = 5.5f;
private float m_BuildExtentY = 5.5f;
private float m_BuildExtentZ = 5.5f;
/// <summary>
/// Both file names are bare names with no directory part.
/// </summary>
private string m_SupportStyleFile = "norvirex.srg";
private string m_HelpPDFFileName = "Cube User Guide.pdf";

private bool m_CreateRaft = true;
private bool m_CreateSupports = true;

private PRINTFILL m_PrintFill = PRINTFILL.SemiHollow;
private int m_numberOfSkins = 2;
/// <summary>
/// Like every setter here, this stores any value without a range check.
/// </summary>
public int NumberOfSkins { get {return m_numberOfSkins; } set { m_numberOfSkins = value; } }

private double m_MultipleBoundersOffset = 0.4;
private bool m_RemoveOverhangRegions = true;
private double m_OverhangRegionThresholdMM = 2.0;             
private Units m_DefaultUnits = Units.MM;
/// <summary>
/// With no initializer this starts at the enum's zero value until Load or a setter changes it.
/// </summary>
private OUTSIDESHELL m_OutsideShell;
public bool RemoveOverhangRegions { get { return m_RemoveOverhangRegions; } set { m_RemoveOverhangRegions = value; } }
public double OverhangRegionThresholdMM { get { return m_OverhangRegionThresholdMM; } set { m_OverhangRegionThresholdMM = value; } }
public string NetworkName { get { return m_NetworkName; } set { m_NetworkName = value; } }
public string NetworkKey { get { return m_NetworkKey; } set { m_NetworkKey = value; } }

public NorvirexColor ModelColor { get { return m_ModelColor; } set { m_ModelColor = value; } }
public NorvirexColor BkgrndColor { get { return m_BkgrndColor; } set { m_BkgrndColor = value; } }

//
// Geometry of vectors
// In X, Y speed>Z speed (mm/min)
//
// Speed to draw Border. Re-used for Model
private int m_CUBE_MIN_LAYER_TIME = 2;
/// <summary>
/// The file's own comment gives these drawing speeds in mm/min, with X and Y speeds above Z.
/// </summary>
private int m_CUBE_INITIAL_DWELL_TIME=30;
private float m_CUBE_JUMP_SPEED = 5000;
private float m_CUBE_DRAW_BORDER_SPEED = 1200;
private float m_CUBE_DRAW_SUPPORT_SPEED = 1500;
private float m_CUBE_DRAW_HATCH_SPEED = 1100;
private float m_CUBE_DRAW_FILL_SPEED = 1100;
private float m_CUBE_DRAW_RAFT_SPEED = 500;
private float m_CUBE_DRAW_RAFT_PLATFORM_SPEED = 450;
private float m_CUBE_DRAW_RAFT_PART_SPEED = 1000;
private float m_CUBE_DRAW_SHORT_SPEED = 750;
/// <summary>
/// These two first-layer speeds are separate settings from the raft speeds above.
/// </summary>
public float CUBE_DRAW_NO_RAFT_FIRSTLAYER_BORDER_SPEED { get {return m_CUBE_DRAW_NO_RAFT_FIRSTLAYER_BORDER_SPEED; } set {m_CUBE_DRAW_NO_RAFT_FIRSTLAYER_BORDER_SPEED = value; } }
public float CUBE_DRAW_NO_RAFT_FIRSTLAYER_FILL_SPEED { get {return m_CUBE_DRAW_NO_RAFT_FIRSTLAYER_FILL_SPEED; } set {m_CUBE_DRAW_NO_RAFT_FIRSTLAYER_FILL_SPEED = value; } }
private float m_CUBE_DRAW_NO_RAFT_FIRSTLAYER_BORDER_SPEED = 600;
private float m_CUBE_DRAW_NO_RAFT_FIRSTLAYER_FILL_SPEED = 900;

//
// Extruder temps (Centigrade: 0 to 260)
//
public int CUBE_INITIAL_DWELL_TIME { get {return m_CUBE_INITIAL_DWELL_TIME;} set {m_CUBE_INITIAL_DWELL_TIME = value;} }
/// <summary>
/// Extruder 1's default is 260 and extruder 2's is 150; the setters enforce neither the 0 to 260
/// range nor any other.
/// </summary>
private int m_CUBE_EXTRUDER_1_BUILD_TEMP=260;
private int m_CUBE_EXTRUDER_2_BUILD_TEMP=150;


//
// Speed to draw Extruder Border. 
//
private float m_CUBE_DRAW_BORDER_EXTRUDER_SPEED = 25;
/// <summary>
/// These per-purpose extruder speeds parallel the drawing speeds above, one field for each kind of
/// vector.
/// </summary>
private float m_CUBE_DRAW_SUPPORT_EXTRUDER_SPEED = 20;
private float m_CUBE_DRAW_HATCH_EXTRUDER_SPEED = 20;
private float m_CUBE_DRAW_FILL_EXTRUDER_SPEED = 20;
private float m_CUBE_DRAW_RAFT_EXTRUDER_SPEED = 20;
private float m_CUBE_DRAW_RAFT_PLATFORM_EXTRUDER_SPEED = 20;
private float m_CUBE_DRAW_RAFT_PART_EXTRUDER_SPEED = 20;
private float m_CUBE_DRAW_SHORT_EXTRUDER_SPEED = 20;

public float CUBE_HATCH_RETRACTION {get {return m_CUBE_HATCH_RETRACTION;} set {m_CUBE_HATCH_RETRACTION = value;} }
public float CUBE_FILL_RETRACTION {get {return m_CUBE_FILL_RETRACTION;} set {m_CUBE_FILL_RETRACTION = value;} }
public bool CUBE_NEW_RETRACTION {get {return m_CUBE_NEW_RETRACTION;} set {m_CUBE_NEW_RETRACTION = value;} }


//
// Thickness of layers in mm
//
private float m_CUBE_LAYER_THICKNESS = 0.25f;

/// <summary>
/// With no initializer the fill-down angle defaults to 0.
/// </summary>
private float m_CUBE_FILL_DOWN_ANGLE;
private float m_CUBE_FILL_DOWN_SPACING = 0.4f;
private float m_CUBE_FILL_SPACING = 0.4f;
private float m_CUBE_MIN_FILL_VECTOR = 1.5f;
public float CUBE_AUTO_PLACE_XSPACING {get {return m_CUBE_AUTO_PLACE_XSPACING;} set {m_CUBE_AUTO_PLACE_XSPACING = value;} }

public float CUBE_AUTO_PLACE_YSPACING {get {return m_CUBE_AUTO_PLACE_YSPACING;} set {m_CUBE_AUTO_PLACE_YSPACING = value;} }

/// <summary>
/// The three support-angle presets are plain integers; nothing here ties them to the SUPPORTANGLE
/// enum.
/// </summary>
private int m_LOW_SUPPORT_ANGLE=10;
private int m_MEDIUM_SUPPORT_ANGLE=20;
private int m_HIGH_SUPPORT_ANGLE=30;

/// <summary>
/// The shell presets are counts 1, 2 and 3 for thin, medium and thick.
/// </summary>
private int m_CUBE_THIN_SHELL=1;
private int m_CUBE_MEDIUM_SHELL=2;
private int m_CUBE_THICK_SHELL=3;
/// <summary>
/// The hatch values fall from low to high setting: 4.25, 3.75, then 1.875, which is half of 3.75.
/// </summary>
private float m_CUBE_LOW_HATCH = 4.25f;
private float m_CUBE_MEDIUM_HATCH = 3.75f;
private float m_CUBE_HIGH_HATCH = 1.875f;

public int CUBE_THIN_SHELL {get {return m_CUBE_THIN_SHELL;} set {m_CUBE_THIN_SHELL=value;} }
public int CUBE_MEDIUM_SHELL {get {return m_CUBE_MEDIUM_SHELL;} set {m_CUBE_MEDIUM_SHELL=value;} }
public int CUBE_THICK_SHELL {get {return m_CUBE_THICK_SHELL;} set {m_CUBE_THICK_SHELL=value;} }

public float CUBE_LOW_HATCH {get {return m_CUBE_LOW_HATCH;} set {m_CUBE_LOW_HATCH=value;} }
public float CUBE_MEDIUM_HATCH {get {return m_CUBE_MEDIUM_HATCH;} set {m_CUBE_MEDIUM_HATCH=value;} }
public float CUBE_HIGH_HATCH {get {return m_CUBE_HIGH_HATCH;} set {m_CUBE_HIGH_HATCH = value;} }

public int LOW_SUPPORT_ANGLE {get {return m_LOW_SUPPORT_ANGLE;} set {m_LOW_SUPPORT_ANGLE=value;} }
public int MEDIUM_SUPPORT_ANGLE {get {return m_MEDIUM_SUPPORT_ANGLE;} set {m_MEDIUM_SUPPORT_ANGLE=value;} }
public int HIGH_SUPPORT_ANGLE {get {return m_HIGH_SUPPORT_ANGLE;} set {m_HIGH_SUPPORT_ANGLE=value;} }


// Layer times
public int CUBE_MIN_LAYER_TIME {
   get {return m_CUBE_MIN_LAYER_TIME;}
   set {m_CUBE_MIN_LAYER_TIME = value;}
}

public float CUBE_JUMP_SPEED {
   get {return m_CUBE_JUMP_SPEED;}
   set {m_CUBE_JUMP_SPEED = value;}
}

//
// Set speeds for default extruder (Extruder 1)
//
public float CUBE_DRAW_BORDER_SPEED {
   get {return m_CUBE_DRAW_BORDER_SPEED;}
   set {m_CUBE_DRAW_BORDER_SPEED = value;} 
}

public float CUBE_DRAW_SUPPORT_SPEED {
   get {return m_CUBE_DRAW_SUPPORT_SPEED;}
   set {m_CUBE_DRAW_SUPPORT_SPEED = value;} 
}

public float CUBE_DRAW_HATCH_SPEED {
   get {return m_CUBE_DRAW_HATCH_SPEED;}
   set {m_CUBE_DRAW_HATCH_SPEED = value;} 
}

public float CUBE_DRAW_FILL_SPEED {
   get {return m_CUBE_DRAW_FILL_SPEED;}
   set {m_CUBE_DRAW_FILL_SPEED = value;}
}

public float CUBE_DRAW_RAFT_SPEED {
   get {return m_CUBE_DRAW_RAFT_SPEED;}
   set {m_CUBE_DRAW_RAFT_SPEED = value;}
}

public float CUBE_DRAW_RAFT_PLATFORM_SPEED {
   get {return m_CUBE_DRAW_RAFT_PLATFORM_SPEED;}
   set {m_CUBE_DRAW_RAFT_PLATFORM_SPEED = value;}
}
   
public float CUBE_DRAW_RAFT_PART_SPEED {
   get {return m_CUBE_DRAW_RAFT_PART_SPEED;}
   set {m_CUBE_DRAW_RAFT_PART_SPEED = value;}
}

public float CUBE_DRAW_SHORT_SPEED {
   get {return m_CUBE_DRAW_SHORT_SPEED;}
   set {m_CUBE_DRAW_SHORT_SPEED = value;}
}
   
   
//
// Set extruder temps (Centigrade 0 to 260)
//
public int CUBE_EXTRUDER_1_BUILD_TEMP {
   get {return m_CUBE_EXTRUDER_1_BUILD_TEMP;}
   set{m_CUBE_EXTRUDER_1_BUILD_TEMP = value;} 
}

public int CUBE_EXTRUDER_2_BUILD_TEMP {
   get {return m_CUBE_EXTRUDER_2_BUILD_TEMP;}
   set {m_CUBE_EXTRUDER_2_BUILD_TEMP = value;}
}


//
// Set speeds for extruder 2
//
public float CUBE_DRAW_BORDER_EXTRUDER_SPEED {
   get {return m_CUBE_DRAW_BORDER_EXTRUDER_SPEED;}
   set {m_CUBE_DRAW_BORDER_EXTRUDER_SPEED = value;}
}

public float CUBE_DRAW_SUPPORT_EXTRUDER_SPEED {
   get {return m_CUBE_DRAW_SUPPORT_EXTRUDER_SPEED;}
   set {m_CUBE_DRAW_SUPPORT_EXTRUDER_SPEED = value;}
}

public float CUBE_DRAW_HATCH_EXTRUDER_SPEED {
   get {return m_CUBE_DRAW_HATCH_EXTRUDER_SPEED;}
   set {m_CUBE_DRAW_HATCH_EXTRUDER_SPEED = value;}
}

public float CUBE_DRAW_FILL_EXTRUDER_SPEED {
   get {return m_CUBE_DRAW_FILL_EXTRUDER_SPEED;}
   set {m_CUBE_DRAW_FILL_EXTRUDER_SPEED = value;}
}

public float CUBE_DRAW_RAFT_EXTRUDER_SPEED {
   get {return m_CUBE_DRAW_RAFT_EXTRUDER_SPEED;}
   set {m_CUBE_DRAW_RAFT_EXTRUDER_SPEED = value;}
}

public float CUBE_DRAW_RAFT_PLATFORM_EXTRUDER_SPEED {
   get {return m_CUBE_DRAW_RAFT_PLATFORM_EXTRUDER_SPEED;}
   set {m_CUBE_DRAW_RAFT_PLATFORM_EXTRUDER_SPEED = value;}
}

public float CUBE_DRAW_RAFT_PART_EXTRUDER_SPEED {
   get {return m_CUBE_DRAW_RAFT_PART_EXTRUDER_SPEED;}
   set {m_CUBE_DRAW_RAFT_PART_EXTRUDER_SPEED = value;}
}

public float CUBE_DRAW_SHORT_EXTRUDER_SPEED {
   get {return m_CUBE_DRAW_SHORT_EXTRUDER_SPEED;}
   set {m_CUBE_DRAW_SHORT_EXTRUDER_SPEED = value;}
}


//
// Layer thickness
//
public float CUBE_LAYER_THICKNESS {
   get {return m_CUBE_LAYER_THICKNESS;}
   set {m_CUBE_LAYER_THICKNESS = value;} 
}

/// <summary>
/// Serialized like the others, so a saved value replaces the zero default on Load.
/// </summary>
public float CUBE_FILL_DOWN_ANGLE {
   get {return m_CUBE_FILL_DOWN_ANGLE;}
   set {m_CUBE_FILL_DOWN_ANGLE = value;} 
}

public float CUBE_FILL_DOWN_SPACING {
   get {return m_CUBE_FILL_DOWN_SPACING;}
   set {m_CUBE_FILL_DOWN_SPACING = value;}
}

public float CUBE_FILL_SPACING {
   get {return m_CUBE_FILL_SPACING;}
   set {m_CUBE_FILL_SPACING = value;}
}

public float CUBE_MIN_FILL_VECTOR {
   get {return m_CUBE_MIN_FILL_VECTOR;}
   set {m_CUBE_MIN_FILL_VECTOR = value;}
}

public Units DefaultUnits {
   get {return m_DefaultUnits;}
   set {m_DefaultUnits = value;}
}

public double MultipleBoundersOffset {
   get {return m_MultipleBoundersOffset;}
   set {m_MultipleBoundersOffset = value;}
}

/// <summary>
/// Zero by default.
/// </summary>
private float m_LineWidthCompensation = 0.0f;
public float LineWidthCompensation
{   get {
   return m_LineWidthCompensation;
}
   set {
   m_LineWidthCompensation = value;
}}

/// <summary>
/// Defaults to a single boundary; MultipleBoundersOffset is a separate setting.
/// </summary>
private int m_MultipleBoundaries = 1;

public int MultipleBoundaries {
   get {return m_MultipleBoundaries;}
   set {m_MultipleBoundaries = value;}
}

public OUTSIDESHELL OutsideShell {
   get {return m_OutsideShell;}
   set {m_OutsideShell = value;}
}

public PRINTFILL PrintFill {
   get {return m_PrintFill;}
   set {m_PrintFill = value;}
}


/// <summary>
/// The backing field is declared at the top of the class with a default of false.
/// </summary>
public bool RandomizePolylists
{
   get {
      return m_RandomizePolylists;
   }
   set {
      m_RandomizePolylists = value;
   }
}

public bool CreateSupports
{
   get {return m_CreateSupports;}
   set {m_CreateSupports = value;}
}

public bool NorvirexCleanUp {
   get {return m_NorvirexCleanUp;}
   set {m_NorvirexCleanUp = value;}
}

/// <summary>
/// The property precedes its backing field; declaration order has no effect in C#, and the
/// initializer runs at construction.
/// </summary>
private bool m_NorvirexCleanUp=true;

private float m_CUBE_AUTO_PLACE_XSPACING = 0.25f;
private float m_CUBE_AUTO_PLACE_YSPACING = 0.25f;

/// <summary>
/// Fill and hatch retraction default to different amounts, 0.2 and 0.6.
/// </summary>
private float m_CUBE_FILL_RETRACTION = 0.2f;
private float m_CUBE_HATCH_RETRACTION = 0.6f;
private bool m_CUBE_NEW_RETRACTION = true;

/// <summary>
/// Backs m_NewComp, declared at the top of the class with a default of false.
/// </summary>
public bool NewComp {
   get {return m_NewComp;}
   set {m_NewComp = value;}
}

public bool CreateRaft {
   get {return m_CreateRaft;}
   set {m_CreateRaft = value;}
}

public string SupportStyleFile {
   get {return m_SupportStyleFile;}
   set {m_SupportStyleFile = value;}
}

public string HelpPDFFileName {
   get {return m_HelpPDFFileName;}
   set {m_HelpPDFFileName = value;}
}

public float BuildExtentX {
   get {return m_BuildExtentX;}
   set {m_BuildExtentX = value;}
}

public float BuildExtentY {
   get {return m_BuildExtentY;}
   set {m_BuildExtentY = value;}
}

public float BuildExtentZ {
   get {return m_BuildExtentZ;}
   set {m_BuildExtentZ = value;}
}


public SUPPORTANGLE SupportAngle  {
   get {return m_SupportAngle;}
   set {m_SupportAngle = value;}
}

public int SupportAngleDeg {
   get {return m_SupportAngleDeg;}
   set {m_SupportAngleDeg = value;}
}

public int GridSize {
   get {return m_GridSize;}
   set {m_GridSize = value;}
}


/// <summary>
/// Both network strings default to empty rather than null.
/// </summary>
private String m_NetworkName = "";
private String m_NetworkKey = "";

/// <summary>
/// Save and Load both build the file path from this directory.
/// </summary>
public static string GetAssemblyPath()
{
    // Location is the loaded assembly's file path, and GetDirectoryName strips the file name,
    // leaving no trailing separator; that is why callers add a backslash.
    string CodeBase = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

    return CodeBase;
}
 }
}
