/*
 * Holds a CMBondStyle together with a name, both given to the constructor and settable afterward.
 */
using AlreDor.Model;

namespace AlreDor.CMGraphics
{
    internal class CMGraphicsBondShader
    {
        public CMBondStyle BondStyle { get; set; }
        public string Name { get; set; }

        public CMGraphicsBondShader(CMBondStyle style, string name)
        {
            BondStyle = style;
            Name = name;
        }
    }
}
