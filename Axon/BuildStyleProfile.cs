/*
 * Holds one build style's settings: a layer thickness, the raft and support material names, and
 * per-material arrays of part settings sized for two part materials. Material profiles are looked
 * up by name through MaterialProfile.Load each time they are requested. Their layer-thickness
 * settings are then picked for the current LayerThickness. Load and Save move the public state to
 * and from XML files named after the profile in ProfileManager's build-style directory, and Clone
 * gives an editable copy.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Axon
{
    public class BuildStyleProfile : ICloneable
    {
	    /// <summary>
	    /// Sets the length of every per-material array below, so valid part material indexes are 0
	    /// and 1.
	    /// </summary>
	    const int MaxMaterials = 2;		// Max number of part materials which can be extruded.

	    public string Name { get; set; }

	    public float LayerThickness;

	    internal MaterialProfile RaftMaterialProfile
	    {
		    get
		    {
			    // Loads by name on every read, so a change to RaftMaterialProfileName takes effect
			    // at the next access.
			    raftMaterialProfile = MaterialProfile.Load(RaftMaterialProfileName);

			    return raftMaterialProfile;
		    }
	    }
	    internal MaterialLayerThicknessProfile RaftMaterialLayerThicknessProfile
	    {
		    get
		    {
			    return RaftMaterialProfile.GetMaterialLayerThicknessProfile(LayerThickness);
		    }
	    }

	    internal MaterialProfile SupportMaterialProfile
	    {
		    get
		    {
			    supportMaterialProfile = MaterialProfile.Load(SupportMaterialProfileName);

			    return supportMaterialProfile;
		    }
	    }
	    internal MaterialLayerThicknessProfile SupportMaterialLayerThicknessProfile
	    {
		    get
		    {
				return SupportMaterialProfile.GetMaterialLayerThicknessProfile(LayerThickness);
		    }
	    }

	    public string RaftMaterialProfileName;
	    public string SupportMaterialProfileName;

	    /// <summary>
	    /// XmlSerializer writes only public members, so these names and the public arrays are what
	    /// a saved file keeps; the internal material properties are looked up again from the names.
	    /// </summary>
	    public string[] PartMaterialProfileName = new string[MaxMaterials];

	    public int[] FillDensity = new int[MaxMaterials];
	    public AxonDataTypes.FillPattern[] FillPattern = new AxonDataTypes.FillPattern[MaxMaterials];

	    public float[] SpeedMultiplier = new float[MaxMaterials];

	    public bool[] ThinWall = new bool[MaxMaterials];

	    public int[] NumExtraSkins = new int[MaxMaterials];
	    public bool[] InfillInDirectionOfBridge = new bool[MaxMaterials];

	    /// <summary>
	    /// Reloads the named profile into its slot each call; an index outside 0 to MaxMaterials -
	    /// 1 throws IndexOutOfRangeException.
	    /// </summary>
	    internal MaterialProfile PartMaterialProfile(int partMaterialIdx)
	    {
			partMaterialProfile[partMaterialIdx] = MaterialProfile.Load(PartMaterialProfileName[partMaterialIdx]);
			return partMaterialProfile[partMaterialIdx];
	    }
	    internal MaterialLayerThicknessProfile PartMaterialLayerThicknessProfile(int partMaterialIdx)
	    {
		    return PartMaterialProfile(partMaterialIdx).GetMaterialLayerThicknessProfile(LayerThickness);
	    }

	    private MaterialProfile raftMaterialProfile = null;
	    private MaterialProfile supportMaterialProfile = null;
	    private MaterialProfile[] partMaterialProfile = new MaterialProfile[MaxMaterials];

	    /// <summary>
	    /// The per-material arrays get their own copies, so editing part materials or their
	    /// settings in the copy leaves this profile unchanged.
	    /// </summary>
	    public object Clone()
	    {
		    BuildStyleProfile profile = (BuildStyleProfile)this.MemberwiseClone();

            profile.PartMaterialProfileName = (string[])profile.PartMaterialProfileName.Clone();
            profile.FillDensity = (int[])profile.FillDensity.Clone();
            profile.FillPattern = (AxonDataTypes.FillPattern[])profile.FillPattern.Clone();
            profile.SpeedMultiplier = (float[])profile.SpeedMultiplier.Clone();
            profile.ThinWall = (bool[])profile.ThinWall.Clone();
            profile.NumExtraSkins = (int[])profile.NumExtraSkins.Clone();
            profile.InfillInDirectionOfBridge = (bool[])profile.InfillInDirectionOfBridge.Clone();

			return profile;

	    }

	    /// <summary>
	    /// Returns null when the file does not exist or cannot be deserialized; read errors are
	    /// logged rather than thrown.
	    /// </summary>
	    static internal BuildStyleProfile Load(string buildStyleProfilePath)
	    {
		    BuildStyleProfile profile = null;

		    if (File.Exists(buildStyleProfilePath))
		    {
			    FileStream stream = new FileStream(buildStyleProfilePath, FileMode.Open);

			    XmlSerializer serializer = new XmlSerializer(typeof(BuildStyleProfile));

			    try
			    {
				    profile = (BuildStyleProfile)serializer.Deserialize(stream);
			    }
			    catch (Exception ex)
			    {
				    DiagsLog.WriteLine("BuildStyleProfile.Load: Error reading serialized file: \r\n" + ex);
			    }
			    finally
			    {
				    if (stream != null) stream.Close();
			    }
		    }

		    return profile;
	    }

	    internal void Save()
	    {
		    if (!Directory.Exists(ProfileManager.BuildStyleProfilesDirectory))
		    {
			    Directory.CreateDirectory(ProfileManager.BuildStyleProfilesDirectory);
		    }

		    // A profile named Fast is written to Fast.axbs, replacing any earlier file of that
		    // name.
		    string buildStyleProfilePath = Path.Combine(ProfileManager.BuildStyleProfilesDirectory, Name + ".axbs");

		    FileStream stream = null;

		    // Errors are logged and swallowed, so callers get no signal that the save did not
		    // complete.
		    try
		    {
			    // Deleting first matters because OpenOrCreate does not truncate: writing a shorter
			    // document over a longer old file would leave its trailing bytes and break the
			    // XML.
			    if (File.Exists(buildStyleProfilePath)) File.Delete(buildStyleProfilePath);

			    stream = new FileStream(buildStyleProfilePath, FileMode.OpenOrCreate);

			    XmlSerializer serializer = new XmlSerializer(typeof(BuildStyleProfile));

			    serializer.Serialize(stream, this);
		    }
		    catch (Exception ex)
		    {
			    DiagsLog.WriteLine("BuildStyleProfile.Save: Error saving serialized file: \r\n" + ex);
		    }
		    finally
		    {
			    if (stream != null) stream.Close();
		    }
	    }
    }
}
