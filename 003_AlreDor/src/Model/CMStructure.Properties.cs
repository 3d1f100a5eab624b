/*
 * Holds the state of a structure model (atoms, bonds, polyhedra, annotations, volumetric datasets,
 * surface settings and display defaults) and derives selection and visibility views from it.
 * Collections live in private lists exposed only as read-only wrappers. SetAtoms, SetBonds and
 * SetPolyhedra replace a list wholesale, AddAtoms and AddBonds append to one, and each either
 * raises a change flag or clears the cached bond search so later code knows to rebuild. Selection
 * and visibility properties are recomputed on every access by filtering on each item's Visible and
 * Selected flags, and HasSelection combines them. Cell geometry comes through virtual members
 * whose defaults describe a unit orthogonal cell, and redraws and info rebuilds are requested by
 * setting flags that other code reads and clears.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Documents;

using CMUtils;
using VelriRia;
using AlreDor.Utils;
using AlreDor.CMGraphics.SurfaceReconstruction;

namespace AlreDor.Model
{
    public abstract partial class CMStructure : CMIRedBlueStereo, ICloneable
    {
        #region -- Properties --

        // atom, bond and polyhedral specifications

        public double AtomBondLineWidth { get; set; }
        public double LatticePlaneEdgeWidth { get; set; }
        public CMPolyFrameStyle PolyFrameStyle { get; set; }
        public double PolyFrameWidth { get; set; }
        public double PolyTranslucency { get; set; }
        public Boolean AllowConcavePolyhedra { get; set; }
        public Boolean UseEllipsoidsInPolyhedra { get; set; }
        public Boolean UseCurvatureShadingForPolyhedra { get; set; }
        /// <summary>
        /// Defaults to 0.025 in the constructor.
        /// </summary>
        public double MaxPolyhedralOutOfPlaneTolerance { get; set; }

        /// <summary>
        /// The two flags below are raised together by ReplotAndUpdatePreview, while
        /// FastReplotAndUpdatePreview raises only PreviewImageNeedsUpdate, so a full update is
        /// requested only through the first.
        /// </summary>
        public CMImage PreviewImage { get; set; }
        public Boolean PreviewImageNeedsUpdate { get; set; }
        public Boolean PreviewImageNeedsFullUpdate { get; set; }

        #region -- sensitive? --

        public Boolean IsLocked { get; set; }
        public Boolean Visible { get; set; }
        public Boolean OrientationHasChanged { get; set; }

        // set by plotter...

        public CMMatrix OriMat { get; set; }

        // if there are no atom or polys actually in the scene then we still
        // need to know which way the view point is facing. This is set...

        public CMVector ViewDn { get; set; }

        #endregion

        #region -- atoms --

        /// <summary>
        /// AsReadOnly builds a new wrapper over the current _Atoms list on each access, so a
        /// wrapper taken before SetAtoms keeps viewing the old list rather than the replacement.
        /// </summary>
        public ReadOnlyCollection<CMAtom> Atoms => _Atoms.AsReadOnly();

        // Must be called by subclasses each time atoms are changed
        protected void AddAtoms(IEnumerable<CMAtom> atoms)
        {
            // Appends without checking for duplicates; raising AtomsHasChanged is what tells
            // consumers the atom list differs from what they last saw.
            _Atoms.AddRange(atoms);
            AtomsHasChanged = true;
        }

        /// <summary>
        /// Both base versions hand back a fresh empty list on each call, so callers may modify the
        /// result; subclasses that know their cell override them.
        /// </summary>
        protected virtual List<CMAtom> VisibleCellAtoms() { return Enumerable.Empty<CMAtom>().ToList(); }
        protected virtual List<CMAtom> GetAtomsInZerothCell() { return Enumerable.Empty<CMAtom>().ToList(); }

        public void SetAtoms(IList<CMAtom> atoms)
        {
            // ToList copies the caller's list, so later edits to the argument do not reach the
            // structure; a null argument makes ToList throw ArgumentNullException before anything
            // is changed.
            _Atoms = atoms.ToList();
            AtomsHasChanged = true;
        }

        /// <summary>
        /// Raised by AddAtoms and SetAtoms; nothing in this file resets it.
        /// </summary>
        public Boolean AtomsHasChanged { get; set; }

        public List<CMAtomVector> AtomVectors { get; set; }

        #endregion

        #region -- atom visibility --

        /// <summary>
        /// Makes a full pass over the atoms on every read, so cache the value rather than reading
        /// it inside a loop.
        /// </summary>
        public int NumVisibleAtoms => Atoms.Count(a => a.Visible);

        public IEnumerable<CMAtom> VisibleAtoms => Atoms.Where(a => a.Visible);

        /// <summary>
        /// Same as SelectedAtoms, except that in the polyhedral model it drops selected vertices of
        /// visible, solid-style polyhedra, so that operations such as draglines don't start from
        /// polyhedron corners.
        /// </summary>
        public IEnumerable<CMAtom> SelectedAtomsExcludingPolyhedralVertices
        {
            get
            {
                var sel = SelectedAtoms;
                if (sel == null)
                    return null;

                // Other model types return the plain selection unchanged.
                if (ModelType == CMModelType.kModelTypePolyhedral)
                {
                    var list = sel.ToList();

                    // Selected atoms include polyhedral vertices. This is essential
                    // when translating/rotating them.
                    //
                    // But for many operations we don't want this, e.g. draglines which
                    // would otherwise draw from vertices of polyhedra.
                    //
                    // So we return selected atoms excluding any that form used ('visible')
                    // solid polyhedra.

                    var polys = SelectedPolyhedra?.ToList() ?? Enumerable.Empty<CMPolyhedron>();

                    // A polyhedron is skipped unless it is both solid-style and visible; only then
                    // can its vertices be removed from the result.
                    foreach (var p in polys)
                    {
                        if (!CMPolyhedron.IsSolidStyle(p.Style))
                            continue;

                        if (!p.Visible)
                            continue;

                        // Only vertices the user has selected are considered, since unselected
                        // ones are not in the list anyway.
                        var sv = p.Vertices.Where(v => v.Selected);
                        foreach (var v in sv)
                        {
                            // Ball-and-stick/stick atoms have no bonds, so drag them as usual
                            if (CMPolyhedron.IsBallOrStickStyle(v.PolyStyle))
                                continue;

                            // List.Remove drops the first equal entry and returns false when there
                            // is none, so a vertex shared by two polyhedra is removed once and the
                            // second attempt does nothing.
                            list.Remove(v);
                        }
                    }

                    // Returns a new list, so callers cannot alter the working copy.
                    return list.ToList();
                }

                return sel;
            }
        }

        /// <summary>
        /// Selection also requires visibility, so a hidden atom that is still marked Selected is
        /// left out here and in every count built on this property.
        /// </summary>
        public IEnumerable<CMAtom> SelectedAtoms => Atoms.Where(a => a.Visible && a.Selected);

        public IEnumerable<CMAtom> UnselectedAtoms => Atoms.Where(a => a.Visible && !a.Selected);

        /// <summary>
        /// Count() walks the whole sequence; Any() would stop at the first match, but the result is
        /// the same.
        /// </summary>
        public Boolean HasSelectedAtoms => SelectedAtoms.Count() > 0;

        public int NumSelectedAtoms => SelectedAtoms != null ? SelectedAtoms.Count() : 0;

        #endregion

        #region -- bonds --

        /// <summary>
        /// A bond counts as selected only when it is marked Selected and both of its end atoms are
        /// visible.
        /// </summary>
        public IEnumerable<CMBond> SelectedBonds => Bonds?.Where(b => b.Atom1.Visible && b.Atom2.Visible && b.Selected);

        public int NumSelectedBonds => SelectedBonds != null ? SelectedBonds.Count() : 0;

        /// <summary>
        /// Yields the bonds whose end atoms are both non-null and visible, or null instead of an
        /// empty sequence when there are no bonds or none qualify, so callers must check for null.
        /// For example, three bonds with one touching a hidden atom give a list of two.
        /// </summary>
        public IEnumerable<CMBond> VisibleBonds
        {
            get
            {
                if (Bonds != null && Bonds.Count > 0)
                {
                    // Capacity is preset to the total bond count, the largest the result can be.
                    var list = new List<CMBond>(Bonds.Count);

                    foreach (var b in Bonds)
                    {
                        var a1 = b.Atom1;
                        var a2 = b.Atom2;

                        if (a1 != null && a2 != null)
                        {
                            if (a1.Visible && a2.Visible)
                            {
                                list.Add(b);
                            }
                        }
                    }

                    if (list.Count > 0)
                        return list;
                }

                // Null, not an empty list, is the signal that nothing is drawable.
                return null;
            }
        }

        public ReadOnlyCollection<CMBond> Bonds => _Bonds.AsReadOnly();

        public bool HasEllipsoids { get; set; }

        /// <summary>
        /// Copies the list and then clears the cached bond search, so the next search rebuilds from
        /// the new bonds.
        /// </summary>
        public void SetBonds(IList<CMBond> bonds)
        {
            _Bonds = bonds.ToList();
            ClearBondSearch();
        }

        // Must be called by subclasses each time bonds are changed
        protected void AddBonds(IEnumerable<CMBond> bonds)
        {
            // Appending also invalidates the cached bond search, for the same reason as in
            // SetBonds.
            _Bonds.AddRange(bonds);
            ClearBondSearch();
        }

        #region - bond specs -

        // main bond specs stored as bond table...

        public List<CMBondSpecification> BondSpecs { get; set; }

        #endregion

        #endregion

        #region -- atom vectors --

        /// <summary>
        /// A vector counts as selected only while its host atom is visible; a null AtomVectors list
        /// yields null rather than an empty sequence.
        /// </summary>
        public IEnumerable<CMAtomVector> SelectedAtomVectors => AtomVectors?.Where(v => v.HostAtom.Visible && v.Selected);
        public int NumSelectedAtomVectors => SelectedAtomVectors != null ? SelectedAtomVectors.Count() : 0;

        #endregion

        #region -- selections --

        /// <summary>
        /// The checks stop at the first true term, so an atom selection spares the bond, vector,
        /// annotation and voxel scans. SelectedAnnotations needs Annotations to be non-null, or
        /// this throws.
        /// </summary>
        public Boolean HasSelection =>
            SelectedAtoms.Any()
            || (SelectedBonds != null && SelectedBonds.Any())
            || (SelectedAtomVectors != null && SelectedAtomVectors.Any())
            || SelectedAnnotations.Any()
            || HasSelectedVoxels;

        #endregion

        #region -- polyhedra --

        /// <summary>
        /// Like Atoms, each access wraps whatever list _Polyhedra currently holds.
        /// </summary>
        public ReadOnlyCollection<CMPolyhedron> Polyhedra => _Polyhedra.AsReadOnly();

        public void SetPolyhedra(IList<CMPolyhedron> polyhedra)
        {
            // Copies the argument and raises PolyhedraHasChanged so consumers rebuild their
            // polyhedra.
            _Polyhedra = polyhedra.ToList();
            PolyhedraHasChanged = true;
        }

        public bool IsSlab { get; set; }

        public Boolean PolyhedraHasChanged { get; set; }

        /// <summary>
        /// Both views delegate to ArrayOfPolyhedraWithSelection, passing the selection state
        /// wanted.
        /// </summary>
        public IEnumerable<CMPolyhedron> SelectedPolyhedra => ArrayOfPolyhedraWithSelection(true);
        public IEnumerable<CMPolyhedron> UnSelectedPolyhedra => ArrayOfPolyhedraWithSelection(false);

        private VisibleAtom[] VisibleAtomsForFastRotation = null;

        #endregion

        #region -- annotations --

        public List<CMAnnotation> Annotations { get; set; }

        /// <summary>
        /// Both filters dereference Annotations directly, so setting Annotations to null makes them
        /// throw.
        /// </summary>
        public IEnumerable<CMAnnotation> SelectedAnnotations => Annotations.Where(a => a.Selected);
        public IEnumerable<CMAnnotation> UnSelectedAnnotations => Annotations.Where(a => !a.Selected);

        public int NumSelectedAnnotations => SelectedAnnotations != null ? SelectedAnnotations.Count() : 0;

        #region -- annotation:lines --

        /// <summary>
        /// The type test runs before Cast, so Cast never meets an item of another annotation type.
        /// </summary>
        public IEnumerable<CMAnnotationLine> SelectedLineAnnotations => Annotations.Where(a => a is CMAnnotationLine && a.Selected).Cast<CMAnnotationLine>();
        public int NumSelectedLineAnnotations => SelectedLineAnnotations.Count();

        #endregion

        #region -- annotation:text --

        public IEnumerable<CMAnnotationText> SelectedTextAnnotations => Annotations.Where(a => a is CMAnnotationText && a.Selected).Cast<CMAnnotationText>();
        public int NumSelectedTextAnnotations => SelectedTextAnnotations.Count();

        #endregion

        #endregion

        #region -- volumetric data --

        public List<CMVolumetricDataset> Datasets { get; set; } = new List<CMVolumetricDataset>();

        /// <summary>
        /// Hidden datasets are ignored, and the scan returns true at the first visible dataset that
        /// reports selected voxels; an empty list gives false.
        /// </summary>
        public Boolean HasSelectedVoxels
        {
            get
            {
                var sel = Datasets.Where(a => a.Visible);
                foreach (var d in sel)
                {
                    if (d.HasSelectedVoxels())
                        return true;
                }

                return false;
            }
        }

        #endregion

        #region - surface

        public Boolean ShowSurface { get; set; }
        public CMSurfaceType SurfaceType { get; set; }
        public CMSurfaceStyle SurfaceStyle { get; set; }
        public Boolean UseSurfaceColor { get; set; }
        public double SurfaceProbeRadius { get; set; }
        public CMColor SurfaceColor { get; set; }
        public double SurfaceOpacity { get; set; }
        // surface [SurfaceGenerator] stored here...
        public List<CMColorPoint> SurfacePoints { get; set; } = null;
        /// <summary>
        /// Stays null until a surface is generated, and RequestNewSurface sets it back to null; the
        /// area and volume reports do nothing while it is null.
        /// </summary>
        public CMVolumetricDataset SurfaceDataset { get; set; } = null;
        public CMGraphicsSurface GLSurface { get; private set; }

        /// <summary>
        /// Both radii scale with MinBallRadius. With the constructor's fractions of 0.25 and 0.4
        /// and a MinBallRadius of 0.4, BondRadius is 0.1 and StickRadius is 0.16.
        /// </summary>
        public double BondRadius => BondRadiusFrac * MinBallRadius;
        public double StickRadius => StickRadiusFrac * MinBallRadius;

        /// <summary>
        /// True for the Van der Waals and solvent-excluded types, and false for space-filling and
        /// any other type.
        /// </summary>
        public bool SurfaceUsesVanDerWaalsRadii => SurfaceType == CMSurfaceType.kSurfaceTypeVanDerWaals || SurfaceType == CMSurfaceType.kSurfaceTypeSolventExcluded;

        /// <summary>
        /// Gives a readable name for SurfaceType, used in the log lines below. The solvent-excluded
        /// name carries the probe radius to two decimals in invariant culture, so a radius of 1.4
        /// gives "1.40 Å solvent-excluded".
        /// </summary>
        public String SurfaceDescription()
        {
            switch (SurfaceType)
            {
                case CMSurfaceType.kSurfaceTypeSpaceFilling: return "space-filling";
                case CMSurfaceType.kSurfaceTypeVanDerWaals: return "Van-der-Waals";
                case CMSurfaceType.kSurfaceTypeSolventExcluded:
                    return string.Format(CultureInfo.InvariantCulture, "{0:F2} Å solvent-excluded", SurfaceProbeRadius);
                default:
                    return "unknown";
            }
        }

        /// <summary>
        /// Logs an approximate surface area only while the surface is shown and a dataset exists;
        /// otherwise nothing is written. The cell Volume is passed to the dataset, and the voxel
        /// grid size is logged after the area.
        /// </summary>
        public void CalculateSurfaceArea()
        {
            if (ShowSurface && SurfaceDataset != null)
            {
                var area = SurfaceDataset.SurfaceAreaForCellVolume(Volume);

                WindowLogger.Instance.Info(string.Empty);
                WindowLogger.Instance.InfoFormat("Approximate area of {0} surface around \"{1}\": {2:F2} Å²",
                    SurfaceDescription(), Name, area);

                var numVox = SurfaceDataset.NumVoxels;
                WindowLogger.Instance.InfoFormat("(Using {0} x {1} x {2} voxels)",
                    numVox.X, numVox.Y, numVox.Z);
            }
        }

        /// <summary>
        /// Mirrors CalculateSurfaceArea, but asks the dataset for the filled volume within the cell
        /// Volume.
        /// </summary>
        public void CalculateVolumeEnclosedBySurface()
        {
            if (ShowSurface && SurfaceDataset != null)
            {
                var volume = SurfaceDataset.FilledVolumeForCellVolume(Volume);

                WindowLogger.Instance.Info(string.Empty);
                WindowLogger.Instance.InfoFormat("Volume enclosed by {0} surface in \"{1}\": {2:F2} Å³",
                    SurfaceDescription(), Name, volume);

                var numVox = SurfaceDataset.NumVoxels;
                WindowLogger.Instance.InfoFormat("(Using {0} x {1} x {2} voxels)",
                    numVox.X, numVox.Y, numVox.Z);
            }
        }

        #endregion

        #region - atom appearance -

        // radii and label info...

        public double MinBSSphereRadius { get; set; }
        public double BSSphereRadiusFrac { get; set; }
        public double MinBallRadius { get; set; }
        public double BondRadiusFrac { get; set; }
        public double StickRadiusFrac { get; set; }
        public double ThinBondRadiusFrac { get; set; }
        public double EllipsoidProbability { get; set; }
        public double EllipsoidSphereRadius { get; set; }

        // atom label stuff...

        public CMAtomLabelType AtomLabelType { get; set; }
        public CMAtomLabelPosition AtomLabelPosition { get; set; }
        public bool AtomLabelAutoPosition { get; set; }

        // text attribs for atom labels and crystal name...

        public String LabelFontName { get; set; }
        public double LabelFontSize { get; set; }
        public CMFontStyle LabelFontStyle { get; set; }

        #endregion

        #region - monte carlo -

        public float MonteCarloMinRatio { get; set; }
        public float MonteCarloMaxRatio { get; set; }
        public float LeastSquaresGradientConvergence { get; set; }
        public float LeastSquaresDisplacementConvergence { get; set; }
        public float MonteCarloMinAcceptanceRatio { get; set; }
        public float MonteCarloMaxAcceptanceRatio { get; set; }

        #endregion

        #region - contents of struc info box -

        /// <summary>
        /// Base structures rank 0; subclasses override to report their own ranking.
        /// </summary>
        public virtual int Ranking => 0;

        public double AtomZMax { get; set; }
        public double AtomZMin { get; set; }

        /// <summary>
        /// Sets AtomZMin and AtomZMax, the depth range that depth fading and the renderer's furthest
        /// z read, to the orthogonal z extent of the visible atoms, their plotted radii included.
        /// With no visible atom the range is left as it is.
        /// </summary>
        public void UpdateDepthFadingRange()
        {
            // The starting values are sentinels: if no atom is visible, zMin stays at MaxValue and
            // zMax at MinValue, which the check below detects.
            double zMin = double.MaxValue;
            double zMax = double.MinValue;
            // Walks _Atoms directly and includes each atom's plot radius, so the range covers
            // whole spheres. Atoms at z = 2 with radius 0.5 and at z = -1 with radius 0.3 give a
            // range from -1.3 to 2.5.
            foreach (CMAtom atom in _Atoms)
            {
                if (!atom.Visible) continue;
                zMin = Math.Min(zMin, atom.OrthoCoordinates.Z - atom.PlotRadius);
                zMax = Math.Max(zMax, atom.OrthoCoordinates.Z + atom.PlotRadius);
            }
            if (zMin > zMax) return;
            AtomZMin = zMin;
            AtomZMax = zMax;
        }
        public double MaxDim { get; set; }
        public CMVector PlotCentre { get; set; }

        // user notes and (optional) keywords
        public String Notes { get; set; }
        public List<String> Keywords { get; set; }
        public String StringNotes { get; set; }

        // v5.3 normal text (for ascii gr and cif files)...
        public String InfoString { get; set; }
        // v5.3 mixed or rich text..
        public IEnumerable<Block> InfoOverview { get; set; }
        public IEnumerable<Block> InfoPositions { get; set; }
        public IEnumerable<Block> InfoEllipsoids { get; set; }

        /// <summary>
        /// Each flag is raised by the matching UpdateInfo method and cleared by the matching Build
        /// method.
        /// </summary>
        public Boolean InfoOverviewHasChanged { get; set; }
        public Boolean InfoPositionsHasChanged { get; set; }
        public Boolean InfoEllipsoidsHasChanged { get; set; }

        // v5.3 info tab controls...
        public CMFont InfoFont { get; set; }
        public CMFont SelectionFont { get; set; }

        #endregion

        #region -- struc bond-search parameters --

        /// <summary>
        /// Dropping the cache forces the next bond search to rebuild its bond list; SetBonds,
        /// AddBonds and the constructor all call this.
        /// </summary>
        public void ClearBondSearch()
        {
            CachedBondsToSearch = null;
        }

        // common bond-search parameters...

        private List<BondTable> kDefSpecs = new List<BondTable>
        {
            new BondTable("C", "C", 0, 1.69),
            new BondTable("C", "H", 0, 1.21),
            new BondTable("C", "N", 0, 1.6),
            new BondTable("C", "O", 0, 1.57),
            new BondTable("C", "P", 0, 2.02),
            new BondTable("C", "S", 0, 2.0),
            new BondTable("C", "Cl", 0, 1.95),
            new BondTable("C", "F", 0, 1.52),
            new BondTable("C", "Si", 0, 2.06),
            new BondTable("H", "O", 0, 1.05),
            new BondTable("H", "N", 0, 1.10),
            new BondTable("N", "N", 0, 1.60),
            new BondTable("N", "O", 0, 1.50),
            new BondTable("O", "O", 0, 1.63),
            new BondTable("S", "S", 0, 2.26),
            new BondTable("Si", "O", 0, 1.73),
            new BondTable("Al", "O", 0, 1.82),
            new BondTable("Na", "O", 0, 3.00),
            new BondTable("Mg", "O", 0, 2.00),
            new BondTable("K", "O", 0, 3.40),
            new BondTable("Ti", "O", 0, 2.00)
        };

        #endregion

        #region -- H-bond search parameters --

        /// <summary>
        /// Element symbols kept as hydrogen-bond acceptors for the H-bond search.
        /// </summary>
        private readonly string[] HydrogenBondAcceptors = { "O", "N", "S", "F", "Cl", "Br" };

        #endregion

        #endregion

        #region -- Standard Structure Types --

        // struc data...

        public CMStructure() //Constructor
        {
            // Collections are created first, so every list-backed property is non-null before
            // InitGraphicStuff and the later setters run.
            _Atoms = new List<CMAtom>();

            AtomVectors = new List<CMAtomVector>();

            BondSpecs = new List<CMBondSpecification>();
            _Bonds = new List<CMBond>();

            _Polyhedra = new List<CMPolyhedron>();

            Annotations = new List<CMAnnotation>();

            Datasets = new List<CMVolumetricDataset>();

            ClearBondSearch();

            InitGraphicStuff();

            // A new structure starts hidden.
            Visible = false;

            AllowConcavePolyhedra = false;
            UseCurvatureShadingForPolyhedra = false;
            MaxPolyhedralOutOfPlaneTolerance = 0.025;

            PolyTranslucency = 0.5;

            PlotSpecs = new CMPlotSpecs();

            Name = string.Empty;
            Notes = string.Empty;
            Keywords = null;

            InfoFont = new CMFont("Microsoft Sans Serif")
            {
                Size = 12
            };
            SelectionFont = new CMFont("Segoe UI")
            {
                Size = 12
            };

            // Some defaults, this one included, are assigned more than once in this constructor;
            // the later assignment is the one that holds.
            ThinBondRadiusFrac = 0.3;

            HasEllipsoids = false;

            AtomReflectivity = new CMReflectivity(0.25, 0.75, 1.0, 30);
            BondReflectivity = new CMReflectivity(0.5, 0.9, 1.0, 10);
            PolyReflectivity = new CMReflectivity();
            SurfaceReflectivity = new CMReflectivity(0.5, 1.0, 0.0, 1);
            PlaneReflectivity = new CMReflectivity(0.5, 1.0, 0.0, 1);

            PolyFrameWidth = 1.0;
            PolyFrameStyle = CMPolyFrameStyle.kPolyFrameStyleSubtle;
            PolyTranslucency = 0.5;

            ShowSurface = false;
            SurfaceStyle = CMSurfaceStyle.kSurfaceStyleSmooth;
            // The probe radius defaults to kWaterVanDerWaalsRadius; it is only used by the
            // solvent-excluded surface and its description.
            SurfaceProbeRadius = kWaterVanDerWaalsRadius;
            UseSurfaceColor = true;
            SurfaceType = CMSurfaceType.kSurfaceTypeVanDerWaals;
            SurfaceColor = new CMColor(1, 1, 0, 1);
            SurfaceOpacity = 0.95;

            // The minimum ball-and-stick sphere radius and the ellipsoid sphere radius both
            // default to kSamplingInterval.
            MinBSSphereRadius = kSamplingInterval;
            BSSphereRadiusFrac = 0.4;
            BondRadiusFrac = 0.25;
            StickRadiusFrac = 0.4;
            ThinBondRadiusFrac = 0.3;
            EllipsoidProbability = 0.5;
            EllipsoidSphereRadius = kSamplingInterval;

            UseEllipsoidsInPolyhedra = false;
            AllowConcavePolyhedra = false;
            UseCurvatureShadingForPolyhedra = false;

            AtomBondLineWidth = 1;
            SphereTranslucency = 0.5;
            LatticePlaneEdgeWidth = 2;

            AtomLabelType = CMAtomLabelType.kAtomLabelTypeSite;
            AtomLabelPosition = CMAtomLabelPosition.kAtomLabelPositionCentreRight;
            AtomLabelAutoPosition = false;
            LabelFontName = "Arial";
            LabelFontSize = 12;
            LabelFontStyle = CMFontStyle.Default();

            PlotCentre = new CMVector(0.0, 0.0, 0.0);
            ViewDn = new CMVector(0.0, 0.0, -1.0);
            // The identity orientation and a view direction along negative z describe an unrotated
            // view until the plotter sets its own.
            OriMat = CMMatrixMath.Identity();
            ModelType = CMModelType.kModelTypeBallAndStick;
            Axes = new CMCrystalAxes();

            // monte carlo...

            MonteCarloMinRatio = 0.0045f;
            MonteCarloMaxRatio = 2.0f;
            LeastSquaresGradientConvergence = 0.00001f;
            LeastSquaresDisplacementConvergence = 0.00001f;
            MonteCarloMinAcceptanceRatio = 5;
            MonteCarloMaxAcceptanceRatio = 20;

            IsSlab = false; //By default not for a slab

            // Raises both preview flags, so the first draw is a full update.
            ReplotAndUpdatePreview();
            SaveBackColor = null;
        }

        #region -- overloaded operators --

        // remaining methods must be overridden by subclasses...

        public virtual double A { get => 1.0; set { } }
        public virtual double B { get => 1.0; set { } }
        public virtual double C { get => 1.0; set { } }

        // Factors that turn a distance over an axis length into the fractional half-width of a
        // sphere along that axis: 1 for orthogonal axes.
        public virtual CMVector RangeExtensionFactors() => new CMVector(1.0, 1.0, 1.0);
        /// <summary>
        /// The angle, volume and tensor defaults describe a unit orthogonal cell, and their setters
        /// discard any value given; CalculateSurfaceArea and CalculateVolumeEnclosedBySurface pass
        /// Volume straight to the dataset.
        /// </summary>
        public virtual double Alpha { get => 90.0; set { } }
        public virtual double Beta { get => 90.0; set { } }
        public virtual double Gamma { get => 90.0; set { } }
        public virtual double Volume { get => 1.0; set{ } }

        public virtual CMMatrix DirectMetricTensor { get => CMMatrixMath.Identity(); set { } }

        /// <summary>
        /// The defaults span a single cell, from (0,0,0) to the unit vector.
        /// </summary>
        public virtual CMVector RangeMin { get => CMVectorMath.ZeroVector(); set { } }
        public virtual CMVector RangeMax { get => CMVectorMath.UnitVector(); set { } }

        // site and atom info...

        public virtual ReadOnlyCollection<CMSite> Sites => Enumerable.Empty<CMSite>().ToList().AsReadOnly();

        /// <summary>
        /// The base returns null, not an empty dictionary, so callers must be ready for null.
        /// </summary>
        protected virtual Dictionary<CMSite, int> SiteIndicesForSites()
        {
            return null;
        }

        /// <summary>
        /// Clearing both the points and the dataset makes the next plot generate the surface again,
        /// and the full replot request makes sure that happens.
        /// </summary>
        public void RequestNewSurface()
        {
            SurfacePoints = null;
            SurfaceDataset = null;
            ReplotAndUpdatePreview();
        }

        #endregion

        #region -- preview and info --

        /// <summary>
        /// Requests a full preview rebuild; FastReplotAndUpdatePreview below requests only the
        /// lighter update.
        /// </summary>
        public void ReplotAndUpdatePreview()
        {
            PreviewImageNeedsUpdate = true;
            PreviewImageNeedsFullUpdate = true;
        }

        public void FastReplotAndUpdatePreview()
        {
            PreviewImageNeedsUpdate = true;
        }

        /// <summary>
        /// Each of the three calls overwrites InfoString, so after UpdateInfo it holds
        /// "(Ellipsoids)", while all three change flags stay raised.
        /// </summary>
        public void UpdateInfo()
        {
            UpdateInfoOverview();
            UpdateInfoPositions();
            UpdateInfoEllipsoids();
        }

        public void UpdateInfoOverview()
        {
            InfoString = "(Overview)";
            InfoOverviewHasChanged = true;
        }

        public void UpdateInfoPositions()
        {
            InfoString = "(Positions)";
            InfoPositionsHasChanged = true;
        }

        public void UpdateInfoEllipsoids()
        {
            InfoString = "(Ellipsoids)";
            InfoEllipsoidsHasChanged = true;
        }

        /// <summary>
        /// The base only clears the change flag; overrides can build the info content before doing
        /// the same.
        /// </summary>
        public virtual void BuildInfo()
        {
            InfoOverviewHasChanged = false;
        }

        public virtual void BuildInfoPositions()
        {
            InfoPositionsHasChanged = false;
        }

        public virtual void BuildInfoEllipsoids()
        {
            InfoEllipsoidsHasChanged = false;
        }

        #endregion

        #region -- overloaded operators --

        /// <summary>
        /// Returns true only when strictly more than half of the selected atoms show labels, and
        /// stops counting once that is reached. With 5 selected atoms half is 2, so 3 must be
        /// labelled; with 4 selected, 3 are needed too; with none selected the answer is false.
        /// </summary>
        public Boolean AreSelectedAtomsLabelled()
        {
            var answer = false;

            var list = SelectedAtoms.ToList();
            var half = list.Count / 2;
            var count = 0;

            foreach (var a in list)
            {
                if (a.ShowLabel)
                {
                    count++;
                    if (count > half)
                    {
                        answer = true;
                        break;
                    }
                }
            }

            return answer;
        }

        /// <summary>
        /// Applies the same strict-majority test to the visible atoms: 6 visible atoms need 4
        /// labelled ones, and an empty scene returns false at once.
        /// </summary>
        public Boolean AreAtomLabelsVisible()
        {
            var answer = false;

            var list = VisibleAtoms.ToList();
            if (list == null || list.Count == 0)
                return false;

            var count = list.Count;
            var labelled = 0;
            foreach (var a in list.Where(a => a.ShowLabel))
            {
                labelled++;
                if (labelled > count / 2)
                {
                    answer = true;
                    break;
                }
            }

            return answer;
        }

        #endregion

        #region - coordination stuff

        #region Methods: Coordination numbers

        // calculate the coordination number of specificied atom...

        private int CoordNumForAtom(CMAtom atom)
        {
            // Uses the site's stored coordination number when the atom has a site, and otherwise
            // counts its bonded neighbours through NumPrimaryBondedNeighbours.
            if (atom.Site != null)
            {
                return atom.Site.CoordNum;
            }
            else
            {
                // there might not be an underlying site -- code to be
                // called only for testing purposes...

                return NumPrimaryBondedNeighbours(atom);
            }
        }

        /// <summary>
        /// Atoms follow the same rule as CoordNumForAtom and sites report CoordNum directly, while
        /// null or any other descriptor type gives 0.
        /// </summary>
        public int CoordNumForAtomDescriptor(CMAtomDescriptor descriptor)
        {
            if (descriptor != null)
            {
                if (descriptor is CMAtom atom)
                {
                    if (atom.Site != null)
                        return atom.Site.CoordNum;

                    // there might not be an underlying site -- code to be
                    // called only for testing purposes...

                    return NumPrimaryBondedNeighbours(atom);
                }
                else if (descriptor is CMSite site)
                {
                    return site.CoordNum;
                }
            }

            return 0;
        }

        /// <summary>
        /// Does nothing in the base; subclasses override it to compute coordination numbers.
        /// </summary>
        public virtual void CalculateCoordinationNumbers()
        {
        }

        #endregion

        #endregion

        #region -- atom labels --

        /// <summary>
        /// Sets the label flag on every atom, hidden ones included, then requests a full replot so
        /// the change is drawn.
        /// </summary>
        public virtual void ShowAtomLabels(Boolean show) // this must be overridden by struc subclasses...
        {
            foreach (var a in Atoms)
            {
                a.ShowLabel = show;
            }

            ReplotAndUpdatePreview();
        }

        #endregion

        #endregion
    }
}
