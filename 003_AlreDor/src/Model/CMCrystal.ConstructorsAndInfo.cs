/*
 * Builds and copies crystal structures and renders their site tables for display. The copy
 * constructor fills a new crystal from a source, cloning its vectors, matrices, sites and planes.
 * It then points each copied atom at the copied site that sits at the same index in the source's
 * site list. The molecule-based constructor places a molecule's atoms in a new cell as sites and
 * generates the structure, while InitSlabWithCrystal reshapes this crystal into a slab bounded by
 * two shown lattice planes of a source crystal. The remaining methods work over Sites and the
 * atoms tied to them: colour resets, range trimming, hiding, formula totals, and the position and
 * thermal-parameter tables built as WPF Blocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using MelteVan;
using AlreDor.Utils;
using CMUtils;
using CMUtils.Internal;
using VelriRia;
using Prism.Commands;
using Vector3 = GlmNet.vec3;

namespace AlreDor.Model;

/// <summary>
/// Also represents 2D (layer) materials, if sub class of crys, you do stuff differently
/// </summary>
public partial class CMCrystal : CMStructure, CMIRedBlueStereo
{
    protected CMCrystal(CMCrystal crystal) : base(crystal)
    {
        A = crystal.A;
        B = crystal.B;
        C = crystal.C;
        Alpha = crystal.Alpha;
        Beta = crystal.Beta;
        Gamma = crystal.Gamma;
        HasErrors = crystal.HasErrors;
        SigmaA = crystal.SigmaA;
        SigmaB = crystal.SigmaB;
        SigmaC = crystal.SigmaC;
        SigmaAlpha = crystal.SigmaAlpha;
        SigmaBeta = crystal.SigmaBeta;
        SigmaGamma = crystal.SigmaGamma;

        SpaceGroupSymbol = crystal.SpaceGroupSymbol;
        LatticeType = crystal.LatticeType;
        OriginChoice = crystal.OriginChoice;
        OriginShift = crystal.OriginShift.Clone();
        Geps = new List<CMSymmetryOperator>(crystal.Geps.Select((g) => (CMSymmetryOperator) g.Clone()));
        IsCentroSymmetric = crystal.IsCentroSymmetric;
        HasInversionOperator = crystal.HasInversionOperator;
        // Sites must be set before the atom loop below, because that loop looks up copied sites by
        // index in Sites.
        SetSites(crystal._Sites.Clone());

        ReciprocalMetricTensor = crystal.ReciprocalMetricTensor.Clone();
        DirectMetricTensor = crystal.DirectMetricTensor.Clone();
        UseEllipsoids = crystal.UseEllipsoids;
        NumAtomsInCell = crystal.NumAtomsInCell;

        RangeMin = crystal.RangeMin.Clone();
        RangeMax = crystal.RangeMax.Clone();
        PrevRangeMin = crystal.PrevRangeMin.Clone();
        PrevRangeMax = crystal.PrevRangeMax.Clone();
        CellFrame = (CMUnitCellFrame) crystal.CellFrame.Clone();
        LatticePlanes = new List<CMLatticePlane>(crystal.LatticePlanes.CMClone());

        if (crystal.DispersionCurvesStartVec != null)
            DispersionCurvesStartVec = crystal.DispersionCurvesStartVec.Clone();
        if (crystal.DispersionCurvesEndVec != null)
            DispersionCurvesEndVec = crystal.DispersionCurvesEndVec.Clone();
        if (crystal.DispersionCurves != null)
            DispersionCurves = crystal.DispersionCurves.ToList();
        else DispersionCurves = null;
        if (crystal.DispersionCurvesAtomPositions != null)
            DispersionCurvesAtomPositions = crystal.DispersionCurvesAtomPositions.ToList();
        else DispersionCurvesAtomPositions = null;

        // Left null rather than taken from the source.
        AtomsInZerothUnitCell = null;
        // Atoms here are the ones set up by the base constructor. They still reference the
        // source's sites, so each is rebound by index. This relies on Sites keeping the same order
        // as crystal.Sites. A site missing from the source list is logged and throws, which aborts
        // the copy.
        foreach (CMAtom atom in Atoms)
        {
            if (atom.Site != null)
            {
                int newSiteIndex = crystal.Sites.IndexOf(atom.Site);

                if (newSiteIndex != -1)
                {
                    CMSite newSite = Sites[newSiteIndex];
                    atom.Site = newSite;
                }
                else
                {
                    string message = $"-initWithCrystal failed to match atom site {atom.Site.Label}";
                    Logger.Instance.Warn(message);
                    throw new Exception(message);
                }
            }
        }

        // Recomputed from the copied A, B, C and angles rather than copied.
        CalculateReciprocalCell();
    }

    /// <summary>
    /// Goes through the copy constructor, so every rule of that constructor applies to the copy.
    /// </summary>
    public override object Clone()
    {
        CMCrystal mCopy = new CMCrystal(this);
        return mCopy;
    }

    /// <summary>
    /// Obtain a slab out of this crystal, with required planes perpendicular to the c axis.  The source crystal is a parameter to this
    /// </summary>
    /// <param name="sourceCrystal"></param>
    /// <returns></returns>
    public CMCrystal InitSlabWithCrystal(CMCrystal sourceCrystal)
    {
            //figure out which 2 are now perpendicular to c axis and those are the slab planes.  Ordered by lowest to highest in terms of orthogonal coords

            List<CMLatticePlane> slabPlanes = sourceCrystal.LatticePlanes.Where(l => l.Show).ToList();
            // Needs at least two shown planes. If there are fewer, this crystal is left unchanged
            // and null is returned.
            if (slabPlanes.Count < 2)
                return null;

            // Only the first two shown planes are used, in list order.
            CMLatticePlane p1 = slabPlanes[0];
            CMLatticePlane p2 = slabPlanes[1];

            //find the atoms between these planes
            List<CMAtom> slabAtoms = sourceCrystal.AtomsBetweenLatticePlane(p1, p2).ToList();
            // An empty region between the planes also gives null before anything on this crystal
            // changes.
            if (slabAtoms == null || slabAtoms.Count < 1)
                return null;


        // Start at extremes so the first atom sets both bounds.
        double minDistance = 9.99e99;
        double maxDistance = -9.99e99;

        CMAtom p1Atom = null;
        CMAtom p2Atom = null;

        // Both the nearest and the farthest atom are measured against p2. p1Atom ends up nearest
        // to it and p2Atom farthest from it.
        foreach (CMAtom atom in slabAtoms)
        {
            double distToFirst = p2.DistanceToPoint(atom.OrthoCoordinates);
            if (distToFirst < minDistance)
            {
                minDistance = distToFirst;
                p1Atom = atom;
            }

            if (distToFirst > maxDistance)
            {
                maxDistance = distToFirst;
                p2Atom = atom;
            }
        }

        if (p1Atom == null || p2Atom == null)
            return null;

        // The slab thickness is the spread of those distances plus MinMarchRValue. For example,
        // distances of 0.5 and 8.5 give 8.0 plus MinMarchRValue.
        double separation = Math.Abs(maxDistance - minDistance) + MinMarchRValue;
            this.Name = $"{sourceCrystal.Name} slab"; //single space before slab needed for formula...also used to determine which default slab to use when 2-sided is changed.

            this.LatticePlanes = this.LatticePlanes.Empty(); //so Generate() does not try to map these to crystal

            this.DiscardSymmetry();

            // Places the origin on the nearest atom, so the slab starts at fractional z = 0.
            this.MoveOriginToPoint(p1Atom.FracCoordinates);

            // Plane indices are rounded to whole numbers to form the new c direction, e.g. (1.02,
            // 0.0, 0.97) becomes (1, 0, 1).
            CMIntVector axis2 = new CMIntVector(p1.Indices.H.NearestInteger(),
                                             p1.Indices.K.NearestInteger(),
                                             p1.Indices.L.NearestInteger());

            this.ProjectCellOntoPlane(axis2);

        //how many times do we have to make the cell in the z direction to accommodate the separation?
        double newDSpacing = this.DSpacing(0.0, 0.0, 1.0);
        // Stack enough cells along c to cover the thickness. For example, a thickness of 12.3 with
        // a spacing of 5.0 gives Ceiling(2.46) = 3 cells.
        int repetitions = (int )Math.Ceiling((double )(separation / newDSpacing));
        this.MakeSupercell(1, 1, repetitions);

        //now we have to scale everything else so that the spacing goes back to what it was (but keep the added cell portion).
        newDSpacing *= repetitions;
        double addedGap = 100.0;            //added 100 angstroms gap above the layer to reset the spacing
        // Lengthening c by the factor (1 + 100/15) = 7.667 leaves the gap above the layer, and
        // dividing each z by the same factor keeps atoms at their absolute heights.
        double newCLength = this.C * (1.0 + addedGap / newDSpacing);
        double scaleAdjust = 1.0 + (addedGap / newDSpacing);
        // The slab top as a fraction of the new c, e.g. 12.3 / 15 / 7.667 ≈ 0.107.
        double minAdjusted = separation / newDSpacing / scaleAdjust;

        List<CMSite> shownSites = new List<CMSite>();

        foreach (CMSite site in this.Sites)
        {
            CMVector fracCoords = site.FracCoordinates;
            fracCoords.Z /= scaleAdjust;

            // Sites above the slab top are dropped. Only kept sites get the rescaled coordinate
            // written back.
            if (fracCoords.Z <= minAdjusted)
            {
                site.FracCoordinates = fracCoords;
                shownSites.Add(site);
            }
        }

        this.SetSites(shownSites);
        this.C = newCLength;
        this.RangeMin = new CMVector(0.0, 0.0, 0.0);
        // Shows a 3 × 3 patch of cells in the plane and, along c, only up to the rescaled top of
        // the original stack, 1 / scaleAdjust.
        this.RangeMax = new CMVector(3.0, 3.0, 1.0 / scaleAdjust);
        this.CellFrame.Show = false;
        // Runs only after sites, C and range are all set, so generation uses the final cell.
        this.Generate();

        //axis perpendicular to the layer = (0,0,1)
        CMVector zOrthoAxis = new CMVector(0.0, 0.0, 1.0);
        // The view is set along the layer normal, with the b direction as north.
        CMVector recipZ = CMVectorMath.LatticeVectorFromPlane(zOrthoAxis, this.DirectMetricTensor);
        CMVector northZ = new CMVector(0.0, 1.0, 0.0);
        this.SetViewDirectionWithLatticeVector(northZ, recipZ);
        return this;
    }

    /// <summary>
    /// cellPrms is read as a, b, c, alpha, beta, gamma and needs at least six entries.
    /// molecularCentroid is added to every transformed atom position, and minRange and maxRange
    /// become the display range.
    /// </summary>
    public CMCrystal( CMStructure sourceMolecule, double[] cellPrms, string spacegroupString, int newOriginChoice, CMVector molecularCentroid, CMVector minRange, CMVector maxRange )
        : base( sourceMolecule )
    {
        this.ReciprocalMetricTensor = new CMMatrix();
        this.DirectMetricTensor = new CMMatrix();
        this._Sites = new List<CMSite>();
        this.RangeMin = new CMVector();
        this.RangeMax = new CMVector();

        if (Bonds.Any() && (BondSpecs == null || !BondSpecs.Any()))
        {
            // Build bond specs driven by the real bonds.
            // This will be used once if no bond specs exist (as per the conditions
            // above), but could also be driven by some user action. Beware 
            // multiple calling.
            foreach (CMBond bond in Bonds)
            {
                this.AddBondSpecification( bond.Atom1, bond.Atom2 );
            }
        }
        // Cell errors are zeroed because a built cell carries no refinement uncertainties.
        this.A = cellPrms[0];
        this.B = cellPrms[1];
        this.C = cellPrms[2];
        this.Alpha = cellPrms[3];
        this.Beta = cellPrms[4];
        this.Gamma = cellPrms[5];
        this.HasErrors = false;
        this.SigmaA = 0.0;
        this.SigmaB = 0.0;
        this.SigmaC = 0.0;
        this.SigmaAlpha = 0.0;
        this.SigmaBeta = 0.0;
        this.SigmaGamma = 0.0;

        // Both must run before ViewDn and the orientation matrix below, which use
        // DirectMetricTensor.
        this.CalculateReciprocalCell();
        this.CalculateMetricTensor();

        if (String.IsNullOrWhiteSpace(spacegroupString) == false)
        {
            this.SpaceGroupSymbol = spacegroupString;
        }
        else
        {
            // A missing or blank symbol falls back to P 1.
            this.SpaceGroupSymbol = "P 1";
        }
        // The first character of the symbol, e.g. 'P' from "P 1" or 'F' from "F m -3 m".
        this.LatticeType = this.SpaceGroupSymbol[0];

        this.OriginShift = new CMVector();
        this.OriginChoice = newOriginChoice;

        // No symmetry operators are set, and both inversion flags start false.
        this.Geps = null;
        this.IsCentroSymmetric = false;
        this.HasInversionOperator = false;

        // The cell count is the molecule's atom count.
        this.NumAtomsInCell = sourceMolecule.Atoms.Count;

        this.RangeMin = minRange;
        this.RangeMax = maxRange;
        this.PrevRangeMin = this.RangeMin;
        this.PrevRangeMax = this.RangeMin;
        this.CellFrame = new CMUnitCellFrame();
        this.LatticePlanes = this.LatticePlanes.Empty();
        this.DispersionCurvesStartVec = new CMVector(0.0, 0.0, 0.0);
        this.DispersionCurvesEndVec = new CMVector(0.0, 0.0, 0.5);
        this.DispersionCurves = null;

        // Looks down -c, and the orientation matrix is built from that view direction.
        this.ViewDn = CMVectorMath.LatticeVectorFromHKL(0, 0, -1, this.DirectMetricTensor);

        CMVector axis1 = this.ViewDn;
        CMMatrix N = CMMatrixMath.OrientationMatrixWithViewDirection(this.DirectMetricTensor, axis1);
        this.OriMat = N;

        this.AtomsInZerothUnitCell = null;

        //rotate x rotation to vertical using only -z rotation
        CMVector northX = new CMVector(1.0, 0.0, 0.0);
        // The bearing of the rotated x axis is measured. If it exceeds the tolerance, the
        // orientation is turned about z by its negative, e.g. a bearing of 30° gives a rotation of
        // -30°.
        CMVector rotatedNorthX = CMMatrixMath.MultiplyVector(N, northX);
        double bearing = rotatedNorthX.Bearing().DegreesToRadians();
        if (Math.Abs(bearing) > 0.0001)
        {
            bearing = -bearing;
            CMMatrix M = new CMMatrix(new CMVector(Math.Cos(bearing), -Math.Sin(bearing), 0.0),
                                      new CMVector(Math.Sin(bearing), Math.Cos(bearing), 0.0),
                                      new CMVector(0.0, 0.0, 1.0));
            N = CMMatrixMath.MultiplyMatrix(M, N);
            this.OriMat = N;
        }

        // The inverse maps orthogonal offsets back into the cell frame used for site coordinates.
        CMMatrixMath.Invert(N, out CMMatrix inverseOrient );

        CMVector molCentroid = sourceMolecule.CentreOfGravity();
        List<CMSite> sites = new List<CMSite>(this.Atoms.Count);

        foreach( CMAtom atom in this.Atoms )
        {
            // Each atom's offset from the molecule's centre of gravity is mapped by the inverse
            // orientation, then shifted by molecularCentroid. The result becomes the new site's
            // fractional coordinates.
            CMVector mOrthoCoords = CMVectorMath.SubtractVector( atom.OrthoCoordinates, molCentroid );
            CMVector mTempCrd = CMMatrixMath.MultiplyVector( inverseOrient, mOrthoCoords );
            mTempCrd = CMVectorMath.Add( mTempCrd, molecularCentroid );

            // Make the site match the atom.
            CMSite mNewSite = AutoMapper.Mapper.Map<CMSite>(atom);
            mNewSite.FracCoordinates = mTempCrd;
            sites.Add( mNewSite );
        }
        this.CellFrame.Show = true;
        this.Axes.Show = true;

        // The atom list is replaced and the new sites are set, then Generate runs once both are in
        // place.
        this.SetAtoms(CMUtils.EnumerableExtensions.Empty<CMAtom>(Atoms));
        SetSites(sites);

        this.Generate();

        // PlotCentre is taken after generation so it reflects the generated atoms.
        this.PlotCentre = this.CentreOfGravity();
    }

    public override void ResetAtomColorsAndRadii()
    {
        // Sites are reset first, atoms then copy from their sites, and polyhedra copy from their
        // host atoms. Reordering these steps would spread stale values.
        foreach (CMSite site in this.Sites)
            site.ResetColorAndRadius();

        foreach (CMAtom atom in this.Atoms)
        {
            CMSite site = atom.Site;
            // Atoms with no site keep their current colour and radii.
            if (site != null)
            {
                atom.Color = site.Color.Clone();
                atom.Radius = site.Radius;
                atom.PlotRadius = site.PlotRadius;
            }
        }

        foreach (var p in this.Polyhedra)
        {
            if (p.HostAtom != null)
            {
                p.Color = p.HostAtom.Color.Clone();
            }
        }

        this.ReplotAndUpdatePreview();
    }

    public override IEnumerable<CMAtomDescriptor> VisibleAtomsOrSites()
    {
        // Sorting by site places atoms of the same site next to each other. The loop then keeps
        // one entry per run, giving each visible site once. A null site is added only when it
        // follows a non-null one.
        CMAtom[] visAtoms = this.VisibleAtoms.ToArray();
        Array.Sort(visAtoms, CMAtom.CompareBySite);

        List<CMSite> theSites = new List<CMSite>();
        CMSite lastSite = null;

        foreach (CMAtom atom in visAtoms)
        {
            if (atom.Site != lastSite)
            {
                lastSite = atom.Site;
                theSites.Add(lastSite);
            }
        }
        return theSites;
    }

    public override IEnumerable<CMAtomDescriptor> AtomsOrSites()
    {
        // Returns every site, visible or not.
        return Sites;
    }

    /// <summary>
    /// True when any atom bonded to the site belongs to that same site.
    /// </summary>
    private bool IsSelfBondedSite(CMSite theSite)
    {
        List<CMAtom> bondedAtoms = this.BondsArrayForSite(theSite);
        foreach (CMAtom bondedAtom in bondedAtoms)
        {
            CMSite bSite = bondedAtom.Site;
            if (bSite == theSite)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Molecules never qualify. Only the first bonded neighbour with a higher coordination number
    /// is examined. The site counts as a vertex unless that neighbour itself bonds to a site with a
    /// still higher number. For example, an O site (CN 2) bonded to Si (CN 4), whose neighbours are
    /// all CN 4 or lower, is a vertex.
    /// </summary>
    private bool IsPolyVertexSite(CMSite theSite)
    {
        if (this.IsMolecule)
            return false;
        bool polyVertex = false;

        List<CMAtom> bondedAtoms = this.BondsArrayForSite(theSite);
        foreach (CMAtom bondedAtom in bondedAtoms)
        {
            CMSite bSite = bondedAtom.Site;

            if (bSite.CoordNum > theSite.CoordNum)
            {
                polyVertex = true;
                var bondsToSite = this.PrimaryBondedNeighbours(bondedAtom);
                foreach (CMAtom bondAtom in bondsToSite)
                {
                    CMSite atomSite = bondAtom.Site;
                    if (atomSite.CoordNum > bSite.CoordNum)
                    {
                        polyVertex = false;
                        break;
                    }
                }
                break;
            }
        }
        return polyVertex;
    }


    public void TrimRangeToSelection()
    {
        int numSelected = 0;
        // Start at extremes so the first selected atom sets both bounds.
        CMVector minVec = new CMVector(4294967295.0, 4294967295.0, 4294967295.0);
        CMVector maxVec = new CMVector(-4294967295.0, -4294967295.0, -4294967295.0);
        
        // Builds the fractional-coordinate bounding box of atoms that are both visible and
        // selected.
        foreach (CMAtom atom in Atoms.Where(a => a.Visible).Where(a => a.Selected))
        {
            CMVector fCoords = atom.FracCoordinates;
            if (fCoords.X < minVec.X)
                minVec.X = fCoords.X;
            if (fCoords.Y < minVec.Y)
                minVec.Y = fCoords.Y;
            if (fCoords.Z < minVec.Z)
                minVec.Z = fCoords.Z;
            if (fCoords.X > maxVec.X)
                maxVec.X = fCoords.X;
            if (fCoords.Y > maxVec.Y)
                maxVec.Y = fCoords.Y;
            if (fCoords.Z > maxVec.Z)
                maxVec.Z = fCoords.Z;

            numSelected++;
        }


        // With nothing selected, the range stays as it was.
        if (numSelected == 0)
            return;

        // A single atom would give a zero-size box, so each axis is widened by
        // kMinOccupancyForVisualizingDisorder on both sides.
        if (numSelected == 1)
        {
            for (int i = 0; i < 3; i++)
            {
                minVec[i] -= kMinOccupancyForVisualizingDisorder;
                maxVec[i] += kMinOccupancyForVisualizingDisorder;
            }
        }

        this.RangeMin = minVec;
        this.RangeMax = maxVec;
        // The structure is regenerated for the new range, then autoscale and redraw follow.
        Regenerate();
        RequestAutoScale();

        this.ReplotAndUpdatePreview();
    }

    public override void HideMinimallyBondedAtoms()
    {
        // Without bonds every coordination number would be low, so nothing is hidden.
        if (this.Bonds == null || this.Bonds.Count == 0)
            return;

        foreach (CMSite site in this.Sites)
        {
            if (!site.Visible)
                continue;

            // Sites with zero or one neighbour are hidden together with all their atoms. Sites
            // already hidden are skipped.
            if (site.CoordNum < 2)
            {
                site.Visible = false;
                List<CMAtom> siteAtoms = this.AtomsForSite(site);
                foreach (CMAtom atom in siteAtoms)
                    atom.Visible = false;
            }
        }
        ReplotAndUpdatePreview();
    }

    public override string FormulaString()
    {
        // Uses atoms of the zeroth cell, so the formula reflects one unit cell rather than the
        // whole generated range.
        return CMStructure.FormulaStringForAtoms(this.GetAtomsInZerothCell(), true);
    }

    public Dictionary<string, double> FormulaDictionary()
    {
        return CMStructure.FormulaDictionaryForAtoms(this.GetAtomsInZerothCell(), true);
    }

    /// <summary>
    /// Each site's summed occupancy is multiplied by its multiplicity. For example, occupants of
    /// 0.5 and 0.25 on a site with NumInCell 4 add 3.0.
    /// </summary>
    public double NumFilledSitesPerUnitCell()
    {
        double total = 0.0;
        foreach (CMSite site in this.Sites)
        {
            double occupancy = 0.0;
            foreach (CMSiteOccupant occupant in site.Occupants)
            {
                occupancy += occupant.Occupancy;
            }
            total += occupancy * site.NumInCell;
        }
        return total;
    }

    public override void BuildInfoPositions()
    {
        CMFont tagFont = new CMFont("Consolas") { Size = 11.0 };

        string theString = string.Empty;
        string ruleLine = "–––––––––––––––––––––––––––––––––––––––";

        // Header column widths match the row format below.
        string header = string.Format(CultureInfo.InvariantCulture,
            "{0,-7}{1,-8}{2}{3}{4}{5}", "Site",
            "Occ.", "      <i>x/a</i>", "      <i>y/b</i>", "      <i>z/c</i>", "  <i>m</i>");

        // At most the first 1000 sites are listed.
        IEnumerable<CMSite> sitesToShow = Sites.Take(1000);

        int index = 0;
        foreach (CMSite site in sitesToShow)
        {
            string siteName = CMUtils.StringUtils.Truncate(site.Label, 6);
            string occString = site.OccupancyStringForMaxOccupants(1, 2);

            // Each row holds the label cut to 6 characters in a 7-wide column, occupancy in 8,
            // each coordinate as F4 in 9, and the multiplicity in 3. For example, x = 0.25 prints
            // as "   0.2500".
            theString += string.Format(CultureInfo.InvariantCulture,
                "{0,-7}{1,-8}{2,9:F4}{3,9:F4}{4,9:F4}{5,3}",
                siteName, occString, site.FracCoordinates.X, site.FracCoordinates.Y, site.FracCoordinates.Z, site.NumInCell);

            // Rows are separated by line breaks, with no break after the last row.
            if (index++ < sitesToShow.Count() - 1)
                theString += Environment.NewLine;
        }

        // The total comes from NumAtomsInCell, not from counting the listed sites.
        string totalString = string.Format(CultureInfo.InvariantCulture,
            "Total Sites in Unit Cell: {0}", NumAtomsInCell);

        Block RuleBlock() => new Paragraph(new Run(ruleLine))
            { LineHeight = 10.0, Padding = new Thickness(0.0), Margin = new Thickness(0.0) };

        this.InfoPositions = new List<Block>
        {
            RuleBlock(),
            DataHeaderParagraph(StringFormatting.ConvertTags(header, tagFont)),
            RuleBlock(),
            DataHeaderParagraph(StringFormatting.ConvertTags(theString, tagFont)),
            RuleBlock(),
            new Paragraph(new Run(totalString))
                { LineHeight = 20.0, Padding = new Thickness(0.0), Margin = new Thickness(0.0), TextAlignment = TextAlignment.Right }
        };

        // Cleared after the blocks are rebuilt, marking the table as current.
        this.InfoPositionsHasChanged = false;
    }

    public override void BuildInfoEllipsoids()
    {
        // Without ellipsoids the previous InfoEllipsoids is left untouched.
        if (!this.HasEllipsoids)
            return;

        CMFont tagFont = new CMFont("Consolas") { Size = 11.0 };

        string theString = string.Empty;
        string ruleLine = "–––––––––––––––––––––––––––––––––––––––";

        string header = string.Format(CultureInfo.InvariantCulture,
            "{0,-9}    U<sub>11</sub>   U<sub>22</sub>    U<sub>33</sub>    U<sub>23</sub>    U<sub>13</sub>   U<sub>12</sub>",
            "Site");

        IEnumerable<CMSite> sitesToShow = Sites.Take(1000);

        int index = 0;
        foreach (CMSite site in sitesToShow)
        {
            string siteName = CMUtils.StringUtils.Truncate(site.Label, 6);
            // A site with no thermal ellipsoid shows dashes in every column.
            string u11 = "-", u22 = "-", u33 = "-", u23 = "-", u13 = "-", u12 = "-";

            CMThermalEllipsoid thermalEllipsoid = site.ThermalEllipsoid;

            if (thermalEllipsoid != null)
            {
                if (thermalEllipsoid.IsAnisotropic)
                {
                    CMAnisotropicThermalEllipsoid anisoTE = thermalEllipsoid as CMAnisotropicThermalEllipsoid;
                    // Uij is computed with the reciprocal lengths. The table shows the diagonal
                    // and the three upper off-diagonal terms.
                    CMMatrix anisou = anisoTE.Uij(AStar, BStar, CStar);
                    u11 = string.Format(CultureInfo.InvariantCulture, "{0:F2}", anisou.Matrix[0, 0]);
                    u22 = string.Format(CultureInfo.InvariantCulture, "{0:F2}", anisou.Matrix[1, 1]);
                    u33 = string.Format(CultureInfo.InvariantCulture, "{0:F2}", anisou.Matrix[2, 2]);
                    u23 = string.Format(CultureInfo.InvariantCulture, "{0:F2}", anisou.Matrix[1, 2]);
                    u13 = string.Format(CultureInfo.InvariantCulture, "{0:F2}", anisou.Matrix[0, 2]);
                    u12 = string.Format(CultureInfo.InvariantCulture, "{0:F2}", anisou.Matrix[0, 1]);
                }
                else
                {
                    // Isotropic sites show Uiso in the first column, the label "Uiso" in the
                    // second, and the rest blank.
                    u11 = string.Format(CultureInfo.InvariantCulture, "{0:F2}", thermalEllipsoid.UIso);
                    u22 = "Uiso";
                    u33 = u23 = u13 = u12 = string.Empty;
                }
            }

            theString += string.Format(CultureInfo.InvariantCulture,
                "{0,-9}{1,6}{2,6}{3,6}{4,6}{5,6}{6,6}",
                siteName, u11, u22, u33, u23, u13, u12);

            // Line breaks go between rows only, as in the positions table.
            if (index++ < sitesToShow.Count() - 1)
                theString += Environment.NewLine;
        }

        Block RuleBlock() => new Paragraph(new Run(ruleLine))
            { LineHeight = 10.0, Padding = new Thickness(0.0), Margin = new Thickness(0.0) };

        this.InfoEllipsoids = new List<Block>
        {
            RuleBlock(),
            DataHeaderParagraph(StringFormatting.ConvertTags(header, tagFont)),
            RuleBlock(),
            DataHeaderParagraph(StringFormatting.ConvertTags(theString, tagFont)),
            RuleBlock()
        };

        this.InfoEllipsoidsHasChanged = false;
    }
}
