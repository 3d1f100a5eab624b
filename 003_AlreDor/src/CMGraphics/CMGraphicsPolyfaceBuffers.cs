/*
 * Owns the GPU objects for polyface drawing: one vertex array, eight buffer objects and two
 * textures, all made through the engine busy at construction. Clear, which the finalizer also
 * calls, deletes the vertex array, then the buffers, then both textures through that same engine,
 * and zeroes each id and Total.
 */
using CMUtils;
using AlreDor.Model;

namespace AlreDor.CMGraphics
{
	public class CMGraphicsPolyFaceBuffers
	{
		CMGraphicsEngine Creator;
		public uint VertexArray { get; set; }
		public uint VertexBuffer { get; set; }
		public uint ColorBuffer { get; set; }
		public uint SelectionBuffer { get; set; }
		public uint AtomOriginBuffer { get; set; }
		public uint OffsetsBuffer { get; set; }
		public uint ConvexVertexNormalBuffer { get; set; }
		public uint ConcaveVertexNormalBuffer { get; set; }
		public uint ElementBuffer { get; set; }

		public uint VertexBufferTexture { get; set; }
		public uint OffsetBufferTexture { get; set; }
		public int Total { get; set; }

		public CMGraphicsPolyFaceBuffers()
		{
			Creator = CMGraphicsEngine.BusyGraphicsEngine;

			uint[] vertexArrays = new uint[1];
			Creator.GenVertexArrays (1, vertexArrays);
			VertexArray = vertexArrays [0];

			uint[] buffers = new uint[8];
			// The eight ids are assigned by index, so this order fixes which property holds which
			// id; ElementBuffer takes the last one.
			Creator.GenBuffers (8, buffers);

			VertexBuffer = buffers [0];
			ColorBuffer = buffers [1];
			SelectionBuffer = buffers [2];
			AtomOriginBuffer = buffers [3];
			OffsetsBuffer = buffers [4];
			ConvexVertexNormalBuffer = buffers [5];
			ConcaveVertexNormalBuffer = buffers [6];
			ElementBuffer = buffers [7];

			uint[] textures = new uint[2];
			// Textures are made separately from the buffers and held in their own two properties.
			Creator.GenTextures (2, textures);

			VertexBufferTexture = textures [0];
			OffsetBufferTexture = textures [1];

			Total = 0;
		}

		~CMGraphicsPolyFaceBuffers()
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
			Creator.DeleteBuffer (OffsetsBuffer);
			Creator.DeleteBuffer (ConvexVertexNormalBuffer);
			Creator.DeleteBuffer (ConcaveVertexNormalBuffer);
			Creator.DeleteBuffer (ElementBuffer);
			ElementBuffer = ConcaveVertexNormalBuffer = ConvexVertexNormalBuffer = OffsetsBuffer = AtomOriginBuffer = ColorBuffer = SelectionBuffer = VertexBuffer = 0;
			// Textures are deleted after the buffers, the reverse of their creation order.
			Creator.DeleteTexture (OffsetBufferTexture);
			Creator.DeleteTexture (VertexBufferTexture);
			VertexBufferTexture = OffsetBufferTexture = 0;
			Total = 0;
		}
	}
}
