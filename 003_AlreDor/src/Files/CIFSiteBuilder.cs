/*
 * Vectors and 3×3 matrices with optional components hold site data that may arrive in pieces.
 * CIFSite combines them with a label, symbol, disorder group, coordinates and their sigmas,
 * occupancy, and isotropic and anisotropic U and B parameters, each of which may be unset.
 * FitsSite checks that two partial sites never set the same field, and MergeWithSite then copies
 * the other site's set fields in. ValidateEllipsoid later fills in or rejects anisotropic tensors
 * and drops non-positive isotropic values.
 */
using CMUtils;
using AlreDor.Utils;

namespace AlreDor.Files
{
    /// <summary>
    /// Each component can be absent, so one vector can be built from several partial sources
    /// through FitsCIFVector and Merge.
    /// </summary>
    class CMCIFVector
    {
        public double? X { get; set; }
        public double? Y { get; set; }
        public double? Z { get; set; }

        /// <summary>
        /// Vector() and ToString read every .Value and throw InvalidOperationException unless this
        /// is true.
        /// </summary>
        public bool Set
        {
            get { return (X.HasValue && Y.HasValue && Z.HasValue); }
        }

        /// <summary>
        /// IsBlank is not the opposite of Set: a vector with only X set is neither blank nor set.
        /// </summary>
        public bool IsBlank
        {
            get
            {
                if (!X.HasValue && !Y.HasValue && !Z.HasValue)
                    return true;
                return false;
            }
        }

        public void Clear()
        {
            X = null;
            Y = null;
            Z = null;
        }

        /// <summary>
        /// Vectors fit when no component is set in both, so a later Merge overwrites nothing. (1,
        /// -, -) fits (-, 2, 3), but (1, -, -) does not fit (4, -, -). Two blank vectors fit.
        /// </summary>
        public bool FitsCIFVector(CMCIFVector vector)
        {
            if ((X.HasValue && vector.X.HasValue) ||
                (Y.HasValue && vector.Y.HasValue) ||
                (Z.HasValue && vector.Z.HasValue))
                return false;
            return true;
        }

        /// <summary>
        /// Only components set in the argument are copied, and they replace this vector's values
        /// even where those were already set.
        /// </summary>
        public void Merge(CMCIFVector vector)
        {
            if (vector.X.HasValue)
                X = vector.X.Value;
            if (vector.Y.HasValue)
                Y = vector.Y.Value;
            if (vector.Z.HasValue)
                Z = vector.Z.Value;
        }

        /// <summary>
        /// All three components are assigned, so the vector is Set afterwards.
        /// </summary>
        public void CopyVector(CMVector vec)
        {
            X = vec.X;
            Y = vec.Y;
            Z = vec.Z;
        }

        public CMVector Vector()
        {
            return new CMVector(X.Value, Y.Value, Z.Value);
        }
        /// <summary>
        /// This formats with the current culture and throws if any component is missing.
        /// </summary>
        public override string ToString()
        {
            return string.Format("[{0:F3} {1:F3} {2:F3}]", X.Value, Y.Value, Z.Value);
        }
    };

    /// <summary>
    /// Holds three rows of optional components and is used for the anisotropic displacement
    /// tensors.
    /// </summary>
    class CMCIFMatrix
    {
        public CMCIFVector Row1 { get; set; }
        public CMCIFVector Row2 { get; set; }
        public CMCIFVector Row3 { get; set; }

        public CMCIFMatrix()
        {
            Row1 = new CMCIFVector();
            Row2 = new CMCIFVector();
            Row3 = new CMCIFVector();
        }

        public void Clear()
        {
            Row1.Clear();
            Row2.Clear();
            Row3.Clear();
        }

        /// <summary>
        /// Every one of the nine .Value reads throws if its entry is missing, so check Set first.
        /// </summary>
        public CMMatrix Matrix()
        {
            return new CMMatrix(Row1.X.Value, Row1.Y.Value, Row1.Z.Value,
                                Row2.X.Value, Row2.Y.Value, Row2.Z.Value,
                                Row3.X.Value, Row3.Y.Value, Row3.Z.Value);
        }

        public void CopyMatrix(CMMatrix mat)
        {
            Row1.CopyVector(mat[0]);
            Row2.CopyVector(mat[1]);
            Row3.CopyVector(mat[2]);
        }

        public bool Set
        {
            get
            {
                return Row1.Set && Row2.Set && Row3.Set;
            }
        }

        // Given the diagonal and one value of each off-diagonal pair, can we set the remaining values so matrix is symmetrical
        public bool TensorSet()
        {
            // Example: the diagonal, Row1.Y, Row3.X and Row3.Y are given, so each off-diagonal
            // pair has one value and the result is true.
            if (Row1.X.HasValue &&
                Row2.Y.HasValue &&
                Row3.Z.HasValue &&
                (Row1.Y.HasValue || Row2.X.HasValue) &&
                (Row1.Z.HasValue || Row3.X.HasValue) &&
                (Row2.Z.HasValue || Row3.Y.HasValue))
                return true;
            return false;
        }

        /// <summary>
        /// This needs TensorSet() to be true, or one of the .Value reads throws. When both halves
        /// of a pair are set, the upper-triangle value wins: with Row1.Y=0.01 and Row2.X=0.02,
        /// Row2.X becomes 0.01.
        /// </summary>
        public void MakeSymmetric()
        {
            if (Row1.Y.HasValue)
                Row2.X = Row1.Y.Value;
            else
                Row1.Y = Row2.X.Value;

            if (Row1.Z.HasValue)
                Row3.X = Row1.Z.Value;
            else
                Row1.Z = Row3.X.Value;

            if (Row2.Z.HasValue)
                Row3.Y = Row2.Z.Value;
            else
                Row2.Z = Row3.Y.Value;
        }

        /// <summary>
        /// Blank here means no row has all three components, so a matrix whose rows are only partly
        /// filled still counts as blank.
        /// </summary>
        public bool IsBlank
        {
            get
            {
                if (Row1.Set || Row2.Set || Row3.Set)
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Checks row by row with FitsCIFVector, so one entry set in both matrices is enough to
        /// fail.
        /// </summary>
        public bool FitsCIFMatrix(CMCIFMatrix matrix)
        {
            if (Row1.FitsCIFVector(matrix.Row1) &&
                Row2.FitsCIFVector(matrix.Row2) &&
                Row3.FitsCIFVector(matrix.Row3))
                return true;
            return false;
        }

        public void Merge(CMCIFMatrix matrix)
        {
            Row1.Merge(matrix.Row1);
            Row2.Merge(matrix.Row2);
            Row3.Merge(matrix.Row3);
        }
        public override string ToString()
        {
            return "[ " + Row1.ToString() + " " + Row2.ToString() + " " + Row3.ToString() + " ]";
        }
    };

    class CIFSite : CMIClone<CIFSite>
    {
        public string Label { get; set; }
        public string Symbol { get; set; }
        public int? DisorderGroup { get; set; }
        public CMCIFVector FracCoordinates { get; set; }
        public CMCIFVector Sigma { get; set; }
        public double? Occupancy { get; set; }
        public double? UIso { get; set; }
        public CMCIFMatrix UAni { get; set; }
        public double? BIso { get; set; }
        public CMCIFMatrix BAni { get; set; }

        public CIFSite()
        {
            FracCoordinates = new CMCIFVector();
            Sigma = new CMCIFVector();
            UAni = new CMCIFMatrix();
            BAni = new CMCIFMatrix();
        }

        /// <summary>
        /// Two sites fit only when no field is set in both. Label is not compared, so different
        /// labels never block a fit.
        /// </summary>
        public bool FitsSite(CIFSite site2)
        {
            if ((!string.IsNullOrEmpty(Symbol) && !string.IsNullOrEmpty(site2.Symbol)) ||
                (DisorderGroup.HasValue && site2.DisorderGroup.HasValue) ||
                !FracCoordinates.FitsCIFVector(site2.FracCoordinates) ||
                !Sigma.FitsCIFVector(site2.Sigma) ||
                (Occupancy.HasValue && site2.Occupancy.HasValue) ||
                (UIso.HasValue && site2.UIso.HasValue) ||
                !UAni.FitsCIFMatrix(site2.UAni) ||
                (BIso.HasValue && site2.BIso.HasValue) ||
                !BAni.FitsCIFMatrix(site2.BAni))
                return false;
            return true;
        }

        public void MergeWithSite(CIFSite site2)
        {
            // Label is taken from site2 whenever it is non-empty, so the merged site carries the
            // second site's label.
            if (!string.IsNullOrEmpty(site2.Label))
                Label = site2.Label;
            if (!string.IsNullOrEmpty(site2.Symbol))
                Symbol = site2.Symbol;
            if (site2.DisorderGroup.HasValue)
                DisorderGroup = site2.DisorderGroup;
            FracCoordinates.Merge(site2.FracCoordinates);
            Sigma.Merge(site2.Sigma);
            if (site2.Occupancy.HasValue)
                Occupancy = site2.Occupancy.Value;
            if (site2.UIso.HasValue)
                UIso = site2.UIso.Value;
            if (site2.BIso.HasValue)
                BIso = site2.BIso.Value;
            UAni.Merge(site2.UAni);
            BAni.Merge(site2.BAni);
        }

        // This site specifies an ellipsoid
        public bool HasEllipsoid()
        {
            // An anisotropic matrix counts only when at least one of its rows is fully set,
            // matching IsBlank.
            if (UIso.HasValue || !UAni.IsBlank ||
                BIso.HasValue || !BAni.IsBlank)
                return true;
            return false;
        }

        // Tidy up ellipsoid parameters; do some error checking
        public void ValidateEllipsoid()
        {
            if (!HasEllipsoid())
                return;

            // A tensor that has its diagonal and one value from each off-diagonal pair is filled
            // in symmetrically. Otherwise it is marked unusable.
            if (!BAni.IsBlank)
            {
                if (BAni.TensorSet())
                    BAni.MakeSymmetric();
                else
                {
                    // With the first diagonal entry nulled, TensorSet is false for this matrix
                    // from now on. The other entries stay in place.
                    BAni.Row1.X = null;
                    Logger.Instance.Warn(string.Format("Incomplete set of Bij temperature factors for site '{0}'; discarding data", Label));
                }
            }

            if (!UAni.IsBlank)
            {
                if (UAni.TensorSet())
                    UAni.MakeSymmetric();
                else
                {
                    UAni.Row1.X = null;
                    Logger.Instance.Warn(string.Format("Incomplete set of Uij temperature factors for site '{0}'; discarding data", Label));
                }
            }

            // Zero or negative isotropic values are dropped: a BIso of 0.0 becomes null.
            if (BIso.HasValue && BIso.Value <= 0)
                BIso = null;

            if (UIso.HasValue && UIso.Value <= 0)
                UIso = null;
        }

        /// <summary>
        /// Label is ignored, so a site that has only a label counts as blank.
        /// </summary>
        public bool IsBlank()
        {
            if (string.IsNullOrEmpty(Symbol) &&
                 !DisorderGroup.HasValue &&
                FracCoordinates.IsBlank &&
                Sigma.IsBlank &&
                !Occupancy.HasValue &&
                 !UIso.HasValue &&
                UAni.IsBlank &&
                !BIso.HasValue &&
                BAni.IsBlank)
                return true;
            return false;
        }

        /// <summary>
        /// The vectors and matrices are cleared in place rather than replaced, so any other
        /// reference to them also sees the cleared state.
        /// </summary>
        public void Clear()
        {
            Label = null;
            Symbol = null;
            DisorderGroup = null;
            FracCoordinates.Clear();
            Sigma.Clear();
            Occupancy = null;
            UIso = null;
            UAni.Clear();
            BIso = null;
            BAni.Clear();
        }

        // Deep copy
        public CIFSite Clone()
        {
            var res = new CIFSite();
            res.Label = Label;
            res.Symbol = Symbol;
            res.DisorderGroup = DisorderGroup;
            res.Occupancy = Occupancy;
            res.UIso = UIso;
            res.BIso = BIso;
            // Merging into the new, blank components copies just the set values. The copy shares
            // no vector or matrix objects with this site.
            res.FracCoordinates.Merge(FracCoordinates);
            res.Sigma.Merge(Sigma);
            res.UAni.Merge(UAni);
            res.BAni.Merge(BAni);
            return res;
        }
        public override string ToString()
        {
            // With the invariant culture, the decimal separator is '.' on every machine. A null
            // value in the string.Format arguments prints as an empty string. Sigma, BIso and BAni
            // are not shown.
            var fi = System.Globalization.CultureInfo.InvariantCulture;
            
            return string.Format(fi, "{0} ({1} {2:F3}) group: {3} xyz: ({4:F3}, {5:F3}, {6:F3}) uIso: {7:F3} uij: [[{8:F3} {9:F3} {10:F3}][{11:F3} {12:F3} {13:F3}][{14:F3} {15:F3} {16:F3}]]",
                               Label, Symbol, Occupancy, DisorderGroup,
                               FracCoordinates.X, FracCoordinates.Y, FracCoordinates.Z,
                               UIso,
                               UAni.Row1.X, UAni.Row1.Y, UAni.Row1.Z,
                               UAni.Row2.X, UAni.Row2.Y, UAni.Row2.Z,
                               UAni.Row3.X, UAni.Row3.Y, UAni.Row3.Z);
        }
    };
}
