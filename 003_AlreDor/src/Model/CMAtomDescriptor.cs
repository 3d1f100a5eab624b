/*
 * Models one atom site in a crystal structure. A site holds fractional coordinates, a list of
 * element occupants with occupancies, and display settings for spheres, ellipsoids, polyhedra,
 * colour and radius. Constructors build a site from one element symbol, taking colour, radius and
 * anion polyhedron style from the element data. Other constructors merge a list of sites into one
 * averaged site, or interpolate linearly between two sites. The Occupants list is the state most
 * members share: its first entry is the principal element for anion tests, colour, radius and van
 * der Waals radius, while mass, total occupancy, disorder tests and the occupancy strings walk
 * every entry. Static comparison methods and an IComparer wrapper sort sites by occupancy text,
 * label, padded label or principal symbol, and the colour can be swapped for a red–blue stereo
 * colour and later restored.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Globalization;
using AutoMapper;
using Prism.Mvvm;
using Prism.Commands;

using CMUtils;

namespace AlreDor.Model
{
    public abstract class CMAtomDescriptor
    {

        public CMVector FracCoordinates { get; set; }
        public CMColor Color { get; set;  }
        public List<CMSiteOccupant> Occupants { get; set; }
        /// <summary>
        /// Virtual so that derived types can attach extra behaviour when visibility changes.
        /// </summary>
        public virtual bool Visible { get; set;  }
        public virtual bool Selected { get; set;  }
        public bool ShowLabel { get; set;  }
        public CMEllipsoidStyle EllipsoidStyle { get; set; }
        public CMSphereStyle SphereStyle { get; set;  }
        public CMPolyStyle PolyStyle { get; set;  }
        public double Radius { get; set; }
        /// <summary>
        /// Starts equal to Radius whenever the element data is applied, but is kept separately so
        /// the drawn size can differ from the stored radius.
        /// </summary>
        public double PlotRadius { get; set; }
        public string Label { get; set; }
        /// <summary>
        /// Holds a clone of Color taken by OptimizeForRedBlueStereo. It stays null until that
        /// method runs, and RestoreFromRedBlueStereo reads it back.
        /// </summary>
        private CMColor SaveColor;
        public bool PlotEllipsoidAsSphere { get; set; }

        public double Mass
        {
            // Recomputed on every read, so it always reflects the current occupants and
            // occupancies.
            get { return CalculateMass(); }
        }

        public double TotalOccupancy
        {
            // Plain sum of the occupancies, with no normalising. For example, Fe 0.6 plus Mn 0.5
            // gives 1.1.
            get { return Occupants.Sum(o => o.Occupancy); }
        }

        /// <summary>
        /// Leaves Occupants empty and keeps the fixed red colour and unit radius from
        /// ApplyDefaults, because no element is known yet.
        /// </summary>
        public CMAtomDescriptor()
        {
            Visible = true;
            ApplyDefaults();
        }

        /// <summary>
        /// Shared by the constructors to reset every property, including a fresh empty Occupants
        /// list and the current values of the static default style fields.
        /// </summary>
        private void ApplyDefaults()
        {
            Occupants = new List<CMSiteOccupant>();
            Label = null;
            FracCoordinates  = new CMVector(0, 0, 0);
            Visible = true;
            ShowLabel = false;
            // The static defaults are read at construction time, so changing those public static
            // fields affects only descriptors built afterwards.
            SphereStyle = kDefaultSphereStyle;
            PolyStyle = kDefaultPolyStyle;
            EllipsoidStyle = kDefaultEllipsoidStyle;
            PlotEllipsoidAsSphere = false;
            Color = new CMColor(1, 0, 0, 1);
            Radius = 1.0;
            PlotRadius = 1.0; 
        }

        public CMAtomDescriptor(string elementSymbol, double occupancy)
        {
            // Defaults must come first so that Occupants exists before the occupant is added.
            this.ApplyDefaults();
            CMSiteOccupant anOccupant = new CMSiteOccupant(elementSymbol, occupancy);
            Occupants.Add(anOccupant);
            // Runs after the occupant is added because ResetColorAndRadiusForElement calls
            // IsAnion, which reads the first occupant.
            this.ResetColorAndRadiusForElement(elementSymbol);
        }

        public CMAtomDescriptor(string elementSymbol)
            : this(elementSymbol, 1.0)
        {

        }

        /// <summary>
        /// Merges several sites into one. It averages their coordinates, joins their labels with
        /// '+', and pools and normalises their occupancies per element symbol.
        /// </summary>
        public CMAtomDescriptor(List<CMAtomDescriptor> descriptorsToMerge)
        {
            // A null or empty list returns before anything is assigned, so every property keeps
            // its type default; Occupants stays null and Visible stays false.
            if ((descriptorsToMerge == null) || (descriptorsToMerge.Count == 0))
                return;

            CMAtomDescriptor defaultAtom = descriptorsToMerge.First();
            // AutoMapper copies the first descriptor's mapped members into this instance, which
            // supplies the styles, colour and radii before the merged values overwrite
            // coordinates, label and occupants.
            Mapper.Map( defaultAtom, this);

            CMVector fracCoords = new CMVector(0, 0, 0);
            Dictionary<string, double> combinedOccupancies = new Dictionary<string, double>();

            string combinedLabel = string.Empty;

            // combine the frac coordinates, and the labels
            foreach (CMAtomDescriptor descriptor in descriptorsToMerge)
            {
                // Coordinates are summed here and divided by the count afterwards. For example,
                // (0.1,0,0) and (0.3,0,0) average to (0.2,0,0).
                fracCoords = CMVectorMath.Add(fracCoords, descriptor.FracCoordinates);
                // The check compares references, so a '+' goes before every entry after the first,
                // even one whose label is null.
                if (descriptor != defaultAtom)
                    combinedLabel += "+";
                if (descriptor.Label != null)
                {
                    combinedLabel += descriptor.Label;
                }

                // combine the occupancies

                foreach (CMSiteOccupant siteOccupant in descriptor.Occupants)
                {
                    double newOccupancy = siteOccupant.Occupancy;
                    double dicOccupancy = 0;
                    // Pools the occupancy per symbol. For example, site A with Fe 1.0 and site B
                    // with Fe 0.5 and Mn 0.5 give Fe 1.5 and Mn 0.5.
                    if (combinedOccupancies.TryGetValue(siteOccupant.Symbol, out dicOccupancy))
                    {
                        newOccupancy += dicOccupancy;
                    }
                    combinedOccupancies[siteOccupant.Symbol] = newOccupancy;
                }

            }

            FracCoordinates = CMVectorMath.CopyWithScale(fracCoords, 1.0 / descriptorsToMerge.Count);

            // Long joined labels are shortened. For example, "Fe1+Fe2" (7 characters) is kept, but
            // "Fe1+Fe2+Fe3" (11 characters) becomes "Fe1...".
            if (combinedLabel.Length > 8)
                combinedLabel = defaultAtom.Label + "...";
             Label = combinedLabel;

            // now sum the occupancies and then normalize them
            double combinedTotalOccupancy = 0.0;
            foreach (string symbol in combinedOccupancies.Keys)
            {
                combinedTotalOccupancy += combinedOccupancies[symbol];
            }

            // Rebuilt from the dictionary rather than sorted. Continuing the Fe 1.5, Mn 0.5
            // example with total 2.0, the result is Fe 0.75 and Mn 0.25, which sums to 1.
            Occupants = new List<CMSiteOccupant>();

            foreach (string symbol in combinedOccupancies.Keys)
            {
                double newOccupancy = combinedOccupancies[symbol];
                double theOccupancy = 0;
                // The check guards against dividing by zero: when every pooled occupancy is zero,
                // each occupant gets zero.
                if (combinedTotalOccupancy > 0)
                    theOccupancy = newOccupancy / combinedTotalOccupancy;
                CMSiteOccupant anOccupant = new CMSiteOccupant(symbol, theOccupancy);
                Occupants.Add(anOccupant);
            }
        }

        /// <summary>
        /// Interpolates linearly between two sites, with xA as the weight of atomA. For example, xA
        /// = 0.25 gives 0.25·A + 0.75·B on each axis, and xA = 1 reproduces atomA's position.
        /// </summary>
        public CMAtomDescriptor(CMAtomDescriptor atomA, CMAtomDescriptor atomB, double xA)
        {
            // If either atom is null nothing is assigned, not even defaults, so all properties
            // keep their type defaults.
            if ((atomA != null) && (atomB != null))
            {
                Mapper.Map( atomA, this);
                double xB = 1.0 - xA;
                // Writes X, Y and Z into the FracCoordinates object that the mapping step left on
                // this instance, rather than creating a new vector.
                FracCoordinates.X = xA * atomA.FracCoordinates.X + xB * atomB.FracCoordinates.X;
                FracCoordinates.Y = xA * atomA.FracCoordinates.Y + xB * atomB.FracCoordinates.Y;
                FracCoordinates.Z = xA * atomA.FracCoordinates.Z + xB * atomB.FracCoordinates.Z;
            }
        }

        /// <summary>
        /// Returns the first occupant's symbol, not the one with the highest occupancy. It returns
        /// null when there are no occupants or the list is null.
        /// </summary>
        public virtual string PrincipalElementSymbol()
        {

            if ((Occupants != null) && (Occupants.Count > 0))
            {
                CMSiteOccupant anOccupant = Occupants.First();
                return anOccupant.Symbol;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Scans every occupant and keeps the one with the highest occupancy. On ties the earliest
        /// wins because the test is strictly greater. It returns null for an empty list.
        /// </summary>
        public CMSiteOccupant PrincipalOccupant()
        {
            CMSiteOccupant highestOccupancy = null;
            foreach (CMSiteOccupant anOccupant in Occupants)
            {
                if ((highestOccupancy == null) || (anOccupant.Occupancy > highestOccupancy.Occupancy))
                {
                    highestOccupancy = anOccupant;
                }
            }
            return highestOccupancy;
        }

        public bool IsAnion()
        {
            string elmtSymbol = PrincipalElementSymbol();
            // Without a principal symbol the site is never reported as an anion.
            if (string.IsNullOrEmpty(elmtSymbol))
                return false;
            return CMElements.IsAnion(elmtSymbol);
        }

        public bool IsCation() 
        {
            // Plain negation of IsAnion, so a site with no occupants counts as a cation.
            return !IsAnion();
        }

        public virtual bool HasPrincipalElementSymbol(string theSymbol)
        {
            if ((Occupants == null) || (Occupants.Count < 1))
                return false;

            CMSiteOccupant theOccupant = Occupants.First();
            // Compares only the first occupant, using case-sensitive ordinal string equality.
            if (theOccupant.Symbol.Equals(theSymbol))
            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// True only when both lists have the same length and every occupant of this site has a
        /// match in the other list according to IsEqualToOccupant. A null argument or either list
        /// being null gives false.
        /// </summary>
        public bool HasSameOccupancyAsAtom(CMAtomDescriptor otherAtom)
        {
            bool retValue = true;

            if (otherAtom == null)
                return false;

            List<CMSiteOccupant> otherOccupants = otherAtom.Occupants;
            if ((Occupants == null) || (otherOccupants == null))
                return false;
            if (Occupants.Count != otherOccupants.Count)
            {
                return false;
            }
            foreach (CMSiteOccupant anOccupant in Occupants)
            {
                bool didFindOccupant = false;
                foreach (CMSiteOccupant aNextOccupant in otherOccupants)
                {
                    if (anOccupant.IsEqualToOccupant(aNextOccupant))
                    {
                        didFindOccupant = true;
                        break;
                    }
                }

                if (!didFindOccupant)
                {
                    retValue = false;
                    break;
                }
            }

            return retValue;
        }

        public string OccupancyStringForMaxOccupants(Int32 maxOccupants, Int32 numDecimalPlaces)
        {
            string theString = string.Empty;
            // Builds a format string with the decimal count inside. For example, 2 produces
            // "{0:F2}", so Fe at 0.5 prints as "Fe0.50".
            string floatFormat = string.Format("{{0:F{0}}}", numDecimalPlaces);

            if (Occupants != null)
            {
                Int32 loopCount = 0;
                foreach (CMSiteOccupant anOccupant in Occupants)
                {
                    if (loopCount > 0)
                    {
                        theString += " ";
                    }
                    string valStr = string.Format(CultureInfo.InvariantCulture, floatFormat, anOccupant.Occupancy);
                    theString += string.Format(CultureInfo.InvariantCulture, "{0}{1}", anOccupant.Symbol, valStr);
                    loopCount++;
                    // The cut-off is reached only when maxOccupants is positive. A value of 0 or
                    // less writes every occupant, yet " ..." is still appended below because
                    // maxOccupants is then below Count.
                    if (loopCount == maxOccupants)
                    {
                        break;
                    }
                }
                if (maxOccupants < Occupants.Count)
                {
                    theString += " ...";
                }
            }
            // e.g. "Li0.8 Mn0.07 Co0.07 Ni0.06 Fe0.09 Sm0.01"
            return theString;
        }

        public string SymbolOrOccupancyString()
        {
            // A single occupant at more than 0.99 shows as a bare symbol such as "Fe". Anything
            // else, including an empty list, goes to OccupancyString, which returns "" when there
            // are no occupants.
            if (Occupants.Count == 1 && Occupants.First().Occupancy > 0.99)
            {
                return Occupants.First().Symbol;
            }
            else
            {
                return OccupancyString();
            }
        }

        public string LabelWithoutSpaces()
        {
            // Replaces each space with an underscore, so "Fe 1" becomes "Fe_1".
            return Label.Replace(" ", "_");
        }

        /// <summary>
        /// Virtual hook: derived types can return a different label where an atom or a site label
        /// is wanted.
        /// </summary>
        public virtual string LabelForAtomOrSite()
        {
            return Label;
        }

        public virtual string LabelForAtomOrSiteWithoutSpaces()
        {
            return LabelWithoutSpaces();
        }

        public string OccupancyString()
        {

            string theString = "";

            if (Occupants != null)
            {
                Int32 loopCount = 0;
                foreach (CMSiteOccupant anOccupant in Occupants)
                {
                    if (loopCount > 0)
                    {
                        theString += " ";
                    }
                    string valStr = "";
  
                    // The pattern keeps at least one decimal and at most five. For example, 1
                    // gives "1.0", 0.5 gives "0.5" and 0.123456 gives "0.12346". The invariant
                    // culture keeps '.' as the decimal separator.
                    valStr = string.Format(CultureInfo.InvariantCulture, "{0:0.0####}", anOccupant.Occupancy);

                    theString += string.Format(CultureInfo.InvariantCulture, "{0}{1}", anOccupant.Symbol, valStr);

                    loopCount++;
                }
            }

            return theString;
        }

        /// <summary>
        /// Only scales down: a total above 1 is divided out, and totals at or below 1, such as
        /// vacancies, stay unchanged. For example, 0.8 and 0.4 (total 1.2) become 0.667 and 0.333.
        /// </summary>
        public void ResetOccupancy()
        {
            if (Occupants == null || Occupants.Count < 1)
                return;
            double total = TotalOccupancy;
            if (total > 1.0)
            {
                foreach (CMSiteOccupant occupant in Occupants)
                {
                    occupant.Occupancy /= total;
                }
            }
        }

        public void ResetColorAndRadius()
        {
            // Uses the first occupant, as the constructor does. It does nothing when there are no
            // occupants.
            CMSiteOccupant theOccupant = Occupants.FirstOrDefault();
            if (theOccupant != null)
            {
                ResetColorAndRadiusForElement(theOccupant.Symbol);
            }
        }

        public void MoveIntoCell()
        {
            // Replaces FracCoordinates with the vector CMVectorMath.InsideCell returns, rather
            // than changing the existing vector.
            FracCoordinates = CMVectorMath.InsideCell(FracCoordinates);
        }

        public bool IsInZerothCell()
        {
             // The cell is half-open on each axis: 0 counts as inside and 1 as outside, so
             // (0,0.5,0.99) is inside and (1,0,0) is not.
             if (FracCoordinates.X < 0.0 || FracCoordinates.Y < 0.0 || FracCoordinates.Z < 0.0)
                return false;
             else if (FracCoordinates.X < 1.0 && FracCoordinates.Y < 1.0 && FracCoordinates.Z < 1.0)
                return true;
             return false;
        }

        private void ResetColorAndRadiusForElement(string elmtSymbol)
        {
            this.Color = CMElements.ColorForElement(elmtSymbol);
            // Sets both radii to the element value, so any earlier PlotRadius change is lost.
            Radius = PlotRadius = CMElements.RadiusForElement(elmtSymbol);

            // IsAnion reads the first occupant, so the anion polyhedron style follows the
            // principal element. Cations keep whatever PolyStyle they already had.
            if (IsAnion())
            {
                PolyStyle = kDefaultAnionPolyStyle;
            }
        }

        public double VanDerWaalsRadius()
        {
            CMSiteOccupant theOccupant = Occupants.FirstOrDefault();
            if (theOccupant != null)
            {
                string theSymbol = theOccupant.Symbol;
                return CMElements.VanDerWaalsRadiusForElement(theSymbol);
            }

            // Falls back to 1 when the site has no occupants.
            return 1;
        }

        public string OccupancyChars()
        {
            string returnString = "";
            if (Occupants != null)
            {
                int loopCount = 0;
                foreach (CMSiteOccupant anOccupant in Occupants)
                { 
                    string occupantStr = StringUtils.ToUTF8(anOccupant.Symbol,true);
                    if (loopCount > 0)
                    {
                        // Each occupant becomes the symbol plus the occupancy to two decimals,
                        // separated by spaces. For example, Fe 0.5 and Mn 0.5 give "Fe0.50
                        // Mn0.50". CompareByOccupancy compares these strings.
                        returnString = string.Format(CultureInfo.InvariantCulture, "{0} {1}{2:F2}", returnString, occupantStr, anOccupant.Occupancy);
                    }
                    else
                    {
                        returnString = string.Format(CultureInfo.InvariantCulture, "{0}{1:F2}", occupantStr, anOccupant.Occupancy);
                    }
                    loopCount++;
                }
            }
            return returnString;
        }

        /// <summary>
        /// Public mutable statics, so any code can change them. ApplyDefaults reads them, and
        /// ResetColorAndRadiusForElement reads the anion style, when a descriptor is built.
        /// </summary>
        public static CMSphereStyle kDefaultSphereStyle = CMSphereStyle.kSphereStyleBlank;
        public static CMPolyStyle kDefaultPolyStyle = CMPolyStyle.kPolyStyleUndefined;
        public static CMEllipsoidStyle kDefaultEllipsoidStyle = CMEllipsoidStyle.kEllipsoidStyleBlank;
        /// <summary>
        /// Starts with the same value as kDefaultPolyStyle, so anions look different only once this
        /// field is changed.
        /// </summary>
        public static CMPolyStyle kDefaultAnionPolyStyle = CMPolyStyle.kPolyStyleUndefined;

        public string DescriptionForSphereStyle()
        {

            string theString = "";
            // Maps the current sphere style to a display string. Any value without its own case
            // falls through to the "Blank" text, the same as kSphereStyleBlank.
            switch (SphereStyle)
            {
                case CMSphereStyle.kSphereStyleFilledBeachBall:
                    theString = "Sphere Style: Filled Beach Ball";
                    break;
                case CMSphereStyle.kSphereStyleFilled:
                    theString = "Sphere Style: Filled";
                    break;
                case CMSphereStyle.kSphereStyleFilledEquatorial:
                    theString = "Sphere Style: Filled Equatorial";
                    break;
                case CMSphereStyle.kSphereStyleFilledFrowny:
                    theString = "Sphere Style: Filled Frowny";
                    break;
                case CMSphereStyle.kSphereStyleFilledInset:
                    theString = "Sphere Style: Filled Inset";
                    break;
                case CMSphereStyle.kSphereStyleFilledSmiley:
                    theString = "Sphere Style: Filled Smiley";
                    break;
                case CMSphereStyle.kSphereStyleFilledVacancy:
                    theString = "Sphere Style: Filled Vacancy";
                    break;
                case CMSphereStyle.kSphereStyleHollow:
                    theString = "Sphere Style: Hollow";
                    break;
                case CMSphereStyle.kSphereStyleHollowDashed:
                    theString = "Sphere Style: Hollow Dashed";
                    break;
                case CMSphereStyle.kSphereStyleHollowDashedVacancy:
                    theString = "Sphere Style: Hollow Dashed Vacancy";
                    break;
                case CMSphereStyle.kSphereStyleHollowEquatorial:
                    theString = "Sphere Style: Hollow Equatorial";
                    break;
                case CMSphereStyle.kSphereStyleHollowHatched:
                    theString = "Sphere Style: Hollow Hatched";
                    break;
                case CMSphereStyle.kSphereStyleHollowStriped:
                    theString = "Sphere Style: Hollow Striped";
                    break;
                case CMSphereStyle.kSphereStyleHollowVacancy:
                    theString = "Sphere Style: Hollow Vacancy";
                    break;
                case CMSphereStyle.kSphereStyleRenderedBeachBall:
                    theString = "Sphere Style: Rendered Beach Ball";
                    break;
                case CMSphereStyle.kSphereStyleRendered:
                    theString = "Sphere Style: Rendered";
                    break;
                case CMSphereStyle.kSphereStyleRenderedTranslucent:
                    theString = "Sphere Style: Rendered Translucent";
                    break;
                case CMSphereStyle.kSphereStyleRenderedTwoTone:
                    theString = "Sphere Style: Rendered Two Tone";
                    break;
                case CMSphereStyle.kSphereStyleRenderedFuzzy:
                    theString = "Sphere Style: Rendered Fuzzy";
                    break;
                case CMSphereStyle.kSphereStyleRenderedPieChart:
                    theString = "Sphere Style: Rendered Pie Chart";
                    break;
                case CMSphereStyle.kSphereStylePlainBlack:
                    theString = "Sphere Style: Plain Black";
                    break;
                case CMSphereStyle.kSphereStylePlainBlackVacancy:
                    theString = "Sphere Style: Plain Black Vacancy";
                    break;
                case CMSphereStyle.kSphereStylePlainWhite:
                    theString = "Sphere Style: Plain White";
                    break;
                case CMSphereStyle.kSphereStylePlainWhiteVacancy:
                    theString = "Sphere Style: Plain White Vacancy";
                    break;
                case CMSphereStyle.kSphereStyleRandomFill:
                    theString = "Sphere Style: Random Fill";
                    break;
                case CMSphereStyle.kSphereStyleFilledTwoTone:
                    theString = "Sphere Style: Filled Two Tone";
                    break;

                case CMSphereStyle.kSphereStyleFilledFuzzy:
                    theString = "Sphere Style: Filled Fuzzy";
                    break;
                case CMSphereStyle.kSphereStyleFilledPieChart:
                    theString = "Sphere Style: Filled Pie Chart";
                    break;
                case CMSphereStyle.kSphereStyleBlank:
                default:
                    theString = "Sphere Style: Blank";
                    break;
            }
            return theString;
        }

        public string DescriptionForPolyStyle()
        {
            string theString = "";
            // Here kPolyStyleUndefined has its own text, and only values without a case produce
            // "Poly Style: Blank".
            switch (PolyStyle)
            {

                case CMPolyStyle.kPolyStyleAtom:
                    theString = "Poly Style: Atom";
                    break;
                case CMPolyStyle.kPolyStyleAtomSticks:
                    theString = "Poly Style: Atom with Stick Bonds";
                    break;
                case CMPolyStyle.kPolyStyleSolidShaded:
                    theString = "Poly Style: Rendered";
                    break;
                case CMPolyStyle.kPolyStyleTranslucent:
                    theString = "Poly Style: Translucent";
                    break;
                case CMPolyStyle.kPolyStyleTranslucentAtom:
                    theString = "Poly Style: Translucent with Atom";
                    break;
                case CMPolyStyle.kPolyStyleTranslucentAtomSticks:
                    theString = "Poly Style: Translucent with Atom & Bonds";
                    break;
                case CMPolyStyle.kPolyStyleSolidStriped:
                    theString = "Poly Style: Pattern Shaded";
                    break;
                case CMPolyStyle.kPolyStyleSolid:
                    theString = "Poly Style: Plain Fill";
                    break;
                case CMPolyStyle.kPolyStyleSticks:
                    theString = "Poly Style: Stick Bonds";
                    break;
                case CMPolyStyle.kPolyStyleUndefined:
                    theString = "Poly Style: Undefined";
                    break;
                default:
                    theString = "Poly Style: Blank";
                    break;
            }

            return theString;
        }

        public string DescriptionForEllipsoidStyle()
        {
            string theString = "";
            // As with spheres, any ellipsoid style without a case shares the "Blank" text with
            // kEllipsoidStyleBlank.
            switch (EllipsoidStyle)
            {

                case CMEllipsoidStyle.kEllipsoidStyleFilled:
                    theString = "Ellipsoid Style: Filled";
                    break;
                case CMEllipsoidStyle.kEllipsoidStyleFilledEquatorial:
                    theString = "Ellipsoid Style: Filled Equatorial";
                    break;
                case CMEllipsoidStyle.kEllipsoidStyleFilledEquatorialOctant:
                    theString = "Ellipsoid Style: Filled Equatorial Octant";
                    break;
                case CMEllipsoidStyle.kEllipsoidStyleFilledFrame:
                    theString = "Ellipsoid Style: Filled Frame";
                    break;
                case CMEllipsoidStyle.kEllipsoidStyleFilledFrameEquatorial:
                    theString = "Ellipsoid Style: Filled Frame Equatorial";
                    break;
                case CMEllipsoidStyle.kEllipsoidStyleFilledFrameEquatorialOctant:
                    theString = "Ellipsoid Style: Filled Frame Equatorial Octant";
                    break;
                case CMEllipsoidStyle.kEllipsoidStyleFilledFrameOctant:
                    theString = "Ellipsoid Style: Filled Frame Octant";
                    break;
                case CMEllipsoidStyle.kEllipsoidStyleFilledOctant:
                    theString = "Ellipsoid Style: Filled Octant";
                    break;
                case CMEllipsoidStyle.kEllipsoidStyleHollow:
                    theString = "Ellipsoid Style: Hollow";
                    break;
                case CMEllipsoidStyle.kEllipsoidStyleHollowEquatorial:
                    theString = "Ellipsoid Style: Hollow Equatorial";
                    break;
                case CMEllipsoidStyle.kEllipsoidStyleHollowEquatorialOctant:
                    theString = "Ellipsoid Style: Hollow Equatorial Octant";
                    break;
                case CMEllipsoidStyle.kEllipsoidStyleHollowOctant:
                    theString = "Ellipsoid Style: Hollow Octant";
                    break;
                case CMEllipsoidStyle.kEllipsoidStylePlainBlack:
                    theString = "Ellipsoid Style: Plain Black";
                    break;
                case CMEllipsoidStyle.kEllipsoidStylePlainWhite:
                    theString = "Ellipsoid Style: Plain White";
                    break;
                case CMEllipsoidStyle.kEllipsoidStyleRendered:
                    theString = "Ellipsoid Style: Rendered";
                    break;
                case CMEllipsoidStyle.kEllipsoidStyleRenderedEquatorial:
                    theString = "Ellipsoid Style: Rendered Equatorial";
                    break;
                case CMEllipsoidStyle.kEllipsoidStyleRenderedEquatorialOctant:
                    theString = "Ellipsoid Style: Rendered Equatorial Octant";
                    break;
                case CMEllipsoidStyle.kEllipsoidStyleRenderedOctant:
                    theString = "Ellipsoid Style: Rendered Octant";
                    break;
                case CMEllipsoidStyle.kEllipsoidStyleRenderedTranslucent:
                    theString = "Ellipsoid Style: Rendered Translucent";
                    break;
                case CMEllipsoidStyle.kEllipsoidStyleRenderedTranslucentAxes:
                    theString = "Ellipsoid Style: Rendered Translucent Axes";
                    break;
                case CMEllipsoidStyle.kEllipsoidStyleRenderedTranslucentEquatorial:
                    theString = "Ellipsoid Style: Rendered Translucent Equatorial";
                    break;
                case CMEllipsoidStyle.kEllipsoidStyleRenderedTranslucentEquatorialAxes:
                    theString = "Ellipsoid Style: Rendered Translucent Equatorial Axes";
                    break;
                case CMEllipsoidStyle.kEllipsoidStyleTranslucentFrame:
                    theString = "Ellipsoid Style: Translucent Frame";
                    break;
                case CMEllipsoidStyle.kEllipsoidStyleTranslucentFrameAxes:
                    theString = "Ellipsoid Style: Translucent Frame Axes";
                    break;
                case CMEllipsoidStyle.kEllipsoidStyleTranslucentFrameEquatorial:
                    theString = "Ellipsoid Style: Translucent Frame Equatorial";
                    break;
                case CMEllipsoidStyle.kEllipsoidStyleTranslucentFrameEquatorialAxes:
                    theString = "Ellipsoid Style: Translucent Frame Equatorial Axes";
                    break;
                case CMEllipsoidStyle.kEllipsoidStyleBlank:
                default:
                    theString = "Ellipsoid Style: Blank";
                    break;
            }

            return theString;
        }

        public void SortOccupants()
        {
            // Sorts a copy and then installs a new list, so a caller holding the old Occupants
            // list sees no change. Array.Sort is not stable, so equal occupancies may swap places.
            CMSiteOccupant[] anOccupantSets = Occupants.ToArray();
            Array.Sort(anOccupantSets, CMSiteOccupant.CompareByOccupancyDescending);
            Occupants = anOccupantSets.ToList();
        }

        public void SetElementSymbol(string symbol)
        {
            // Replaces all occupants with one full-occupancy occupant but leaves colour and radius
            // alone; ResetColorAndRadius applies the new element's values.
            CMSiteOccupant anOccupant = new CMSiteOccupant(symbol, 1.0);
            Occupants =  new List<CMSiteOccupant>{anOccupant};
        }

        private static NewNaturalComparer NaturalComparer = new NewNaturalComparer();

        public bool HasDisorder()
        {
            // More than one occupant always counts as disorder, whatever the occupancies are.
            if (Occupants.Count > 1)
            {
                return true;
            }

            CMSiteOccupant anOccupant = Occupants.FirstOrDefault();
            // A single occupant counts as disorder only when its occupancy lies strictly between 0
            // and 1. An empty list, or occupancies of exactly 0 or 1 and above, give false.
            if (anOccupant != null && anOccupant.Occupancy > 0 && anOccupant.Occupancy < 1.0)
                return true;
            return false;
        }

        private double CalculateMass()
        {
            double atomicMass = 0.0;
            // Weighted by occupancy. For example, two occupants at 0.5 with masses 10 and 20 give
            // 15. A half-empty site with one occupant at 0.5 gives half that element's mass.
            foreach (CMSiteOccupant anOccupant in Occupants)
            {
                double elementMass = CMElements.MassForElementSymbol(anOccupant.Symbol);
                atomicMass += anOccupant.Occupancy * elementMass;
            }

            return atomicMass;
        }

        public static int CompareByOccupancy(CMAtomDescriptor atom1, CMAtomDescriptor anAtom)
        {
            // A null second argument sorts after the first; the first argument is assumed
            // non-null.
            if (anAtom == null)
                return 1;

            string charString1 = atom1.OccupancyChars();
            string charString2 = anAtom.OccupancyChars();

            int result = charString1.CompareTo(charString2);

            // Text differences are reduced to -1 or 1, but equal texts fall back to a label
            // comparison whose raw result is returned. If either label is null or empty, the two
            // count as equal.
            if (result > 0)
                return 1;
            else if (result < 0)
                return -1;
            else
            {
                if (!string.IsNullOrEmpty(atom1.Label) && !string.IsNullOrEmpty(anAtom.Label))
                    return atom1.Label.CompareTo(anAtom.Label);
                else
                    return 0;
            }
        }

        public static int CompareByAdjustedLabel(CMAtomDescriptor atom1, CMAtomDescriptor anAtom)
        {
            if (anAtom == null)
                return -1;
            // Labels of equal length are compared as they are. Only labels of different lengths go
            // through the padded form, which stops "O10" from sorting before "O2".
            if (atom1.Label.Length == anAtom.Label.Length)
            {
                return atom1.Label.CompareTo(anAtom.Label);
            }
            string s1 = atom1.AdjustedLabel();
            string s2 = anAtom.AdjustedLabel();

            return s1.CompareTo(s2);
        }

        public static int CompareByLabel(CMAtomDescriptor atom1, CMAtomDescriptor anAtom)
        {
            if (anAtom == null)
                return -1;

            // A null label sorts before any other label, and two null labels compare equal.
            if (atom1.Label == null || anAtom.Label == null)
                return string.Compare(atom1.Label, anAtom.Label);

            return (atom1.Label.CompareTo(anAtom.Label));
        }

        private string AdjustedLabel()
        {
            return StringForSortingLabel(Label);
        }

        public static int CompareByPrincipalElementSymbol(CMAtomDescriptor atom1, CMAtomDescriptor anAtom)
        {
            if (anAtom == null)
                return -1;

            // Compares first-occupant symbols, so sites are grouped by element rather than by
            // label.
            return (atom1.PrincipalElementSymbol().CompareTo(anAtom.PrincipalElementSymbol()));
        }

        /// <summary>
        /// Builds a fixed 79-character key: the label's non-digit prefix, then '#' padding, then
        /// the trailing digits right-aligned at the end. Trailing numbers of different lengths then
        /// line up.
        /// </summary>
        public static string StringForSortingLabel(string inputLabel)
        {
            string outputString = string.Empty;
            int i, numberLength, labelLength;
            string label = StringUtils.ToUTF8(inputLabel, true);
            // Labels of 79 characters or more skip the padding and are only truncated to their
            // first 79 characters.
            int kStringForSortingLength = 79;

            labelLength = label.Length;

            if (labelLength < kStringForSortingLength)
            {
                numberLength = 0; 

                // so we start at the last position and count the length

                for (i = (labelLength - 1); i >= 0; i--)
                {
                    if ((label[i] < '0') || (label[i] > '9'))
                    {
                        break;
                    }
                    numberLength++;
                }

                for (i = 0; i < (labelLength - numberLength); i++)
                {
                    outputString += label[i];
                }

                // Fills the gap between the prefix and the digits. For "O2", one prefix character
                // and one digit leave 77 '#'; for "O10" there are 76. At that position '#' meets
                // '1', and '#' has a lower character code than any digit.
                for (i = (labelLength - numberLength); i < (kStringForSortingLength - numberLength); i++)
                {
                    outputString += '#';
                }

                for (i = (kStringForSortingLength - numberLength); i < kStringForSortingLength; i++)
                {
                    // Maps key positions 79 - numberLength to 78 back onto the label's last
                    // numberLength characters, so the digits close the key.
                    outputString += label[i - kStringForSortingLength + labelLength];
                }
            }
            else
            {
                for (i = 0; i < kStringForSortingLength; i++)
                {
                    outputString += label[i];
                }
            }

            return StringUtils.FromUTF8(outputString);
        }


        /// <summary>
        /// Keeps a clone of the current colour before replacing it. Calling this twice without a
        /// restore makes the second saved copy the already-adjusted colour.
        /// </summary>
        public void OptimizeForRedBlueStereo(bool useGreyscale)
        {
            SaveColor = Color.Clone();
            Color = Color.OptimizeColorForRedBlueStereo(useGreyscale);
        }

        public void RestoreFromRedBlueStereo()
        {
            // Needs an earlier OptimizeForRedBlueStereo call, because SaveColor is set nowhere
            // else. It restores a clone, so later changes to Color leave the saved copy untouched.
            Color = SaveColor.Clone();
        }

    }

    /// <summary>
    /// Wraps CompareByOccupancy as an IComparer so it can be passed to sorting APIs that take a
    /// comparer object.
    /// </summary>
    public class AtomDescriptorComparerByOccupancy : IComparer<CMAtomDescriptor>
    {
        public Int32 Compare(CMAtomDescriptor atomA, CMAtomDescriptor atomB)
        {
            return CMAtomDescriptor.CompareByOccupancy(atomA, atomB);
        }
    };

}
