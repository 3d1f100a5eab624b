/*
 * Owns the GPU objects for a surface: five buffer objects plus one vertex array, all made through
 * the engine busy at construction. Clear, also called by the finalizer, deletes them through that
 * engine, zeroes every id and resets the triangle, line and vertex counts; Structure keeps its
 * value.
 */
using CMUtils;
using AlreDor.Model;

namespace AlreDor.CMGraphics
{
	public class CMGraphicsSurfaceBuffers
	{
		CMGraphicsEngine Creator;

		public uint VertexArray { get; set; }
		public uint VertexBuffer { get; set; }
		public uint NormalBuffer { get; set; }
		public uint ColorBuffer { get; set; }
		public uint TriangleBuffer { get; set; }
		public uint LineBuffer { get; set; }
		public int NumberOfTriangles { get; set; }
		public int NumberOfLines { get; set; }
		public int NumberOfVertices { get; set; }

		public CMStructure Structure { get; set; }

		public CMGraphicsSurfaceBuffers()
		{
			Creator = CMGraphicsEngine.BusyGraphicsEngine;

			uint[] buffers = new uint[5];
			// Buffers are made before the vertex array here; each id goes to the property at its
			// array index.
			Creator.GenBuffers (5, buffers);

			VertexBuffer = buffers [0];
			NormalBuffer = buffers [1];
			ColorBuffer = buffers [2];
			TriangleBuffer = buffers [3];
			LineBuffer = buffers [4];

			uint[] arrays = new uint[1];
			Creator.GenVertexArrays (1, arrays);
			VertexArray = arrays [0];
		}

		~CMGraphicsSurfaceBuffers()
		{
			Clear ();
		}

		public void Clear()
		{
			Creator.DeleteVertexArray (VertexArray);
			VertexArray = 0;
			Creator.DeleteBuffer (VertexBuffer);
			Creator.DeleteBuffer (NormalBuffer);
			Creator.DeleteBuffer (ColorBuffer);
			Creator.DeleteBuffer (TriangleBuffer);
			Creator.DeleteBuffer (LineBuffer);
			TriangleBuffer = LineBuffer = ColorBuffer = NormalBuffer = VertexBuffer = 0;
			NumberOfTriangles = NumberOfVertices = NumberOfLines = 0;
		}
	}
}
