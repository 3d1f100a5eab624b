/*
 * Holds a CMSphereStyle with a name; the constructor sets both, and either can be replaced later.
 */
using AlreDor.Model;

namespace AlreDor.CMGraphics
{
	internal class CMGraphicsAtomShader
	{
		public CMSphereStyle SphereStyle { get; set; }
		public string Name { get; set; }

		public CMGraphicsAtomShader(CMSphereStyle style, string name)
        {
			SphereStyle = style;
			Name = name;
        }
	}
}
