/*
 * Computes crystal geometry, symmetry operators and atom labels for a crystal structure, and finds
 * a centre and bounding box for viewing it. Fractional coordinates map to orthogonal ones through
 * a cell matrix, and d-spacings come from the reciprocal metric tensor. The view centre and the
 * orthogonal bounding box are built by merging, in turn, the cell frame corners, the visible atoms
 * and the visible volumetric voxels; RedimensionPlot then uses the centre to grow MaxDim so the
 * cell frame fits. Symmetry operators come from Geps or from the space group symbol and are then
 * expanded by the Bravais centring translations. RemoveLatticeTranslations and
 * AddLatticeTranslations rewrite the shared Geps list in place, so any call that triggers them
 * changes later results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using CMUtils;

namespace AlreDor.Model
{
	public partial class CMCrystal : CMStructure, CMIRedBlueStereo
	{
		#region Protected Methods
		/// <summary>
		/// Columns are the cell edge vectors in orthogonal axes: a along x, b in the xy plane at
		/// Gamma from a, and c set by Beta and AlphaStar; multiplying a fractional vector gives
		/// orthogonal coordinates. Example: a cubic cell with edge 5 reduces to diag(5,5,5), so
		/// (0.5,0,0) maps to (2.5,0,0).
		/// </summary>
		protected override CMMatrix FracToOrthoTransformationMatrix()
		{
			CMMatrix matrix = new CMMatrix();
			matrix[0, 0] = A;
			matrix[0, 1] = B * MathExtension.Cosd(Gamma);
			matrix[0, 2] = C * MathExtension.Cosd(Beta);
			matrix[1, 0] = 0.0;
			matrix[1, 1] = B * MathExtension.Sind(Gamma);
			matrix[1, 2] = -C * MathExtension.Sind(Beta) * MathExtension.Cosd(AlphaStar);
			matrix[2, 0] = 0.0;
			matrix[2, 1] = 0.0;
			matrix[2, 2] = C * MathExtension.Sind(Beta) * MathExtension.Sind(AlphaStar);
			return matrix;
		}
		/// <summary>
		/// Evaluates d* = sqrt(hᵀ G* h) with the symmetric reciprocal metric tensor, counting each
		/// off-diagonal term twice. Example: a cubic cell with a=5 has diagonal 1/25 and zero
		/// off-diagonals, so (1,1,0) gives sqrt(2/25) ≈ 0.283.
		/// </summary>
		private double ReciprocalDSpacing(double h, double k, double l)
		{            
			double tot = h * h * ReciprocalMetricTensor.Matrix[0, 0]
				+ k * k * ReciprocalMetricTensor.Matrix[1, 1]
				+ l * l * ReciprocalMetricTensor.Matrix[2, 2]
				+ 2.0 * h * k * ReciprocalMetricTensor.Matrix[0, 1]
				+ 2.0 * h * l * ReciprocalMetricTensor.Matrix[0, 2]
				+ 2.0 * k * l * ReciprocalMetricTensor.Matrix[1, 2];
			return System.Math.Sqrt(tot);
		}
		/// <summary>
		/// Interplanar spacing as 1/d*, so the cubic example (1,1,0) gives about 3.54. For (0,0,0)
		/// d* is 0, and double division returns positive infinity instead of throwing.
		/// </summary>
		public double DSpacing(double h, double k, double l) {
			return 1.0 / ReciprocalDSpacing(h, k, l);
		}
		// Lattice points per unit cell for the centring type: P 1; A, B, C and I 2; R (hexagonal
		// axes, as FindMissingLatticeType finds it) 3; F 4.
		public int NumLatticePoints() {
			switch (LatticeType) {
				case 'A':
				case 'B':
				case 'C':
				case 'I':
					return 2;
				case 'R':
					return 3;
				case 'F':
					return 4;
				// Any other letter, P included, counts as one point.
				default:
					return 1;
			}
		}
		/// <summary>
		/// Each limit is how many whole reciprocal-axis steps fit in dStarMax, because
		/// ReciprocalDSpacing of a unit index is that axis length. The result counts every nonzero
		/// hkl in the box |h|≤hMax, |k|≤kMax, |l|≤lMax. Example: each axial d* 0.2 and dStarMax 0.5
		/// give floor(2.5)=2 per axis, and a count of 5·5·5−1 = 124.
		/// </summary>
		public int NumReciprocalLatticePointsInRadius(double dStarMax, out int hMax, out int kMax, out int lMax)
		{
			int hh = (int)System.Math.Floor(dStarMax / ReciprocalDSpacing(1.0, 0.0, 0.0));
			int kk = (int)System.Math.Floor(dStarMax / ReciprocalDSpacing(0.0, 1.0, 0.0));
			int ll = (int)System.Math.Floor(dStarMax / ReciprocalDSpacing(0.0, 0.0, 1.0));
			// Limits are clamped to 1..32000, so even a radius shorter than one reciprocal step
			// reports the 26 neighbours of the origin.
			if (hh < 1) {
				hh = 1;
			}
			if (kk < 1) {
				kk = 1;
			}
			if (ll < 1) {
				ll = 1;
			}
			if (hh > 32000) {
				hh = 32000;
			}
			if (kk > 32000) {
				kk = 32000;
			}
			if (ll > 32000) {
				ll = 32000;
			}
			hMax = hh;
			kMax = kk;
			lMax = ll;
			// account for (0, 0, 0)
			return (2 * hh + 1) * (2 * kk + 1) * (2 * ll + 1) - 1;
		}
		/// <summary>
		/// True as soon as any site reports disorder; an empty Sites list gives false.
		/// </summary>
		public bool HasDisorder()
		{
			foreach (CMSite site in Sites) {
				if (site.HasDisorder()) {
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Uses the first source available: the mean orthogonal position of the visible atoms;
		/// otherwise the cell frame centre, after its origin is recalculated from RangeMin and
		/// RangeMax; otherwise the OriMat-transformed middle of the range, unless a visible dataset
		/// supplies a centre of its own.
		/// </summary>
		public override CMVector CentreOfGravity()
		{
			CMVector centre = new CMVector(0.0, 0.0, 0.0);
			List<CMAtom> atoms = VisibleAtoms.ToList();
			if (atoms != null && atoms.Count > 0) {
				foreach (CMAtom atom in atoms) {
					centre = CMVectorMath.Add(centre, atom.OrthoCoordinates);
				}
				// Scaling by 1/count turns the sum into the mean; the Count > 0 check keeps this
				// branch from dividing by zero.
				centre = CMVectorMath.CopyWithScale(centre, 1.0 / atoms.Count);
			} else {
				if (CellFrame.Show) {
					CellFrame.CalculateOrigin(RangeMin, RangeMax);
					centre = CellFrame.CentreOfGravity(OriMat);
				} else {
					centre = CMVectorMath.Average(RangeMin, RangeMax);
					CMMatrix ori = OriMat;
					centre = CMMatrixMath.MultiplyVector(ori, centre);
					// only look at datasets visible at centre
					CMVector priorityCentre = new CMVector();
					// The centre becomes the priority centre only when a visible dataset supplies
					// one. Otherwise it stays at the averaged range centre.
					bool foundPriorityCentre = HasVisibleDatasetsCentredAt(ref priorityCentre);
					if (foundPriorityCentre) {
						centre = priorityCentre;
					} else {
						centre = CMMatrixMath.MultiplyVector(ori, CMVectorMath.Average(RangeMin, RangeMax));
					}
				}
			}
			return centre;
		}
		/// <summary>
		/// Midpoint of the box that FoundOrtho reports; when nothing is found, the zero vector is
		/// returned instead of the midpoint of the sentinel ranges.
		/// </summary>
		public override CMVector CentreOfBounds() {
			CMVector centre = CMVectorMath.ZeroVector();
			CMRange range0, range1, range2;
			if (FoundOrtho(out range0, out range1, out range2)) {
				centre.X = 0.5 * (range0.Min + range0.Max);
				centre.Y = 0.5 * (range1.Min + range1.Max);
				centre.Z = 0.5 * (range2.Min + range2.Max);
			}
			return centre;
		}
		/// <summary>
		/// Merges up to three sources into one orthogonal box: the two cell frame corners, the
		/// visible atoms and each visible dataset's visible voxels. Returns false, with every Min
		/// at Double.MaxValue and every Max at Double.MinValue, when no source contributes.
		/// </summary>
		public override bool FoundOrtho(out CMRange xRange, out CMRange yRange, out CMRange zRange)
		{
			bool found = false;
			xRange = new CMRange(Double.MaxValue, Double.MinValue);
			yRange = new CMRange(Double.MaxValue, Double.MinValue);
			zRange = new CMRange(Double.MaxValue, Double.MinValue);
			if (CellFrame.Show) {
				found = true;
				CMVector minCoord = CellFrame.OriginMinWithOrientationMatrix(OriMat);
				CMVector maxCoord = CellFrame.OriginMaxWithOrientationMatrix(OriMat);
				// The two frame corners after OriMat need not be ordered on each axis, so each
				// axis is sorted into Min and Max.
				if (minCoord.X < maxCoord.X) {
					xRange.Min = minCoord.X;
					xRange.Max = maxCoord.X;
				} else {
					xRange.Min = maxCoord.X;
					xRange.Max = minCoord.X;
				}
				if (minCoord.Y < maxCoord.Y) {
					yRange.Min = minCoord.Y;
					yRange.Max = maxCoord.Y;
				} else {
					yRange.Min = maxCoord.Y;
					yRange.Max = minCoord.Y;
				}
				if (minCoord.Z < maxCoord.Z) {
					zRange.Min = minCoord.Z;
					zRange.Max = maxCoord.Z;
				} else {
					zRange.Min = maxCoord.Z;
					zRange.Max = minCoord.Z;
				}
			}
			CMRange xAtomRange = new CMRange(0.0, 0.0);
			CMRange yAtomRange = new CMRange(0.0, 0.0);
			CMRange zAtomRange = new CMRange(0.0, 0.0);
			if (FoundVisibleAtomsInRange(out xAtomRange, out yAtomRange, out zAtomRange)) {
				found = true;
				// With the frame shown, the atom box widens the frame box; otherwise it replaces
				// the sentinel ranges outright.
				if (CellFrame.Show) {
					if (xAtomRange.Min < xRange.Min)
						xRange.Min = xAtomRange.Min;
					if (xAtomRange.Max > xRange.Max)
						xRange.Max = xAtomRange.Max;
					if (yAtomRange.Min < yRange.Min)
						yRange.Min = yAtomRange.Min;
					if (yAtomRange.Max > yRange.Max)
						yRange.Max = yAtomRange.Max;
					if (zAtomRange.Min < zRange.Min)
						zRange.Min = zAtomRange.Min;
					if (zAtomRange.Max > zRange.Max)
						zRange.Max = zAtomRange.Max;
				} else {
					xRange = xAtomRange;
					yRange = yAtomRange;
					zRange = zAtomRange;
				}
			}
			CMRange xVoxelRange = new CMRange(0.0, 0.0);
			CMRange yVoxelRange = new CMRange(0.0, 0.0);
			CMRange zVoxelRange = new CMRange(0.0, 0.0);
			foreach (CMVolumetricDataset dset in Datasets) {
				if (dset.Visible) {
					if (dset.FoundVisibleVoxels(ref xVoxelRange, ref yVoxelRange, ref zVoxelRange, OriMat)) {
						// The first dataset to contribute replaces the box when neither frame nor
						// atoms were found; later datasets only widen it.
						if (found) {
							if (xVoxelRange.Min < xRange.Min)
								xRange.Min = xVoxelRange.Min;
							if (xVoxelRange.Max > xRange.Max)
								xRange.Max = xVoxelRange.Max;
							if (yVoxelRange.Min < yRange.Min)
								yRange.Min = yVoxelRange.Min;
							if (yVoxelRange.Max > yRange.Max)
								yRange.Max = yVoxelRange.Max;
							if (zVoxelRange.Min < zRange.Min)
								zRange.Min = zVoxelRange.Min;
							if (zVoxelRange.Max > zRange.Max)
								zRange.Max = zVoxelRange.Max;
						} else {
							xRange = xVoxelRange;
							yRange = yVoxelRange;
							zRange = zVoxelRange;
							found = true;
						}
					}
				}
			}
			return found;
		}
		/// <summary>
		/// Returns the base operators (clones of Geps, Seitz strings from the space group symbol,
		/// or identity alone), followed by translated copies for each extra Bravais centring row.
		/// Example: 4 base operators and 2 Bravais rows give 4 + 4·1 = 8 operators.
		/// </summary>
		private List<CMSymmetryOperator> SymmetryOperators()
		{
			List<CMSymmetryOperator> operators = new List<CMSymmetryOperator>();
			double[,] transformations = new double[4, 3];
			int numTransformations = 0;
			// If is rhombohedral with alpha = 90 degrees, reset to primitive.
			char korgg = LatticeType;
			if (LatticeType == 'R') {
				if (MathExtension.NearestInteger(Alpha) == MathExtension.NearestInteger(Beta) && MathExtension.NearestInteger(Beta) == MathExtension.NearestInteger(Gamma)) {
					korgg = 'P';
				}
			}
			if (Geps.Count == 0) {
				if (!string.IsNullOrEmpty(SpaceGroupSymbol)) {
					// SpaceG fills up to 48 Seitz strings of 26 characters each and reports how
					// many in seitzListCount; only that many rows are read, and the lattice letter
					// it may change is not used afterwards.
					char[][] seitzArray = new char[48][];
					for (int i = 0; i < seitzArray.Length; i++) {
						seitzArray[i] = new char[26];
					}
					char lattice = LatticeType;
					int seitzListCount = 0;
					CMSpaceGroups.SpaceG(SpaceGroupSymbol, OriginChoice, Alpha, Beta, Gamma, ref lattice, ref seitzListCount, ref seitzArray);
					for (int i = 0; i < seitzListCount; i++) {
						CMSymmetryOperator symmetryOperator = new CMSymmetryOperator(new string(seitzArray[i]));
						operators.Add(symmetryOperator);
					}
				} else {
					// if there is no space group symbol at all, add identity symmetry operator    
					CMSymmetryOperator symmetryOperator = new CMSymmetryOperator("+x +y +z");
					operators.Add(symmetryOperator);
				}        
			} else {
				// Cloning keeps later additions to the local list from touching the operators held
				// in Geps.
				operators = new List<CMSymmetryOperator>(Geps.Select(g => (CMSymmetryOperator)g.Clone()));
				// if there is a space group symbol, supplied il Geps may have been full set of operators.
				// This next bit will put it back so that all lattice translations are accounted for.
				if (korgg != 'P') {
					int numBefore = Geps.Count;
					// This can shrink Geps itself, not only the local copy, so later callers see
					// the reduced list.
					RemoveLatticeTranslations();
					if (Geps.Count != numBefore) {
						// This will cause Geps operators to be restored if there has been a change
						operators = new List<CMSymmetryOperator>(Geps.Select(g => (CMSymmetryOperator)g.Clone()));
					}
				}
			}
			CMSymmetryOperator symmOp;
			// Bravais fills one row per centring translation; row 0 is skipped below, so each base
			// operator gains numTransformations − 1 translated copies.
			CMSpaceGroups.Bravais(korgg, ref numTransformations, transformations);
			// The count is captured before the loop, so copies appended inside it are not expanded
			// again.
			int numOperators = operators.Count;
			for (int pos = 0; pos < numOperators; pos++) {
				CMSymmetryOperator symmetryOperator = operators[pos];
				CMVector transformation = symmetryOperator.Transformation;
				for (int pos2 = 1; pos2 < numTransformations; pos2++) {
					CMVector lattice = new CMVector(transformations[pos2, 0], transformations[pos2, 1], transformations[pos2, 2]);
					symmOp = new CMSymmetryOperator() {
						Rotation = symmetryOperator.Rotation,
						Transformation = CMVectorMath.Add(transformation, lattice)
					};
					operators.Add(symmOp);
				}
			}
			return operators;
		}
		/// <summary>
		/// Rewrites Geps so each operator appears once per Bravais row, row 0 included:
		/// translation-related duplicates are collapsed first, then every row is added to every
		/// remaining operator. Example: 3 distinct operators and 4 rows leave 12 in Geps. A lattice
		/// with fewer than 2 rows leaves Geps untouched.
		/// </summary>
		private void AddLatticeTranslations() {
			// Cumbersome to account for specified space group limited number of lattice translations, build up all we need
			CMVector[] translations = new CMVector[4];
			int numTransformations = 0;
			double[,] transformations = new double[4, 3];
			CMSpaceGroups.Bravais(LatticeType, ref numTransformations, transformations);
			if (numTransformations < 2) {
				return;
			}
			// Without this step, operators that already carry a centring translation would be
			// expanded again and duplicated.
			RemoveLatticeTranslations();
			for (int pos = 0; pos < numTransformations; pos++) {
				translations[pos] = new CMVector(transformations[pos, 0], transformations[pos, 1], transformations[pos, 2]);
			}
			List<CMSymmetryOperator> newList = new List<CMSymmetryOperator>();
			foreach (CMSymmetryOperator op in Geps) {
				CMVector transformation = op.Transformation;
				for (int pos = 0; pos < numTransformations; pos++) {
					newList.Add(new CMSymmetryOperator() {
						Rotation = op.Rotation,
						Transformation = CMVectorMath.Add(transformation, new CMVector(translations[pos]))
					});
				}
			}
			Geps = newList;
		}
		/// <summary>
		/// Keeps, in original order, the first operator of each group related by any Bravais
		/// translation, drops the rest, and replaces Geps with the kept list. Each operator is
		/// compared only with operators already kept.
		/// </summary>
		private void RemoveLatticeTranslations() {
			// 1. identify lattice translations
			// 2. if any symmetry operators are related by a lattice translation, remove all but one
			// Cumbersome to account for specified space group limited number of lattice translations, build up all we need
			CMVector[] translations = new CMVector[4];
			int numTransformations = 0;
			double[,] transformations = new double[4, 3];
			CMSpaceGroups.Bravais(LatticeType, ref numTransformations, transformations);
			if (numTransformations < 2) {
				return;
			}
			bool foundRelated;
			for (int pos = 0; pos < numTransformations; pos++) {
				translations[pos] = new CMVector(transformations[pos, 0], transformations[pos, 1], transformations[pos, 2]);
			}
			List<CMSymmetryOperator> newList = new List<CMSymmetryOperator>();
			foreach (CMSymmetryOperator op in Geps) {
				foundRelated = false;
				foreach (CMSymmetryOperator op2 in newList) {
					for (int i = 0; i < numTransformations; i++) {
						// IsRelatedTo decides the relation; one match with any kept operator is
						// enough to drop op, hence both breaks.
						if (op.IsRelatedTo(op2, translations[i])) {
							foundRelated = true;
							break;
						}
					}
					if (foundRelated) {
						break;
					}
				}
				if (!foundRelated) {
					newList.Add(op);
				}
			}
			Geps = newList;
		}
		/// <summary>
		/// Sorts a copy of the sites and hands it to SetSites; Array.Sort is not stable, so sites
		/// that compare equal may swap order.
		/// </summary>
		public void SortSitesByLabel()
		{
			CMSite[] sites = Sites.ToArray();
            Array.Sort(sites, CMAtomDescriptor.CompareByAdjustedLabel);
			SetSites(sites);
		}
		#endregion
		#region Atom stuff
		/// <summary>
		/// Only sets HasEllipsoids to true, on the first site that has an ellipsoid; it never
		/// clears a true value when none are found.
		/// </summary>
		public void VerifyHasEllipsoids() {
			foreach (CMSite site in Sites) {
				if (site.ThermalEllipsoid != null) {
					HasEllipsoids = true;
					break;
				}
			}
		}
		/// <summary>
		/// An anisotropic ellipsoid is replaced by a new Uij-form ellipsoid built from the
		/// reciprocal cell lengths; any other ellipsoid, or null, is returned as the same
		/// reference.
		/// </summary>
		CMThermalEllipsoid EditableEllipsoid(CMThermalEllipsoid sourceEllipsoid) {
			CMThermalEllipsoid ellipsoid = sourceEllipsoid;
			if (sourceEllipsoid != null && (sourceEllipsoid as CMAnisotropicThermalEllipsoid) != null) {
				CMAnisotropicThermalEllipsoid anisotropicSourceEllipsoid = sourceEllipsoid as CMAnisotropicThermalEllipsoid;
				CMMatrix Uij = anisotropicSourceEllipsoid.Uij(AStar, BStar, CStar);
				ellipsoid = new CMThermalEllipsoidUij(Uij);
			}
			return ellipsoid;
		}
		#endregion
        /// <summary>
        /// Scans only the operators stored in Geps, so an empty list gives false;
        /// SymmetryIncludeInversion applies the same test.
        /// </summary>
        public bool HasCentreOfSymmetry()
        {
			foreach (CMSymmetryOperator op in Geps) {
				if (op.IsInversionOperator()) {
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Unlike NumLatticePoints, an R cell counts 3 only when Gamma is at least 120 and 1
		/// otherwise. Example: Gamma 120 gives 3, Gamma 80 gives 1.
		/// </summary>
		int LatticeMultiplicity()
		{
			int multipliciity;
			switch (LatticeType)
			{
				case 'P':
					multipliciity = 1;
					break;
				case 'A':
				case 'B':
				case 'C':
				case 'I':
					multipliciity = 2;
					break;
				case 'R':
					if (Gamma < 120)
						multipliciity = 1;
					else
						multipliciity = 3;
					break;
				case 'F':
					multipliciity = 4;
					break;
				default:
					multipliciity = 1;
					break;
			}
			return multipliciity;
		}
		#region State and Document Storage Management
		/// <summary>
		/// Builds a sort key by right-aligning a label's trailing digits in a 79-character field
		/// padded with '#'. Example: C2 becomes C, 77 '#' and 2, while C12 becomes C, 76 '#' and
		/// 12; '#' precedes every digit in ordinal order, so C2 sorts before C12. Labels of 79
		/// characters or more are copied without padding.
		/// </summary>
		string AdjustedLabel(string label)
		{
			string adjustedLabel = string.Empty;
			int pos, count, numCharactersInField;
			string utf8label = StringUtils.ToUTF8(label, true);
            numCharactersInField = 79;
			int labelLength = utf8label.Length;
			if (labelLength < numCharactersInField) 
			{
				count = 0;
				// Counts the run of ASCII digits at the end; a label made only of digits gives
				// count equal to its length and an empty prefix.
				for (pos = labelLength - 1; pos >= 0; pos--)
				{
					if (utf8label[pos] < '0' || utf8label[pos] > '9') 
					{
						break;
					}
					count++;
				}
				for (pos = 0; pos < labelLength - count; pos++) 
				{
					adjustedLabel += utf8label[pos];
				}
				for (pos = labelLength - count; pos < numCharactersInField - count; pos++)
				{
					adjustedLabel += '#';
				}
				// pos − 79 + labelLength maps the last count positions of the field onto the
				// label's last count characters.
				for (pos = numCharactersInField - count; pos < numCharactersInField; pos++)
				{
					adjustedLabel += utf8label[pos - numCharactersInField + labelLength];
				}
			}
			else
			{
				for (pos = 0; pos < labelLength; pos++)
				{
					adjustedLabel += utf8label[pos];
				}
			}
			return StringUtils.FromUTF8(adjustedLabel);
		}
		bool SymmetryIncludeInversion()
		{
			bool ret = false;
			foreach (CMSymmetryOperator op in Geps)
			{
				if (op.IsInversionOperator()) {
					ret = true;
					break;
				}
			}
			return ret;
		}
		#endregion
		#region protected methods
		/// <summary>
		/// Sums NumInCell × Mass over all sites, multiplies by 1660.56 and divides by Volume.
		/// Example: total mass 100 in a volume of 166.056 gives 1000. A zero Volume gives infinity,
		/// or NaN when the mass is also zero, instead of an exception.
		/// </summary>
		double CalculateDensity()
		{
			double totalMass = 0.0;
			foreach (CMSite site in Sites)
			{
				totalMass += site.NumInCell * site.Mass;
			}
			double density = totalMass * 1660.56 / Volume;
			return density;
		}
		protected override List<CMElement> ArrayOfElements()
		{
			return ElementsFromAtomDescriptors(Sites.Select(s => (CMAtomDescriptor)s));
		}

		public override string[] ArrayOfElementSymbols()
		{
			return ArrayOfElementSymbolsFromAtomDescriptors(Sites.Select(s => (CMAtomDescriptor)s));
		}
		#endregion
		#region Analysis Drawer
		/// <summary>
		/// Requires oxygen to be more than half of all formula counts. It then adds the Si, Al and
		/// P fractions one at a time and returns true as soon as their running total divided by the
		/// oxygen fraction exceeds kSamplingInterval. Example: SiO2 gives oxygen 2/3 and Si 1/3, a
		/// ratio of 0.5. With no oxygen, or oxygen at or below half, the result is false.
		/// </summary>
		public bool IsSilicate()
		{
			bool ret = false;
			Dictionary<string,double> composition = FormulaDictionary();
			Dictionary<string,double>.KeyCollection elements = composition.Keys;
			if (elements.Contains("O")) {
				double totalElements = 0.0;
				foreach (string symbol in elements) {
					totalElements += composition[symbol];
				}
				double oxygenElements = composition["O"];
				double oxygenFraction = oxygenElements / totalElements;
				if (oxygenFraction > 0.5) {
					double fraction;
					double si_al_atoms = 0.0;
					if (elements.Contains("Si")) {
						oxygenElements = composition["Si"];
						si_al_atoms += oxygenElements / totalElements;
						fraction = si_al_atoms / oxygenFraction;
						if (fraction > kSamplingInterval) {
							return true;
						}
					} 
					// Al adds to the Si total, so Si and Al together can pass where neither alone
					// does.
					if (elements.Contains("Al")) {
						oxygenElements = composition["Al"];
						si_al_atoms += oxygenElements / totalElements;
						fraction = si_al_atoms / oxygenFraction;
						if (fraction > kSamplingInterval) {
							return true;
						}
					} 
					if (elements.Contains("P")) {
						oxygenElements = composition["P"];
						si_al_atoms += oxygenElements / totalElements;
						fraction = si_al_atoms / oxygenFraction;
						if (fraction > kSamplingInterval) {
							return true;
						}
					}
				}
			}
			return ret;
		}
		#endregion
		#region Atom Labels Drawer
		/// <summary>
		/// Label text depends on AtomLabelType; any mode not handled here falls back to the base
		/// class.
		/// </summary>
		public override string LabelForAtom(CMAtom atom)
		{
			string label = null;
			switch (AtomLabelType) {
				// Folds each angle between an axis and the view direction into 0–90, so opposite
				// directions count alike. It then labels the atom with its fractional coordinate
				// along the axis most nearly parallel to the view direction; ties fall through to
				// z.
				case CMAtomLabelType.kAtomLabelTypeAxialHeight: {
							CMVector xAxis = new CMVector(1.0, 0.0, 0.0);
							CMVector yAxis = new CMVector(0.0, 1.0, 0.0);
							CMVector zAxis = new CMVector(0.0, 0.0, 1.0);
							CMVector viewDn = ViewDn;
							CMMatrix metric = DirectMetricTensor;
							double angle1 = CMVectorMath.LatticeVectorsIncludedAngle(xAxis, viewDn, metric);
							double angle2 = CMVectorMath.LatticeVectorsIncludedAngle(yAxis, viewDn, metric);
							double angle3 = CMVectorMath.LatticeVectorsIncludedAngle(zAxis, viewDn, metric);
							if (angle1 > 90) {
								angle1 = 180 - angle1;
							}
							if (angle2 > 90) {
								angle2 = 180 - angle2;
							}
							if (angle3 > 90) {
								angle3 = 180 - angle3;
							}
							double height = 0;
							char axis = '?';
							if (angle1 < angle2 && angle1 < angle3) {
								axis = 'x';
								height = atom.FracCoordinates.X;
							} else if (angle2 < angle1 && angle2 < angle3) {
								axis = 'y';
								height = atom.FracCoordinates.Y;
							} else {
								axis = 'z';
								height = atom.FracCoordinates.Z;
							}
							// A recognised crystal fraction is shown as fraction text, and a
							// one-character result whose glyph LabelFontName lacks is replaced by
							// DoubleToFrac text. Other values get three significant digits, e.g.
							// x=0.123 for 0.12345.
							if (MathExtension.NumberHasCrystalFraction(height)) {
								label = MathExtension.StringForFraction(height);
								if (label.Length == 1)
								{
									if (!VelriRia.StringFormatting.IsCharacter(label[0], LabelFontName))
									{
										string utf8Label = MathExtension.DoubleToFrac(height);
										label = StringUtils.FromUTF8(utf8Label);
									}
								}
								label = String.Format(CultureInfo.InvariantCulture, "{0}={1}", axis, label);
							} else {
								label = String.Format(CultureInfo.InvariantCulture, "{0}={1:G3}", axis, height);
							}
						}
						break;
				// Picks, among 26 lattice directions (6 axes, 12 face diagonals and 8 body
				// diagonals), the one closest to the reversed view direction, and the cell corner
				// lowest in orthogonal z after OriMat. The label is the atom's height above that
				// corner along the chosen direction, as a fraction of the direction's length.
				case CMAtomLabelType.kAtomLabelTypeHeightFraction: {
							CMVector[] normals = new CMVector[] { 
							new CMVector(1.0,0.0,0.0), 
							new CMVector(0.0,1.0,0.0), 
							new CMVector(0.0,0.0,1.0),
							new CMVector(-1.0,0.0,0.0), 
							new CMVector(0.0,-1.0,0.0), 
							new CMVector(0.0,0.0,-1.0),
							new CMVector(1.0,1.0,0.0),
							new CMVector(1.0,-1.0,0.0),
							new CMVector(1.0,0.0,1.0),
							new CMVector(0.0,1.0,1.0),
							new CMVector(-1.0,0.0,1.0),
							new CMVector(0.0,-1.0,1.0),
							new CMVector(-1.0,-1.0,0.0),
							new CMVector(-1.0,1.0,0.0),
							new CMVector(-1.0,0.0,-1.0),
							new CMVector(0.0,-1.0,-1.0),
							new CMVector(1.0,0.0,-1.0),
							new CMVector(0.0,1.0,-1.0),
							new CMVector(1.0,1.0,1.0),
							new CMVector(1.0,-1.0,1.0),
							new CMVector(-1.0,1.0,1.0),
							new CMVector(-1.0,-1.0,1.0),
							new CMVector(-1.0,-1.0,-1.0),
							new CMVector(-1.0,1.0,-1.0),
							new CMVector(1.0,-1.0,-1.0),
							new CMVector(1.0,1.0,-1.0),
							};
							int numNormals = normals.Length;
							CMVector dummyViewDn = ViewDn.Clone();
							CMVectorMath.Invert(dummyViewDn);
							CMMatrix direct = DirectMetricTensor;
							double minAngle = 999.0;
							int mIndex = 0;
							for (int pos = 0; pos < numNormals; pos++) {
								double adummy = CMVectorMath.LatticeVectorsIncludedAngle(normals[pos], dummyViewDn, direct);
								// Strict < keeps the first direction listed when angles tie.
								if (adummy < minAngle) {
									minAngle = adummy;
									mIndex = pos;
								}
							}
							CMVector[] origins = new CMVector[] {
							new CMVector(0.0,0.0,0.0),
							new CMVector(1.0,0.0,0.0),
							new CMVector(0.0,1.0,0.0),
							new CMVector(0.0,0.0,1.0),
							new CMVector(1.0,1.0,0.0),
							new CMVector(1.0,0.0,1.0),
							new CMVector(0.0,1.0,1.0),
							new CMVector(1.0,1.0,1.0),
							};
							CMMatrix ori = OriMat;
							double zLevel = 9.99E99;
							int zIndex = 0;
							for (int pos = 0; pos < 8; pos++) {
								CMVector zVector = CMMatrixMath.MultiplyVector(ori, origins[pos]);
								if (zVector.Z < zLevel) {
									zLevel = zVector.Z;
									zIndex = pos;
								}
							}
							double adummyD = CMVectorMath.LatticeVectorMagnitude(normals[mIndex], direct);
							CMVector vecDummy = atom.FracCoordinates.Clone();
							vecDummy = CMVectorMath.SubtractVector(vecDummy, origins[zIndex]);
							double bdummy = CMVectorMath.LatticeVectorMagnitude(vecDummy, direct);
							double cdummy = CMVectorMath.LatticeVectorsIncludedAngle(vecDummy, normals[mIndex], direct);
							// Projection |v|·cos θ of the offset onto the direction, divided by
							// the direction's length. Example: cubic a=5, direction (0,0,1) and an
							// atom at (0,0,0.5) from corner (0,0,0) give 2.5·cos 0/5 = 0.5.
							double height = bdummy * MathExtension.Cosd(cdummy) / adummyD;
							if (MathExtension.NumberHasCrystalFraction(height)) {
								label = MathExtension.StringForFraction(height);
								if (label.Length == 1)
									if (!VelriRia.StringFormatting.IsCharacter(label[0], LabelFontName))
									{
										string utf8Label = MathExtension.DoubleToFrac(height);
										label = StringUtils.FromUTF8(utf8Label);
									}
							} else {
								label = String.Format(CultureInfo.InvariantCulture, "{0:G3}", height);
							}
						}
						break;
				// Formats all three fractional coordinates separated by spaces, each with the same
				// fraction and font fallback rules as above.
				case CMAtomLabelType.kAtomLabelTypeFracCoordinates:
					List<string> compList = new List<string>();
					for (int i = 0; i < 3; i++) {
						string partString = String.Empty;
						double dim = atom.FracCoordinates[i];
						if (MathExtension.NumberHasCrystalFraction(dim)) {
							partString = MathExtension.StringForFraction(dim);
							if (partString.Length == 1)
								if (!VelriRia.StringFormatting.IsCharacter(partString[0], LabelFontName))
								{
									string utf8Label = MathExtension.DoubleToFrac(dim);
									partString = StringUtils.FromUTF8(utf8Label);
								}
						} else {
							partString = String.Format(CultureInfo.InvariantCulture, "{0:G3}", dim);
						}
						compList.Add(partString);
					}
					label = String.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", compList[0], compList[1], compList[2]);
					break;
				// Single-coordinate modes use fraction text without the font-glyph fallback.
				case CMAtomLabelType.kAtomLabelTypeFracXCoordinate: {
							if (MathExtension.NumberHasCrystalFraction(atom.FracCoordinates.X))
								label = MathExtension.StringForFraction(atom.FracCoordinates.X);
							else
								label = String.Format(CultureInfo.InvariantCulture, "{0:G3}", atom.FracCoordinates.X);
						}
						break;
				case CMAtomLabelType.kAtomLabelTypeFracYCoordinate: {
							if (MathExtension.NumberHasCrystalFraction(atom.FracCoordinates.Y))
								label = MathExtension.StringForFraction(atom.FracCoordinates.Y);
							else
								label = String.Format(CultureInfo.InvariantCulture, "{0:G3}", atom.FracCoordinates.Y);
						}
						break;
				case CMAtomLabelType.kAtomLabelTypeFracZCoordinate: {
							if (MathExtension.NumberHasCrystalFraction(atom.FracCoordinates.Z))
								label = MathExtension.StringForFraction(atom.FracCoordinates.Z);
							else
								label = String.Format(CultureInfo.InvariantCulture, "{0:G3}", atom.FracCoordinates.Z);
						}
						break;
				default: {
							return base.LabelForAtom(atom);
						}
			}
			return label;
		}

		/// <summary>
		/// Distinct site labels in first-seen order; matching uses ordinal string equality, so
		/// labels that differ only in case are both kept.
		/// </summary>
		public override string[] ArrayOfAtomLabels()
		{
			List<string> labels = new List<string>();
			foreach (CMSite site in Sites)
			{
				string label = site.Label;
				if (!labels.Contains(label))
				{
					labels.Add(label);
				}
			}
			return labels.ToArray();
		}
		/// <summary>
		/// Updates the flag on every site and every generated atom, then replots once.
		/// </summary>
		public override void ShowAtomLabels(bool show)
		{
			foreach (CMSite armg in Sites) {
				armg.ShowLabel = show;
			}
			foreach (CMAtom atom in Atoms) {
				atom.ShowLabel = show;
			}
			ReplotAndUpdatePreview();
		}
		#endregion
		#region Instance Methods
		/// <summary>
		/// Returns copies of zeroth-cell atoms whose site has the given principal element, repeated
		/// over neighbouring cells and kept only inside the cell box grown on every side. Each
		/// margin is distanceToExtend divided by the d-spacing of the matching axial plane, which
		/// gives a fractional extension.
		/// </summary>
		private List<CMAtom> ArrayOfAtomsWithElement(string symbol, double distanceToExtend)
		{
			List<CMAtom> tempArr = GetAtomsInZerothCell();
			List<CMAtom> armg = new List<CMAtom>();
			foreach (CMAtom atom in tempArr) {
				if (atom.Site.HasPrincipalElementSymbol(symbol)) {
					armg.Add(atom);
				}
			}
			tempArr = null;
			double hExtension = distanceToExtend / DSpacing(1, 0, 0);
			double kExtension = distanceToExtend / DSpacing(0, 1, 0);
			double lExtension = distanceToExtend / DSpacing(0, 0, 1);
			int hLBound = -(int)System.Math.Ceiling(hExtension);
			int kLBound = -(int)System.Math.Ceiling(kExtension);
			int lLBound = -(int)System.Math.Ceiling(lExtension);
			// Example: a cubic cell with a=5 and distance 2 gives extension 0.4, cell bounds −1..1
			// and box −0.4..1.4; an atom at x 0.8 shifted by −1 lands at −0.2 and is kept.
			int hUBound = (int)System.Math.Ceiling(hExtension);
			int kUBound = (int)System.Math.Ceiling(kExtension);
			int lUBound = (int)System.Math.Ceiling(lExtension);
			CMVector rangeMin = new CMVector(-hExtension, -kExtension, -lExtension);
			CMVector rangeMax = new CMVector(1.0 + hExtension, 1.0 + kExtension, 1.0 + lExtension);
			List<CMAtom> newArmg = new List<CMAtom>();
			CMMatrix ori = OriMat;
			for (int hh = hLBound; hh <= hUBound; hh++) {
				for (int kk = kLBound; kk <= kUBound; kk++) {
					for (int ll = lLBound; ll <= lUBound; ll++) {
						foreach (CMAtom atom in armg) {
							CMVector fc = atom.FracCoordinates;
							CMVector addThis = new CMVector(hh, kk, ll);
							CMVector newFc = CMVectorMath.Add(fc, addThis);
							if (CMVectorMath.InRange(newFc, rangeMin, rangeMax)) {
								// Each kept image is a clone given the shifted fractional
								// coordinates and matching OriMat-transformed orthogonal
								// coordinates.
								CMAtom newAtom = (CMAtom)atom.Clone();
								newAtom.FracCoordinates = newFc;
								newAtom.OrthoCoordinates = CMMatrixMath.MultiplyVector(ori, newFc);
								newArmg.Add(newAtom);
							}
						}
					}
				}
			}
			return newArmg;
		}
		#endregion
		public override void RedimensionPlot() {
			base.RedimensionPlot();
			// The crystal structure has not characteristic extents.  Maxdim is really just a radius that encompasses the furtherst atom
			// from the unit cell origin.  Make sure cell frame fits in this maxdim, if we are going to show the cell frame
			if (CellFrame.Show) {
				// Grows MaxDim so both OriMat frame corners lie within half of it from
				// CentreOfGravity. Example: MaxDim 10 with a corner 7 from the centre becomes 14.
				// On this path MaxDim never ends below 1.0.
				double halfMaxDim = MaxDim / 2;
				// The centre is taken before CalculateOrigin is called here; CentreOfGravity
				// itself recalculates the origin when no atoms are visible.
				CMVector centre = CentreOfGravity();
				CellFrame.CalculateOrigin(RangeMin, RangeMax);
				CMVector minCoord = CellFrame.OriginMinWithOrientationMatrix(OriMat);
				double dist = CMVectorMath.VectorDistance(minCoord, centre);
				if (dist > halfMaxDim) {
					halfMaxDim = dist;
				}
				minCoord = CellFrame.OriginMaxWithOrientationMatrix(OriMat);
				dist = CMVectorMath.VectorDistance(minCoord, centre);
				if (dist > halfMaxDim) {
					halfMaxDim = dist;
				}
				MaxDim = halfMaxDim * 2;
                if (MaxDim < 1.0)
                {
                    MaxDim = 1.0;
                }
            }
		}
	}
}
