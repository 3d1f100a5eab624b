/*
 * Holds the OpenGL names for one point cloud: one vertex array plus a position buffer and an
 * intensity buffer. They are generated by the busy graphics engine on construction and deleted
 * through that same engine in the finalizer; NumberOfPoints is left for callers to set.
 */
namespace AlreDor.CMGraphics
{ 
    public class CMGraphicsPointCloud 
    {
        public uint VertexArray { get; set; }
        public uint VertexBuffer { get; set; }
        public uint IntensityBuffer { get; set; }
        public int NumberOfPoints { get; set; }

        CMGraphicsEngine Creator;

        public CMGraphicsPointCloud()
        {
            Creator = CMGraphicsEngine.BusyGraphicsEngine;

            uint[] arrOfVA = new uint[1];
            Creator.GenVertexArrays(1, arrOfVA);
            VertexArray = arrOfVA[0];

            uint[] arrOfBuffers = new uint[2];
            Creator.GenBuffers(2, arrOfBuffers);
            VertexBuffer = arrOfBuffers[0];
            IntensityBuffer = arrOfBuffers[1];
        }

        ~CMGraphicsPointCloud()
        {
            Creator.DeleteVertexArray(VertexArray);
            Creator.DeleteBuffer(VertexBuffer);
            Creator.DeleteBuffer(IntensityBuffer);
        }
    }
}
