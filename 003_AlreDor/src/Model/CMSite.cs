using AutoMapper;
using CMUtils;
using CMUtils.Internal;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;



namespace AlreDor.Model
{
	/**

	- This class contains all information about a site in the unit cell, such as atom type,
	  thermal parameter matrix and coordinates (in fractional coordinates). 

	- A CMSite instance also contains information about its occupancy.

	*/
	public class CMSite : CMAtomDescriptor, ICloneable
	{
		public CMVector SigmaFrac { get; set; }
		public int NumInCell { get; set; }
		public int CoordNum { get; set; }
		public CMThermalEllipsoid ThermalEllipsoid { get; set; }
		// the charge an input file gives the site (a cube file's nuclear charge), with a note of it
		public double Charge { get; set; }
		public string Notes { get; set; }
		public long SiteID { get; private set; }
		/// <summary>
		/// Guards the shared static ID counter, whose increment is not safe to run from several
		/// threads at once. Each site instance gets its own SiteID from it.
		/// </summary>
		private static readonly object IDGeneratorLocking = new object();
		private static long LastSiteID = 0;
		private static ObjectIDGenerator IDGenerator = new ObjectIDGenerator();

		#region **** Lifecycle ****
		public CMSite() : base()
		{
			Init();

			// A default site holds one fully occupied "Si" occupant and the placeholder label
			// "Label".
			CMSiteOccupant aOccupant = new CMSiteOccupant("Si", 1.0);
			Occupants = new List<CMSiteOccupant>() { aOccupant };
			Label = "Label";
		}

		public CMSite(string elementSymbol) : base(elementSymbol)
		{
			Init();

			Label = elementSymbol;
		}

		public CMSite(string elementSymbol, double occupancy) : base(elementSymbol, occupancy)
		{
			Init();

			Label = elementSymbol;
		}

		public CMSite(double x, double y, double z, string label, List<CMSiteOccupant> occupants, int numInCell) : base()
		{
			Init();

			FracCoordinates = new CMVector(x, y, z);
			Label = label;
			Occupants = occupants;
			NumInCell = numInCell;
			ResetColorAndRadius();
		}

		public CMSite(string inputLabel, double inputOccupancy, CMVector inputCoordinates, int atomID)
			: this(CMElements.ElementSymbolWithSiteLabel(inputLabel))
		{
			string inputElementSymbol = CMElements.ElementSymbolWithSiteLabel(inputLabel);
			CMSiteOccupant occupant = Occupants.First();
			occupant.Occupancy = inputOccupancy;

			// When the label is only the element symbol (compared case-insensitively) and atomID
			// is positive, the ID is appended: label "O" with atomID 2 becomes "O2". A label that
			// differs from its symbol is kept as given.
			bool bLabelNotElementSymbol = atomID > 0 && inputLabel.Equals(inputElementSymbol, StringComparison.InvariantCultureIgnoreCase);
			if (bLabelNotElementSymbol)
			{
				Label = string.Format("{0}{1}", inputElementSymbol, atomID);
			}
			else
			{
				Label = inputLabel;
			}

			FracCoordinates = inputCoordinates;
		}

		/*
		 * Background: an atom A that is at the cell edge is represented in 3DEM as being shared
		 *             between the cells. It's actually belongs to 8 cells, but 1/4 of it is in each
		 *             of the 4 cells around the edge. So in the array of atoms in each cell, the
		 *             atom would appear 4 times - as four individual atoms. If you don't do the parsing
		 *             below it will appear 4 different times in 3DEM, at slightly different positions
		 *             in the overlapping cells.
		 *
		 * Note:       Assumes that ALL x,y,z>=0. This might not be true for all encodings.
		 */
		public static CMSite Create(List<CMSite> arrayOfAtoms)
		{
			// Null or empty input gives null rather than a site.
			if (arrayOfAtoms == null || arrayOfAtoms.Count == 0)
			{
				return null;
			}

			CMSite refSite = arrayOfAtoms.FirstOrDefault();
			CMVector vA = refSite.FracCoordinates;

			// Each later site is moved by whole cells so every coordinate lies within 0.5 of the
			// first site's. For example, reference x 0.98 and x 0.02 give n 0.96, so x becomes
			// 1.02. The vectors are changed in place, so the caller's sites keep the shifted
			// coordinates.
			for (int i = 1; i < arrayOfAtoms.Count; i++)
			{
				CMSite anATOM = arrayOfAtoms[i];
				CMVector vect = anATOM.FracCoordinates;

				for (int j = 0; j < 3; j++)
				{
					double n = vA[j] - vect[j];

					if (n > 0.5)
					{
						++vect[j];
					}
					else if (n < -0.5)
					{
						--vect[j];
					}
				}

				anATOM.FracCoordinates = vect;
			}

			return new CMSite(arrayOfAtoms);
		}

		private CMSite(List<CMSite> arrayOfAtoms) : base(arrayOfAtoms.Cast<CMAtomDescriptor>().ToList())
		{
			Init();
		}

		/// <summary>
		/// Blends two sites, with weight xA on A and 1 - xA on B.
		/// </summary>
		protected CMSite(CMSite siteA, CMSite siteB, double xA) : base(siteA, siteB, xA)
		{
			Init();

			var xB = 1.0 - xA;
			CMVector v = CMVectorMath.SubtractVector(siteB.FracCoordinates, siteA.FracCoordinates);

			for (int i = 0; i < 3; i++)
			{
				// The int cast truncates toward zero, dropping whole cells, so -1.3 becomes -0.3.
				// The checks then pick the shortest periodic difference, in [-0.5, 0.5].
				v[i] -= (int)v[i];
				if (v[i] > 0.5)
				{
					v[i] -= 1;
				}
				else if (v[i] < -0.5)
				{
					v[i] += 1;
				}

				// The position moves from A toward B by xB of that difference. A x 0.9, B x 0.1
				// and xA 0.75 give v -0.8, then 0.2, so x = 0.9 + 0.25 * 0.2 = 0.95.
				FracCoordinates[i] = siteA.FracCoordinates[i] + xB * v[i];
			}

			// Uncertainties are weighted linearly by the same fractions.
			SigmaFrac.X = xA * siteA.SigmaFrac.X + xB * siteB.SigmaFrac.X;
			SigmaFrac.Y = xA * siteA.SigmaFrac.Y + xB * siteB.SigmaFrac.Y;
			SigmaFrac.Z = xA * siteA.SigmaFrac.Z + xB * siteB.SigmaFrac.Z;

			// Multiplicity and coordination number come from A only.
			NumInCell = siteA.NumInCell;
			CoordNum = siteA.CoordNum;
			ThermalEllipsoid = CMThermalEllipsoid.Create(siteA.ThermalEllipsoid, siteB.ThermalEllipsoid, xA);
		}

		#endregion

		private void Init()
		{
			lock (IDGeneratorLocking)
			{
				SiteID = ++LastSiteID;
			}

			SigmaFrac = new CMVector();
			NumInCell = 0;
			CoordNum = 0;
			// There is no thermal ellipsoid until one is set; Clone copies one only when it is
			// present.
			ThermalEllipsoid = null;
		}

		/// <summary>
		/// if two sites has the same occupancy
		/// </summary>
		/// <param name="otherSite"></param>
		/// <returns></returns>
		public bool HasSameOccupancyAsSite(CMSite otherSite)
		{
			// Occupants are compared without regard to order. Counts must be equal, and every
			// occupant here must match some occupant of the other site. A null site or null list
			// gives false; two empty lists give true.
			bool bHasSameOccupancy = true;

			if (otherSite == null) return false;

			if (Occupants == null || otherSite.Occupants == null) return false;

			if (Occupants.Count != otherSite.Occupants.Count) return false;

			foreach (CMSiteOccupant occupant1 in Occupants)
			{
				bool occupantIsOK = false;

				foreach (CMSiteOccupant occupant2 in otherSite.Occupants)
				{
					if (occupant1.IsEqualToOccupant(occupant2))
					{
						occupantIsOK = true;
						break;
					}
				}
				
				if (occupantIsOK == false)
				{
					bHasSameOccupancy = false;
					break;
				}
			}

			return bHasSameOccupancy;
		}

		public double DistanceToSite(CMSite otherSite, CMMatrix oriMat)
		{
            CMVector p1;
            CMVector p2;

            // Both points are wrapped into the cell. Then p2 is shifted by one cell on each axis
            // where the gap exceeds half a cell: 0.95 and 0.05 differ by 0.9, so p2 becomes 1.05
            // and the gap becomes 0.1.
            p1 = CMVectorMath.InsideCell(FracCoordinates);
            p2 = CMVectorMath.InsideCell(otherSite.FracCoordinates);
            for (int i = 0; i < 3; i++)
            {
                double d = p1[i] - p2[i];

                if (d > 0.5)
                {
                    ++p2[i];
                }
                else if (d < -0.5)
                {
                    --p2[i];
                }
            }

            // The distance is taken after both points are mapped by oriMat, so it is in oriMat's
            // units.
            p1 = CMMatrixMath.MultiplyVector(oriMat, p1);
            p2 = CMMatrixMath.MultiplyVector(oriMat, p2);

            return CMVectorMath.VectorDistance(p1, p2);
        }

		#region **** Cloning ****
		public object Clone()
		{
			CMSite aSite = new CMSite();

			// AutoMapper copies the CMAtomDescriptor members; the members declared here are set by
			// hand. The clone keeps its own SiteID from Init.
			Mapper.Map<CMAtomDescriptor, CMSite>(this, aSite);
			aSite.SigmaFrac = new CMVector(SigmaFrac.X, SigmaFrac.Y, SigmaFrac.Z);
			aSite.NumInCell = NumInCell;
			aSite.CoordNum = CoordNum;
			if (ThermalEllipsoid != null)
			{
				aSite.ThermalEllipsoid = (CMThermalEllipsoid)ThermalEllipsoid.Clone();
			}

			return aSite;
		}
		#endregion

		#region **** Properties handling and others ****

		public override string ToString()
		{
			var result = string.Format("'{0}' ", Label);
			result += string.Format(CultureInfo.InvariantCulture, "({0})",OccupancyString());
			// Coordinates are printed 8 characters wide with 5 decimals, independent of culture.
			result += string.Format(CultureInfo.InvariantCulture, " at {{{0,8:F5},{1,8:F5},{2,8:F5}}} m={3}; adp={4}; polyStyle = {5}",
				 FracCoordinates.X, FracCoordinates.Y, FracCoordinates.Z, NumInCell, ThermalEllipsoid, PolyStyle);
			return result;
		}
		#endregion

	}

}
