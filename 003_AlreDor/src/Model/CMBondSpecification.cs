using System;
using System.Globalization;
using CMUtils;

namespace AlreDor.Model
{
    // CMBondSpecification class describes (at most) a bond:
    // its type, allowable length, optional preview code
    // and a (per-atom, rather than global, across all atoms)
    // description of maximum coordination

    // N.B. this class used to be called CMBondType

    public class CMBondSpecification : ICloneable
    {
        /// <summary>
        /// One lock covers every ID allocation, in the constructor and in Clone, so no two
        /// specifications get the same ID even when created on different threads.
        /// </summary>
        private static readonly object IDGeneratorLocking = new Object();
        private static long GlobalBondSpecificationID = 0;

        #region Properties

        public string FromSymbol { get; set; }
        public string ToSymbol { get; set; }
        public double MinDistance { get; set; }
        public double MaxDistance { get; set; }
        public CMBondStyle Style { get; set; }
        public CMColor Color1 { get; set; }
        public CMColor Color2 { get; set; }
        public bool IsPrimaryBond { get; set; }
        public bool ShowLabel { get; set; }
        public string CoordinationDescription
        {
            get
            {
                return string.Format(CultureInfo.InvariantCulture, "{0}\n{1}", FromSymbolCoordinationDescription(), ToSymbolCoordinationDescription());
            }
        }
        public long BondSpecificationID { get; private set; }

        #endregion // Properties

        #region Preview stuff

        /// <summary>
        /// These preview fields are plain fields filled by other code. The coordination
        /// descriptions read them only when HasPreview is true.
        /// </summary>
        public bool HasPreview;  // set by calling code
        public int MinBondsFrom; // minimum number of bond to fromSymbol atoms -- set by calling code
        public int MaxBondsFrom; // maximum number of bonds to fromSymbol atoms -- set by calling code
        public int MinBondsTo; // minimum number of bond to toSymbol atoms -- set by calling code
        public int MaxBondsTo; // maximum number of bonds to toSymbol atoms -- set by calling code

        #endregion // Preview stuff

        #region Constants

        public static readonly string CMBondSpecificationDummySymbol = "?";

        #endregion //Constants

        #region Construction

        public CMBondSpecification()
        {
            Init();
            IsPrimaryBond = true;
            // Cloned here, unlike CMBond, so specifications never share the default colour
            // instances.
            Color1 = kDefaultBondColor1.Clone();
            Color2 = kDefaultBondColor2.Clone();
            FromSymbol = CMBondSpecification.CMBondSpecificationDummySymbol;
            ToSymbol = CMBondSpecification.CMBondSpecificationDummySymbol;
            Style = kDefaultBondStyle;
        }

        /// <summary>
        /// Callers pass the distances in the same units used for bond lengths. min is expected not
        /// to exceed max; nothing here enforces it.
        /// </summary>
        public CMBondSpecification(string fromSymbol, string toSymbol, double min, double max)
            : this()
        {
            FromSymbol = fromSymbol;
            ToSymbol = toSymbol;
            MinDistance = min;
            MaxDistance = max;
        }

        // This code ensures that each CMBondSpecification object is uniquely identifiable.
        // It is used to disambiguate bonds (CMBond objects) sorted by specification (CMBondSpecification objects)
        private void Init()
        {
            lock (IDGeneratorLocking)
            {
                BondSpecificationID = GlobalBondSpecificationID++;
            }
        }

        #endregion // Construction

        // Used by the CoordinationDescription property to describe self-coordination
        // of the FromSymbol atom (if any).  Should only be called from the above property.
        private string FromSymbolCoordinationDescription()
        {
            if (HasPreview)
            {
                string fromCoordStr = "";
                // Equal minimum and maximum print as a single count, for example "4". A proper
                // range prints as "3-5", and an inverted range prints as "?".
                if (MinBondsFrom == MaxBondsFrom)
                {
                    fromCoordStr = string.Format(CultureInfo.InvariantCulture, "{0}", MinBondsFrom);
                }
                else if (MinBondsFrom < MaxBondsFrom)
                {
                    fromCoordStr = string.Format(CultureInfo.InvariantCulture, "{0}-{1}", MinBondsFrom, MaxBondsFrom);
                }
                else
                {
                    fromCoordStr = CMBondSpecificationDummySymbol;
                }
                return string.Format(CultureInfo.InvariantCulture, "{0} → [{1}] {2}", FromSymbol, fromCoordStr, ToSymbol);
            }
            else
            {
                return "---";
            }
        }

        // Used by the CoordinationDescription property to describe the diametric
        // cross-coordination by the ToSymbol atom of the FromSymbol atom (if any).
        // Should only be called from the above property.
        private string ToSymbolCoordinationDescription()
        {
            if (HasPreview)
            {
                // For a self-bond the second line is empty, so CoordinationDescription ends in a
                // bare newline.
                if (FromSymbol.Equals(ToSymbol))
                {
                    // Their coordination string is a reflection (duh!) of the From atom's coordination string.
                    // We can therefore omit it because it shouldn't contain additional information.
                    // This will happen when there are at least two bond types between a single pair of
                    // atom types.  The FromSymbolCoordinationDescription() code will handle it.
                    return "";
                }
                else
                {
                    string toCoordStr = "";
                    if (MinBondsTo == MaxBondsTo)
                    {
                        toCoordStr = string.Format(CultureInfo.InvariantCulture, "{0}", MinBondsTo);
                    }
                    else if (MinBondsTo < MaxBondsTo)
                    {
                        toCoordStr = string.Format(CultureInfo.InvariantCulture, "{0}-{1}", MinBondsTo, MaxBondsTo);
                    }
                    else
                    {
                        toCoordStr = CMBondSpecificationDummySymbol;
                    }
                    return string.Format(CultureInfo.InvariantCulture, "{0} → [{1}] {2}", ToSymbol, toCoordStr, FromSymbol);
                }
            }
            else
            {
                return "---";
            }
        }

        #region Determining bonds

        // determines if the given bond type involves the given
        // ... bonds can exist between atoms of the same symbol (type)
        // so comparing FromSymbol and ToSymbol on their own isn't enough which is why we pass strings in
        public bool HasElement(string symbol1, string symbol2)
        {
            // Order-independent match: a Ti–O rule matches ("O","Ti") as well as ("Ti","O").
            return ((this.FromSymbol == symbol1 && this.ToSymbol == symbol2) || (this.FromSymbol == symbol2 && this.ToSymbol == symbol1));
        }

        public bool HasElementString(string elementString)
        {
            return FromSymbol.Equals(elementString) || ToSymbol.Equals(elementString);
        }

        #endregion // Determining bonds

        #region Qureries

        // determines if the given bond specification involves the exact same elements as the
        // calling object
        private bool HasSameElementsAs(CMBondSpecification spec)
        {
            return HasElement(spec.FromSymbol, spec.ToSymbol);
        }

        /// <summary>
        /// Ignores style, colours and ID: two rules are equal when they join the same elements in
        /// either order and both distance limits differ by less than 0.0001.
        /// </summary>
        public bool IsEqualTo(CMBondSpecification spec)
        {
            if (HasSameElementsAs(spec))
            {
                double theTol = 0.0001;
                if (Math.Abs(MinDistance - spec.MinDistance) < theTol && Math.Abs(MaxDistance - spec.MaxDistance) < theTol)
                {
                    return true;
                }
            }
            return false;
        }

        // returns true of the given specification describes a bond between two atoms of the same kind
        // so Sb--Sb, Se--Se etc but not Sb--Se
        public bool SelfBonded()
        {
            return FromSymbol.Equals(ToSymbol);
        }

        // overlaps occur when two bonds are the same type but their bond lengths overlap
        // so for example Ti--O can go from 1.5-1.7 and 1.6-1.8 and be an overlap
        public bool OverlapsBondSpecification(CMBondSpecification spec)
        {
            // Ranges are closed, so a shared end point also counts as an overlap: 1.5–1.7 and
            // 1.7–1.9 overlap. The four tests together cover partial overlap and either range
            // containing the other.
            bool overlaps = false;
            if ((this.FromSymbol.Equals(spec.FromSymbol) && this.ToSymbol.Equals(spec.ToSymbol)) || (this.ToSymbol.Equals(spec.FromSymbol) && this.FromSymbol.Equals(spec.ToSymbol)))
            {
                if (this.MinDistance >= spec.MinDistance && this.MinDistance <= spec.MaxDistance)
                {
                    overlaps = true;
                }
                else if (this.MaxDistance <= spec.MaxDistance && this.MaxDistance >= spec.MinDistance)
                {
                    overlaps = true;
                }
                else if (spec.MinDistance >= this.MinDistance && spec.MinDistance <= this.MaxDistance)
                {
                    overlaps = true;
                }
                else if (spec.MaxDistance <= this.MaxDistance && spec.MaxDistance >= this.MinDistance)
                {
                    overlaps = true;
                }
            }
            return overlaps;
        }

        /// <summary>
        /// A rule is a dummy when either symbol is still the "?" placeholder set by the
        /// parameterless constructor.
        /// </summary>
        public bool IsDummy()
        {
            if (this.FromSymbol == CMBondSpecification.CMBondSpecificationDummySymbol ||
                this.ToSymbol == CMBondSpecification.CMBondSpecificationDummySymbol)
            {
                return true;
            }
            return false;
        }

        #endregion // Queries

        #region ICloneable

        public object Clone()
        {
            // MemberwiseClone copies the ID too, so a fresh one is assigned. The colours are
            // cloned so the copy does not share colour objects with the original.
            CMBondSpecification s = (CMBondSpecification)MemberwiseClone();
            lock (IDGeneratorLocking)
            {
                s.BondSpecificationID = GlobalBondSpecificationID++;
            }
            s.Color1 = Color1.Clone();
            s.Color2 = Color2.Clone();
            return s;
        }

        #endregion // ICloneable

        /// <summary>
        /// These separate defaults belong to CMBondSpecification and are used by its constructor.
        /// They are not the same fields as CMBond's defaults of the same name.
        /// </summary>
        public static CMBondStyle kDefaultBondStyle = CMBondStyle.kBondStyleBlank;
        public static CMColor kDefaultBondColor1 = new CMColor();
        public static CMColor kDefaultBondColor2 = new CMColor();

    }
}
