using System;

namespace Axon
{
    /// <summary>
    /// Settings of a material for one layer thickness: the header values of the layer thickness file, the first layer
    /// temperatures used with the raft materials, and the values stored directly in the file.
    /// </summary>
    [Serializable]  
    public class MaterialLayerThicknessProfile
    {

        /// <summary>
        /// These header values are contained in the layer thickness file.
        /// </summary>
        float layerThickness, raftInterfaceFlowRateMultiplier, supportTemperature, supportFlowrate, temperature;  // values in the header for layer thickness file.

        /// <summary>
        /// There is one first-layer part temperature for each raft material kind: ABS, PLA, or any
        /// other raft material.
        /// </summary>
        float firstLayerTemperatureABSraft, firstLayerTemperaturePLAraft, firstLayerTemperatureOtherRaft;  // Stored in the raft data
        /// <summary>
        /// These values are kept per layer thickness. Feedrate and Flowrate feed the M108 S values
        /// built during merging.
        /// </summary>
        float feedrate, flowrate,infillWidth, perimeterWidth;  // Stored directly in the file.
        int numSurfaces;

        /// <summary>
        /// These are plain get/set properties with no validation. The Serializable attribute makes
        /// the fields the saved state of the profile.
        /// </summary>
        public float LayerThickness { get { return this.layerThickness; } set { this.layerThickness = value; } }
        public float RaftInterfaceFlowRateMultiplier { get { return raftInterfaceFlowRateMultiplier; } set { this.raftInterfaceFlowRateMultiplier = value; } }
        public float SupportTemperature { get { return this.supportTemperature; } set { this.supportTemperature = value; } }
        public float SupportFlowrate { get { return this.supportFlowrate; } set { this.supportFlowrate = value; } }
        public float Temperature { get { return this.temperature; } set { this.temperature = value; } }

        public float FirstLayerTemperatureABSraft { get { return this.firstLayerTemperatureABSraft; } set { this.firstLayerTemperatureABSraft = value; } }
        public float FirstLayerTemperaturePLAraft { get { return this.firstLayerTemperaturePLAraft; } set { this.firstLayerTemperaturePLAraft = value; } }
        public float FirstLayerTemperatureOtherRaft { get { return this.firstLayerTemperatureOtherRaft; } set { this.firstLayerTemperatureOtherRaft = value; } }

        public float Feedrate { get { return this.feedrate; } set { this.feedrate = value; } }
        public float Flowrate { get { return this.flowrate; } set { this.flowrate = value; } }
        public float InfillWidth { get { return this.infillWidth; } set { this.infillWidth = value; } }
        public float PerimeterWidth { get { return this.perimeterWidth; } set { this.perimeterWidth = value; } }
        public int NumSurfaces { get { return this.numSurfaces; } set { this.numSurfaces = value; } }

   


        /// <summary>
        /// The parameterless constructor leaves every value at zero, so callers must set every
        /// value they rely on.
        /// </summary>
        public MaterialLayerThicknessProfile(){}
    }
}
