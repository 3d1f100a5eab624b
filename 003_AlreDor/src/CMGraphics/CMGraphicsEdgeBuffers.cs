/*
 * Owns one vertex array and five buffer objects for edge drawing, all made through the engine busy
 * at construction. Clear, also run by the finalizer, deletes them through that same engine and
 * zeroes every id and both counts, TotalEdges and CurvedShadingEdges.
 */
namespace AlreDor.CMGraphics
{
	public class CMGraphicsEdgeBuffers
	{
		CMGraphicsEngine Creator;
		public uint VertexArray { get; set; }
		public uint VertexBuffer { get; set; }
		public uint ColorBuffer { get; set; }
		public uint SelectionBuffer { get; set; }
		public uint AtomOriginBuffer { get; set; }
		public uint EdgeNormalBuffer { get; set; }
		public int TotalEdges { get; set; }
		public int CurvedShadingEdges { get; set; }

		public CMGraphicsEdgeBuffers()
		{
			Creator = CMGraphicsEngine.BusyGraphicsEngine;

			uint[] vertexArrays = new uint[1];
			Creator.GenVertexArrays (1, vertexArrays);
			VertexArray = vertexArrays [0];

			uint[] buffers = new uint[5];
			// The index in this array decides which property each new buffer id goes to.
			Creator.GenBuffers (5, buffers);
			VertexBuffer = buffers [0];
			ColorBuffer = buffers [1];
			SelectionBuffer = buffers [2];
			AtomOriginBuffer = buffers [3];
			EdgeNormalBuffer = buffers [4];
			TotalEdges = 0;
			CurvedShadingEdges = 0;
		}

		~CMGraphicsEdgeBuffers()
		{
			Clear ();
		}

		public void Clear()
		{
			Creator.DeleteVertexArray (VertexArray);
			VertexArray = 0;
			Creator.DeleteBuffer (VertexBuffer);
			Creator.DeleteBuffer (SelectionBuffer);
			Creator.DeleteBuffer (ColorBuffer);
			Creator.DeleteBuffer (AtomOriginBuffer);
			Creator.DeleteBuffer (EdgeNormalBuffer);
			AtomOriginBuffer = EdgeNormalBuffer = ColorBuffer = SelectionBuffer = VertexBuffer = 0;
			TotalEdges = 0;
			CurvedShadingEdges = 0;
		}
	}
}
