/*
 * Pairs two CMGraphicsAtomBuffers, a plain set and a rendered set. Clear forwards to both, and
 * this class has no finalizer of its own.
 */
using CMUtils;
using AlreDor.Model;

namespace AlreDor.CMGraphics
{
	public class CMGraphicsElbowBuffers
	{
		public CMGraphicsAtomBuffers PlainAtomBuffers { get; set; }
		public CMGraphicsAtomBuffers RenderedAtomBuffers { get; set; }

		public CMGraphicsElbowBuffers()
		{
			PlainAtomBuffers = new CMGraphicsAtomBuffers ();
			RenderedAtomBuffers = new CMGraphicsAtomBuffers ();
		}

		public void Clear()
		{
			PlainAtomBuffers.Clear ();
			RenderedAtomBuffers.Clear ();
		}

	}
}
