/*
 * Wraps the OpenGL object names for one isosurface mesh. On construction it asks the engine held
 * in CMGraphicsEngine.BusyGraphicsEngine for one vertex array and five buffers, and its finalizer
 * deletes them again through that same engine. CMSurfaceMeshVertexRec is a plain per-vertex record
 * holding a scalar value, a three-component normal and a normal count.
 */
namespace AlreDor.CMGraphics
{
    public class CMGraphicsIsosurface
    {
        public uint VertexArray { get; set; }
        public uint VertexBuffer { get; set; }
        public uint VertexValueBuffer { get; set; }
        public uint VertexNormalBuffer { get; set; }
        public uint MeshElementBuffer { get; set; }
        public uint VertexFlagBuffer { get; set; }
        public uint NumberOfVertices { get; set; }
        public uint NumberOfTriangles { get; set; }
        public uint NumberOfLines { get; set; }

        CMGraphicsEngine Creator;

        public CMGraphicsIsosurface()
        {
            // The engine is kept so the finalizer releases the names through the engine that
            // generated them, even if BusyGraphicsEngine points elsewhere later.
            Creator = CMGraphicsEngine.BusyGraphicsEngine;

            uint[] arr = new uint[1];
            Creator.GenVertexArrays(1, arr);
            VertexArray = arr[0];

            // The five names are assigned by position, and the finalizer deletes the same five, so
            // adding a buffer means changing both places.
            uint[] arrOfBuffers = new uint[5];
            Creator.GenBuffers(5, arrOfBuffers);
            VertexBuffer = arrOfBuffers[0];
            VertexValueBuffer = arrOfBuffers[1];
            VertexNormalBuffer = arrOfBuffers[2];
            VertexFlagBuffer = arrOfBuffers[3];
            MeshElementBuffer = arrOfBuffers[4];
        }

        ~CMGraphicsIsosurface()
        {
            Creator.DeleteVertexArray(VertexArray);
            Creator.DeleteBuffer(VertexBuffer);
            Creator.DeleteBuffer(VertexValueBuffer);
            Creator.DeleteBuffer(VertexNormalBuffer);
            Creator.DeleteBuffer(VertexFlagBuffer);
            Creator.DeleteBuffer(MeshElementBuffer);
        }
    }

    public class CMSurfaceMeshVertexRec
    {
        public float value = 0.0f;
        public float[] norm = new float[3];
        public int numNorms = 0;

        public CMSurfaceMeshVertexRec() : base() { }
    }
}
