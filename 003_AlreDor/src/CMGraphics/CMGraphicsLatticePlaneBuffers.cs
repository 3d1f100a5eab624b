/*
 * Owns one vertex array and four buffer objects, one of them an element buffer, made through the
 * engine busy at construction. Clear, also run by the finalizer, deletes them all through that
 * engine and zeroes their ids and Total; Structure keeps its value.
 */
using AlreDor.Model;

namespace AlreDor.CMGraphics
{
	public class CMGraphicsLatticePlaneBuffers
	{
		CMGraphicsEngine Creator;
		public uint VertexArray { get; set; }
		public uint VertexBuffer { get; set; }
		public uint ElementBuffer { get; set; }
		public uint ColorBuffer { get; set; }
		public uint NormalBuffer { get; set; }
		public int Total { get; set; }
		public CMStructure Structure { get; set; }

		public CMGraphicsLatticePlaneBuffers()
		{
			Creator = CMGraphicsEngine.BusyGraphicsEngine;

			uint[] vertexArrays = new uint[1];
			Creator.GenVertexArrays (1, vertexArrays);
			VertexArray = vertexArrays [0];

			uint[] buffers = new uint[4];
			// Buffer ids are assigned by their index in this array.
			Creator.GenBuffers (4, buffers);

			VertexBuffer = buffers [0];
			ElementBuffer = buffers [1];
			ColorBuffer = buffers [2];
			NormalBuffer = buffers [3];
			Total = 0;
		}

		~CMGraphicsLatticePlaneBuffers()
		{
			Clear ();
		}

		public void Clear()
		{
			Creator.DeleteVertexArray (VertexArray);
			VertexArray = 0;
			Creator.DeleteBuffer (VertexBuffer);
			Creator.DeleteBuffer (ElementBuffer);
			Creator.DeleteBuffer (ColorBuffer);
			Creator.DeleteBuffer (NormalBuffer);
			ColorBuffer = NormalBuffer = ElementBuffer = VertexBuffer = 0;
			Total = 0;
		}
		
	}
}
