/*
 * Adds to the structure model: element radius lookup, annotations, turning atom labels into placed
 * text, a deep-copy constructor, a close-contact search that draws measurement bonds, 3D drawing
 * state, and surface points for a probe sphere rolled over the visible atoms. The public
 * SurfacePointsForProbeRadius may swap atom radii to van der Waals values for the whole run and
 * restore them at the end. It calls SurfacePointsForAtom once per visible atom. That in turn calls
 * the private overload to find the probe centres tangent to three atoms. Several steps compare
 * AtomID values so that a shared arc or probe position is produced for only one atom.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using AutoMapper;
using GlmNet;
using CMUtils;
using VelriRia;
using AlreDor.Utils;

namespace AlreDor.Model;

public abstract partial class CMStructure : CMIRedBlueStereo, ICloneable
{
    /// <summary>
    /// Maps each symbol from ArrayOfElements to its Radius; if a symbol repeats, the later
    /// element's radius overwrites the earlier one.
    /// </summary>
    private Dictionary<string, double> RadiiForElementSymbols()
    {
        var result = new Dictionary<string, double>();
        var elements = ArrayOfElements();
        foreach (var el in elements)
            result[el.Symbol] = el.Radius;
        return result;
    }

    /// <summary>
    /// Creates the text annotation, appends it to Annotations and returns it so the caller can fill
    /// in text and position afterwards.
    /// </summary>
    public CMAnnotationText AddTextAnnotation(CMColor theColor)
    {
        var theText = new CMAnnotationText(theColor);
        AddNewAnnotation(theText);
        return theText;
    }

    /// <summary>
    /// The stroke colour is taken from theColor.Clone() rather than from theColor itself.
    /// </summary>
    public CMAnnotationLine AddLineAnnotation(CMColor theColor)
    {
        var theLine = new CMAnnotationLine();
        theLine.StrokeColor = theColor.Clone();
        AddNewAnnotation(theLine);
        return theLine;
    }

    /// <summary>
    /// Appends without checking for duplicates, so adding the same annotation twice lists it twice.
    /// </summary>
    public void AddNewAnnotation(CMAnnotation annotation) 
    {
        Annotations.Add(annotation);
    }

    /// <summary>
    /// Each visible atom with a label gets its label turned into a free text annotation, and its
    /// own label is hidden so the text is not drawn twice. The annotation is placed in coordinates
    /// relative to the plot centre, scaled by half the screen size. The loop stops after the 101st
    /// annotation, and any later atoms keep their labels.
    /// </summary>
    public void ConvertLabelsToTextForScreenSize(Size screenSize, double scale, double viewDistance, Color hiliteColor)
    {
        var n = 0;
        var font = new CMFont(LabelFontName) { Size = LabelFontSize, Color = hiliteColor };
        foreach (var a in Atoms.Where(a => a.Visible && a.ShowLabel))
        {
            var label = a.LabelForAtomOrSite() ;
            a.ShowLabel = false ;
            var ant = new CMAnnotationText(label, font, TextAlignment.Left) { IsNew = false, DrawFrame = false, FillFrame = false };
            AddNewAnnotation(ant) ;
            var point = ScreenPointForCoordinates(a.OrthoCoordinates, viewDistance);
            // Screen Y grows downwards, so the offset from PlotCentre is negated in Y to make up
            // positive; e.g. point (500,200) with centre (400,300) gives fp = (100,100).
            var fp = new Point(point.X-PlotCentre.X,-(point.Y-PlotCentre.Y));
            fp.X += a.PlotRadius ;
            fp.Y -= a.PlotRadius ;
            // The offset is divided by half the screen size and multiplied by scale; with screen
            // 800×600, scale 1 and PlotRadius 10, fp (110,90) becomes RelCen (0.275, 0.3).
            var rel = new Point(scale*fp.X/(0.5*screenSize.Width),scale*fp.Y/(0.5*screenSize.Height));
            ant.RelCen = rel ;
            n++ ;
            // n is counted after the annotation is added, so the break comes once n reaches 101.
            if (n > 100) break;
        }
        // One replot after the loop shows every converted label at once.
        ReplotAndUpdatePreview();
    }

    /// <summary>
    /// Returns null at this level; a copy is produced only where a derived class overrides this.
    /// </summary>
    public virtual object Clone() => null ;

    protected CMStructure(CMStructure structure)
    {
        // Mapper.Map copies the mapped properties first; the collections below are then replaced
        // by cloned lists whose inner references still point at the source's atoms and specs until
        // they are remapped.
        Mapper.Map(structure, this);
        if (structure.Keywords != null)
            Keywords = structure.Keywords.ToList();
        SetAtoms(structure.Atoms.Clone());
        SetBonds(structure.Bonds.CMClone());
        BondSpecs = structure.BondSpecs.Clone().ToList();
        SetPolyhedra(structure.Polyhedra.CMClone().ToList());
        AtomVectors = structure.AtomVectors.CMClone().ToList();
        Annotations = structure.Annotations.CMClone().ToList();
        Datasets = structure.Datasets.CMClone().ToList();
        ClearBondSearch();

        // first build dictionaries that map between atoms and specs
        var atomMappingTable = new Dictionary<CMAtom,CMAtom>();
        // The tables pair source and clone by position, so the cloned Atoms and BondSpecs must
        // keep the source's order and count.
        var atoms = structure.Atoms ;
        var j = 0;
        foreach (var a in Atoms)
        {
            var theAtom = atoms[j++];
            atomMappingTable[theAtom] = a;
        }
        var specMappingTable = new Dictionary<CMBondSpecification,CMBondSpecification>();
        var bondspecs = structure.BondSpecs;
        j = 0;
        foreach (var a in BondSpecs)
        {
            var theSpec = bondspecs[j++];
            specMappingTable[theSpec] = a;
        }

        // update the references in CMBonds
        if (Bonds is { Count: > 0 })
        {
            var goodBonds = new List<CMBond>() ;
            foreach (var t in Bonds)
            {
                // Uses the indexer, so every bond atom must be one of the source structure's
                // atoms.
                t.Atom1 = atomMappingTable[t.Atom1];
                t.Atom2 = atomMappingTable[t.Atom2];
                // A spec not found in the table is left as it was, still pointing at the source
                // structure's spec.
                if (t.Spec != null && specMappingTable.TryGetValue(t.Spec, out var value))
                {
                    t.Spec = value;
                }
                // Only bonds with both ends set are kept; if any are dropped the bond list is
                // replaced through SetBonds.
                if (t.Atom1 != null && t.Atom2 != null) goodBonds.Add(t) ;
            }
            if (Bonds.Count != goodBonds.Count)
            {
                Logger.Instance.DebugFormat(CultureInfo.InvariantCulture, "-initWithStructure discarded {0} bonds", (Bonds.Count - goodBonds.Count));
                SetBonds(goodBonds);
            }
        }
        // update polyhedra
        if (Polyhedra != null && Polyhedra.Count > 0)
        {
            var goodPolyhedra = new List<CMPolyhedron>();
            foreach (var p in Polyhedra)
            {
                // The polyhedron remaps its own atoms and reports whether it is still usable;
                // those returning false are discarded.
                if (p.UpdateAtomReferencesWithMapTable(atomMappingTable))
                    goodPolyhedra.Add(p);
            }
            if (Polyhedra.Count != goodPolyhedra.Count)
            {
                Logger.Instance.DebugFormat(CultureInfo.InvariantCulture, "-initWithStructure discarded {0} polyhedra", (Polyhedra.Count - goodPolyhedra.Count));
                SetPolyhedra(goodPolyhedra);
            }
        }
        // update atom vectors
        if (AtomVectors != null && AtomVectors.Count > 0)
        {
            var goodAVs = new List<CMAtomVector>();
            foreach (var av in AtomVectors)
            {
                var host = av.HostAtom;
                // A vector whose host atom is not in the table is dropped rather than left
                // pointing into the source structure.
                if (atomMappingTable.TryGetValue(host, out var value))
                {
                    av.HostAtom = value;
                    if (av.HostAtom != null) goodAVs.Add(av);
                }
            }
            if (AtomVectors.Count != goodAVs.Count)
            {
                Logger.Instance.DebugFormat(CultureInfo.InvariantCulture, "-initWithStructure discarded {0} atom vectors", (AtomVectors.Count - goodAVs.Count));
                AtomVectors = goodAVs;
            }
        }
    }

    /// <summary>
    /// Non-primary bonds are gathered first and deleted in one DeleteBonds call rather than removed
    /// while Bonds is being enumerated.
    /// </summary>
    public void ClearSecondaryBonds()
    {
        var bonds = new List<CMBond>();
        foreach (var b in Bonds)
        {
            if (b.IsPrimaryBond == false) bonds.Add(b) ;
        }
        DeleteBonds(bonds);
    }

    public void ShowCloseContacts(bool printOutput, double userCloseContactsTolerance)
    {
        var dTolerance = userCloseContactsTolerance;
        ShowCloseContactsWithTolerance(dTolerance, true, printOutput);
    }

    /// <summary>
    /// Finds visible, unselected atoms within van der Waals contact (plus dTolerance) of each
    /// selected atom and adds a measurement bond for each pair found. It optionally logs the
    /// contacts, numbered from 1.
    /// </summary>
    public void ShowCloseContactsWithTolerance(double dTolerance, bool showLabels, bool printOutput)
    {
        if (HasSelectedAtoms == false) return ;
        // SelectMolecule runs before the selection is read, so the lists below reflect any change
        // it makes.
        SelectMolecule();
        // any selected atoms?
        var selectedAtoms = SelectedAtoms.ToList() ;
        var visibleAtoms = VisibleAtoms.ToList() ;
        // If every visible atom is selected there is nothing left to compare against, so the
        // method warns and stops.
        if (selectedAtoms.Count == visibleAtoms.Count)
        {
            Logger.Instance.Warn("Cannot show close contacts: all atoms are selected!");
            return ;
        }
        // remove existing close contacts
        var bondList = new List<CMBond>();
        // Old contacts are the non-primary bonds touching a selected atom; they are deleted before
        // searching so repeated calls do not pile up duplicates.
        if (Bonds != null)
        {
            foreach (var b in Bonds)
            {
                if (!b.IsPrimaryBond)
                {
                    foreach (var a in selectedAtoms)
                    {
                        if (b.ContainsAtom(a)) bondList.Add(b);
                    }
                }
            }
            if (bondList.Count > 0)
                DeleteBonds(bondList);
        }
        // now search for new ones ...
        var relevantAtoms = new List<CMAtom>();
        // Only visible atoms that are not selected are candidate partners.
        foreach (var a in visibleAtoms)
        {
            if (!a.Selected) relevantAtoms.Add(a);
        }
        if (relevantAtoms.Count == 0) return ;
        var nSelectedAtoms = 0 ;
        var minDistancesOfSelectedAtoms = new List<List<CMAtom>>();
        nSelectedAtoms = 0 ;
        // One empty partner list per selected atom, indexed in step with selectedAtoms.
        for (; nSelectedAtoms < selectedAtoms.Count ; nSelectedAtoms++)
        {
            minDistancesOfSelectedAtoms.Add(new List<CMAtom>());
        }
        var minDistanceOfUnusedAtom = new double[selectedAtoms.Count] ;
        var atomSyms = ArrayOfElementSymbols().ToList() ;
        var commonRadii = new double[atomSyms.Count];
        int j = 0 ;
        foreach (var sym in atomSyms)
        {
            // Radii are looked up once per element symbol and then copied to each atom by the
            // symbol's index.
            var r = CMElements.VanDerWaalsRadiusForElement(sym);
            commonRadii[j++] = r;
        }
        var arrayOfAtomRadii = new double[selectedAtoms.Count] ;
        j = 0;
        foreach (var theAtom in selectedAtoms)
        {
            var sym = theAtom.PrincipalElementSymbol();
            var k = atomSyms.IndexOf(sym);
            // An atom whose principal symbol is not among the structure's symbols ends the method
            // silently, after the old contacts have already been removed.
            if (k == -1) return ;
            arrayOfAtomRadii[j++] = commonRadii[k];
        }
        var arayOfRelevantAtomRadii = new double[relevantAtoms.Count];
        j = 0 ;
        foreach (var theAtom in relevantAtoms)
        {
            var sym = theAtom.PrincipalElementSymbol();
            var k = atomSyms.IndexOf(sym);
            if (k == -1) return ;
            arayOfRelevantAtomRadii[j++] = commonRadii[k];
        }
        // do it
        for (var j1 = 0 ; j1 < selectedAtoms.Count ; j1++)
        {
            var theAtom = selectedAtoms[j1];
            var theVec = theAtom.OrthoCoordinates;
            var rad = arrayOfAtomRadii[j1];
            var arrayForThisAtom = minDistancesOfSelectedAtoms[j1];
            // minDist tracks the nearest candidate whether or not it is a contact, so the reported
            // shortest distance exists even when no contacts are found.
            var minDist = double.MaxValue;
            for (var k = 0 ; k < relevantAtoms.Count ; k++)
            {
                var b = relevantAtoms[k];
                var theVec2 = b.OrthoCoordinates;
                var dist = theVec.VectorDistance(theVec2);
                if (dist <= minDist) minDist = dist;
                var radius2 = arayOfRelevantAtomRadii[k];
                // A pair counts as a contact when the distance is below the radius sum plus
                // tolerance; with radii 1.7 and 1.5 and tolerance 0.1 the limit is 3.3, so 3.2 Å
                // qualifies and 3.3 Å does not.
                var dTestDistance = rad + radius2 + dTolerance;
                if (dist < dTestDistance)
                {
                    arrayForThisAtom.Add(b);
                }
            }
            minDistanceOfUnusedAtom[j1] = minDist;
        }
        // find literal min
        var minContact = double.MaxValue;
        // minContact is the smallest nearest-neighbour distance over all selected atoms.
        for (j = 0 ; j < selectedAtoms.Count ; j++)
        {
            if (minDistanceOfUnusedAtom[j] < minContact) minContact = minDistanceOfUnusedAtom[j];
        }
        // now make the bonds
        var allBonds = new List<CMBond>();
        var allDescs = new List<string>() ;
        // molecule is true when IsMolecule is false. Only then are printed contacts reduced to
        // distinct site pairs.
        var molecule = IsMolecule == false;
        for (j = 0 ; j < selectedAtoms.Count ; j++)
        {
            var atom1 = selectedAtoms[j];
            var vec1 = atom1.OrthoCoordinates;
            var others = minDistancesOfSelectedAtoms[j];
            foreach (var atom2 in others)
            {
                var vec2 = atom2.OrthoCoordinates;
                var dist = vec1.VectorDistance(vec2);
                // The measurement bond is always created, even when its description is left out of
                // the printed list as a duplicate.
                var bond = AddBondMeasurement(atom1, atom2);
                bond.ShowLabel = showLabels;
                if (printOutput)
                {
                    if (molecule)
                    {
                        // A contact is skipped for printing when an earlier one joins the same two
                        // sites in either order; allBonds only collects bonds in this branch.
                        var exists = false;
                        foreach (var b in allBonds)
                        {
                            if ((b.Atom1.Site == bond.Atom1.Site && b.Atom2.Site == bond.Atom2.Site) ||
                                (b.Atom1.Site == bond.Atom2.Site && b.Atom2.Site == bond.Atom1.Site))
                            {
                                exists = true;
                                break ;
                            }
                        }
                        if (exists) continue ;
                        allBonds.Add(bond) ;
                    }
                    // The distance is right-aligned in 7 characters with 4 decimals, so the listed
                    // values line up.
                    var desc = $"{dist,7:F4} Å  ({atom1.LabelForAtomOrSite()} --- {atom2.LabelForAtomOrSite()})";
                    allDescs.Add(desc) ;
                }
            }
        }
        if (printOutput)
        {
            string msg;
            if (molecule)
                msg = $"\nTotal of {allDescs.Count} symmetrically-distinct close contacts; shortest distance: {minContact:F3} Å" ;
            else
                msg = $"\nTotal of {allDescs.Count} close contacts; shortest distance: {minContact:F3} Å" ;

            WindowLogger.Instance.Info(msg);
            j = 0 ;
            foreach (var s in allDescs)
            {
                // ++j numbers the lines from 1.
                var s1 = $"{++j}. {s}" ;
                WindowLogger.Instance.Info(s1);
            }
        }
    }

    // 3D Drawing
    // ==========
    public mat4 GLRotationMatrix { get; set; }
    public List<CMISelection> VisibleObjects { get; set; }
    public bool VisibleObjectsAreSorted { get; set; }
    public bool DrawingPreview { get; set; }

    /// <summary>
    /// Clears the list and the sorted flag together so the flag never describes a previous list.
    /// </summary>
    public void InitGraphicStuff()
    {
        VisibleObjectsAreSorted = false;
        VisibleObjects = new List<CMISelection>();
    }

    /// <summary>
    /// Each atom's radius is scaled by BSSphereRadiusFrac and raised to at least MinBSSphereRadius
    /// before taking the minimum. For example, radius 0.7 with fraction 0.3 gives 0.21, lifted to
    /// 0.25 if that is the floor. With no atoms the result stays double.MaxValue.
    /// </summary>
    public void CalculateMinBallRadius()
    {
        var minRadius = double.MaxValue;
        foreach (var theAtom in Atoms)
        {
            var radius = theAtom.Radius*BSSphereRadiusFrac;
            radius = radius < MinBSSphereRadius ? MinBSSphereRadius : radius ;
            if (radius < minRadius) minRadius = radius;
        }
        MinBallRadius = minRadius;
    }

    /// <summary>
    /// Identity by default; derived structures may override it.
    /// </summary>
    public virtual CMMatrix StandardRotationMatrix()
    {
        return CMMatrixMath.Identity();
    }

    public List<CMColorPoint> SurfacePointsForProbeRadius(double probeRadius, Func<string, double> getVanDerWaalsRadius)
    {
        // The probe sphere is generated before any points are computed.
        GenerateProbeSphere(probeRadius);

        var visibleAtoms = Atoms.Where(a => a.Visible).ToList();
        // sort atoms by atomID
        visibleAtoms = visibleAtoms.OrderBy( a => a.AtomID)
            .ToList();
        double[] arrayOfOriginalAtomRadii = null ;
        // In van der Waals mode every visible atom's Radius is overwritten for the duration of the
        // calculation. The neighbour searches below read Radius directly, so they see the swapped
        // values too.
        if (SurfaceUsesVanDerWaalsRadii)
        {
            var elementForAtom = ArrayOfElementSymbols();
            var nElements = elementForAtom.Length;
            var radiiForAtom = new double[nElements];
            var i = 0;
            foreach (var elementForAtomName in elementForAtom)
            {
                // Without a lookup function every element gets radius 1.
                radiiForAtom[i++] = getVanDerWaalsRadius?.Invoke(elementForAtomName) ?? 1;
            }
            // set the radii to the new value
            arrayOfOriginalAtomRadii = visibleAtoms.Select(a => a.Radius).ToArray() ;
            foreach (var a in visibleAtoms)
            {
                var ename = a .PrincipalElementSymbol();
                for (i = 0 ; i < nElements ; i++)
                {
                    // An atom whose symbol matches no entry keeps its current radius.
                    if (elementForAtom[i].Equals(ename))
                    {
                        a.Radius = radiiForAtom[i] ;
                        break ;
                    }
                }
            }
        }
        var surfPts = new List<CMColorPoint>();

        foreach (var theAtom in visibleAtoms)
        {
             var ar = SurfacePointsForAtom(theAtom, probeRadius);
             surfPts.AddRange(ar) ;
        }
        if (SurfaceUsesVanDerWaalsRadii)
        {
            // reset radii
            var i = 0 ;
            // Restores the saved radii by index, undoing the temporary swap.
            foreach (var a in visibleAtoms)
            {
                a.Radius = arrayOfOriginalAtomRadii![i++] ;
            }
        }
        return surfPts;
    }

    /// <summary>
    /// Samples the atom's sphere in rings of latitude and keeps points where a probe resting on the
    /// atom along that direction does not sink into a neighbour. It records arc points where the
    /// probe touches exactly one more atom. It then adds the probe-sphere points from the private
    /// overload, filtered when probe positions overlap.
    /// </summary>
    List<CMColorPoint> SurfacePointsForAtom(CMAtom theAtom, double probeRadius)
    {
        var points = new List<CMColorPoint>();
        var probeDiameter = 2.0 * probeRadius;
        var fColorRec = theAtom.Color;
        var atomVec = theAtom.OrthoCoordinates;
        // Neighbours are the visible atoms close enough that one probe could touch both, i.e.
        // within both radii plus the probe diameter.
        var atoms = Atoms
                            .Where(a => a.Visible && CMVectorMath.VectorDistance(a.OrthoCoordinates, atomVec) < a.Radius + theAtom.Radius + probeDiameter)
                            .ToList();
        atoms.Remove(theAtom);
        // The atom itself must be first, because the private overload anchors every triple on
        // localAtoms.First().
        var localAtoms = new List<CMAtom> { theAtom };
        localAtoms.AddRange(atoms);
        var surfPts = SurfacePointsForProbeRadius(probeRadius, localAtoms, out var probePositions);
        // first add points of the primary atom

        var atomRadius = theAtom.Radius;
        // r is the arc length swept along the sphere from the south pole; nPts is that length
        // divided by kSamplingInterval, plus one.
        var r = atomRadius * kMaxElevation;
        var nPts = 1 + (int)(r / kSamplingInterval);
        // fMultiplier is the angle step between rings so that nPts rings span zero to
        // kMaxElevation. With a single ring it divides by zero, but the step is then never used.
        var fMultiplier = kMaxElevation / (1.0 * nPts - 1.0);
        var z = -atomRadius;
        var zz = 0.0;

        for (var k = 0; k < nPts; k++)
        {
            // Angle 0 gives z = -atomRadius, so sampling starts at the south pole and rises.
            z = -atomRadius * Math.Cos(zz);
            var rad = Math.Sqrt(atomRadius * atomRadius - z * z);
            var circum = 2 * Math.PI * rad;
            // The number of points on a ring follows its circumference; at an interval of 0.25 a
            // ring of radius 1.0 gets (int)(6.283/0.25) = 25 points, and a degenerate ring still
            // gets one.
            var kk = (int)(circum / kSamplingInterval);
            if (kk < 1) kk = 1;
            var m = 2 * Math.PI / kk;
            var mm = 0.0;
            for (var j = 0; j < kk; j++)
            {
                var localVec = new CMVector(rad * Math.Cos(mm), rad * Math.Sin(mm), z);
                var localVecPlusAtom = CMVectorMath.Add(localVec, atomVec);
                // Scaling the direction by 1 + probeRadius/atomRadius moves it out to the probe
                // centre, which sits atomRadius + probeRadius from the atom centre.
                localVec = localVec.CopyWithScale(1 + probeRadius / atomRadius);
                var localVecAtomProbe = CMVectorMath.Add(localVec, atomVec);
                var doAdd = true;
                var atomsTouched = new List<CMAtom>();
                foreach (var localAtom in atoms)
                {
                    var atomLocVec = localAtom.OrthoCoordinates;
                    var d = CMVectorMath.VectorDistance(atomLocVec, localVecAtomProbe);
                    var rr = probeRadius + localAtom.Radius;
                    // A probe centre within kSamplingInterval of the contact distance counts as
                    // touching the neighbour; only a clearly deeper overlap rejects the point.
                    if (Math.Abs(d - rr) < kSamplingInterval)
                    {
                        atomsTouched.Add(localAtom);
                        continue;
                    }
                    if (d < rr)
                    {
                        doAdd = false;
                        break ;
                    }
                }
                if (doAdd)
                {
                    // The normal is the outward direction from the atom centre, and the point
                    // takes the atom's colour.
                    var pt = new CMColorPoint { Point = localVecPlusAtom, ColorRec = fColorRec, Normal = localVec.Normalize() };
                    points.Add(pt);
                    if (atomsTouched.Count > 0)
                    {
                        // When several neighbours are touched, the one nearest the surface point
                        // is used for the arc.
                        CMAtom closest = null;
                        if (atomsTouched.Count > 1)
                        {
                            var dist = double.MaxValue;
                            foreach (var localAtom in atomsTouched)
                            {
                                var d = CMVectorMath.VectorDistance(localAtom.OrthoCoordinates, localVecPlusAtom);
                                if (d < dist)
                                {
                                    dist = d;
                                    closest = localAtom;
                                }
                            }
                        }
                        else
                            closest = atomsTouched.First();
                        // Arcs are built only from the atom with the lower AtomID, so each pair's
                        // arc is produced once rather than from both sides.
                        if (closest is not null && closest.AtomID > theAtom.AtomID)
                        {
                            var ar = ArcPointsForProbeCentredAt(localVecAtomProbe, probeRadius, theAtom, closest);
                            if (ar is { Count: > 0 })
                            {
                                points.AddRange(ar);
                            }
                        }
                    }
                }
                mm += m;
            }
            zz += fMultiplier;
        }
        var j1 = probePositions.Count ;
        if (j1 > 1)
        {
            // The 0.001 margin means a point lying on a probe sphere's surface, exactly
            // probeRadius from its centre, is not rejected by that same probe.
            var dPiMinus = probeRadius - 0.001;
            var pps = probePositions.ToArray();
            // check whether any probe positions overlap

            var nt = false;
            // Any two probe centres closer than twice the probe radius mean the probe spheres
            // intersect.
            for (var j = 0; j < j1 - 1; j++)
            {
                for (var m = j + 1; m < j1; m++)
                {
                    var rr = CMVectorMath.VectorDistance(pps[j], pps[m]);
                    if (rr < 2 * probeRadius)
                    {
                        nt = true;
                        break;
                    }
                }
                if (nt) break;
            }
            if (nt)
            {
                // If they intersect, probe-surface points lying inside any probe sphere are
                // dropped; otherwise all of them are kept.
                foreach (var cPt in surfPts)
                {
                    var doAdd = true;
                    var pp = cPt.Point;
                    for (var j = 0; j < j1; j++)
                    {
                        var rp = CMVectorMath.VectorDistance(pp, pps[j]);
                        if (rp < dPiMinus)
                        {
                            doAdd = false;
                            break;
                        }
                    }
                    if (doAdd) points.Add(cPt);
                }
            }
            else
            {
                points.AddRange(surfPts);
            }
        }
        else
        {
            points.AddRange(surfPts);
        }
        return points;
    }

    /// <summary>
    /// Finds probe centres tangent to localAtoms.First() and two other atoms, rejects those
    /// penetrating any other atom and merges near-duplicates. It keeps only positions whose atoms
    /// all have AtomIDs no lower than the first atom's, then builds points on each probe sphere.
    /// The surviving centres are also returned.
    /// </summary>
    List<CMColorPoint> SurfacePointsForProbeRadius(double probeRadius, List<CMAtom> localAtoms, out List<CMVector> returnedProbePositions)
    {
        var surfPts = new List<CMColorPoint>();
        var cMonomerVectorArray = new List<List<CMAtom>>();
        var cTempPoints = new List<CMVector>();

        var atoma = localAtoms.Count;
        var atomOne = localAtoms.First();
        // Loops over every pair of the remaining atoms with a < b, so each triple containing
        // atomOne is tried once; with fewer than three atoms nothing is found.
        for (var a = 1; a < atoma - 1; a++)
        {
            var atom2 = localAtoms[a];

            for (var b = a + 1; b < atoma; b++)
            {
                var atom3 = localAtoms[b];
                var valid = VerifyProbeSphereTouchesAtoms(atomOne, atom2, atom3, probeRadius);
                if (!valid) continue ;

                // Each tangent triple can yield more than one candidate centre, and each is tested
                // separately.
                var positions = ProbeSpherePositions(probeRadius, atomOne, atom2, atom3);

                foreach (var vec in positions)
                {
                    var addIt = true;
                    var testVec = vec;
                    foreach (var localAtom in localAtoms)
                    {
                        if (localAtom == atomOne || localAtom == atom2 || localAtom == atom3) continue;

                        var atomVec = localAtom.OrthoCoordinates;
                        // The clearance is reduced by kSamplingInterval so an atom the probe
                        // merely touches does not reject the position.
                        var dRealRadius = localAtom.Radius + probeRadius - kSamplingInterval;
                        var r = CMVectorMath.VectorDistance(testVec, atomVec);
                        if (r < dRealRadius)
                        {
                            addIt = false;
                            break ;
                        }
                    }
                    if (!addIt) continue ;
                    // add to array
                    var tempArray = new List<CMAtom> { atomOne, atom2, atom3 };
                    // Later atoms (index after b) that the probe also touches within tolerance are
                    // added to the group.
                    for (var c = b + 1; c < atoma; c++)
                    {
                        var atom4 = localAtoms[c];
                        var atom4Vec = atom4.OrthoCoordinates;
                        var checkRadius = atom4.Radius + probeRadius;
                        var checkDist = CMVectorMath.VectorDistance(testVec, atom4Vec);
                        if (Math.Abs(checkDist - checkRadius) < kSamplingInterval)
                        {
                            var addIt2 = true;
                            // check there isn't already a position for this tangent triple
                            for (var j = 0; j < cMonomerVectorArray.Count; j++)
                            {
                                var atomTestArray = cMonomerVectorArray[j];
                                if (atomTestArray.Contains(atomOne) && atomTestArray.Contains(atom2)  && atomTestArray.Contains(atom3) &&
                                    atomTestArray.Contains(atom4))
                                {
                                    var testVec2 = cTempPoints[j] ;
                                    var distancePP = CMVectorMath.VectorDistance(testVec2, testVec) ;
                                    // An atom is not added when an earlier group with all four
                                    // atoms already has a centre within 0.4 of this one.
                                    if (distancePP < 0.4)
                                    {
                                       addIt2 = false ;
                                       break ;
                                    }
                                }
                            }
                            if (addIt2)
                            {
                                tempArray.Add(atom4) ;
                            }
                        }
                    }
                    // Groups of exactly three atoms are skipped if an existing group containing
                    // them has a centre within 3 × kSamplingInterval; larger groups are always
                    // kept.
                    var fDoTestThisPos = true;
                    if (tempArray.Count == 3)
                    {
                        var one = tempArray[0];
                        var two = tempArray[1];
                        var three = tempArray[2];
						// search existing positions .....
                        for (var k = 0 ; k < cMonomerVectorArray.Count ; k++)
                        {
                            var localAtomArray = cMonomerVectorArray[k];
                            if (localAtomArray.Contains(one) && localAtomArray.Contains(two) && localAtomArray.Contains(three))
                            {
                                var p = cTempPoints[k];
                                var pp = CMVectorMath.VectorDistance(p, testVec);
                                if (pp < 3.0 * kSamplingInterval)
                                {
                                  fDoTestThisPos = false;
                                  break;
                                }
                             }
                           }
                           
                    }
                    if (fDoTestThisPos)
                    {
                        // cMonomerVectorArray and cTempPoints are parallel lists: entry j's atoms
                        // and its probe centre.
                        cMonomerVectorArray.Add(tempArray);
                        cTempPoints.Add(vec);
                    }
                }
            }
        }
        {
            var j = 0 ;
            // Groups holding any atom with a lower AtomID than atomOne are removed, so a position
            // shared by atoms 3, 5 and 8 is kept only in atom 3's call. The index advances only
            // when nothing was removed, so no entry is skipped after RemoveAt.
            while (j < cMonomerVectorArray.Count)
            {
                 var localAtomArray = cMonomerVectorArray[j];
                 var removeIt = false ;
                 foreach(var oneAtom in localAtomArray)
                 {
                    if (oneAtom.AtomID < atomOne.AtomID)
                    {
                       removeIt = true ;
                    }
                 }
                 if (removeIt)
                 {
                    cMonomerVectorArray.RemoveAt(j);
                    cTempPoints.RemoveAt(j);
                 }
                 else
                 {
                   j++;
                 }
            }
        }
        
        // construct the pieces
        
	var maxJ = cMonomerVectorArray.Count; 
        for (var j = 0 ; j < maxJ ; j++)
        {
            var a = cMonomerVectorArray[j];
            var t = cTempPoints[j];
            // The atom group is passed by ref to SurfacePointsForProbeCentredAt.
            var ar = SurfacePointsForProbeCentredAt(t, probeRadius, ref a);
            surfPts.AddRange(ar);
        }
        // The caller uses these centres to detect overlapping probes and filter the points.
        returnedProbePositions = cTempPoints;
        return surfPts;
    }
}
