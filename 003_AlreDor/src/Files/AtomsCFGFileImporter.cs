/*
 * Two plain data holders: one pairs an element symbol and an integer atom type with a colour, and
 * the other describes a bond between two atom types with a minimum length, a maximum length and a
 * colour.
 */
using AlreDor.Model;
using AlreDor.Utils;
using CMUtils;

namespace AlreDor.Files
{
    internal class AtomsSphere
    {
        public string Symbol { get; set; }
        public int AtomType { get; set; }
        public CMColor Color { get; set; }
    }

    internal class AtomsBond
    {
        public int FromAtomType { get; set; }
        public int ToAtomType { get; set; }
        public float BMin { get; set; }
        public float BMax { get; set; }
        public CMColor Color { get; set; }
    }
}
