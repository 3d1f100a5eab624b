/*
 * Holds a CMPolyStyle and a name, set once by the constructor since both setters are private.
 */
using AlreDor.Model;

namespace AlreDor.CMGraphics
{
    internal class CMGraphicsPolyShader
    {
        public CMPolyStyle PolyStyle { get; private set; }
        public string Name { get; private set; }

        public CMGraphicsPolyShader(CMPolyStyle style, string name)
        {
            PolyStyle = style;
            Name = name;
        }
    }
}
