/*
 * Holds one element's display settings (a symbol, a colour and a radius), prints them as a
 * fixed-width text row and copies them through Clone. The atomic number is not stored; it is
 * looked up from Symbol each time it is read.
 */
using CMUtils;
using System;
using System.Globalization;

namespace AlreDor.Model
{
    [Serializable]
    public class CMElement : ICloneable
    {
        public string Symbol { get; set; }
        public CMColor Color { get; set; }
        public double Radius { get; set; }

        public CMElement()
        {
            Symbol = "??";
            Color = new CMColor();
            Radius = 1;
        }

        public override string ToString()
        {
            // Invariant culture keeps the decimal point fixed, and the doubled braces print
            // literal braces, so radius 1 appears as " 1.00" followed by a braced triple of colour
            // components.
            return string.Format(CultureInfo.InvariantCulture, "{0}  {1,5:0.00}   {{{2,10:0.000}, {3,10:0.000}, {4,10:0.000}}}",
                Symbol, Radius, Color.Red, Color.Green, Color.Blue);
        }

        public object Clone()
        {
            CMElement e = new CMElement();
            // The colour is cloned so that the copy does not share the original's colour object.
            e.Color = Color.Clone();
            e.Symbol = Symbol;
            e.Radius = Radius;
            return e;
        }

        // ELEMENT TYPE
        //
        // COnstructed from Symbol

        public int AtomicNumber { get { return CMElements.AtomicNumber(Symbol); } }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
