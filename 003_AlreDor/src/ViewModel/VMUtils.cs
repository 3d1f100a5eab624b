/*
 * Static helpers for view models that work over collections of structures. Most queries keep only
 * visible structures and report on their selections, lattice planes and symmetry. SetViewDirection
 * rotates one structure and then turns the others by the same relative rotation. The symmetry
 * commands ask the user through a message service resolved from the Prism container before
 * changing crystals. The rest compare colours, build atom and bond previews for the structure's
 * model type, and provide small UI helpers. The only shared state is a lazily created dummy atom,
 * which each wire-frame or stick preview overwrites.
 */
using AlreDor.CMGraphics;
using AlreDor.Model;
using AlreDor.Services;
using AlreDor.Utils;
using CMUtils;
using Microsoft.Win32;
using Prism.Ioc;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AlreDor.ViewModel
{
    public static class VMUtils
    {
        /// <summary>
        /// Single carbon atom built on first use and reused by every wire-frame and stick preview.
        /// PreviewImageForAtom overwrites its sphere style and colour on each call, so the instance
        /// is shared between callers.
        /// </summary>
        private static Lazy<CMAtom> LazyDummyAtom = new Lazy<CMAtom>(() => new CMAtom("C"));

        /// <summary>
        /// A null collection gives an empty sequence instead of throwing. The Where is lazy, so
        /// visibility is checked when the result is enumerated, not when this is called.
        /// </summary>
        public static IEnumerable<CMStructure> VisibleStructures(this IEnumerable<CMStructure> structures) =>
            structures == null ? Enumerable.Empty<CMStructure>() : structures.Where(s => s.Visible);

        /// <summary>
        /// Every visible structure whose IsMolecule is false is cast to CMCrystal, so such a
        /// structure must really be a crystal or Cast throws. ToList fixes the result at call time,
        /// unlike VisibleStructures.
        /// </summary>
        public static IEnumerable<CMCrystal> VisibleCrystals(this IEnumerable<CMStructure> structures) =>
            structures == null ? Enumerable.Empty<CMCrystal>() : structures.Where(s => s.IsMolecule == false && s.Visible).Cast<CMCrystal>().ToList();

        /// <summary>
        /// Joins the visible lattice planes of each visible crystal, in crystal order. Molecules
        /// and hidden structures add nothing, and a null collection gives an empty list through
        /// VisibleCrystals.
        /// </summary>
        public static IEnumerable<CMLatticePlane> VisibleLatticePlanes(this IEnumerable<CMStructure> structures)
        {
            var latticePlanes = new List<CMLatticePlane>();
            foreach (var c in structures.VisibleCrystals())
            {
                latticePlanes.AddRange(c.VisibleLatticePlanes());
            }

            return latticePlanes;
        }

        /// <summary>
        /// Counts by building the whole list through VisibleLatticePlanes on each call.
        /// </summary>
        public static int NumVisibleLatticePlanes(this IEnumerable<CMStructure> structures) => structures.VisibleLatticePlanes().Count();

        /// <summary>
        /// True as soon as one visible crystal that has a selection lacks P1 symmetry. Molecules
        /// and crystals without a selection are skipped, and the loop stops at the first match.
        /// </summary>
        public static bool SelectedStructuresHaveSymmetry(this IEnumerable<CMStructure> structures)
        {
            var res = false;
            foreach (var structure in (from s in structures where s.Visible select s))
            {
                if (structure.IsMolecule == false)
                {
                    if (structure.HasSelection)
                    {
                        var c = (CMCrystal)structure;
                        if (!c.HasP1Symmetry)
                        {
                            res = true;
                            break;
                        }
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Short-circuits in the order atoms, bonds, atom vectors, annotations, voxels, so later
        /// scans run only while earlier ones are false. HasSelectedBonds and HasSelectedAtomVectors
        /// have no this parameter, which is why they are called as plain static methods.
        /// </summary>
        public static bool HasSelection(this IEnumerable<CMStructure> structures) => structures.HasSelectedAtoms() || HasSelectedBonds(structures) || HasSelectedAtomVectors(structures) || structures.HasSelectedAnnotations() || structures.HasSelectedVoxels();

        /// <summary>
        /// Stops at the first visible structure with any selected atom. Selections in hidden
        /// structures are ignored, and an empty collection gives false.
        /// </summary>
        public static bool HasSelectedAtoms(this IEnumerable<CMStructure> structures)
        {
            var res = false;
            foreach (var structure in structures.Where(s => s.Visible))
            {
                if (structure.SelectedAtoms.Any())
                {
                    res = true;
                    break;
                }
            }

            return res;
        }

        /// <summary>
        /// Same early-exit scan as HasSelectedAtoms, over SelectedBonds. It is declared without
        /// this, so callers write VMUtils.HasSelectedBonds(list).
        /// </summary>
        public static bool HasSelectedBonds(IEnumerable<CMStructure> structures)
        {
            var res = false;
            foreach (var structure in structures.Where(s => s.Visible))
            {
                if (structure.SelectedBonds.Any())
                {
                    res = true;
                    break;
                }
            }

            return res;
        }

        /// <summary>
        /// Same early-exit scan over SelectedAtomVectors, also declared without this.
        /// </summary>
        public static bool HasSelectedAtomVectors(IEnumerable<CMStructure> structures)
        {
            var res = false;
            foreach (var structure in structures.Where(s => s.Visible))
            {
                if (structure.SelectedAtomVectors.Any())
                {
                    res = true;
                    break;
                }
            }

            return res;
        }

        /// <summary>
        /// Same early-exit scan over SelectedAnnotations, limited to visible structures.
        /// </summary>
        public static bool HasSelectedAnnotations(this IEnumerable<CMStructure> structures)
        {
            var res = false;
            foreach (var structure in structures.Where(s => s.Visible))
            {
                if (structure.SelectedAnnotations.Any())
                {
                    res = true;
                    break;
                }
            }

            return res;
        }

        /// <summary>
        /// Uses each structure's own HasSelectedVoxels flag instead of testing a collection.
        /// </summary>
        public static bool HasSelectedVoxels(this IEnumerable<CMStructure> structures)
        {
            var res = false;
            foreach (var structure in structures.Where(s => s.Visible))
            {
                if (structure.HasSelectedVoxels)
                {
                    res = true;
                    break;
                }
            }

            return res;
        }

        /// <summary>
        /// Sums the per-structure counts of visible structures that report selected atoms. For
        /// example, visible structures with 3 and 0 selected atoms and a hidden one with 5 give 3.
        /// </summary>
        public static int NumSelectedAtoms(this IEnumerable<CMStructure> structures)
        {
            var res = 0;
            foreach (var structure in (from s in structures where s.Visible select s))
            {
                if (structure.HasSelectedAtoms)
                {
                    res += structure.NumSelectedAtoms;
                }
            }

            return res;
        }

        /// <summary>
        /// The guard tests the SelectedBonds collection, but the sum uses each structure's
        /// NumSelectedBonds property.
        /// </summary>
        public static int NumSelectedBonds(this IEnumerable<CMStructure> structures)
        {
            var res = 0;
            foreach (var structure in (from s in structures where s.Visible select s))
            {
                if (structure.SelectedBonds.Any())
                {
                    res += structure.NumSelectedBonds;
                }
            }

            return res;
        }

        /// <summary>
        /// Same pattern as NumSelectedBonds, for atom vectors of visible structures.
        /// </summary>
        public static int NumSelectedAtomVectors(this IEnumerable<CMStructure> structures)
        {
            var res = 0;
            foreach (var structure in (from s in structures where s.Visible select s))
            {
                if (structure.SelectedAtomVectors.Any())
                {
                    res += structure.NumSelectedAtomVectors;
                }
            }

            return res;
        }

        /// <summary>
        /// Rotates currentStructure so that viewDn lies along the view, optionally fixing vertDn as
        /// the vertical, then turns the other structures by the same amount. For crystals, a
        /// direction whose flag is false is first converted to a lattice vector with the direct
        /// metric tensor. For other structures both vectors are passed on unchanged and the flags
        /// have no effect.
        /// </summary>
        public static void SetViewDirection(CMStructure currentStructure, List<CMStructure> structures, bool isAnimating, CMVector viewDn, bool viewIsLatticeVector, CMVector vertDn, bool vertIsLatticeVector, bool constrainVerticalDirection)
        {
            // Read before rotating, because the relative rotation given to the siblings is derived
            // from the old and new orientations.
            var curOrient = currentStructure.OriMat;

            if (currentStructure is CMCrystal cm)
            {
                var f = cm.DirectMetricTensor;

                if (viewIsLatticeVector == false)
                {
                    viewDn = CMVectorMath.LatticeVectorFromPlane(viewDn, f);
                }

                // vertDn is converted and used only when the vertical is constrained.
                if (constrainVerticalDirection)
                {
                    if (vertIsLatticeVector == false)
                    {
                        vertDn = CMVectorMath.LatticeVectorFromPlane(vertDn, f);
                    }

                    cm.SetViewDirectionWithLatticeVector(viewDn, vertDn);
                }
                else
                {
                    cm.SetViewDirectionWithLatticeVector(viewDn);
                }
            }
            else
            {
                if (constrainVerticalDirection)
                {
                    currentStructure.SetViewDirectionWithLatticeVector(viewDn, vertDn);
                }
                else
                {
                    currentStructure.SetViewDirectionWithLatticeVector(viewDn);
                }
            }

            // Must run before OriMat is read again, so that newOrient holds the finished rotation.
            currentStructure.CompleteRotation();

            // With only one structure there are no siblings to update.
            if (structures.Count > 1)
            {
                var newOrient = currentStructure.OriMat;
                // finalMat = newOrient × inverse(curOrient) carries the old orientation onto the
                // new one. Each sibling with orientation S becomes finalMat × S. So if the current
                // structure went from R0 to R1, every sibling turns by R1·R0⁻¹ and the relative
                // orientations between structures stay the same.
                CMMatrixMath.Invert(curOrient, out CMMatrix inv);
                var finalMat = CMMatrixMath.MultiplyMatrix(newOrient, inv);

                var sibs = new List<CMStructure>();
                // While animating, every structure follows, hidden ones included. Otherwise only
                // visible structures are turned.
                if (isAnimating)
                {
                    sibs.AddRange(structures);
                }
                else
                {
                    sibs = (from s in structures where s.Visible select s).ToList();
                }

                foreach (var sib in sibs)
                {
                    // The current structure already has its new orientation, and applying finalMat
                    // to it again would rotate it twice.
                    if (sib == currentStructure)
                        continue;

                    // curOrient is reused here for the sibling's own orientation. The original
                    // value is no longer needed because finalMat is already computed.
                    curOrient = sib.OriMat;
                    newOrient = CMMatrixMath.MultiplyMatrix(finalMat, curOrient);
                    sib.ApplyOrientationMatrix(newOrient, true, true);
                    sib.ReplotAndUpdatePreview();
                }
            }
        }

        /// <summary>
        /// Resolves the message service from the container at call time. Callers discard symmetry
        /// only when Show returns true.
        /// </summary>
        private static bool PromptUserToDiscardSymmetry()
        {
            return ContainerLocator.Container.Resolve<IDisplayMessage>().Show("Discard Symmetry?", "This command requires that the symmetry be reduced to 'P 1'");
        }

        /// <summary>
        /// Runs the collection-wide discard only after the user agrees, and ignores its success
        /// result.
        /// </summary>
        public static void PromptUserToDiscardSymmetryForSelectedStructures(IEnumerable<CMStructure> structures)
        {
            if (PromptUserToDiscardSymmetry())
            {
                structures.DiscardSymmetryForSelectedStructures();
            }
        }

        /// <summary>
        /// Discards symmetry on unlocked crystals that have a selection and more than one Geps
        /// entry, and replots each one at once. Visibility is not checked, and molecules and locked
        /// structures are left alone. Returns true if at least one crystal changed.
        /// </summary>
        public static bool DiscardSymmetryForSelectedStructures(this IEnumerable<CMStructure> structures)
        {
            var success = false;
            foreach (var structure in structures.Where(s => s.IsLocked == false))
            {
                if (!structure.IsMolecule)
                {
                    if (structure.HasSelection)
                    {
                        var crystal = (CMCrystal)structure;
                        if (crystal.Geps.Count > 1)
                        {
                            crystal.DiscardSymmetry();
                            success = true;
                            crystal.ReplotAndUpdatePreview();
                        }
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Same prompt, followed by a discard on every unlocked crystal whatever its selection.
        /// </summary>
        public static void PromptUserToDiscardSymmetryForAllStructures(IEnumerable<CMStructure> structures)
        {
            if (PromptUserToDiscardSymmetry())
            {
                structures.DiscardSymmetryForAllStructures();
            }
        }

        /// <summary>
        /// Like DiscardSymmetryForSelectedStructures without the selection test. Unlocked
        /// non-molecules are still cast to CMCrystal.
        /// </summary>
        private static bool DiscardSymmetryForAllStructures(this IEnumerable<CMStructure> structures)
        {
            var success = false;
            foreach (var structure in structures.Where(s => s.IsLocked == false))
            {
                if (!structure.IsMolecule)
                {
                    var crystal = (CMCrystal)structure;
                    if (crystal.Geps.Count > 1)
                    {
                        crystal.DiscardSymmetry();
                        success = true;
                        crystal.ReplotAndUpdatePreview();
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Discards symmetry on this one crystal and then runs the follow-up action, which may be
        /// null. If the user declines, neither step happens.
        /// </summary>
        public static void PromptUserToDiscardSymmetry(Action action, CMCrystal crystal)
        {
            if (PromptUserToDiscardSymmetry())
            {
                crystal.DiscardSymmetry();
                action?.Invoke();
            }
        }

        /// <summary>
        /// Orders colours by hue, then saturation, then brightness, each in descending order, so -1
        /// means color sorts before aColor. Components are scaled from 0–1 to 0–255 by truncation,
        /// so 0.5 becomes 127. Example: red has hue 0 and blue has hue 240, so comparing red with
        /// blue returns 1 and blue sorts first.
        /// </summary>
        public static int CompareByHSB(this CMColor color, CMColor aColor)
        {
            var col1 = System.Drawing.Color.FromArgb((int)(color.Alpha / 1.0 * 255.0), (int)(color.Red / 1.0 * 255.0), (int)(color.Green / 1.0 * 255.0), (int)(color.Blue / 1.0 * 255.0));
            var col2 = System.Drawing.Color.FromArgb((int)(aColor.Alpha / 1.0 * 255.0), (int)(aColor.Red / 1.0 * 255.0), (int)(aColor.Green / 1.0 * 255.0), (int)(aColor.Blue / 1.0 * 255.0));
            var hue1 = col1.GetHue();
            var hue2 = col2.GetHue();
            if (hue1 > hue2)
            {
                return -1;
            }
            else if (hue1 < hue2)
            {
                return 1;
            }
            else
            {
                // Reached only on an exact tie of the float hues, so nearly equal hues never fall
                // through to saturation.
                var sat1 = col1.GetSaturation();
                var sat2 = col2.GetSaturation();

                if (sat1 > sat2)
                {
                    return -1;
                }
                else if (sat1 < sat2)
                {
                    return 1;
                }
                else
                {
                    var lig1 = col1.GetBrightness();
                    var lig2 = col2.GetBrightness();

                    if (lig1 > lig2)
                    {
                        return -1;
                    }
                    else if (lig1 < lig2)
                    {
                        return 1;
                    }
                    else
                    {
                        return 0;
                    }
                }
            }
        }

        /// <summary>
        /// Alpha is ignored. All three RGB differences must be strictly below delta, so a
        /// difference equal to delta fails. With delta 0.1, red values 0.5 and 0.7 differ by 0.2
        /// and give false.
        /// </summary>
        public static bool AreWithinTolerance(this CMColor color1, CMColor color2, double delta)
        {
            if (Math.Abs(color1.Red - color2.Red) < delta &&
                Math.Abs(color1.Green - color2.Green) < delta &&
                Math.Abs(color1.Blue - color2.Blue) < delta)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Same test as AreWithinTolerance with a fixed tolerance of 0.001, and alpha is also
        /// ignored here.
        /// </summary>
        public static bool AreEqual(this CMColor color1, CMColor color2)
        {
            if (Math.Abs(color1.Red - color2.Red) < 0.001 &&
                Math.Abs(color1.Green - color2.Green) < 0.001 &&
                Math.Abs(color1.Blue - color2.Blue) < 0.001)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// The Lazy wrapper creates the atom on first access.
        /// </summary>
        private static CMAtom DummyAtom => LazyDummyAtom.Value;

        /// <summary>
        /// Picks the preview from the structure's model type and returns null whenever the style
        /// that matters for that type is blank. The size defaults to the engine's atom preview
        /// size, and the result is whatever object the graphics engine returns.
        /// </summary>
        public static object PreviewImageForAtom(this CMStructure structure, CMIGraphicsEngine graphics, CMAtomDescriptor atomDescriptor, System.Drawing.Size? size = null)
        {
            object image = null;
            var previewSize = size ?? CMGraphicsEngine.kAtomPreviewSize;
            switch (structure.ModelType)
            {
                // Wire-frame and stick previews draw the shared dummy atom in mid grey with the
                // descriptor's sphere style, so the element's colour is not shown. These previews
                // use bond reflectivity rather than atom reflectivity.
                case CMModelType.kModelTypeWireFrame:
                case CMModelType.kModelTypeStick:
                    if (atomDescriptor.SphereStyle == CMSphereStyle.kSphereStyleBlank)
                        image = null;
                    else
                    {
                        DummyAtom.SphereStyle = atomDescriptor.SphereStyle;
                        DummyAtom.Color = new CMColor(0.5, 0.5, 0.5, 1.0);
                        image = graphics.ImageForAtom(DummyAtom, structure.BondReflectivity, previewSize);
                    }
                    break;
                case CMModelType.kModelTypeThermalEllipsoid:
                    if (atomDescriptor.EllipsoidStyle == CMEllipsoidStyle.kEllipsoidStyleBlank)
                    {
                        image = null;
                        break;
                    }
                    // This branch expects the descriptor to be either a CMSite or a CMAtom whose
                    // Site is set.
                    CMSite site = null;
                    if (atomDescriptor is CMSite)
                        site = atomDescriptor as CMSite;
                    else
                    {
                        var atom = atomDescriptor as CMAtom;
                        site = atom.Site;
                    }

                    // A site without a thermal ellipsoid falls back to an ordinary atom image, as
                    // in ball-and-stick.
                    if (site.ThermalEllipsoid != null)
                    {
                        image = graphics.ImageForEllipsoid(atomDescriptor.EllipsoidStyle, atomDescriptor.PlotEllipsoidAsSphere, atomDescriptor.Color, structure.AtomReflectivity, previewSize);
                    }
                    else
                    {
                        image = graphics.ImageForAtom(atomDescriptor, structure.AtomReflectivity, previewSize);
                    }
                    break;
                // The polyhedron preview always uses the subtle frame style and follows the
                // structure's setting for ellipsoids in polyhedra.
                case CMModelType.kModelTypePolyhedral:
                    if (atomDescriptor.PolyStyle == CMPolyStyle.kPolyStyleBlank)
                        image = null;
                    else
                        image = graphics.ImageForPolyhedron(atomDescriptor, structure.PolyReflectivity, previewSize, structure.UseEllipsoidsInPolyhedra, CMPolyFrameStyle.kPolyFrameStyleSubtle);
                    break;
                // Ball-and-stick and any model type not listed above share this branch.
                case CMModelType.kModelTypeBallAndStick:
                default:
                    if (atomDescriptor.SphereStyle == CMSphereStyle.kSphereStyleBlank)
                        image = null;
                    else
                        image = graphics.ImageForAtom(atomDescriptor, structure.AtomReflectivity, previewSize);
                    break;
            }

            return image;
        }


        /// <summary>
        /// Returns null unless the bond is in the structure's Bonds and both of its atoms are set.
        /// The membership test builds a HashSet of all bonds on every call. Colours follow the bond
        /// style: the two atom colours, one bond colour for both halves, or two bond colours. A new
        /// default CMReflectivity is passed.
        /// </summary>
        public static object PreviewImageForBond(this CMStructure structure, CMIGraphicsEngine graphics, CMBond bond, System.Drawing.Size? size = null)
        {
            var hs = new HashSet<CMBond>(structure.Bonds);
            if (hs.Contains(bond))
            {
                var atom1 = bond.Atom1;
                if (atom1 == null)
                    return null;
                var atom2 = bond.Atom2;
                if (atom2 == null)
                    return null;

                CMColor color1 = null;
                CMColor color2 = null;

                var refl = new CMReflectivity();

                if (CMBond.UseAtomColorsForStyle(bond.Style))
                {
                    color1 = atom1.Color;
                    color2 = atom2.Color;
                }
                else if (CMBond.UseSingleColorForStyle(bond.Style))
                {
                    color1 = bond.Color1;
                    color2 = color1;
                }
                else
                {
                    color1 = bond.Color1;
                    color2 = bond.Color2;
                }

                // Tested after the colours are chosen, so a blank style still yields no image.
                if (bond.Style == CMBondStyle.kBondStyleBlank)
                    return null;
                else
                    return graphics.ImageForBond(bond.Style, color1, color2, refl, CMGraphicsEngine.kBondPreviewSize);
            }
            else
                return null;
        }

        /// <summary>
        /// Text counterpart of PreviewImageForAtom. Wire-frame and stick give an empty string. The
        /// ellipsoid model gives the ellipsoid description when a thermal ellipsoid exists, adding
        /// " (plotted as sphere)" when flagged, and otherwise the sphere description. A descriptor
        /// that is neither a site nor an atom, or has no site, also gets the sphere description.
        /// </summary>
        public static string PreviewDescriptionForAtom(CMAtomDescriptor atomDescriptor, CMModelType modelType)
        {
            var res = "";
            switch (modelType)
            {
                case CMModelType.kModelTypeWireFrame:
                case CMModelType.kModelTypeStick:
                    res = "";
                    break;
                case CMModelType.kModelTypeThermalEllipsoid:
                    CMSite site = null;
                    if (atomDescriptor is CMSite)
                    {
                        site = atomDescriptor as CMSite;
                    }
                    else if (atomDescriptor is CMAtom)
                    {
                        var atom = atomDescriptor as CMAtom;
                        site = atom.Site;
                    }

                    if (site != null && site.ThermalEllipsoid != null)
                    {
                        res = atomDescriptor.DescriptionForEllipsoidStyle();
                        if (atomDescriptor.PlotEllipsoidAsSphere)
                        {
                            res += " (plotted as sphere)";
                        }
                    }
                    else
                    {
                        res = atomDescriptor.DescriptionForSphereStyle();
                    }
                    break;
                case CMModelType.kModelTypePolyhedral:
                    res = atomDescriptor.DescriptionForPolyStyle();
                    break;
                case CMModelType.kModelTypeBallAndStick:
                default:
                    res = atomDescriptor.DescriptionForSphereStyle();
                    break;
            }

            return res;
        }

        /// <summary>
        /// Joins three integer indices with spaces and wraps each negative index, sign removed, in
        /// bar tags. For example, (1, -2, 0) gives "1 &lt;bar&gt;2&lt;/bar&gt; 0".
        /// </summary>
        public static string FormatHKL(int h, int k, int l)
        {
            var s = "";
            if (h < 0)
            {
                s += string.Format("<bar>{0}</bar> ", -h);
            }
            else
                s += string.Format("{0} ", h);

            if (k < 0)
                s += string.Format("<bar>{0}</bar> ", -k);
            else
                s += string.Format("{0} ", k);

            if (l < 0)
                s += string.Format("<bar>{0}</bar> ", -l);
            else
                s += string.Format("{0}", l);

            return s;
        }

        /// <summary>
        /// Loads the RTF into a WPF RichTextBox document through a TextRange and returns its plain
        /// text. Null or empty input returns an empty string before any control is created. Because
        /// a WPF control is built, this must run on an STA thread.
        /// </summary>
        public static string ConvertRTFToText(string rtf)
        {
            if (string.IsNullOrEmpty(rtf)) return string.Empty;
            var textBox = new RichTextBox();

            using (var rtfMemoryStream = new MemoryStream())
            {
                using (var rtfStreamWriter = new StreamWriter(rtfMemoryStream))
                {
                    rtfStreamWriter.Write(rtf);
                    rtfStreamWriter.Flush();
                    // Rewinds the stream after writing, so Load reads from the start instead of
                    // from the end where nothing is left.
                    rtfMemoryStream.Seek(0, SeekOrigin.Begin);
                    var textRange = new System.Windows.Documents.TextRange(textBox.Document.ContentStart, textBox.Document.ContentEnd);
                    textRange.Load(rtfMemoryStream, DataFormats.Rtf);
                    return textRange.Text;
                }
            }
        }

        /// <summary>
        /// Directory of the assembly that contains VMUtils, since GetExecutingAssembly reports the
        /// assembly of the calling code.
        /// </summary>
        public static string GetExecutingPath() => Path.GetDirectoryName(GetExecutingAssembly().Location);

        public static Assembly GetExecutingAssembly() => Assembly.GetExecutingAssembly();

        /// <summary>
        /// Filter entries are label and pattern pairs joined by pipes. FilterIndex is one-based, so
        /// 1 selects "All Files". RestoreDirectory puts the current directory back after the dialog
        /// closes.
        /// </summary>
        public static OpenFileDialog BuildOpenFileDialog(bool allowMultiple = false)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "All Files (*.*)|*.*",
            };

            dlg.Filter += "|ZalsaTor X File (*.cmdx;)|*.cmdx;";
            dlg.Filter += "|ZalsaTor Crystal File (*.cmdf;*.crystal)|*.cmdf;*.crystal";
            dlg.Filter += "|ZalsaTor Molecule File (*.cmmf;*.molecule)|*.cmmf;*.molecule";

            dlg.FilterIndex = 1;
            dlg.RestoreDirectory = true;
            dlg.Multiselect = allowMultiple;
            return dlg;
        }

        public static void ShowDemo() => ContainerLocator.Container.Resolve<INavigationService>().ShowDemo();

        /// <summary>
        /// Opens the personalize view first and then calls AppData.VerifyLicense with false.
        /// </summary>
        public static void OnResetLicence()
        {
            ContainerLocator.Container.Resolve<INavigationService>().ShowPersonalize();
            AppData.VerifyLicense(false);
        }

        /// <summary>
        /// Runs the command at once and returns true in every case.
        /// </summary>
        public static bool CheckCommandDemoVersion(Action command, bool checkPro = false)
        {
            command();
            return true;
        }

        /// <summary>
        /// Runs the command with its argument and returns true in every case.
        /// </summary>
        public static bool CheckCommand(Action<object> command, object o)
        {
            command(o);
            return true;
        }

        /// <summary>
        /// Shows the wait cursor and starts the process, then waits up to 5 seconds on the named
        /// auto-reset event "CMInitEvent", which any process can signal by name. A timeout is only
        /// logged. It then blocks until the process's input queue is idle before restoring the
        /// normal cursor.
        /// </summary>
        public static void OpenProcessWithWaitingCursor(Process process)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            process.Start();

            EventWaitHandle evt = null;
            // Opens the event if it already exists or creates it unsignalled, so both sides use
            // the same named handle.
            if (!EventWaitHandle.TryOpenExisting("CMInitEvent", out evt))
                evt = new EventWaitHandle(false, EventResetMode.AutoReset, "CMInitEvent");

            // WaitAny over one handle returns WaitTimeout when 5000 ms pass with no signal.
            if (WaitHandle.WaitAny(new WaitHandle[] { evt }, 5000) == WaitHandle.WaitTimeout)
                Logger.Instance.DebugFormat("New proccess {0} hasn't started in 5 seconds we just go on", process.Id);

            process.WaitForInputIdle();
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// A null command is ignored. Any other command is cast to DelegateCommandBase, so an
        /// ICommand of another type throws InvalidCastException.
        /// </summary>
        public static Action<ICommand> RaiseCanExecuteChanged = delegate (ICommand c) { if (c != null) { ((Prism.Commands.DelegateCommandBase)c).RaiseCanExecuteChanged(); } };

        /// <summary>
        /// Rounds up to the next multiple. A multiple of 0 returns the input unchanged, and an
        /// exact multiple is returned as is. Example: RoundUp(13, 5) has remainder 3, so it returns
        /// 13 + 5 − 3 = 15. RoundUp(15, 5) returns 15.
        /// </summary>
        public static int RoundUp(int numToRound, int multiple)
        {
            if (multiple == 0)
                return numToRound;

            var remainder = numToRound % multiple;
            if (remainder == 0)
                return numToRound;

            return numToRound + multiple - remainder;
        }
    }
}
