/*
 * Owns the GPU objects for a unit cell, tied to the structure passed in: two vertex arrays and
 * four buffers, three named for edges and one for faces. Clear, also run by the finalizer, deletes
 * all of them through the engine captured at construction and zeroes each id and Total.
 */
using AlreDor.Model;

namespace AlreDor.CMGraphics
{
	public class CMGraphicsUnitCellBuffers
	{
		CMGraphicsEngine Creator;

		public CMStructure Structure { get; set; }
		public uint EdgeVertexArray { get; set; }
		public uint EdgeVertexBuffer { get; set; }
		public uint EdgeElementBuffer { get; set; }
		public uint EdgeNormalBuffer { get; set; }
		public uint FaceVertexArray { get; set; }
		public uint FaceVertexBuffer { get; set; }
		public int Total { get; set; }

		public CMGraphicsUnitCellBuffers(CMStructure structure)
		{
			Creator = CMGraphicsEngine.BusyGraphicsEngine;

			Structure = structure;

			uint[] vertexArrays = new uint[2];
			// The first vertex array id goes to EdgeVertexArray, the second to FaceVertexArray.
			Creator.GenVertexArrays (2, vertexArrays);
			EdgeVertexArray = vertexArrays [0];
			FaceVertexArray = vertexArrays [1];

			uint[] buffers = new uint[4];
			Creator.GenBuffers (4, buffers);

			EdgeVertexBuffer = buffers [0];
			EdgeElementBuffer = buffers [1];
			EdgeNormalBuffer = buffers [2];
			FaceVertexBuffer = buffers [3];

			Total = 0;
		}

		~CMGraphicsUnitCellBuffers()
		{
			Clear ();
		}

		public void Clear()
		{
			Creator.DeleteVertexArray (EdgeVertexArray);
			EdgeVertexArray = 0;
			Creator.DeleteBuffer (EdgeVertexBuffer);
			Creator.DeleteBuffer (EdgeElementBuffer);
			Creator.DeleteBuffer (EdgeNormalBuffer);
			EdgeElementBuffer = EdgeNormalBuffer = EdgeVertexBuffer = 0;
			Creator.DeleteVertexArray (FaceVertexArray);
			FaceVertexArray = 0;
			Creator.DeleteBuffer (FaceVertexBuffer);
			FaceVertexBuffer = 0;
			Total = 0;
		}
	}
}
