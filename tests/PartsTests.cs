using System;
using System.Collections.Generic;
using System.Linq;
using AlreDor.CMGraphics.SurfaceReconstruction;
using AlreDor.Model;
using CMUtils;
using Xunit;

namespace Tests
{
    /// <summary>
    /// AlreDor's own model code that loads without WPF: symmetry operators as the crystal reads,
    /// applies and writes them, thermal ellipsoids, and bond rules as structures are merged.
    /// </summary>
    public class PartsTests
    {
        static void AssertVector(double x, double y, double z, CMVector v)
        {
            Assert.Equal(x, v.X, 9);
            Assert.Equal(y, v.Y, 9);
            Assert.Equal(z, v.Z, 9);
        }

        [Fact]
        public void SymmetryCardMovesAPointAndIsWrittenBackAsACard()
        {
            var op = new CMSymmetryOperator("-y, x-y, z+1/3");
            AssertVector(-0.2, -0.1, 0.3 + 1.0 / 3, op.TransformVector(new CMVector(0.1, 0.2, 0.3)));
            // CIF export writes the card with commas; the info text writes one-glyph fractions.
            Assert.Equal("-y,+x-y,1/3+z", op.ConvertToString(true));
            Assert.Equal("-y  x-y  ⅓+z", op.ToString());

            // A negative translation is kept one cell up; an axis with no letter keeps its own.
            var shifted = new CMSymmetryOperator("x-1/2, 1/2, -z");
            AssertVector(0.5, 0.6, -0.3, shifted.TransformVector(new CMVector(0, 0.1, 0.3)));
            Assert.Equal("1/2+x,1/2+y,-z", shifted.ConvertToString(true));
        }

        [Fact]
        public void OperatorsComposeAndCompareModuloWholeCells()
        {
            var screw = new CMSymmetryOperator("-y,x-y,z+1/3");
            CMSymmetryOperator twice = screw.ApplyOperator(screw);
            Assert.True(twice.IsEqualTo(new CMSymmetryOperator("-x+y,-x,z+2/3")));
            Assert.False(twice.IsEqualTo(screw));
            // Three turns of a 3-fold screw move z by one whole cell: the identity.
            Assert.True(twice.ApplyOperator(screw).IsIdentityOperator());

            // C-centring relates x+1/2,y+1/2,z to x,y,z both ways (1/2 + 1/2 is a whole cell);
            // a shift along c does not.
            var centred = new CMSymmetryOperator("x+1/2,y+1/2,z");
            var identity = new CMSymmetryOperator("x y z");
            Assert.True(centred.IsRelatedTo(identity, new CMVector(0.5, 0.5, 0)));
            Assert.True(identity.IsRelatedTo(centred, new CMVector(0.5, 0.5, 0)));
            Assert.False(centred.IsRelatedTo(identity, new CMVector(0.5, 0, 0.5)));
        }

        [Fact]
        public void CmtxSymmetryLinesReadBackAsTheOperatorsWritten()
        {
            // The CMTX export writes each SYMM line with ConvertToString(true); the text importer
            // reads it with this constructor. P 21/c's halves must survive the trip.
            foreach (string card in new[] { "-x,y+1/2,-z+1/2", "x,-y+1/2,z+1/2" })
            {
                var op = new CMSymmetryOperator(card);
                Assert.True(new CMSymmetryOperator(op.ConvertToString(true)).IsEqualTo(op));
            }
        }

        [Fact]
        public void ImpossibleDisplacementsAreRefusedOrDrawnAsSpheres()
        {
            Assert.Null(CMAnisotropicThermalEllipsoid.Create(new CMMatrix(0.01, 0, 0, 0, -0.02, 0, 0, 0, 0.03), 0.2, 0.2, 0.2));

            // Positive diagonal, yet eigenvalues 0.05, -0.01, -0.01: no ellipsoid exists, so the
            // principal axes are those of a sphere from the mean eigenvalue, 0.01.
            var editable = new CMThermalEllipsoidUij(new CMMatrix(0.01, 0.02, 0.02, 0.02, 0.01, 0.02, 0.02, 0.02, 0.01));
            Assert.Equal(0.01, editable.UIso, 9);
            CMMatrix axes = editable.PrincipalAxes(CMMatrixMath.Identity(), CMMatrixMath.Identity(), 1.0);
            for (int i = 0; i < 3; i++)
                Assert.Equal(0.1, axes[i].Magnitude(), 9);
        }

        [Fact]
        public void AnOffDiagonalUijEditKeepsTheTensorSymmetric()
        {
            // The site inspector sets U6 on an isotropic 0.02 tensor: the ellipsoid's principal
            // values become 0.03, 0.02 and 0.01.
            var editable = new CMThermalEllipsoidUij(new CMMatrix(0.02, 0, 0, 0, 0.02, 0, 0, 0, 0.02));
            editable.U6 = 0.01;
            CMMatrix axes = editable.PrincipalAxes(CMMatrixMath.Identity(), CMMatrixMath.Identity(), 1.0);
            var lengths = new List<double> { axes[0].Magnitude(), axes[1].Magnitude(), axes[2].Magnitude() };
            lengths.Sort();
            Assert.Equal(Math.Sqrt(0.01), lengths[0], 9);
            Assert.Equal(Math.Sqrt(0.03), lengths[2], 9);
        }

        [Fact]
        public void ASiteTypeTheSiteAlreadyHoldsEditsThatEllipsoid()
        {
            // A site with its own isotropic 0.02 ellipsoid is given the type Uiso: the editor
            // shows 0.02, and an edit reaches the site's ellipsoid.
            var site = new CMSite { ThermalEllipsoid = CMThermalEllipsoid.CreateUIso(0.02) };
            var vm = new AlreDor.ViewModel.VMSite { Site = site, SiteType = AlreDor.ViewModel.SiteType.Uiso };
            Assert.Equal(0.02, vm.UIso);
            vm.UIso = 0.03;
            Assert.Equal(0.03, site.ThermalEllipsoid.UIso);
        }

        [Fact]
        public void BondRulesOverlapOnlyForTheSamePairAndTouchingRanges()
        {
            // CMStructure merges an incoming rule into an existing one when they overlap.
            var tiO = new CMBondSpecification("Ti", "O", 1.5, 1.7);
            Assert.True(new CMBondSpecification("O", "Ti", 1.7, 1.9).OverlapsBondSpecification(tiO));
            Assert.True(new CMBondSpecification("Ti", "O", 1.55, 1.65).OverlapsBondSpecification(tiO));
            Assert.True(new CMBondSpecification("Ti", "O", 1.2, 2.0).OverlapsBondSpecification(tiO));
            Assert.False(new CMBondSpecification("Ti", "O", 1.71, 1.9).OverlapsBondSpecification(tiO));
            Assert.False(new CMBondSpecification("Ti", "Ti", 1.5, 1.7).OverlapsBondSpecification(tiO));

            Assert.True(new CMBondSpecification("O", "Ti", 1.50005, 1.7).IsEqualTo(tiO));
            Assert.False(new CMBondSpecification("Ti", "O", 1.5, 1.7002).IsEqualTo(tiO));
        }

        static List<CMAtom> Ligands(string symbol, CMVector centre, params CMVector[] offsets)
        {
            var ligands = new List<CMAtom>();
            foreach (CMVector d in offsets)
                ligands.Add(new CMAtom(symbol) { OrthoCoordinates = centre.Add(d) });
            return ligands;
        }

        [Fact]
        public void OctahedraGetTheirEightFacesAndVolume()
        {
            // GeneratePolyhedra hands each host its bonded neighbours: the Cl of rock salt
            // (a = 5.64) has six Na at a/2, an octahedron of a³/6.
            double h = 5.64 / 2;
            var cl = new CMAtom("Cl") { OrthoCoordinates = new CMVector(h, h, h) };
            var poly = CMPolyhedron.Create(cl);
            Assert.True(poly.GenerateFacesWithVertices(Ligands("Na", cl.OrthoCoordinates, new CMVector(h, 0, 0), new CMVector(-h, 0, 0),
                new CMVector(0, h, 0), new CMVector(0, -h, 0), new CMVector(0, 0, h), new CMVector(0, 0, -h)), false, 0.025));
            Assert.Equal(8, poly.Faces.Count);
            Assert.Equal(6, poly.Vertices.Count);
            Assert.Equal(Math.Pow(5.64, 3) / 6, poly.Volume(), 9);

            // Unequal bonds send the ligands through the hull test, which measures them against
            // tetrahedra on the host; an off-centre host must still keep all six.
            var ti = new CMAtom("Ti") { OrthoCoordinates = new CMVector(0.1, -0.05, 0.15) };
            poly = CMPolyhedron.Create(ti);
            Assert.True(poly.GenerateFacesWithVertices(Ligands("O", new CMVector(), new CMVector(2, 0, 0), new CMVector(-2, 0, 0),
                new CMVector(0, 2, 0), new CMVector(0, -2, 0), new CMVector(0, 0, 2.2), new CMVector(0, 0, -2.2)), false, 0.025));
            Assert.Equal(8, poly.Faces.Count);
            Assert.Equal(4 * 4 * 4.4 / 6, poly.Volume(), 9);
        }

        [Fact]
        public void ACopiedPolyhedronKeepsItsFrameAndConcaveFacesOnTheCopiedAtoms()
        {
            // A structure copy clones each polyhedron and then relinks it to the copied atoms.
            var host = new CMAtom("Si");
            var o = new[] { new CMAtom("O"), new CMAtom("O"), new CMAtom("O"), new CMAtom("O") };
            var faces = new List<List<CMAtom>> { new List<CMAtom> { o[0], o[1], o[2] }, new List<CMAtom> { o[0], o[1], o[3] },
                new List<CMAtom> { o[0], o[2], o[3] }, new List<CMAtom> { o[1], o[2], o[3] } };
            var poly = CMPolyhedron.Create(host, faces);
            poly.FrameWidth = 2.5;
            poly.ConcaveFaceGroups = new List<List<List<CMAtom>>> { faces };
            var copies = new Dictionary<CMAtom, CMAtom> { [host] = new CMAtom("Si") };
            foreach (CMAtom atom in o)
                copies[atom] = new CMAtom("O");

            CMPolyhedron copy = poly.Clone();
            Assert.True(copy.UpdateAtomReferencesWithMapTable(copies));
            Assert.Equal(2.5, copy.FrameWidth);
            Assert.True(copy.IsConcave());
            Assert.Same(copies[o[3]], copy.ConcaveFaceGroups[0][3][2]);
        }

        [Fact]
        public void FilledVolumeCountsTheVoxelsInsideTheThresholdOfTheDataRange()
        {
            // Eight voxels from 5 to 40 in a cell of 80: the upper half of the range (20 to 40)
            // holds five of them, 5/8 of the cell. Shown as absolute values, -5 to -40 spans 0 to
            // 40, so the same five voxels lie inside.
            foreach (int sign in new[] { 1, -1 })
            {
                var data = new CMVolumetricDataset(new double[] { 5, 10, 15, 20, 25, 30, 35, 40 }.Select(v => sign * v).ToArray(), new CMIntVector(2, 2, 2), sign > 0 ? new CMRange(0, 40) : new CMRange(-40, 0));
                data.ShowAbsoluteValues = sign < 0;
                data.Threshold = new CMRange(0.5, 1.0);
                data.NumVoxels = new CMIntVector(2, 2, 2);
                data.Voxels = new CMVoxelRec[8];
                for (int i = 0; i < 8; i++)
                    data.Voxels[i] = new CMVoxelRec { Value = (float)data.InputData[i], Visible = true };
                Assert.Equal(50.0, data.FilledVolumeForCellVolume(80.0), 9);
            }
        }

        [Fact]
        public void FactoryElementTableIsThereBeforeTheFirstPreferencesAreMade()
        {
            // CMPreferences.Init copies it at the first Preferences load, before AppData.Init runs.
            Assert.Contains(CMElements.kDefaultElements, e => e.Symbol == "Na" && e.Radius > 0);
        }

        [Fact]
        public void AVolumeThreeVoxelsWideBuildsItsSurface()
        {
            // Oversampling reads four voxels along each axis; a 3 x 3 x 3 volume with one bright
            // voxel in the middle must still give its surface.
            var voxels = new CMVoxelRec[27];
            for (int i = 0; i < 27; i++)
                voxels[i] = new CMVoxelRec { Value = i == 13 ? 1 : 0, Visible = true };
            var volume = new AlreDor.CMGraphics.CMGraphicsVolume(voxels, new CMIntVector(3, 3, 3), new CMRange(0, 1),
                new CMVector(1, 1, 1), new CMVector(0, 0, 0), new CMVector(2, 2, 2), false, false, true);
            volume.GenerateSurface(0.5f, 1.0f);
            Assert.False(volume.NeedsRegen);
        }

        [Fact]
        public void APointInsertedOnANodesSplitValueIsFoundByTheSearch()
        {
            // The root splits x at the median, 1; a point added later with x = 1 must be found.
            var tree = new CMKDTree(new List<KDPoint> { new KDPoint { x = 0 }, new KDPoint { x = 1 }, new KDPoint { x = 2 } });
            var added = new KDPoint { x = 1, y = 1 };
            tree.Insert(added);
            Assert.Contains(added, tree.FindNearestNeighboursToPoint(new KDPoint { x = 1, y = 1.1f }, 0.5));
        }

        [Fact]
        public void PlanarAngleIsTakenInThePointsOwnTangentPlane()
        {
            // Normal along x, surface below in -z: the tangent frame is y then z. The neighbours
            // sit 45 degrees below the tangent on either side, leaving 270 degrees open above.
            var point = new KDPoint { nx = 1, pointInSurface = new KDPoint { z = -1 } };
            point.prev = new KDPoint { x = 0.1f, y = 1, z = -1 };
            point.next = new KDPoint { x = 0.1f, y = -1, z = -1 };
            Assert.Equal(1.5 * Math.PI, point.PlanarAngle(), 5);
        }

        class SegmentedExporter : AlreDor.CMGraphics.CMCOLLADAFileExporter
        {
            public AlreDor.CMGraphics.CM3DMeshForExport Segments(CMAtom atom) => GenerateSegmentedMeshForAtom(atom);
        }

        [Fact]
        public void APartlyFilledPieChartAtomIsExportedOverOpaqueBlackAndLeavesItsElementsColour()
        {
            List<CMElement> saved = CMElements.CurrentElements;
            var fe = new CMElement { Symbol = "Fe" };
            CMElements.CurrentElements = new List<CMElement> { fe };
            var mesh = new SegmentedExporter().Segments(new CMAtom("Fe") { SphereStyle = CMSphereStyle.kSphereStyleFilledPieChart,
                Occupants = new List<CMSiteOccupant> { new CMSiteOccupant("Fe", 0.5) } });
            CMElements.CurrentElements = saved;
            Assert.Equal(1.0, mesh.Colors[1].Alpha);
            Assert.Equal(1.0, fe.Color.Alpha);
        }

        [Fact]
        public void EverySegmentedSphereTriangleJoinsTheSameOrAdjacentRings()
        {
            // Vertex 0 is the north pole (ring 0), rings 1-99 hold 100 vertices each, and 9901 is
            // the south pole (ring 100); corners are every third index entry.
            var mesh = new SegmentedExporter().Segments(new CMAtom("Fe") { SphereStyle = CMSphereStyle.kSphereStyleFilledTwoTone,
                Color = new CMColor(1.0, 0.0, 0.0, 1.0) });
            Func<int, int> ring = v => v == 9901 ? 100 : (v + 99) / 100;
            Assert.All(Enumerable.Range(0, mesh.Indices.Count / 9).Select(t => new[] { 0, 3, 6 }.Select(k => ring(mesh.Indices[t * 9 + k])).ToList()),
                r => Assert.InRange(r.Max() - r.Min(), 0, 1));
        }

        [Fact]
        public void TheVectorConeBaseFanCoversTheWholeRingWithoutADegenerateTriangle()
        {
            // Base triangles are those using the base normal, index 8 for a ring of 8.
            var mesh = new SegmentedExporter().GenerateVectorConeMesh(8);
            var baseTriangles = Enumerable.Range(0, mesh.Indices.Count / 6).Where(t => mesh.Indices[t * 6 + 1] == 8)
                .Select(t => new[] { mesh.Indices[t * 6], mesh.Indices[t * 6 + 2], mesh.Indices[t * 6 + 4] }).ToList();
            Assert.All(baseTriangles, t => Assert.Equal(3, t.Distinct().Count()));
            Assert.Equal(Enumerable.Range(0, 8), baseTriangles.SelectMany(t => t).Distinct().OrderBy(i => i));
        }

        [Fact]
        public void ASlicedBondIsClosedOnItsEndRingsWithTheCapNormals()
        {
            // Two slices of rings of 8 at y = -1, 0 and 1 hold vertices 0-23; normals 24 (+y) and
            // 25 (-y) are the caps'.
            var mesh = new SegmentedExporter { BondDetailLevel = 8 }.GenerateSlicedBondMesh(2);
            var caps = Enumerable.Range(0, mesh.Indices.Count / 6).Where(t => mesh.Indices[t * 6 + 1] >= 24).ToList();
            Assert.Equal(12, caps.Count);
            Assert.Equal(new[] { (24, 2), (25, 0) }, caps.SelectMany(t => new[] { 0, 2, 4 }
                .Select(k => (mesh.Indices[t * 6 + k + 1], mesh.Indices[t * 6 + k] / 8))).Distinct().OrderBy(p => p));
            // No triangle corner takes an unset, zero normal.
            Assert.All(mesh.Indices.Where((n, k) => k % 2 == 1), n => Assert.NotEqual(0f,
                Math.Abs(mesh.Normals[n * 3]) + Math.Abs(mesh.Normals[n * 3 + 1]) + Math.Abs(mesh.Normals[n * 3 + 2])));
        }
    }
}
