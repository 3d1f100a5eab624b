using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using AlreDor.Services;
using AlreDor.Utils;
using CMUtils;
using VelriRia;
using CMUtils.Internal;

namespace AlreDor.Model
{
	public abstract partial class CMStructure : CMIRedBlueStereo, ICloneable
	{
		private CMColor SaveBackColor;
		private const int kMaxNumVoxelsPerAxis = 250;
		private const int kMinNumVoxelsPerAxis = 25;
		
		protected const int kHTMLTableWidth = 700;
		protected const int kHTMLTableBorder = 0;
		protected const string kHTMLTableBorderColor = "#AAAAAA";
		protected const string kHTMLTableCellColor = "#FFFFFF";
		protected const int kHTMLTableCellSpacing = 1;
		protected const int kHTMLTableCellPadding = 3;

		private List<CMAtom> _Atoms;
		private List<CMBond> _Bonds;
		private List<CMPolyhedron> _Polyhedra;
		
		private Rect PlotBounds;
		private List<CMBond> CachedBondsToSearch;
		
		protected const int CMStructureInfoStringMaxWidth = 134;
		protected const int CMFirstColumnWidth = 17;
		
		public const double kWaterVanDerWaalsRadius = 1.41;
		protected const int kMaxInfoPositions = 1000;
		
		private DateTime DateLastRotated;
		private List<CMVector> ProbePoints;
		public const double kSamplingInterval = 0.2;
		private const double kMaxElevation = Math.PI;
		
		// a molecule has no periodicity, so we detect this from the structure type
		public abstract bool IsMolecule {
			get;
		}

		// creates an atom of the given element at an orthogonal point and adds it to the structure
		public abstract CMAtom NewAtomWithSymbol(string symbol, double occupancy, CMVector orthoPoint);

		// all the major components should implement the IRedBlueStereo interface; this means we can optimize them for red-blue stereo by calling a single
		// method on the larger objects, which in turn will call the correct method for the more minor ones eg bonds, atoms
		public void OptimizeForRedBlueStereo(bool useGreyscale)
		{
			// These visibility checks match the ones in RestoreFromRedBlueStereo. If visibility
			// changes between the two calls, some items will not be restored.
			foreach (CMAtom Atom in this.Atoms) {
				if (Atom.Visible) Atom.OptimizeForRedBlueStereo(useGreyscale);
			}

			foreach (CMBond Bond in this.Bonds) {
				if (Bond.HasVisibleAtoms) Bond.OptimizeForRedBlueStereo(useGreyscale);
			}
			
			foreach (CMPolyhedron Polyhedron in this.Polyhedra) {
				if (Polyhedron.Visible) Polyhedron.OptimizeForRedBlueStereo(useGreyscale);
			}
			
			foreach (CMAtomVector AtomVector in this.AtomVectors) {
				if (AtomVector.IsVisible()) AtomVector.OptimizeForRedBlueStereo(useGreyscale);
			}

			foreach (CMVolumetricDataset VD in this.Datasets) {
				if (VD.Visible) VD.OptimizeForRedBlueStereo(useGreyscale);
			}
		}
		
		// ... and restore to full colour afterwards
		public void RestoreFromRedBlueStereo()
		{
			foreach (CMAtom a in this.Atoms) {
				if (a.Visible) a.RestoreFromRedBlueStereo();
			}

			foreach (CMBond b in this.Bonds) {
				if (b.HasVisibleAtoms) b.RestoreFromRedBlueStereo();
			}
			
			foreach (CMPolyhedron p in this.Polyhedra) {
				if (p.Visible) p.RestoreFromRedBlueStereo();
			}

			foreach (CMAtomVector av in this.AtomVectors) {
				if (av.IsVisible()) av.RestoreFromRedBlueStereo();
			}
			
			foreach (CMVolumetricDataset VD in this.Datasets) {
				if (VD.Visible) VD.RestoreFromRedBlueStereo();
			}
		}

		/// <summary>
		/// Voxels along each cell axis for a sampling interval in Angstroms: the axis length over the
		/// interval, rounded up, and kept between kMinNumVoxelsPerAxis and the smaller of the given
		/// limit and kMaxNumVoxelsPerAxis.
		/// </summary>
		protected CMIntVector CalculateNumVoxels(CMVector samplingInterval, int maxNumVoxelsPerAxis)
		{
			int upper = Math.Min(maxNumVoxelsPerAxis, kMaxNumVoxelsPerAxis);
			double[] lengths = { A, B, C };
			CMIntVector numVoxels = new CMIntVector();
			for (int i = 0; i < 3; i++) {
				int n = (int)Math.Ceiling(lengths[i] / samplingInterval[i]);
				numVoxels[i] = Math.Max(kMinNumVoxelsPerAxis, Math.Min(upper, n));
			}
			return numVoxels;
		}

		/// <summary>
		/// Samples the fractional range min..max every samplingIntervalAngstroms. A voxel holds 1
		/// inside the solvent-excluded envelope of the atom centres (the space that a probe sphere of
		/// probeRadius cannot reach; with no probe, the atom spheres themselves) and 0 outside, or
		/// the reverse when free space is shown. A range of one whole cell is treated as periodic.
		/// Returns null when cancelled.
		/// </summary>
		private CMVolumetricDataset Dataset(bool showFilledSpace, double probeRadius, double samplingIntervalAngstroms, CMVector min, CMVector max,
		                                    CMAtomCentre[] centres, CMIProgressManager progressManager)
		{
			double[] lengths = { A, B, C };
			CMIntVector numVoxels = new CMIntVector();
			for (int i = 0; i < 3; i++) {
				int n = (int)Math.Ceiling((max[i] - min[i]) * lengths[i] / samplingIntervalAngstroms);
				numVoxels[i] = Math.Max(2, Math.Min(kMaxNumVoxelsPerAxis, n));
			}
			int total = numVoxels.X * numVoxels.Y * numVoxels.Z;
			CMMatrix oriMat = OriMat;
			// centres left unset (unselected atoms) have no coordinates and are skipped
			CMAtomCentre[] atomCentres = centres.Where(c => c.orthoCoordinates != null).ToArray();

			bool[] insideAtom = new bool[total];
			bool[] probeFits = new bool[total];
			ParallelLoopResult scan = Parallel.For(0, total, (iVoxel, loopState) => {
				if (progressManager != null && progressManager.IsCancel()) {
					progressManager.Cancel();
					loopState.Stop();
					return;
				}
				CMVector ortho = CMMatrixMath.MultiplyVector(oriMat, CMVolumetricDataset.PointForVoxelNumber(iVoxel, numVoxels, min, max));
				double nearest = double.MaxValue;
				foreach (CMAtomCentre centre in atomCentres) {
					double d = CMVectorMath.VectorDistance(ortho, centre.orthoCoordinates) - centre.radius;
					if (d < nearest) nearest = d;
				}
				insideAtom[iVoxel] = nearest < 0.0;
				probeFits[iVoxel] = nearest >= probeRadius;
			});
			if (!scan.IsCompleted) return null;

			bool[] filled = insideAtom;
			if (probeRadius > 0.0) {
				// every voxel within probeRadius of a place where the probe fits is reachable by it
				bool periodic = CMVectorMath.AreEqual(min, CMVectorMath.ZeroVector()) && CMVectorMath.AreEqual(max, CMVectorMath.UnitVector());
				CMVector factors = RangeExtensionFactors();
				int[] reach = new int[3];
				double[] step = new double[3];
				for (int i = 0; i < 3; i++) {
					step[i] = (max[i] - min[i]) / numVoxels[i];
					reach[i] = (int)Math.Ceiling(probeRadius * factors[i] / (lengths[i] * step[i]));
				}
				List<CMIntVector> offsets = new List<CMIntVector>();
				for (int di = -reach[0]; di <= reach[0]; di++)
					for (int dj = -reach[1]; dj <= reach[1]; dj++)
						for (int dk = -reach[2]; dk <= reach[2]; dk++) {
							CMVector delta = CMMatrixMath.MultiplyVector(oriMat, new CMVector(di * step[0], dj * step[1], dk * step[2]));
							if (CMVectorMath.VectorDistance(delta, CMVectorMath.ZeroVector()) <= probeRadius) offsets.Add(new CMIntVector(di, dj, dk));
						}
				bool[] reachable = new bool[total];
				Parallel.For(0, total, iVoxel => {
					if (!probeFits[iVoxel]) return;
					CMIntVector at = CMVolumetricDataset.IndicesForVoxelNumber(iVoxel, numVoxels);
					foreach (CMIntVector offset in offsets) {
						int[] index = { at.X + offset.X, at.Y + offset.Y, at.Z + offset.Z };
						bool outside = false;
						for (int i = 0; i < 3; i++) {
							if (periodic) index[i] = ((index[i] % numVoxels[i]) + numVoxels[i]) % numVoxels[i];
							else if (index[i] < 0 || index[i] >= numVoxels[i]) outside = true;
						}
						if (!outside) reachable[(index[0] * numVoxels.Y + index[1]) * numVoxels.Z + index[2]] = true;
					}
				});
				filled = reachable.Select(r => !r).ToArray();
			}

			double[] values = new double[total];
			for (int i = 0; i < total; i++) {
				values[i] = filled[i] == showFilledSpace ? 1.0 : 0.0;
			}
			CMVolumetricDataset vd = new CMVolumetricDataset(values, numVoxels, new CMRange(0.0, 1.0));
			vd.InputPlotRangeMin = min;
			vd.InputPlotRangeMax = max;
			return vd;
		}

		/// <summary>
		/// Based on atom locations, creates a volumetric dataset representing either free space or the van der Waals envelope of all visible
		/// (or selected) atoms, and adds it to the datasets of this structure.
		/// </summary>
		public void VisualizeFilledSpace(bool showFilledSpace, double probeRadius, bool selectedAtomsOnly, bool treatHiddenAtomsAsVoids, double samplingIntervalAngstroms, bool useVanDerWaalsRadii, bool makePeriodic, CMIProgressManager progressManager)
		{
			CMVolumetricDataset vd = null;
			if (makePeriodic) {
				vd = this.VisualizePeriodicSurface(showFilledSpace, probeRadius, treatHiddenAtomsAsVoids, samplingIntervalAngstroms, useVanDerWaalsRadii, progressManager);
			} else {
				vd = this.VisualizeAperiodicSurface(showFilledSpace, probeRadius, selectedAtomsOnly, samplingIntervalAngstroms, useVanDerWaalsRadii, progressManager);
			}
			if (vd != null) {
				// get a decent title
				string newTitle = string.Empty;
				if (useVanDerWaalsRadii) {
					if (probeRadius > 0) newTitle = String.Format(CultureInfo.InvariantCulture, "{0:F1} Å Solvent-Excluded Surface", probeRadius); else newTitle = "Van-der-Waals Surface";
				} else {
					newTitle = "Space-Filling Surface";
				}
				int cnt = 0;
				foreach (CMVolumetricDataset d in this.Datasets) {
					if (d.Title.StartsWith(newTitle)) cnt++;
				}
				// The title is numbered by how many existing dataset titles start with it. For
				// example, with two earlier ones, the new title is "Van-der-Waals Surface2".
				if (cnt > 0) newTitle += String.Format("{0}", cnt);
				
				vd.Title = newTitle;
				this.Datasets.Add(vd);
			}
		}

		/// <summary>
		/// Creates a volumetric dataset representing either free space or the van der Waals envelope of all visible atoms in an aperiodic arrangement (i.e.
		/// a molecule, or zalsator "Space" mode).
		/// </summary>
		public CMVolumetricDataset VisualizeAperiodicSurface(bool showFilledSpace, double probeRadius, bool selectedAtomsOnly, double samplingIntervalAngstroms, bool useVanDerWaalsRadii, CMIProgressManager progressManager)
		{
			if (progressManager != null) progressManager.ShowMessage("Generating solvent-excluded surface...");
			Dictionary<string, double> dict = null;
			if (useVanDerWaalsRadii) dict = RadiiForSymbols();

			List<CMAtom> activeAtoms = this.VisibleAtoms.ToList();
			int numIncludedAtoms = activeAtoms.Count;
			// With no visible atoms there is nothing to enclose, so no dataset is produced.
			if (numIncludedAtoms < 1) return null;

			CMAtomCentre[] centres = new CMAtomCentre[numIncludedAtoms];
			CMVector min = new CMVector(Double.MaxValue, Double.MaxValue, Double.MaxValue);
			CMVector max = new CMVector(Double.MinValue, Double.MinValue, Double.MinValue);
			CMVector xyzRange = new CMVector(this.A, this.B, this.C);
			int i = 0;
			// The box is padded by four sampling intervals, e.g. 0.2 Å gives 0.8 Å, with a floor
			// of 0.25 Å so that very fine sampling still leaves a margin around the atoms.
			double expansionFactor = 4 * samplingIntervalAngstroms; // +-samplingIntervalAngstroms to get correct range, then an additional +-samplingIntervalAngstroms to get bonding at surface
			if (expansionFactor < 0.25) expansionFactor = 0.25;
			CMVector xyzExpansionFactors = this.RangeExtensionFactors();

			// construct an array of atom locations in fractional coordinates; while doing this, we also calculate the range that will include all the atoms (taking
			// into account the probe radius as well)...
			foreach (CMAtom a in activeAtoms) {
				if (selectedAtomsOnly && !a.Selected) continue;

				CMAtomCentre centre;
				CMVector fracCoords = a.FracCoordinates;
				double radius;
				if (useVanDerWaalsRadii) {
					string symbol = a.PrincipalElementSymbol();
					if (!dict.TryGetValue(symbol, out radius)) {
						Logger.Instance.WarnFormat("failed to find radius for atom {0}", a.LabelForAtomOrSite());
						radius = 1.0;
					}
				} else {
					radius = a.Radius;
				}
				centre.fracCoordinates = fracCoords;
				centre.orthoCoordinates = a.OrthoCoordinates;
				centre.radius = radius;
				double radiusForPlot = radius + probeRadius + expansionFactor;
				for (int j = 0; j < 3; j++) {
					// This converts the padded radius in Å into a fractional offset on axis j,
					// scaled by the structure's range extension factor. For example, 2.5 Å on a 10
					// Å axis with factor 1 gives 0.25.
					double delta = xyzExpansionFactors[j] * radiusForPlot / xyzRange[j];
					if (fracCoords[j] - delta < min[j]) min[j] = fracCoords[j] - delta;
					if (fracCoords[j] + delta > max[j]) max[j] = fracCoords[j] + delta;
				}
				centres[i] = centre;
				i++;
			}
			if (i == 0) return null;

			CMVolumetricDataset vd = this.Dataset(showFilledSpace, probeRadius, samplingIntervalAngstroms, min, max, centres, progressManager);
			if (vd != null) {
				// The voxel grid copies the input grid one-to-one, with every voxel visible and
				// unselected.
				int count = vd.NumInputData.X * vd.NumInputData.Y * vd.NumInputData.Z;
				CMVoxelRec[] voxels = new CMVoxelRec[count];
				double[] inputData = vd.InputData;
				for (int j = 0; j < count; j++) {
					voxels[j].Value = (float)inputData[j];
					voxels[j].Selected = false;
					voxels[j].Visible = true;
				}

				vd.Voxels = voxels;
				vd.NumVoxels = vd.NumInputData;
				// Voxels hold values between 0 and 1, and the surface is drawn where the value is
				// at least 0.5.
				vd.Threshold = new CMRange(0.5, 1);
				vd.CreateGraphicsSurface();

				if (progressManager != null) progressManager.ShowMessage("Plotting results...");
			}
			return vd;
		}
		
		/// <summary>
		/// Private implementation of VisualizeFilledSpace; generates a volumetric dataset containing free space or space occupied by atoms, either using
		/// visible atoms only (hidden atoms treated as voids) or all atoms in the zeroth cell, and tiles it across the plot range.
		/// </summary>
		private CMVolumetricDataset VisualizePeriodicSurface(bool showFilledSpace, double probeRadius, bool treatHiddenAtomsAsVoids, double samplingIntervalAngstroms, bool useVanDerWaalsRadii, CMIProgressManager progressManager)
		{
			if (progressManager != null) progressManager.ShowMessage("Generating solvent-excluded surface...");
			
			// molecules have no periodic surface
			if (this.IsMolecule) return null;
			
			Dictionary<string, double> dict = null;
			if (useVanDerWaalsRadii) dict = RadiiForSymbols();
			
			List<CMAtom> activeAtomsInMatrixCell = null;
			if (treatHiddenAtomsAsVoids) {
				activeAtomsInMatrixCell = VisibleCellAtoms();
			} else {
				activeAtomsInMatrixCell = GetAtomsInZerothCell();
			}
			// An empty list is only logged and still goes through the dataset generation below.
			if (activeAtomsInMatrixCell.Count == 0) {
				Logger.Instance.Warn("VisualizePeriodicSurface: All atoms hidden!");
			}
			
			/* scan 3x3x3 matrix of cells around atoms in zeroth cell, creating a list of available atoms; do this by creating a cube-shaped origin for the search
			slightly larger than the unit cell in the x, y and z directions (this allows for eg atoms slightly beyond the centre and in the "twelfth" cell that
			contribute to bonding / space-filling), but ignore any parts not required by the search (i.e. atoms) so this is quite an efficient calculation */
			double maxAtomRadius = 0;
			foreach (CMSite i in this.Sites) {
				double r;
				if (useVanDerWaalsRadii) {
					if (!dict.TryGetValue(i.PrincipalElementSymbol(), out r)) {
						Logger.Instance.WarnFormat("failed to find radius for site {0}", i.Label);
						r = 1.0;
					}
				} else {
					r = i.Radius;
				}
				if (r > maxAtomRadius) maxAtomRadius = r;
			}
			maxAtomRadius += probeRadius;
			
			// the following fracs define the boundaries of the search
			CMVector bounds1 = new CMVector();
			// The search box is the unit cell widened on each side by the largest radius plus the
			// probe, in fractional units. For example, 2.5 Å on a 10 Å axis gives -0.25 to 1.25.
			bounds1.X -= maxAtomRadius / A;
			bounds1.Y -= maxAtomRadius / B;
			bounds1.Z -= maxAtomRadius / C;
			CMVector bounds2 = new CMVector(1, 1, 1);
			bounds2.X += maxAtomRadius / A;
			bounds2.Y += maxAtomRadius / B;
			bounds2.Z += maxAtomRadius / C;
			List<CMAtom> atomsToConsider = new List<CMAtom>();
			CMMatrix mat = this.OriMat;
			foreach (CMAtom a in activeAtomsInMatrixCell) {
				// All 27 lattice translations of each atom are tried. Only images falling inside
				// the widened box are kept, so neighbours across cell faces still shape the
				// surface.
				for (int iShift = -1; iShift < 2; iShift++) {
					for (int jShift = -1; jShift < 2; jShift++) {
						for (int kShift = -1; kShift < 2; kShift++) {
							CMVector fracCoords = a.FracCoordinates.Clone();
							fracCoords.X += iShift;
							fracCoords.Y += jShift;
							fracCoords.Z += kShift;
							if (fracCoords.X < bounds1.X || fracCoords.Y < bounds1.Y || fracCoords.Z < bounds1.Z) continue;
							if (fracCoords.X > bounds2.X || fracCoords.Y > bounds2.Y || fracCoords.Z > bounds2.Z) continue;

							// The clone carries the shifted coordinates, so the structure's own
							// atoms are not moved.
							CMAtom atomCopy = (CMAtom)a.Clone();
							atomCopy.FracCoordinates = fracCoords;
							atomCopy.OrthoCoordinates = CMMatrixMath.MultiplyVector(mat, fracCoords);
							atomsToConsider.Add(atomCopy);
						}
					}
				}
			}
			
			// create a list of structs from this list that represent atom centres with radii
			CMAtomCentre[] centres = new CMAtomCentre[atomsToConsider.Count];
			int count = 0;
			foreach (CMAtom a in atomsToConsider) {
				CMVector fracCoords = a.FracCoordinates.Clone();
				CMAtomCentre centre;
				centre.fracCoordinates = fracCoords;
				// Cartesian coordinates are recomputed from the shifted fractional coordinates
				// using the orientation matrix, so every lattice image has matching positions.
				centre.orthoCoordinates = CMMatrixMath.MultiplyVector(mat, fracCoords);
				if (useVanDerWaalsRadii) {
					double radius;
					if (!dict.TryGetValue(a.Site.PrincipalElementSymbol(), out radius)) {
						Logger.Instance.WarnFormat("failed to find radius for site {0}", a.Site.Label);
						radius = 1;
					}
					centre.radius = radius;
				} else {
					centre.radius = a.Radius;
				}
				centres[count] = centre;
				count++;
			}

			// The dataset covers exactly one cell, from fractional 0 to 1, and is then repeated
			// across the plot range.
			CMVector min = CMVectorMath.ZeroVector();
			CMVector max = CMVectorMath.UnitVector();
			CMVolumetricDataset vd = this.Dataset(showFilledSpace, probeRadius, samplingIntervalAngstroms, min, max, centres, progressManager);
			if (vd != null) {
				if (progressManager != null) progressManager.ShowMessage("Tiling voxels across plot range...");
				// The single-cell result is repeated over RangeMin to RangeMax, so the plot range
				// must already be set.
				vd.CreateVoxelsInRange(RangeMin, RangeMax);

				if (progressManager != null) progressManager.ShowMessage("Plotting results...");
			}
			
			return vd;
		}
		
		// calculates the volume occupied by selected atoms in Ang (and the corresponding surface area), taking into account overlaps etc
		public void CalculateVolumeOfSelectedAtoms(bool useVanDerWaalsRadii, CMIProgressManager progressManager = null)
		{
			List<CMAtom> thisAtom = this.SelectedAtoms.ToList();
			if (thisAtom.Count == 0) return;
			
			double totalSurfaceArea = 0;
			double uncorrectedVolume = 0;
			double correctedVolume = 0;
			double correctedSurfaceArea = 0;
			Dictionary<string, double> dict = null;
			if (useVanDerWaalsRadii) dict = RadiiForSymbols();
			
			// loop over each atom to get a list of atoms with which it overlaps; this method does not do a periodic calculation at present (unlike space+VdW surfaces)
			foreach (CMAtom t in thisAtom) {
				List<CMAtom> overlapsWithAtoms = this.PrimaryBondedNeighbours(t);
				// A selected atom with no bonded neighbours is counted as a full sphere.
				if (overlapsWithAtoms == null || overlapsWithAtoms.Count == 0) {
					overlapsWithAtoms = new List<CMAtom>();
				}

				double r0 = RadiusForAtom(t, dict);
				double v0 = 4.0 / 3.0 * Math.PI * Math.Pow(r0, 3);
				uncorrectedVolume += v0;
				double a0 = 4 * Math.PI * r0 * r0;
				totalSurfaceArea += a0;
				
				// evaluate volume lost / gained by each overlap
				foreach (CMAtom b in overlapsWithAtoms) {
					// Hidden neighbours do not cut caps, so the result depends on the current
					// visibility and not only on the selection.
					if (!b.Visible) continue;
					double d = CMVectorMath.VectorDistance(t.OrthoCoordinates, b.OrthoCoordinates);
					double r1 = RadiusForAtom(b, dict);
					// detect simple overlaps (hard case... we take it to mean that the cap left revealed by the overlap is included in the result, but the cap below it is not)
					if (d > r0 + r1) continue;
					// A neighbour lying entirely inside this sphere takes nothing from it, so no
					// cap is subtracted.
					if (d < r0 && d + r1 <= r0) {
						// wholly enclosed
						continue;
					}
					// This atom lies inside the neighbour, so it contributes zero volume and area.
					// The remaining neighbours are skipped because nothing is left to subtract
					// from.
					if (d < r1 && d + r0 <= r1) {
						// enclosed by the neighbour (not counted in correctedVolume or correctedSurfaceArea)
						v0 = 0;
						a0 = 0;
						break;
					}
					// The law of cosines gives the angle at this atom's centre between the line to
					// the neighbour and the intersection circle. The cap height is r0(1 - cosθ).
					// For example, with r0 = r1 = 1.5 and d = 2: cosθ = 0.667, height 0.5, cap
					// volume π·0.25·4/3 ≈ 1.05 Å³, cap area 2π·1.5·0.5 ≈ 4.71 Å².
					double cosTheta = -1 * (r1 * r1 - d * d - r0 * r0) / 2 / d / r0;
					double length = r0 * (1 - cosTheta);
					double expectedVolume = Math.PI * length * length * (3 * r0 - length) / 3; // https://en.wikipedia.org/wiki/Spherical_cap#Spherical_cap_volume
					v0 -= expectedVolume;
					double capArea = 2 * Math.PI * r0 * length;
					a0 -= capArea;
				}
				
				correctedVolume += v0;
				correctedSurfaceArea += a0;
			}

			string which;
			if (useVanDerWaalsRadii) which = "Van-der-Waals"; else which = "Space-Filling";
			
			WindowLogger.Instance.Info(Environment.NewLine);
			WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture, "Volume calculation for {0} selected atoms in \" {1}\" using {2} radii:-", thisAtom.Count, this.Name, which);
			WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture, "   Enclosed volume: {0:F2} Å³ (c.f., {1:F2} Å³ for isolated spheres; {2:F2} Å³ ({3:F2}%) lost through overlaps)", correctedVolume, uncorrectedVolume, uncorrectedVolume - correctedVolume, 100 * (uncorrectedVolume - correctedVolume) / uncorrectedVolume);
			WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture, "      Surface area: {0:F2} Å² (c.f., {1:F2} Å² for isolated spheres)", correctedSurfaceArea, totalSurfaceArea);
		}

		private double RadiusForAtom(CMAtom atom, Dictionary<string, double> dict)
		{
			double r;
			if (dict != null) {
				string symbol = atom.PrincipalElementSymbol();
				if (!dict.TryGetValue(symbol, out r)) {
					Logger.Instance.WarnFormat("failed to find radius for atom {0}", atom.LabelForAtomOrSite());
					r = 1.0;
				}
			} else {
				r = atom.Radius;
			}
			return r;
		}
		
		// return a dictionary containing the van der Waals radii for every known element symbol
		private Dictionary<string, double> RadiiForSymbols()
		{
			Dictionary<string, double> dict = new Dictionary<string, double>();
			string[] allSymbols = ArrayOfElementSymbols();
			foreach (string symbol in allSymbols) {
				// Every known symbol gets an entry, so lookups fail only for symbols outside
				// ArrayOfElementSymbols. Those fall back to 1 Å.
				double r = CMElements.VanDerWaalsRadiusForElement(symbol);
				dict.Add(symbol, r);
			}

			return dict;
		}
		
		// calculates the maximum-sized surface that we're likely to need to plot in the worst case; this will be the maximum plot
		// range (all atoms visible), using van der Waals radii (i.e. the largest), and no probe radius applied. Result is in Å units.
		private double MaxSurfaceDimensionWithVanDerWaalsRadii(bool useVanDerWaalsRadii)
		{
			Dictionary<string, double> dict = null;
			if (useVanDerWaalsRadii) dict = RadiiForSymbols();
			
			// loop over all visible atoms; find the one furthest from the centre of gravity, and what its
			// radius is.
			List<CMAtom> visibleAtoms = this.VisibleAtoms.ToList();
			CMVector centre = this.CentreOfGravity();
			double maxLength = 0;
			foreach (CMAtom p in visibleAtoms) {
				CMVector ortho = p.OrthoCoordinates;
				double r;
				if (useVanDerWaalsRadii) {
					string symbol = p.PrincipalElementSymbol();
					double vanDerWaals = 0;
					if (dict.TryGetValue(symbol, out vanDerWaals)) r = vanDerWaals; else {
						Logger.Instance.WarnFormat("failed to find radius for atom {0}", p.LabelForAtomOrSite());
						r = 1;
					}
				} else {
					r = p.Radius;
				}
				// This measures the far edge of the atom from the centre of gravity, not just its
				// centre.
				r += CMVectorMath.VectorDistance(ortho, centre);
				if (r > maxLength) maxLength = r;
			}
			
			// convert to diameter as this is what we will usually need
			return 2 * maxLength;
		}
		
		public String FormulaStringForDisplayedAtomsIncludingHidden(bool includeHidden)
		{
			List<CMAtom> atoms = new List<CMAtom>();
			foreach (CMAtom a in this.Atoms) {
				// An atom is left out when either it or its site is hidden, unless hidden atoms
				// are requested. Atoms without a site depend only on their own visibility.
				if (!a.Visible && !includeHidden) continue;
				CMSite site = a.Site;
				if (site != null) {
					if (!site.Visible && !includeHidden) continue;
				}
				atoms.Add(a);
			}
			return FormulaStringForAtoms(atoms, false);
		}
		
		// each occupant of each atom counts by its occupancy; relative amounts are reduced by their common divisor
		public static Dictionary<string, double> FormulaDictionaryForAtoms(List<CMAtom> theAtoms, bool useRelativeAmounts)
		{
			Dictionary<string, double> dict = new Dictionary<string, double>();
			foreach (CMAtom atom in theAtoms) {
				foreach (CMSiteOccupant occupant in atom.OccupantsForAtomOrSite()) {
					dict.TryGetValue(occupant.Symbol, out double amount);
					dict[occupant.Symbol] = amount + occupant.Occupancy;
				}
			}
			if (useRelativeAmounts) OptimizeFormulaDictionary(dict);
			return dict;
		}

		public static String FormulaStringForAtoms(List<CMAtom> theAtoms, bool useRelativeAmounts)
		{
			Dictionary<string, double> dict = FormulaDictionaryForAtoms(theAtoms, useRelativeAmounts);
			return FormulaStringWithDictionary(dict, useRelativeAmounts);
		}

		public static String FormulaStringWithDictionary(Dictionary<string, double> formulaDict)
		{
			return FormulaStringWithDictionary(formulaDict, false);
		}
		
		public static String FormulaStringWithDictionary(Dictionary<string, double> formulaDict, bool useRelativeAmounts)
		{
			// special case: for formulae with abitrary amounts, if there is only one element in the dictionary never show the numerical value
			// as it's not meaningful and just confuses people... eg Goethite FeOOH
			if (useRelativeAmounts && formulaDict.Keys.Count == 1) {
				return formulaDict.Keys.First();
			} else {
				string outputString = String.Empty;
				List<string> sorted = SortedElementsForFormulaDictionary(formulaDict);
				foreach (string symbol in sorted) {
					double howMuch = formulaDict[symbol];
					string toWrite = null;
					// "OH" and "Wa" are pseudo-symbols for groups, and they are written in
					// parentheses as hydroxide and water.
					if (symbol == "OH") {
						toWrite = "(OH)";
					} else if (symbol == "Wa") {
						toWrite = "(H2O)";
					} else {
						toWrite = symbol;
					}
					outputString += toWrite;
					outputString += StringForChemicalFormulaAmount(howMuch);
				}
				return outputString;
			}
		}

		// from a dictionary (typically the formula of a crystal), divide all proportions by their greatest common divisor (e.g. 2:4 becomes 1:2)
		protected static void OptimizeFormulaDictionary(Dictionary<string, double> formulaDict)
		{
			// This is the number of pairwise GCD steps. A dictionary with zero or one entry is
			// left unchanged.
			int numElements = formulaDict.Count - 1;
			if (numElements < 1) return;
			
			// get a list of the elements and proportions present in the dictionary
			List<string> elements = formulaDict.OrderBy(f => f.Value).Select(f => f.Key).ToList();
			List<double> proportions = new List<double>();
			foreach (string element in elements) {
				proportions.Add(formulaDict[element]);
			}

			double gcd = proportions.First();
			// stop as soon as the common divisor has dropped to unity
			for (int i = 0; i < numElements; i++) {
				double thisProportion = proportions[i + 1];
				double x = CMMath.DGreatestCommonDivisor(gcd, thisProportion);
				gcd = x;
				// Once the divisor reaches 1 or less, no further entry can raise it again, so the
				// loop stops. For example, 2:4:6 → gcd 2 → 1:2:3, while 2:3 stops at 1 and is
				// unchanged.
				if (gcd <= 1) break;
			}
			
			if (gcd > 1) {
				// all GCDs except unity get written back to the dictionary
				for (int i = 0; i < formulaDict.Count; i++) {
					string key = elements[i];
					double value = proportions[i] / gcd;
					formulaDict[key] = value;
				}
			}
		}
		
		// sorts out the preferred way to write a formula (C first, then H, etc)
		protected static List<string> SortedElementsForFormulaDictionary(Dictionary<string, double> mDict)
		{
			// order: keys of form dict. organic formulae (carbon with hydrogen or nitrogen) put carbon first and hydrogen second; otherwise the
			// elements are sorted alphabetically, with aluminosilicates, then carbon, then anions moved to the end.
			var keys = mDict.Keys;
			bool hasCarbon = keys.Contains("C");
			bool hasHydrogen = keys.Contains("H");
			bool hasNitrogen = keys.Contains("N");
			List<string> sorted = keys.ToList();
			// The case-insensitive culture sort gives the alphabetical base order that the moves
			// below adjust.
			sorted.Sort(StringComparer.CurrentCultureIgnoreCase);
			// For organic formulae, C goes first and H second, e.g. {H,O,C} → C H O. Nitrogen
			// alone triggers only the carbon move.
			if (hasCarbon && (hasHydrogen || hasNitrogen)) {
				// insert carbon at the beginning, and move hydrogen to second place
				sorted.Remove("C");
				sorted.Insert(0, "C");
				if (hasHydrogen) {
					sorted.Remove("H");
					sorted.Insert(1, "H");
				}
			} else {
				// move aluminosilicates to the end of the list; this will usually cause O to come last, apart from if there isn't enough Si and Al for the O
				// to instead combine with other elements (this is pretty platonic)
				foreach (string element in aluminosilicate) {
					if (sorted.Contains(element)) {
						sorted.Remove(element);
						sorted.Add(element);
					}
				}
				// if we have carbon that neither chemistry nor alphabetical sorting will have considered, put it at the end too
				if (hasCarbon) {
					sorted.Remove("C");
					sorted.Add("C");
				}
				foreach (string element in anions) {
					if (sorted.Contains(element)) {
						sorted.Remove(element);
						sorted.Add(element);
					}
				}
			}
			return sorted;
		}

		// convenience method used by FormulaStringWithDictionary directly above
		protected static string StringForChemicalFormulaAmount(double x)
		{
			string digit = String.Empty;
			string howMuchA = String.Empty;
			// This is the fractional part scaled to thousandths and rounded, e.g. 2.5 → "500" and
			// 1.25 → "250". Its three digits pick how many decimals to print.
			howMuchA = string.Format(CultureInfo.InvariantCulture, "{0:F0}", 1000 * (x - Math.Floor(x)));
			int myHowMutchA = Convert.ToInt32(howMuchA);
			int thousandth = myHowMutchA / 100;
			myHowMutchA %= 100;
			int hundreth = myHowMutchA / 10;
			myHowMutchA %= 10;
			int tenth = myHowMutchA;
			// The tests run from the last digit to the first, so the finest non-zero digit decides
			// the precision. For example, 1.25 → "1.25 " and 2.5 → "2.5 ". Every result ends in a
			// space, which separates it from the next symbol.
			if (tenth > 0) {
				digit = String.Format(CultureInfo.InvariantCulture, "{0:F3} ", x);
			} else if (hundreth > 0) {
				digit = String.Format(CultureInfo.InvariantCulture, "{0:F2} ", x);
			} else if (thousandth > 0) {
				digit = String.Format(CultureInfo.InvariantCulture, "{0:F1} ", x);
			} else {
				// Whole amounts above 1 are printed as integers, e.g. 3 → "3 ". An amount of
				// exactly 1, or a whole amount below 1, prints as just the separator space.
				if (x > 1) {
					// won't pick up things like 1.87
					digit = String.Format(CultureInfo.InvariantCulture, "{0:F0} ", x);
				} else {
					digit = " "; // no point showing the 0 or 1... in fact, since the majority of the time we will have an amount of one, we use a space since this is the most probable return value.
				}
			}

			return digit;
		}

		// measures the formula string and returns it as a single Run
		protected IEnumerable<Inline> SplitFormulaString(string inputText, CMFont font, double maxWidth)
		{
			var size = font.MeasureString(inputText);
			return new List<Inline> { new Run(inputText) };
		}
		
		// given a string containing zero or more elements, as well as conventional chemical formula amounts, return a collection containing only the elements; also, strip out
		// anything that is neither an alphabetical character or a space (i.e. localized units that aren't part of the formula per se)
		public static List<String> ArrayOfElementsWithSpaceDelimitedFormulaString(string formulaString)
		{
			if (String.IsNullOrEmpty(formulaString)) return null;
			
			List<string> returnArray = new List<string>();
			// Each space-separated token contributes one element made of its letters only, so
			// digits and other characters are dropped. Repeated elements are kept once, in order
			// of first appearance.
			string[] space = formulaString.Split(' ');
			foreach (string s in space) {
				string s0 = s.ToUTF8(true);
				long len = s0.Length;
				string elementName = String.Empty;
				for (int i = 0; i < len; i++) {
					char c = s0[i];
					if (c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z') {
						elementName += c;
					}
				}
				if (elementName.Length > 0) {
					string fromUtf8 = elementName.FromUTF8();
					bool ok = true;
					foreach (string element in returnArray) {
						if (element.Equals(fromUtf8)) {
							ok = false;
							break;
						}
					}
					if (ok) {
						returnArray.Add(fromUtf8);
					}
				}
			}
			return returnArray;
		}
		
		// extracts the distinct, known element symbols from a formula string without spaces (strings with spaces are handled above)
		public static List<String> ArrayOfElementsWithArbitraryFormulaString(string formulaString)
		{
			if (String.IsNullOrEmpty(formulaString)) return null;
			
			// Formulae that contain spaces are handled token by token.
			if (formulaString.Contains(" ")) {
				return ArrayOfElementsWithSpaceDelimitedFormulaString(formulaString);
			}
			
			string s0 = formulaString.ToUTF8(true);
			List<string> returnArray = new List<string>();
			string bareString = String.Empty;
			int i = 0;
			char c;
			while (i < s0.Length) {
				c = s0[i++];
				if (c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z') {
					bareString += c.ToString();
				}
			}
			
			int len = bareString.Length;
			if (len == 0) {
				return null;
			} else if (bareString[0] >= 'a' && bareString[0] <= 'z') {
				return ArrayOfElementsWithSpaceDelimitedFormulaString(formulaString);
			}
			
			IList<string> elements = CMElements.AllowedElementSymbols();
			List<string> oneOrTwo = new List<string>();
			string curString = String.Empty;
			i = 0;
			while (i < len) {
				c = bareString[i++];
				// An element is one capital plus an optional lower-case letter. When the next
				// character is not lower case, the index is stepped back so that character is read
				// again on the next pass.
				if (c >= 'A' && c <= 'Z') {
					curString += c.ToString();
					if (bareString.Length > i) {
						char cc = bareString[i++];
						if (cc >= 'a' && cc <= 'z') {
							curString += cc.ToString();
						} else {
							i--;
						}
					}
				} else continue;
				string fromUtf8 = curString.FromUTF8();
				// Only symbols found in the allowed list are kept, so unknown capital pairs are
				// silently dropped.
				foreach (string a1 in elements) {
					if (a1.Equals(fromUtf8)) {
						oneOrTwo.Add(fromUtf8);
						break;
					}
				}
				curString = String.Empty;
			}
			
			foreach (string p in oneOrTwo) {
				if (p.Length == 0) continue;
				bool shouldAdd = true;
				foreach (string q in returnArray) {
					if (q.Equals(p)) {
						shouldAdd = false;
						break;
					}
				}
				if (shouldAdd) {
					returnArray.Add(p);
				}
			}
			return returnArray;
		}
		
		public static void AddElement(string symbol, double curProportion, ref Dictionary<string,double> dict)
		{
			double h;
			if (dict.TryGetValue(symbol, out h)) {
				// Repeated symbols accumulate, e.g. "O 1 O 2" gives O 3.
				dict[symbol] = curProportion + h;
			} else {
				dict.Add(symbol, curProportion);
			}
		}

		public static Dictionary<string, double> DictionaryWithSpaceDelimitedFormulaString(string formulaString)
		{
			if (String.IsNullOrEmpty(formulaString)) return null;
			
			var dict = new Dictionary<string, double>();
			// Removing empty entries means double spaces produce no empty tokens.
			string[] space = formulaString.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
			string pending = null;
			foreach (string s in space)
			{
				string s0 = s.ToUTF8(true);
				string elementName = string.Empty;
				int j = 0;
				char firstCharacter = s0[j];
				if (Char.IsLetter(firstCharacter))
				{
					// An element still waiting when a new element appears had no number of its
					// own, so it counts as 1. For example, "Na Cl" → Na 1, Cl 1.
					if (pending != null)
					{
						AddElement(pending, 1, ref dict);
						pending = null;
					}
					
					// The case is normalised from the first two letters, e.g. "fe" → "Fe". Any
					// later letters in the token are ignored as part of the name.
					elementName += char.ToUpper(firstCharacter);
					if (s0.Length > 1)
					{
						j++;
						firstCharacter = s0[j];
						if (Char.IsLetter(firstCharacter))
						{
							elementName += char.ToLower(firstCharacter);
							j++;
						}
					}
					pending = elementName.FromUTF8();
				}

				if (pending != null)
				{
					// A number may be attached to the element, as in "Fe2", or stand as the next
					// token, as in "Fe 2". Either way it is added to the pending element, e.g. "Fe
					// 2 O 3" → Fe 2, O 3.
					if (s0.Length > j)
					{
						var remainder = new string(s0.Skip(j).ToArray()).Trim();
						if (!string.IsNullOrEmpty(remainder))
						{
							double number = 0;
							// Parsing uses the current culture. Text that does not parse leaves
							// the element pending, so it later gets 1.
							if (double.TryParse(remainder, out number))
							{
								AddElement(pending, number, ref dict);
								pending = null;
							}
						}
					}
				}
			}

			// A trailing element without an amount also counts as 1.
			if (pending != null)
			{
				AddElement(pending, 1, ref dict);
				pending = null;
			}
			
			return dict;
		}
	}
}
