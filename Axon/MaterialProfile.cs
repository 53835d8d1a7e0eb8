using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml.Serialization;

namespace Axon
{
    /// <summary>
    /// A material loaded into an extruder: its cost, nozzle, temperatures, priming and reversing,
    /// fans, and one MaterialLayerThicknessProfile for each layer thickness it can be built at.
    /// Kept as a plain XML file at ProfileManager.MaterialProfilePath(Name).
    /// </summary>
    [Serializable]
    public class MaterialProfile
    {
        public string Name { get; set; }

        public float CostPerKg { get; set; }
        public float NozzleDiameter { get; set; }
        public float StandbyTemperature { get; set; }
        public float PrimeRevs { get; set; }
        public float PrimeRPM { get; set; }
        public float ReverseRevs { get; set; }
        public float ReverseRPM { get; set; }
        public float RaftTemperature { get; set; }

        public bool SupportFanOn { get; set; }
        public bool PartFanOn { get; set; }

        public ObservableCollection<MaterialLayerThicknessProfile> MaterialLayerThicknessProfiles { get; set; }

        /// <summary>
        /// Returns null when no entry has exactly this layer thickness.
        /// </summary>
        internal MaterialLayerThicknessProfile GetMaterialLayerThicknessProfile(float layerThickness)
        {
            foreach (MaterialLayerThicknessProfile materialLayerThicknessProfile in MaterialLayerThicknessProfiles)
                if (materialLayerThicknessProfile.LayerThickness == layerThickness)
                    return materialLayerThicknessProfile;

            return null;
        }

        /// <summary>
        /// The name is what the printer panel shows for each extruder.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Returns null when the file is missing or cannot be deserialized. Errors are logged, not
        /// thrown.
        /// </summary>
        static internal MaterialProfile Load(string materialProfileName)
        {
            MaterialProfile profile = null;

            string materialProfilePath = ProfileManager.MaterialProfilePath(materialProfileName);
            if (File.Exists(materialProfilePath))
            {
                FileStream stream = new FileStream(materialProfilePath, FileMode.Open);

                XmlSerializer serializer = new XmlSerializer(typeof(MaterialProfile));

                try
                {
                    profile = (MaterialProfile)serializer.Deserialize(stream);
                }
                catch (Exception ex)
                {
                    DiagsLog.WriteLine("MaterialProfile.Load: Error reading serialized file: \r\n" + ex);
                }
                finally
                {
                    if (stream != null) stream.Close();
                }
            }

            return profile;
        }

        /// <summary>
        /// Errors are logged, not thrown, so a failed save is silent to the caller.
        /// </summary>
        internal void Save()
        {
            if (!Directory.Exists(ProfileManager.MaterialProfilesDirectory))
            {
                Directory.CreateDirectory(ProfileManager.MaterialProfilesDirectory);
            }

            string materialProfilePath = ProfileManager.MaterialProfilePath(Name);

            FileStream stream = null;

            try
            {
                // The old file is deleted because OpenOrCreate does not truncate.
                if (File.Exists(materialProfilePath)) File.Delete(materialProfilePath);

                stream = new FileStream(materialProfilePath, FileMode.OpenOrCreate);

                XmlSerializer serializer = new XmlSerializer(typeof(MaterialProfile));

                serializer.Serialize(stream, this);
            }
            catch (Exception ex)
            {
                DiagsLog.WriteLine("MaterialProfile.Save: Error saving serialized file: \r\n" + ex);
            }
            finally
            {
                if (stream != null) stream.Close();
            }
        }
    }
}
