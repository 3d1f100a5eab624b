using CMUtils;

namespace AlreDor.Model
{
    // Class for storing the resulting density map for display as a cameo volume in CMScene etc
    class ElectronDensityResult
    {
        /// <summary>
        /// Voxel counts per axis; NumVoxelsXYZ is their product when filled in, and VoxelsPtr holds
        /// one density value per voxel.
        /// </summary>
        public CMIntVector NumVoxels { get; set; }
        public int NumVoxelsXYZ { get; set; }
        public int NumReflexions { get; set; }
        public double DMin { get; set; }
        public double[] VoxelsPtr { get; set; }

        public ElectronDensityResult()
        {
            
        }
    }
}
