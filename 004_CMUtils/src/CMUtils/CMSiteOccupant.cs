using System;
using System.Globalization;

namespace CMUtils
{
    /// <summary>
    /// One element on a crystal site together with the fraction of the site it occupies.
    /// </summary>
    [Serializable()]
    public class CMSiteOccupant : ICloneable
    {
        /// <summary>
        /// The element symbol, for example "Fe", or "Vc" for a vacancy.
        /// </summary>
        public string Symbol { get; set; }
        /// <summary>
        /// The fraction of the site this element occupies, from 0 to 1.
        /// </summary>
        public double Occupancy { get; set; }

        /// <summary>
        /// Creates an occupant with a symbol and an occupancy.
        /// </summary>
        /// <param name="symbol"></param>
        /// <param name="occupancy"></param>
        public CMSiteOccupant(string symbol, double occupancy)
        {
            Symbol = symbol;
            Occupancy = occupancy;
        }

        /// <summary>
        /// Orders occupants from the highest occupancy to the lowest, for Array.Sort.
        /// </summary>
        /// <param name="occupant1"></param>
        /// <param name="occupant2"></param>
        /// <returns></returns>
        public static int CompareByOccupancyDescending(CMSiteOccupant occupant1, CMSiteOccupant occupant2)
        {
            return occupant2.Occupancy.CompareTo(occupant1.Occupancy);
        }

        /// <summary>
        /// Returns true when the other occupant has the same symbol and, to within 0.001, the same
        /// occupancy.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool IsEqualToOccupant(CMSiteOccupant other)
        {
            if (other == null)
                return false;
            return Symbol == other.Symbol && Math.Abs(Occupancy - other.Occupancy) < 1E-3;
        }

        /// <summary>
        /// Returns a copy of this occupant.
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // Both fields are immutable values, so a memberwise copy is a full copy.
            return MemberwiseClone();
        }
    }
}
