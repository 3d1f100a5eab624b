/*
 * Builds new molecule and crystal structures, either fresh ones filled with display, lighting,
 * surface, label and fitting settings from the user preferences, or blends of two existing
 * structures weighted by a fraction xA. Model types are created by reflection through their
 * non-public constructors. A fresh structure goes through Construct and then SetStructureValues,
 * which also creates new plot specs and axes. Crystals also get a unit cell frame. A blend starts
 * from the first structure's one-argument constructor, mixes lattice parameters linearly, pairs
 * each site or atom of A with one of B, and then rebuilds the structure from the paired list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlreDor.Model;
using CMUtils;
using System.Reflection;
using AlreDor.Utils;
using System.Globalization;
using CMUtils.Internal;

namespace AlreDor.Services
{
    public static class FactoryService
    {
        /// <summary>
        /// The preferences are loaded on the first read of Preferences or UserPreferences. With its
        /// default mode, Lazy&lt;T&gt; also runs that first load only once when several threads
        /// race. Every later factory call reads the same loaded object.
        /// </summary>
        private static Lazy<Preferences<CMPreferences>> LazyPreferences = new Lazy<Preferences<CMPreferences>>(() => Preferences<CMPreferences>.Load(false));
        private static Preferences<CMPreferences> Preferences { get { return LazyPreferences.Value; } }
        /// <summary>
        /// Each access goes back through Preferences.UserPreferences, so the methods below read
        /// whatever object it holds at the moment of each assignment, not one captured in advance.
        /// </summary>
        private static CMPreferences UserPreferences { get { return Preferences.UserPreferences; } }

        /// <summary>
        /// Returns a new plot specification on every call, seeded from the preferences. It covers
        /// four light slots, each with a spotlight flag, direction and point intensity, then
        /// ambient light, background, stereo, perspective and view distance, the depth fading
        /// bounds and the grid flag.
        /// </summary>
        private static CMPlotSpecs NewPlotSpecs()
        {
            CMPlotSpecs result = new CMPlotSpecs();
            result.UseSpotlight1 = UserPreferences.UseSpotlight1;
            result.LightDirection1 = UserPreferences.LightDirection1;
            result.PointIntensity1 = UserPreferences.PointIntensity1;
            result.UseSpotlight2 = UserPreferences.UseSpotlight2;
            result.LightDirection2 = UserPreferences.LightDirection2;
            result.PointIntensity2 = UserPreferences.PointIntensity2;
            result.UseSpotlight3 = UserPreferences.UseSpotlight3;
            result.LightDirection3 = UserPreferences.LightDirection3;
            result.PointIntensity3 = UserPreferences.PointIntensity3;
            result.UseSpotlight4 = UserPreferences.UseSpotlight4;
            result.LightDirection4 = UserPreferences.LightDirection4;
            result.PointIntensity4 = UserPreferences.PointIntensity4;
            result.AmbientIntensity = UserPreferences.AmbientIntensity;
            result.UseAmbientLighting = UserPreferences.UseAmbientLighting;
            result.UseBackGradient = UserPreferences.UseBackGradient;
            result.BackColor = UserPreferences.BackColor;
            result.BackGradient = UserPreferences.BackGradient;
            result.StereoMode = UserPreferences.StereoMode;
            result.UseStereo = UserPreferences.UseStereo;
            result.StereoSeparation = UserPreferences.StereoSeparation;
            result.StereoStandout = UserPreferences.StereoStandout;
            result.UsePerspective = UserPreferences.UsePerspective;
            result.ViewDistance = UserPreferences.ViewDistance;
            result.AutoCalculateViewDistance = UserPreferences.AutoCalculateViewDistance;
            result.UseDepthFading = UserPreferences.UseDepthFading;
            result.DepthBaseLower = UserPreferences.DepthBaseLower;
            result.DepthBaseUpper = UserPreferences.DepthBaseUpper;
            result.DepthOpacityLower = UserPreferences.DepthOpacityLower;
            result.DepthOpacityUpper = UserPreferences.DepthOpacityUpper;
            result.DepthPlateauLower = UserPreferences.DepthPlateauLower;
            result.DepthPlateauUpper = UserPreferences.DepthPlateauUpper;

            result.ShowGrid = UserPreferences.ShowGrid;

            return result;
        }

        /// <summary>
        /// Only NewCrystal attaches this frame, so molecules never get one. Visibility, style,
        /// labels, line and face colors and opacity all come straight from the preferences.
        /// </summary>
        private static CMUnitCellFrame NewUnitCellFrame()
        {
            CMUnitCellFrame result = new CMUnitCellFrame();
            result.Show = UserPreferences.ShowUnitCellFrame;
            result.Single = UserPreferences.SingleUnitCellFrame;
            result.Style = UserPreferences.UnitCellFrameStyle;
            result.UseOverlapCorrection = UserPreferences.UnitCellFrameOverlapCorrection;
            result.EmphasizeFrontEdges = UserPreferences.UnitCellFrameEmphasizeFrontEdges;
            result.ShowLabels = UserPreferences.UnitCellFrameShowLabels;
            result.LineWidth = UserPreferences.UnitCellFrameWidth;
            result.LineColor = UserPreferences.UnitCellFrameColor;
            result.FillFaces = UserPreferences.UnitCellFillFaces;
            result.FaceColor = UserPreferences.UnitCellFaceColor;
            result.FaceOpacity = UserPreferences.UnitCellFaceOpacity;
            return result;
        }

        /// <summary>
        /// Used for both molecules and crystals through SetStructureValues. Only Reflectivity goes
        /// through Clone(); the colors, position, fonts and factors are assigned directly.
        /// </summary>
        private static CMCrystalAxes NewCrystalAxes()
        {
            CMCrystalAxes result = new CMCrystalAxes();
            result.XColor = UserPreferences.AxialVectorXColor;
            result.YColor = UserPreferences.AxialVectorYColor;
            result.ZColor = UserPreferences.AxialVectorZColor;
            result.Position = UserPreferences.AxialVectorPosition;
            result.Type = UserPreferences.AxialVectorType;
            result.Show = UserPreferences.ShowAxes;
            result.ShowCones = UserPreferences.ShowAxesCones;
            result.ShowLabels = UserPreferences.ShowAxesLabels;
            result.FitSnugly = UserPreferences.FitAxesSnugly;
            result.InsetAmount = UserPreferences.AxesInsetAmount;
            result.Reflectivity = UserPreferences.AxesReflectivity.Clone();
            result.ShaftLengthFactor = UserPreferences.AxesShaftLengthFactor;
            result.WidthFactor = UserPreferences.AxesWidthFactor;
            result.FontSize = UserPreferences.AxesFontSize;
            result.FontName = UserPreferences.AxesFontName;
            result.FontStyle = UserPreferences.AxesFontStyle;
            return result;
        }

        /// <summary>
        /// Creates a molecule with the non-public parameterless constructor and applies the shared
        /// preference defaults. No atoms are set here.
        /// </summary>
        public static CMMolecule NewMolecule()
        {
            var result = Construct<CMMolecule>();
            SetStructureValues(result);
            return result;
        }

        /// <summary>
        /// Same as NewMolecule, plus a unit cell frame. The frame is assigned after
        /// SetStructureValues, which does not touch CellFrame.
        /// </summary>
        public static CMCrystal NewCrystal()
        {
            var result = Construct<CMCrystal>();
            SetStructureValues(result);
            result.CellFrame = NewUnitCellFrame();
            return result;
        }

        /// <summary>
        /// Fills the settings shared by molecules and crystals: model type, fresh plot specs and
        /// axes, surface options, atom label options, reflectivities, ball-and-stick and bond
        /// radius fractions, ellipsoid, polyhedron, Monte Carlo and least-squares settings, line
        /// widths and sphere translucency. SurfaceColor and the reflectivity values pass through
        /// Clone(), while numbers, flags, enums and names are assigned as they are.
        /// </summary>
        private static void SetStructureValues(CMStructure structure)
        {
            structure.ModelType = UserPreferences.ModelType;
            structure.PlotSpecs = NewPlotSpecs();
            structure.Axes = NewCrystalAxes();
            structure.ShowSurface = UserPreferences.ShowSurface;
            structure.SurfaceStyle = UserPreferences.SurfaceStyle;
            structure.SurfaceProbeRadius = UserPreferences.SurfaceProbeRadius;
            structure.UseSurfaceColor = UserPreferences.UseSurfaceColor;
            structure.SurfaceType = UserPreferences.SurfaceType;
            structure.SurfaceColor = UserPreferences.SurfaceColor.Clone();
            structure.SurfaceOpacity = UserPreferences.SurfaceOpacity;
            structure.AtomLabelType = UserPreferences.AtomLabelType;
            structure.AtomLabelPosition = UserPreferences.AtomLabelPosition;
            structure.AtomLabelAutoPosition = UserPreferences.AtomLabelAutoPosition;
            structure.LabelFontName = UserPreferences.LabelFontName;
            structure.LabelFontSize = UserPreferences.LabelFontSize;
            structure.LabelFontStyle = UserPreferences.LabelFontStyle;
            structure.AtomReflectivity = UserPreferences.AtomReflectivity.Clone();
            structure.BondReflectivity = UserPreferences.BondReflectivity.Clone();
            structure.PolyReflectivity = UserPreferences.PolyhedronReflectivity.Clone();
            structure.PlaneReflectivity = UserPreferences.LatticePlaneReflectivity.Clone();
            structure.SurfaceReflectivity = UserPreferences.SurfaceReflectivity.Clone();
            structure.MinBSSphereRadius = UserPreferences.MinBallAndStickSphereRadius;
            structure.BSSphereRadiusFrac = UserPreferences.BallAndStickSphereRadiusFrac;
            structure.BondRadiusFrac = UserPreferences.BondRadiusFrac;
            structure.StickRadiusFrac = UserPreferences.StickRadiusFrac;
            structure.ThinBondRadiusFrac = UserPreferences.ThinBondRadiusFrac;
            structure.EllipsoidProbability = UserPreferences.EllipsoidProbability;
            structure.EllipsoidSphereRadius = UserPreferences.EllipsoidSphereRadius;
            structure.UseEllipsoidsInPolyhedra = UserPreferences.UseEllipsoidsInPolyhedra;
            structure.AllowConcavePolyhedra = UserPreferences.AllowConcavePolyhedra;
            structure.UseCurvatureShadingForPolyhedra = UserPreferences.UseCurvatureShadingForPolyhedra;
            structure.PolyFrameWidth = UserPreferences.PolyhedronFrameWidth;
            structure.PolyFrameStyle = UserPreferences.PolyhedronFrameStyle;
            structure.PolyTranslucency = UserPreferences.PolyhedronTranslucency;
            structure.MaxPolyhedralOutOfPlaneTolerance = UserPreferences.MaxPolyhedralOutOfPlaneTolerance;
            structure.MonteCarloMinRatio = UserPreferences.MonteCarloMinRatio;
            structure.MonteCarloMaxRatio = UserPreferences.MonteCarloMaxRatio;
            structure.LeastSquaresGradientConvergence = UserPreferences.LeastSquaresGradientConvergence;
            structure.LeastSquaresDisplacementConvergence = UserPreferences.LeastSquaresDisplacementConvergence;
            structure.MonteCarloMinAcceptanceRatio = UserPreferences.MonteCarloMinAcceptanceRatio;
            structure.MonteCarloMaxAcceptanceRatio = UserPreferences.MonteCarloMaxAcceptanceRatio;
            structure.AtomBondLineWidth = UserPreferences.AtomBondLineWidth;
            structure.LatticePlaneEdgeWidth = UserPreferences.LatticePlaneEdgeWidth;
            structure.SphereTranslucency = UserPreferences.SphereTranslucency;
        }


        /// <summary>
        /// Finds a non-public instance constructor with no parameters. Because
        /// BindingFlags.NonPublic is given without Public, a public constructor is not considered.
        /// T must declare such a constructor for the invoke to succeed.
        /// </summary>
        private static T Construct<T>()
        {
            Type type = typeof(T);
            var ctor = type.GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { }, null);
            return (T)ctor.Invoke(null);
        }

        /// <summary>
        /// Looks for a non-public constructor that takes a single argument of type T itself; the
        /// two blend methods use it to start from the first structure.
        /// </summary>
        private static T Construct<T>(T parameters)
        {
            Type type = typeof(T);
            var ctor = type.GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(T) }, null);
            return (T)ctor.Invoke(new object[] { parameters });
        }

        /// <summary>
        /// The types array picks the constructor overload, and parameters must supply the arguments
        /// in the same order. NewSite and NewAtom pass (first, second, double).
        /// </summary>
        private static T Construct<T>(object[] parameters, Type[] types)
        {
            Type type = typeof(T);
            var ctor = type.GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, types, null);
            return (T)ctor.Invoke(parameters);
        }

        /// <summary>
        /// Blends two crystals with weight xA on A and 1 - xA on B. It returns null when either
        /// input is null or a molecule, when the atom counts per cell or the site counts differ, or
        /// when any site of A finds no partner. The name is read from A before any cloning.
        /// </summary>
        public static CMCrystal NewCrystal(CMStructure structureA, CMStructure structureB, double xA)
        {
            if (!(structureA != null && structureB != null && !structureA.IsMolecule && !structureB.IsMolecule)) return null;
            CMCrystal xctalA = structureA as CMCrystal;
            CMCrystal xctalB = structureB as CMCrystal;
            if (xctalA.NumAtomsInCell != xctalB.NumAtomsInCell) return null;
            string name = xctalA.Name;

            // if the space group symbols differ AND the num sites do, discard symmetry
            if (!xctalA.SpaceGroupSymbol.Equals(xctalB.SpaceGroupSymbol))
            {
                // Symmetry is dropped only when both the symbols and the site counts differ.
                // DiscardSymmetry is called on the results of Clone(), not on the inputs. If the
                // symbols differ but the site counts match, the sites are paired as they stand.
                if (xctalA.Sites.Count != xctalB.Sites.Count)
                {
                    xctalA = (CMCrystal)xctalA.Clone();
                    xctalA.DiscardSymmetry();
                    xctalB = (CMCrystal)xctalB.Clone();
                    xctalB.DiscardSymmetry();
                }
            }

            // This also covers the discarded-symmetry case: the site counts after that step must
            // agree, or the blend ends with null.
            if (xctalA.Sites.Count != xctalB.Sites.Count) return null;

            // use xA of A combined with other attributes of the first xtal
            var result = Construct<CMCrystal>(xctalA);
            if (result != null)
            {
                double xB = 1 - xA;
                // Uses two decimals and invariant culture; with xA = 0.25 it reads like
                // "0.25(first) + 0.75(second)".
                result.Name = string.Format(CultureInfo.InvariantCulture, "{0:F2}({1}) + {2:F2}({3})", xA, name, xB, xctalB.Name);
                // Linear mix of lengths and angles. For example, with xA = 0.25 and A lengths of
                // 4.0 and 6.0 in A and B, the result is 0.25 × 4.0 + 0.75 × 6.0 = 5.5.
                result.A = xA * xctalA.A + xB * xctalB.A;
                result.B = xA * xctalA.B + xB * xctalB.B;
                result.C = xA * xctalA.C + xB * xctalB.C;
                result.Alpha = xA * xctalA.Alpha + xB * xctalB.Alpha;
                result.Beta = xA * xctalA.Beta + xB * xctalB.Beta;
                result.Gamma = xA * xctalA.Gamma + xB * xctalB.Gamma;
                List<CMSite> sites = new List<CMSite>();
                // Each site of A yields exactly one blended site, so the result has as many sites
                // as A, in A's order.
                foreach (CMSite siteA in xctalA.Sites)
                {
                    CMVector fracPosA = siteA.FracCoordinates;

                    // at an edge, there could appear to be sites that reside outside 0 and 1
                    fracPosA = CMVectorMath.InsideCell(fracPosA);

                    CMSite siteB = null;

                    // if possible find the site that matches the label of the first site
                    foreach (CMSite site in xctalB.Sites)
                    {
                        // The first label match wins. Occupancy is not compared in this pass,
                        // unlike in the fallback search below.
                        if (site.Label.Equals(siteA.Label))
                        {
                            siteB = site;
                            break;
                        }
                    }
                    if (siteB == null)
                    {
                        // otherwise, find the closest site with the same occupancy
                        double minDist2 = double.MaxValue;
                        // B's coordinates are wrapped the same way as A's, and B sites whose
                        // occupancy differs from siteA are skipped. If none qualify, siteB stays
                        // null.
                        foreach (CMSite site in xctalB.Sites)
                        {
                            CMVector fracPosB = site.FracCoordinates;
                            fracPosB = CMVectorMath.InsideCell(fracPosB);
                            if (!site.HasSameOccupancyAsAtom(siteA)) continue;
                            CMVector vdif = CMVectorMath.SubtractVector(fracPosA, fracPosB);
                            // Gives the minimum-image distance per axis: an absolute difference
                            // above 0.5 is measured the other way round the cell. For example,
                            // 0.95 and 0.05 differ by 0.9, which becomes 0.1. With both points
                            // inside one cell, each component ends at most 0.5.
                            for (int i = 0; i < 3; i++)
                            {
                                vdif[i] = Math.Abs(vdif[i]);
                                if (vdif[i] > 0.5)
                                {
                                    vdif[i] = 1.0 - vdif[i];
                                }
                            }
                            // This is the squared distance in fractional units, without lattice
                            // lengths or angles, so it only ranks candidates. Because the test is
                            // strict, a tie keeps the earlier site.
                            double dist2 = vdif.X * vdif.X + vdif.Y * vdif.Y + vdif.Z * vdif.Z;
                            if (dist2 < minDist2)
                            {
                                minDist2 = dist2;
                                siteB = site;
                            }
                        }
                    }
                    // siteA comes from the list, so a null here means no partner was found. The
                    // warning prints A's unwrapped coordinates, and the whole blend returns null.
                    CMSite newSite = NewSite(siteA, siteB, xA);
                    if (newSite == null)
                    {
                        Logger.Instance.WarnFormat(@"*** {0} Failed to find a match for: {1} at {{{2:G}, {3:G}, {4:G}}}", xctalA.Name, siteA.Label, siteA.FracCoordinates.X, siteA.FracCoordinates.Y,
                          siteA.FracCoordinates.Z);
                        return null;
                    }
                    sites.Add(newSite);
                }
                // The blended sites are set in one call and Generate runs once afterwards. The
                // early returns above skip both, so a partly filled result never reaches the
                // caller.
                result.SetSites(sites);
                result.Generate();
            }
            return result;
        }

        /// <summary>
        /// Blends two molecules with the same weights. Unlike crystals, there is no distance
        /// fallback: every atom of A needs an atom in B with an equal label and equal occupancy, or
        /// the result is null. Atom counts must match, and the name uses three decimals, like
        /// "0.250 x first + 0.750 x second".
        /// </summary>
        public static CMMolecule NewMolecule(CMStructure structureA, CMStructure structureB, double xA)
        {
            if (!(structureA != null && structureB != null && structureA.IsMolecule && structureB.IsMolecule)) return null;
            CMMolecule moleculeA = structureA as CMMolecule;
            if (structureA.Atoms.Count != structureB.Atoms.Count) return null;
            CMMolecule result = Construct<CMMolecule>(moleculeA);
            if (result != null)
            {
                CMMolecule moleculeB = structureB as CMMolecule;
                double xB = 1 - xA;

                result.Name = string.Format(CultureInfo.InvariantCulture, "{0:F3} x {1} + {2:F3} x {3}", xA, moleculeA.Name, xB, moleculeB.Name);
                var atoms = new List<CMAtom>();
                foreach (CMAtom atomA in moleculeA.Atoms)
                {
                    CMAtom newAtom = null;
                    // The first B atom that passes both tests is used. A B atom can be matched
                    // again by a later A atom.
                    foreach (CMAtom atomB in moleculeB.Atoms)
                    {
                        if (atomB.Label.Equals(atomA.Label) && atomB.HasSameOccupancyAsAtom(atomA))
                        {
                            newAtom = NewAtom(atomA, atomB, xA);
                            break;
                        }
                    }
                    if (newAtom == null) return null;
                    atoms.Add(newAtom);
                }
                result.SetAtoms(atoms);
                result.Generate();
            }
            return result;
        }

        /// <summary>
        /// Returns null if either site is null. Otherwise the two sites and xA go to CMSite's
        /// non-public (CMSite, CMSite, double) constructor, and its result is returned.
        /// </summary>
        public static CMSite NewSite(CMSite siteA, CMSite siteB, double xA)
        {
            if (siteA != null && siteB != null)
            {
                return Construct<CMSite>(new object[] { siteA, siteB, xA }, new Type[] { typeof(CMSite), typeof(CMSite), typeof(double) });
            }
            return null;
        }

        /// <summary>
        /// Atom counterpart of NewSite, using CMAtom's non-public (CMAtom, CMAtom, double)
        /// constructor and the same null rule.
        /// </summary>
        public static CMAtom NewAtom(CMAtom atomA, CMAtom atomB, double xA)
        {
            if (atomA != null && atomB != null)
            {
                return Construct<CMAtom>(new object[] { atomA, atomB, xA }, new Type[] { typeof(CMAtom), typeof(CMAtom), typeof(double) });
            }
            return null;
        }
    }
}
