/*
 * Holds a CMEllipsoidStyle and a name; the constructor sets both, and either can be replaced later
 * through its setter.
 */
using AlreDor.Model;

namespace AlreDor.CMGraphics
{
    internal class CMGraphicsEllipsoidShader
    {
        public CMEllipsoidStyle EllipsoidStyle { get; set; }
        public string Name { get; set; }

        public CMGraphicsEllipsoidShader(CMEllipsoidStyle style, string name)
        {
            EllipsoidStyle = style;
            Name = name;
        }
    }
}
