/*
 * Owns the GPU objects for bond labels: five buffer objects and one texture, made through the
 * engine busy at construction and tied to the structure passed in. Clear, also run by the
 * finalizer, deletes the texture and all five buffers through that engine and zeroes their ids and
 * Total. Width, Height and Structure are not reset.
 */
using CMUtils;
using AlreDor.Model;

namespace AlreDor.CMGraphics
{
	public class CMGraphicsBondLabelBuffers
	{
		CMGraphicsEngine Creator;
		public uint LabelTexCoordBuffer { get; set; }
		public uint AtomOnePositionBuffer { get; set; }
		public uint AtomTwoPositionBuffer { get; set; }
		public uint RadiusBuffer { get; set; }
		public uint BondRadiusBuffer { get; set; }
		public uint LabelTexture { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }
		public int Total { get; set; }
		public CMStructure Structure { get; set; }

		public CMGraphicsBondLabelBuffers(CMStructure aStructure)
		{
			Creator = CMGraphicsEngine.BusyGraphicsEngine;
			Structure = aStructure;
			uint[] buffers = new uint[5];
			// Ids are handed out by index, so this order fixes which property gets which id.
			Creator.GenBuffers (5, buffers);

			LabelTexCoordBuffer = buffers [0];
			AtomOnePositionBuffer = buffers [1];
			AtomTwoPositionBuffer = buffers [2];
			RadiusBuffer = buffers[3];
			BondRadiusBuffer = buffers[4];

			uint[] textureBuffers = new uint[1];
			Creator.GenTextures (1, textureBuffers);
			LabelTexture = textureBuffers [0];
		}

		~CMGraphicsBondLabelBuffers()
		{
			Clear ();
		}

		public void Clear()
		{
			Creator.DeleteTexture (LabelTexture);
			LabelTexture = 0;
			Creator.DeleteBuffer (LabelTexCoordBuffer);
			Creator.DeleteBuffer (AtomOnePositionBuffer);
			Creator.DeleteBuffer (AtomTwoPositionBuffer);
			Creator.DeleteBuffer (RadiusBuffer);
			Creator.DeleteBuffer (BondRadiusBuffer);
			RadiusBuffer = BondRadiusBuffer = 0;
			AtomTwoPositionBuffer = AtomOnePositionBuffer = LabelTexCoordBuffer = 0;
			Total = 0;
		}
		
	}
}
