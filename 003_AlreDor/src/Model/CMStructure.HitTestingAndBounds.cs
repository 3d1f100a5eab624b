/*
 * Provides the geometric and presentation helpers of a structure model: hit testing, centres,
 * bounds, element and label lists, formula strings, molar mass and WPF flow-document table
 * building. The point-lookup methods narrow a general hit from ObjectAtPoint to atoms, bonds or
 * polyhedra, and ObjectAt refines hits on translucent polyhedra into the atoms or bonds seen
 * through them. The bounds and centre methods all read orthogonal atom coordinates;
 * CalculatePlotBounds and RedimensionPlot store their results in PlotBounds and MaxDim. Several
 * methods are virtual, so derived structures can substitute sites for atoms or supply their own
 * transformation and bounds. The colour, radius and reflectivity setters end with
 * ReplotAndUpdatePreview so the display follows each change.
 */
using AutoMapper;
using CMUtils;
using VelriRia;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;

namespace AlreDor.Model
{
	public abstract partial class CMStructure : CMIRedBlueStereo, ICloneable
	{
		/// <summary>
		/// Opaque polyhedra are returned as hit at once. For translucent styles the host atom is
		/// tried first, then vertex atoms, then (sticks style only) vertex-to-host bonds. Vertices
		/// whose Z exceeds the host's are skipped, and the first visible vertex atom and first
		/// visible bond containing the point are kept. When both are found, the one with the larger
		/// Z wins; with neither, the polyhedron itself is the hit.
		/// </summary>
		public CMISelection ObjectAt(Point structurePt, CMPolyhedron poly)
		{
			if (!CMPolyhedron.IsTranslucentStyle(poly.Style))
				return poly;

			var hostAtom = poly.HostAtom;
			if (poly.Style == CMPolyStyle.kPolyStyleTranslucentAtomSticks || poly.Style == CMPolyStyle.kPolyStyleTranslucentAtom)
			{
				if (hostAtom.ContainsPoint(structurePt))
					return hostAtom;
			}

			// Is the point within any vertex atom first?
			var vertices = poly.Vertices;
			CMAtom resultAtom = null;
			CMBond resultBond = null;
			foreach (var vAtom in vertices)
			{
				// Vertices with a larger Z than the host are not tested, so only vertices on the
				// host's side of the host plane in Z can be picked.
				if (vAtom.ZOrthoCoordinate() > hostAtom.ZOrthoCoordinate())
					continue;

				if (vAtom.ContainsPoint(structurePt) && VisibleObjects.Contains(vAtom))
				{
					resultAtom = vAtom;
					break;
				}
			}

			// If polyhedron style is sticks we need to check bonds
			if (poly.Style == CMPolyStyle.kPolyStyleTranslucentAtomSticks)
			{
				foreach (var vAtom in vertices)
				{
					if (vAtom.ZOrthoCoordinate() > hostAtom.ZOrthoCoordinate())
						continue;

					var bond = Bond(vAtom, hostAtom);
					if (bond.ContainsPoint(structurePt) && VisibleObjects.Contains(bond))
					{
						resultBond = bond;
						break;
					}
				}
			}
			// Example: bond Z 0.4 and atom Z 0.2 returns the bond; equal Z values return the atom.
			if (resultBond != null && resultAtom != null)
			{
				if (resultBond.ZOrthoCoordinate() > resultAtom.ZOrthoCoordinate())
					return resultBond;
				else return resultAtom;
			}
			else if (resultAtom != null)
			{
				return resultAtom;
			}
			else if (resultBond != null)
			{
				return resultBond;
			}
			return poly;
		}

		/// <summary>
		/// Comparison for sorting by Z with the largest Z first: a with Z 3 against b with Z 1
		/// gives -1, so a is placed before b.
		/// </summary>
		private int CompareByZDescending(CMISelection a, CMISelection b)
		{
			var aZ = a.ZOrthoCoordinate();
			var bZ = b.ZOrthoCoordinate();
			if (a == null && b == null)
				return 0;
			else if (a == null)
				return -1;
			else if (b == null)
				return 1;
			else
				return aZ > bZ ? -1 : (aZ < bZ ? 1 : 0);
		}

		/// <summary>
		/// Runs the general hit test with null in the type argument and converts a polyhedron hit
		/// into its host atom, so clicking a polyhedron selects its central atom; other hits give
		/// null.
		/// </summary>
		public CMISelection AtomAtPoint(Point pt, double viewDistance)
		{
			var sel = ObjectAtPoint(pt, viewDistance, null);

			if (sel is CMAtom)
			{
				return sel;
			}
			else if (sel is CMPolyhedron)
			{
				return (sel as CMPolyhedron).HostAtom;
			}
			return null;
		}

		/// <summary>
		/// Only polyhedron hits are returned; any other result, including none, gives null.
		/// </summary>
		public CMISelection PolyAtPoint(Point pt, double viewDistance)
		{
			var sel = ObjectAtPoint(pt, viewDistance, typeof(CMPolyhedron));

			if (sel is CMPolyhedron)
			{
				return sel as CMPolyhedron;
			}
			return null;
		}

		/// <summary>
		/// Only bond hits are returned; any other result gives null.
		/// </summary>
		public CMISelection BondAtPoint(Point pt, double viewDistance)
		{
			var sel = ObjectAtPoint(pt, viewDistance, typeof(CMBond));
			if (sel is CMBond)
			{
				return sel as CMBond;
			}
			return null;
		}

		/// <summary>
		/// Z measured from the plot centre: for z 5.0 and PlotCentre.Z 2.0 the result is 3.0, and
		/// points behind the centre give negative values.
		/// </summary>
		public double RelativeHeightForZCoordinate(double zCoordinate)
		{
			return zCoordinate - PlotCentre.Z;
		}

		public virtual IEnumerable<CMAtomDescriptor> VisibleAtomsOrSites()
		{
			return VisibleAtoms;
		}

		public virtual IEnumerable<CMAtomDescriptor> AtomsOrSites()
		{
			return Atoms;
		}

		/// <summary>
		/// Recomputes fractional coordinates as inverse(OriMat) times the orthogonal coordinates
		/// for every atom. If OriMat cannot be inverted, no atom is changed.
		/// </summary>
		public void UpdateFractionalFromOrthogonalCoordinates()
		{
			if (!CMMatrixMath.Invert(OriMat, out var inverseMat))
				return;
			
			foreach (var atom in Atoms)
			{
				var orthoCoordinates = atom.OrthoCoordinates;
				atom.FracCoordinates = CMMatrixMath.MultiplyVector(inverseMat, orthoCoordinates);
			}
		}

		/// <summary>
		/// The base structure uses the identity, so fractional and orthogonal coordinates coincide
		/// unless a derived class overrides this.
		/// </summary>
		protected virtual CMMatrix FracToOrthoTransformationMatrix()
		{
			return CMMatrixMath.Identity();
		}

		/// <summary>
		/// Unweighted mean of visible atom positions, e.g. atoms at (0,0,0) and (2,0,0) give
		/// (1,0,0). With no visible atoms the origin is returned.
		/// </summary>
		public virtual CMVector CentreOfGravity()
		{
			var sum = new CMVector(0, 0, 0);
			var visAtoms = VisibleAtoms.ToList();

			if (visAtoms != null && visAtoms.Count > 0)
			{
				foreach (var atom in visAtoms)
				{
					sum = CMVectorMath.Add(sum, atom.OrthoCoordinates);
				}

				sum = CMVectorMath.CopyWithScale(sum, 1.0 / visAtoms.Count);
			}

			return sum;
		}

		/// <summary>
		/// Midpoint of the visible atoms' axis-aligned bounding box rather than their mean; x from
		/// 1 to 5 gives 3. Without visible atoms the origin is returned.
		/// </summary>
		public virtual CMVector CentreOfBounds()
		{
			var center = new CMVector(0, 0, 0);
			if (FoundVisibleAtomsInRange(out var xRange, out var yRange, out var zRange))
			{
				center.X = 0.5 * (xRange.Min + xRange.Max);
				center.Y = 0.5 * (yRange.Min + yRange.Max);
				center.Z = 0.5 * (zRange.Min + zRange.Max);
			}

			return center;
		}

		/// <summary>
		/// Ranges start inverted (Min at double.MaxValue, Max at double.MinValue) so the first atom
		/// sets both ends. When false is returned the ranges stay inverted, so callers must check
		/// the result before using them.
		/// </summary>
		public bool FoundVisibleAtomsInRange(out CMRange xRange, out CMRange yRange, out CMRange zRange)
		{
			var visAtoms = VisibleAtoms.ToList();

			xRange = new CMRange(double.MaxValue, double.MinValue);
			yRange = new CMRange(double.MaxValue, double.MinValue);
			zRange = new CMRange(double.MaxValue, double.MinValue);

			if (visAtoms != null && visAtoms.Count > 0)
			{
				foreach (var atom in visAtoms)
				{
					var pt = atom.OrthoCoordinates;

					if (pt.X < xRange.Min)
						xRange.Min = pt.X;
					if (pt.X > xRange.Max)
						xRange.Max = pt.X;

					if (pt.Y < yRange.Min)
						yRange.Min = pt.Y;
					if (pt.Y > yRange.Max)
						yRange.Max = pt.Y;

					if (pt.Z < zRange.Min)
						zRange.Min = pt.Z;
					if (pt.Z > zRange.Max)
						zRange.Max = pt.Z;
				}

				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Overridable entry point for the orthogonal extent; the base version uses only visible
		/// atoms.
		/// </summary>
		public virtual bool FoundOrtho(out CMRange xRange, out CMRange yRange, out CMRange zRange)
		{
			return FoundVisibleAtomsInRange(out xRange, out yRange, out zRange);
		}

		/// <summary>
		/// Mean orthogonal position of the selected atoms, dividing the sum by the selection count.
		/// </summary>
		public CMVector CentreOfSelection()
		{
			var sum = new CMVector();

			var selAtoms = SelectedAtoms.ToList();
			foreach (var atom in selAtoms)
			{
				sum = CMVectorMath.Add(atom.OrthoCoordinates, sum);
			}

			sum = CMVectorMath.CopyWithScale(sum, 1.0 / selAtoms.Count);
			return sum;
		}

		/// <summary>
		/// Same averaging as CentreOfSelection but in fractional coordinates, so it depends on
		/// FracCoordinates being current.
		/// </summary>
		public CMVector FracCentreOfSelection()
		{
			var sum = new CMVector(0, 0, 0);

			var selAtoms = SelectedAtoms.ToList();
			foreach (var atom in selAtoms)
			{
				sum = CMVectorMath.Add(atom.FracCoordinates, sum);
			}

			sum = CMVectorMath.CopyWithScale(sum, 1.0 / selAtoms.Count);

			return sum;
		}

		/// <summary>
		/// Matches any atom, visible or not, lying within 0.001 of the given orthogonal point.
		/// </summary>
		public virtual bool FindAtomAtOrthoCoordinates(CMVector orthoPt)
		{
			foreach (var atom in Atoms)
			{
				if (CMVectorMath.VectorDistance(orthoPt, atom.OrthoCoordinates) < 0.001)
					return true;
			}

			return false;
		}

		/// <summary>
		/// Builds the 2D plot rectangle from the Bounds() rectangles of visible atoms and from the
		/// X and Y of vectors whose host atom is visible; vector Z is ignored and vectors add no
		/// size of their own.
		/// </summary>
		public void CalculatePlotBounds()
		{
			Point min = new Point(double.MaxValue, double.MaxValue);
			Point max = new Point(double.MinValue, double.MinValue);

			if (Atoms != null)
			{
				foreach (var atom in Atoms)
				{
					if (atom.Visible)
					{
						var bnds = atom.Bounds();
						if (bnds.Left < min.X)
							min.X = bnds.Left;
						if (bnds.Right > max.X)
							max.X = bnds.Right;
						if (bnds.Top < min.Y)
							min.Y = bnds.Top;
						if (bnds.Bottom > max.Y)
							max.Y = bnds.Bottom;
					}
				}
			}

			if (AtomVectors != null)
			{
				foreach (var av in AtomVectors)
				{
					if (av.HostAtom.Visible)
					{
						var o = av.OrthoCoordinates;
						double x = o.X;
						double y = o.Y;
						if (x < min.X)
							min.X = x;
						if (x > max.X)
							max.X = x;
						if (y < min.Y)
							min.Y = y;
						if (y > max.Y)
							max.Y = y;
					}
				}
			}

			// Rect built from two corner points spans both, so min and max need no reordering
			// here.
			PlotBounds = new Rect(min, max);
		}

		/// <summary>
		/// Finds the radius of a sphere about the centre of gravity that encloses visible atoms
		/// including their radii, vectors of visible atoms, and visible datasets, then stores its
		/// diameter. Example: farthest atom 3.0 from the centre with radius 0.5 gives 3.5, so
		/// MaxDim is 7.
		/// </summary>
		public virtual void RedimensionPlot()
		{
			var centre = CentreOfGravity();
			double maxDistance = 0;

			foreach (var atom in Atoms)
			{
				if (atom.Visible)
				{
					double dist = atom.Radius + CMVectorMath.VectorDistance(atom.OrthoCoordinates, centre);
					if (dist > maxDistance)
						maxDistance = dist;
				}
			}

			if (AtomVectors != null)
			{
				foreach (var av in AtomVectors)
				{
					if (av.HostAtom.Visible)
					{
						double dist = CMVectorMath.VectorDistance(av.OrthoCoordinates, centre);
						if (dist > maxDistance)
							maxDistance = dist;
					}
				}
			}

			foreach (var dataset in Datasets)
			{
				if (dataset.Visible)
				{
					double dist = dataset.MaxDistanceFromPoint(centre, OriMat);
					if (dist > maxDistance)
						maxDistance = dist;
				}
			}

			// Clamped to at least 1, so an empty or point-like structure still gets a usable plot
			// size.
			MaxDim = 2f * (float)maxDistance;
			if (MaxDim < 1)
				MaxDim = 1;
		}

		/// <summary>
		/// Case-sensitive match of the symbol; returns a clone of the first matching element's
		/// colour, so callers may change it freely, or null if the symbol is absent.
		/// </summary>
		public CMColor ColorForElementSymbol(string symbol)
		{
			CMColor color = null;

			var elements = ArrayOfElements();
			foreach (var element in elements)
			{
				if (element.Symbol.Equals(symbol))
				{
					color = element.Color.Clone();
					break;
				}
			}

			return color;
		}

		/// <summary>
		/// Atoms are reset before polyhedra so each polyhedron copies its host atom's restored
		/// colour; polyhedra without a host keep their current colour.
		/// </summary>
		public virtual void ResetAtomColorsAndRadii()
		{
			foreach (var atom in Atoms)
			{
				atom.ResetColorAndRadius();
			}

			foreach (var poly in Polyhedra)
			{
				if (poly.HostAtom != null)
				{
					poly.Color = poly.HostAtom.Color.Clone();
				}
			}

			ReplotAndUpdatePreview();
		}

        /// <summary>
        /// Copies the structure-wide atom reflectivity onto every atom, then redraws.
        /// </summary>
        public void UpdateAtomReflectivity()
        {
            foreach (var atom in Atoms)
            {
                atom.Reflectivity = AtomReflectivity;
            }

            ReplotAndUpdatePreview();
        }

        public void UpdateBondReflectivity()
        {
            foreach (var bond in Bonds)
            {
                bond.Reflectivity = BondReflectivity;
            }

            ReplotAndUpdatePreview();
        }

        public void UpdatePolyhedraReflectivity()
        {
            foreach (var poly in Polyhedra)
            {
                poly.Reflectivity = PolyReflectivity;
            }

            ReplotAndUpdatePreview();
        }

        /// <summary>
        /// Surface, plane and axes updates set no per-object value here and only trigger a redraw.
        /// </summary>
        public void UpdateSurfaceReflectivity()
        {
            ReplotAndUpdatePreview();
        }

        public void UpdatePlaneReflectivity()
        {
            ReplotAndUpdatePreview();
        }

        public void UpdateAxesReflectivity()
        {
            ReplotAndUpdatePreview();
        }

        protected virtual List<CMElement> ArrayOfElements()
		{
			return ElementsFromAtomDescriptors(Atoms);
		}

		/// <summary>
		/// Sorting by principal element symbol makes equal symbols adjacent, so comparing with the
		/// last symbol seen is enough to add each element once. The first descriptor of each symbol
		/// supplies the colour (cloned) and radius; descriptors without a symbol are skipped.
		/// </summary>
		protected List<CMElement> ElementsFromAtomDescriptors(IEnumerable<CMAtomDescriptor> atomsOrSites)
		{
			var descriptors = atomsOrSites.ToArray();

			Array.Sort<CMAtomDescriptor>(descriptors, CMAtomDescriptor.CompareByPrincipalElementSymbol);

			var elements = new List<CMElement>();
			// Starts empty, and empty symbols are skipped, so the first real symbol always creates
			// an element.
			string lastElementSymbol = "";
			foreach (var site in descriptors)
			{
				var elSym = site.PrincipalElementSymbol();

				if (string.IsNullOrEmpty(elSym))
				{
					continue;
				}

				if (!elSym.Equals(lastElementSymbol))
				{
					lastElementSymbol = elSym;
					var el = new CMElement
					{
						Symbol = elSym,
						Color = site.Color.Clone(),
						Radius = site.Radius
					};
					elements.Add(el);
				}
			}

			return elements;
		}

		/// <summary>
		/// Symbols ordered by the occupancy sort, unlike ArrayOfElements, which orders by symbol.
		/// </summary>
		public virtual string[] ArrayOfElementSymbols()
		{
			return ArrayOfElementSymbolsFromAtomDescriptors(Atoms.Select(a => a).ToList());
		}

		/// <summary>
		/// Unique labels kept in the order atoms are first met, with duplicates dropped by an exact
		/// string comparison.
		/// </summary>
		public virtual string[] ArrayOfAtomLabels()
		{
			List<string> labels = new List<string>();
			foreach (var atom in Atoms)
			{
				var lab = atom.Label;
				if (!labels.Contains(lab))
				{
					labels.Add(lab);
				}
			}

			return labels.ToArray();
		}

		/// <summary>
		/// Sorts a copy, so the caller's sequence order is not changed.
		/// </summary>
		protected string[] ArrayOfElementSymbolsFromAtomDescriptors(IEnumerable<CMAtomDescriptor> atomsOrSites)
		{
			var descriptors = atomsOrSites.ToArray();
			Array.Sort<CMAtomDescriptor>(descriptors, CMAtomDescriptor.CompareByOccupancy);

			return ArrayOfElementSymbolsFromSortedAtomDescriptors(descriptors);
		}		

		// Expecting the atom descriptors to be sorted
		public string[] ArrayOfElementSymbolsFromSortedAtomDescriptors(IEnumerable<CMAtomDescriptor> atomDescriptors)
		{
			// Distinct keeps the first occurrence of each symbol, so the output order follows the
			// input sort. Unlike ElementsFromAtomDescriptors, null or empty symbols are not
			// filtered out.
			return atomDescriptors.Select(a => a.PrincipalElementSymbol()).Distinct().ToArray();
		}
		
		/// <summary>
		/// Primary and secondary lists split BondSpecs by IsPrimaryBond, so together they hold
		/// every specification exactly once.
		/// </summary>
		private List<CMBondSpecification> PrimaryBondSpecs()
		{
			return BondSpecs.Where(s => s.IsPrimaryBond).ToList();
		}

		private List<CMBondSpecification> SecondaryBondSpecs()
		{
			return BondSpecs.Where(s => !s.IsPrimaryBond).ToList();
		}

		/// <summary>
		/// For molecules only: makes fractional coordinates copies of the orthogonal ones and
		/// resets the orientation to identity, viewing down negative Z. With OriMat at identity,
		/// UpdateFractionalFromOrthogonalCoordinates would give the same values.
		/// </summary>
		public void ResetMolecularCoordinates()
		{
			if (!IsMolecule)
				return;

			foreach (CMAtom atom in Atoms)
			{
				atom.FracCoordinates = atom.OrthoCoordinates.Clone();
			}

			OriMat = CMMatrixMath.Identity();
			ViewDn = new CMVector(0, 0, -1);

			ReplotAndUpdatePreview();
		}

		public virtual string FormulaString()
		{
			return FormulaStringForDisplayedAtomsIncludingHidden(true);
		}

		/// <summary>
		/// Wraps each run of digits and decimal points in sub tags, e.g. "Fe2O3" becomes
		/// "Fe&lt;sub&gt;2&lt;/sub&gt;O&lt;sub&gt;3&lt;/sub&gt;" and "Al0.5" becomes
		/// "Al&lt;sub&gt;0.5&lt;/sub&gt;". Empty or null input gives an empty string.
		/// </summary>
		public static string TaggedStringForFormulaString(string formulaString)
		{
			if (string.IsNullOrEmpty(formulaString))
				return "";

			var utf8str = StringUtils.ToUTF8(formulaString, true);

			string taggedStr = string.Empty;
			bool doSubscript = false;
			var chEnum = utf8str.GetEnumerator();
			// The length limit is checked before each character is appended, so the output can
			// pass 1024 by the last tag and character.
			while (chEnum.MoveNext() && taggedStr.Length < 1024)//only allow for a maximum string length
			{
				char ch = chEnum.Current;
				// place formula index numbers into the subscript group
				if ((ch >= '0') && (ch <= '9') || (ch == '.'))
				{
					if (!doSubscript)
					{
						taggedStr += "<" + "s" + "u" + "b" + ">";
						doSubscript = true;
					}
				}
				else
				{
					if (doSubscript)
					{
						taggedStr += "<" + "/" + "s" + "u" + "b" + ">";
						doSubscript = false;
					}
				}

				taggedStr += ch.ToString();

			}

			// Closes a run that reaches the end of the string, such as the final 3 in "Fe2O3".
			if (doSubscript)
			{
				taggedStr += "<" + "/" + "s" + "u" + "b" + ">";
				doSubscript = false;
			}

			return StringUtils.FromUTF8(taggedStr);
		}

		/// <summary>
		/// Swaps each ASCII digit for the Unicode subscript digit and removes spaces, so "Fe2 O3"
		/// becomes "Fe₂O₃". A decimal point stays on the baseline. Empty or null input returns
		/// null, not an empty string.
		/// </summary>
		public static string SubscriptedStringForFormulaString(string formulaString)
		{
			if (string.IsNullOrEmpty(formulaString))
				return null;

			string result = formulaString;
			result = result.Replace("0", "\x2080");
			result = result.Replace("1", "\x2081");
			result = result.Replace("2", "\x2082");
			result = result.Replace("3", "\x2083");
			result = result.Replace("4", "\x2084");
			result = result.Replace("5", "\x2085");
			result = result.Replace("6", "\x2086");
			result = result.Replace("7", "\x2087");
			result = result.Replace("8", "\x2088");
			result = result.Replace("9", "\x2089");
			result = result.Replace(" ", "");

			return result;
		}

		/// <summary>
		/// Totals occupancy per element symbol over atoms, or over their sites when an atom has
		/// one, then sums occupancy times element mass. Hidden atoms or sites are skipped unless
		/// includeHidden is true.
		/// </summary>
		protected double MolecularMassIncludeHiddenAtoms(bool includeHidden)
		{
			double sumMass = 0;
			List<string> symbols = new List<string>();
			List<double> occupancies = new List<double>();

			foreach (CMAtom atom in Atoms)
			{
				if (!atom.Visible && !includeHidden)
					continue;

				var site = atom.Site;
				var occs = atom.Occupants;

				if (site != null)
				{
					if (!site.Visible && !includeHidden)
						continue;

					// A site's occupants replace the atom's own, so shared occupancy is read from
					// the site.
					occs = site.Occupants;
				}

				foreach (var occup in occs)
				{
					if (string.IsNullOrEmpty(occup.Symbol))
						continue;

					var occupancy = occup.Occupancy;
					int ind = symbols.IndexOf(occup.Symbol);
					if (ind == -1)
					{
						ind = symbols.Count;
						symbols.Add(occup.Symbol);
						occupancies.Add(occupancy);
					}
					else
					{
						// Insert then RemoveAt replaces the stored total at ind, keeping
						// occupancies aligned with symbols.
						var o = occupancies[ind];
						var s = o + occupancy;
						var newOccup = s;
						occupancies.Insert(ind, newOccup);
						occupancies.RemoveAt(ind + 1);
					}
				}
			}

			// calculate the formula mass
			for (int i = 0; i < symbols.Count; i++)
			{
				var symb = symbols[i];
				var occupancy = occupancies[i];
				var occup = occupancy;

				var elemMassRef = 0.1;
				var elemMass = CMElements.MassForElementSymbol(symb);
				// Any symbol whose mass is below 0.1 makes the whole result 0 rather than a
				// partial mass.
				if (elemMass < elemMassRef)
					return 0;

				sumMass += occup * elemMass;
			}
			return sumMass;
		}

		/// <summary>
		/// Table cells here share a fixed line height with BlockLineHeight stacking, so every line
		/// has the same height whatever the font. Numeric cells get 1 unit of padding each side.
		/// </summary>
		protected TableCell NumericTableCell(Block block, int columnSpan = 1, TextAlignment textAlignment = TextAlignment.Left)
		{
			var cell = new TableCell(block)
			{
				TextAlignment = textAlignment
			};
			cell.LineHeight = 20;
			cell.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
			cell.Padding = new Thickness(1.0, 0, 1.0, 0);
			cell.ColumnSpan = columnSpan;
			return cell;
		}

		/// <summary>
		/// Like NumericTableCell but with 4 units of left padding.
		/// </summary>
		protected TableCell DataTableCell(Block block, int columnSpan = 1, TextAlignment textAlignment = TextAlignment.Left)
		{
			var cell = new TableCell(block)
			{
				TextAlignment = textAlignment
			};
			cell.LineHeight = 20;
			cell.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
			cell.Padding = new Thickness(4.0, 0, 1.0, 0);
			cell.ColumnSpan = columnSpan;
			return cell;
		}

		protected TableCell DataTableCellNoPadding(Block block, int columnSpan = 1, TextAlignment textAlignment = TextAlignment.Left)
		{
			var cell = new TableCell(block)
			{
				TextAlignment = textAlignment
			};
			cell.LineHeight = 20;
			cell.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
			cell.Padding = new Thickness(1, 0, 1.0, 0);
			cell.ColumnSpan = columnSpan;
			return cell;
		}

		/// <summary>
		/// Half-height (10) variant of DataTableCell.
		/// </summary>
		protected TableCell ShortDataTableCell(Block block, int columnSpan = 1, TextAlignment textAlignment = TextAlignment.Left)
		{
			var cell = new TableCell(block)
			{
				TextAlignment = textAlignment
			};
			cell.LineHeight = 10;
			cell.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
			cell.Padding = new Thickness(4.0, 0, 1.0, 0);
			cell.ColumnSpan = columnSpan;
			return cell;
		}

		protected TableCell ShortDataTableCellNoPadding(Block block, int columnSpan = 1, TextAlignment textAlignment = TextAlignment.Left)
		{
			var cell = new TableCell(block)
			{
				TextAlignment = textAlignment
			};
			cell.LineHeight = 10;
			cell.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
			cell.Padding = new Thickness(1, 0, 1.0, 0);
			cell.ColumnSpan = columnSpan;
			return cell;
		}

		/// <summary>
		/// No padding or column span; right-aligned by default for the label column.
		/// </summary>
		protected TableCell LabelTableCell(Block block, TextAlignment textAlignment = TextAlignment.Right)
		{
			var cell = new TableCell(block)
			{
				TextAlignment = textAlignment
			};
			cell.LineHeight = 20;
			cell.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
			return cell;
		}

		protected TableCell AtomLabelTableCell(Block block)
		{
			var cell = new TableCell(block)
			{
				TextAlignment = TextAlignment.Left
			};
			cell.LineHeight = 20;
			cell.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
			return cell;
		}

		/// <summary>
		/// A null inline gives an empty paragraph that still keeps the fixed line height.
		/// </summary>
		protected Paragraph DataParagraph(Inline inline)
		{
			var para = new Paragraph();
			if (inline != null)
				para.Inlines.Add(inline);
			para.LineHeight = 20;
			para.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
			return para;
		}

		protected Paragraph DataParagraph(IEnumerable<Inline> inlines)
		{
			var para = new Paragraph();
			if (inlines != null)
				para.Inlines.AddRange(inlines);
			para.LineHeight = 20;
			para.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
			return para;
		}

		/// <summary>
		/// Like DataParagraph but with side padding and zero margin, removing the default paragraph
		/// margin.
		/// </summary>
		protected Paragraph DataHeaderParagraph(IEnumerable<Inline> inlines)
		{
			var para = new Paragraph();
			if (inlines != null)
				para.Inlines.AddRange(inlines);
			para.LineHeight = 20;
			para.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
			para.Padding = new Thickness(1.0, 0, 1.0, 0);
			para.Margin = new Thickness(0);

			return para;
		}

		/// <summary>
		/// Two-column label/value table in the info font. The single row group added here is the
		/// one CreateNewLabelValue appends to.
		/// </summary>
		protected Table CreateInfoTable()
		{
			var table = new Table()
			{
				FontFamily = InfoFont.Typeface.FontFamily,
				FontSize = InfoFont.Size,
				FontStyle = InfoFont.Typeface.Style,
				FontWeight = InfoFont.Typeface.Weight,
				FontStretch = InfoFont.Typeface.Stretch,
				BorderThickness = new Thickness(0),
			};

			var labelColumn = new TableColumn() { Width = new GridLength(0, GridUnitType.Auto) };
			var valueColumn = new TableColumn();

			table.Columns.Add(labelColumn);
			table.Columns.Add(valueColumn);

			table.RowGroups.Add(new TableRowGroup());

			return table;
		}

		/// <summary>
		/// Appends a bold label cell and a left-aligned value cell to the first row group, so the
		/// table must already contain one, as tables from the Create methods do.
		/// </summary>
		protected void CreateNewLabelValue(Table table, string label, string value, TextAlignment textAlignment = TextAlignment.Right)
		{
			var row = new TableRow();
			table.RowGroups[0].Rows.Add(row);

			row.Cells.Add(LabelTableCell(new Paragraph(new Bold(new Run(label))), textAlignment));
			row.Cells.Add(DataTableCell(DataParagraph(new Run(value)), 1, TextAlignment.Left));
		}

		/// <summary>
		/// First column is fixed at 82 pixels. Each further column takes its pixel width from
		/// columnsWidth when one exists at that index, otherwise the default width.
		/// </summary>
		protected Table CreateInfoAtomTable(int columns, double[] columnsWidth = null)
		{
			var table = new Table()
			{
				FontFamily = SelectionFont.Typeface.FontFamily,
				FontSize = SelectionFont.Size,
				FontStyle = SelectionFont.Typeface.Style,
				FontWeight = SelectionFont.Typeface.Weight,
				FontStretch = SelectionFont.Typeface.Stretch,
				BorderThickness = new Thickness(0),
			};

			var labelColumn = new TableColumn() { Width = new GridLength(82, GridUnitType.Pixel)};

			table.Columns.Add(labelColumn);
			for (int i = 0; i < columns; i++)
			{
				if(columnsWidth != null && i < columnsWidth.Length)
					table.Columns.Add(new TableColumn() { Width = new GridLength(columnsWidth[i], GridUnitType.Pixel) });
				else
					table.Columns.Add(new TableColumn());
			}
			
			table.RowGroups.Add(new TableRowGroup());

			return table;
		}
		/// <summary>
		/// One column per entry in columnsWidth; a zero entry gives a default-width column, and a
		/// null array gives no columns.
		/// </summary>
		protected Table CreateTable(int[] columnsWidth = null )
		{
			var table = new Table()
			{
				FontFamily = InfoFont.Typeface.FontFamily,
				FontSize = InfoFont.Size,
				FontStyle = InfoFont.Typeface.Style,
				FontWeight = InfoFont.Typeface.Weight,
				FontStretch = InfoFont.Typeface.Stretch,
				BorderThickness = new Thickness(0),
			};

			for (int i = 0; i < (columnsWidth?.Length ?? 0); i++)
			{
				if (columnsWidth != null && columnsWidth[i] != 0)
					table.Columns.Add(new TableColumn() { Width = new GridLength(columnsWidth[i], GridUnitType.Pixel) });
				else
					table.Columns.Add(new TableColumn());
			}

			table.RowGroups.Add(new TableRowGroup());

			return table;
		}
	}
}
