using System;
using System.Linq;
using AlreDor.Model;
using CMUtils;
using Xunit;

namespace Tests
{
    /// <summary>
    /// AlreDor's own model code that loads without WPF: symmetry operators as the crystal reads,
    /// applies and writes them, thermal ellipsoids as the importers and the atom generation build
    /// them, and bond rules as structures are merged. CMCrystal itself holds WPF types, so each
    /// test follows its calls in the same order.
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
        public void SpaceGroupIsDetectedFromTheOperatorsAsTheCrystalWritesThem()
        {
            // GenerateGEPs: SpaceG's cards become operators; DetectSpaceGroup: their strings go back.
            char lattice = 'P';
            int count = 0;
            var cards = new char[48][];
            for (int i = 0; i < cards.Length; i++)
                cards[i] = new char[26];
            CMSpaceGroups.SpaceG("P 61 2 2", 0, 90, 90, 120, ref lattice, ref count, ref cards);
            var geps = cards.Take(count).Select(c => new CMSymmetryOperator(new string(c))).ToList();
            Assert.Equal(12, geps.Count);

            var gepsArray = new string[CMSpaceGroups.MaxGEPs];
            for (int i = 0; i < geps.Count; i++)
                gepsArray[i] = geps[i].ConvertToString(false);
            string symbol = "";
            int origin = 0;
            Assert.True(CMSpaceGroups.GetSpacegroupFromGEPs(gepsArray, geps.Count, ref lattice, ref symbol, ref origin));
            Assert.Equal("P 61 2 2", symbol);
            Assert.Contains(geps, g => g.IsEqualTo(new CMSymmetryOperator("x-y,x,z+1/6")));
        }

        /// <summary>
        /// The principal semi-axes in ångströms, shortest first, as the atoms are drawn from them.
        /// </summary>
        static CMVector[] SemiAxes(CMThermalEllipsoid ellipsoid, CMMatrix directToOrtho)
        {
            // CMCrystal.GenerateAtomsInZerothCellForSite: 50% probability by default.
            CMMatrix recipToOrtho = CMMatrixMath.TransformRecipToOrtho(1.0, 1.0, 1.0, 90, 90, 90);
            double rv = CMThermalEllipsoid.CriticalValueForProbability(0.5);
            CMMatrix axes = ellipsoid.PrincipalAxes(directToOrtho, recipToOrtho, rv);
            return Enumerable.Range(0, 3).Select(i => CMMatrixMath.MultiplyVector(directToOrtho, axes[i]))
                .OrderBy(v => v.Magnitude()).ToArray();
        }

        [Fact]
        public void CifDisplacementsBecomeFiftyPercentEllipsoids()
        {
            double a = 5, b = 6, c = 7;
            CMMatrix dto = CMMatrixMath.TransformDirectToOrtho(a, b, c, 90, 90, 90);
            var u = new CMMatrix(0.01, 0, 0, 0, 0.04, 0, 0, 0, 0.16);

            // CIF import stores beta = 2 pi^2 a*_i a*_j U_ij; the crystal takes U back to draw.
            var stored = CMAnisotropicThermalEllipsoid.Create(u, 1 / a, 1 / b, 1 / c);
            Assert.Equal(2 * Math.PI * Math.PI * 0.01 / 25, stored.B1, 12);
            Assert.Equal(0.07, stored.UIso, 9);
            var editable = new CMThermalEllipsoidUij(stored.Uij(1 / a, 1 / b, 1 / c));

            CMVector[] axes = SemiAxes(editable, dto);
            Assert.Equal(1.5382 * 0.1, axes[0].Magnitude(), 6);
            Assert.Equal(1.5382 * 0.2, axes[1].Magnitude(), 6);
            Assert.Equal(1.5382 * 0.4, axes[2].Magnitude(), 6);
            // The smallest displacement lies along a.
            Assert.Equal(axes[0].Magnitude(), Math.Abs(axes[0].X), 9);

            // An isotropic B (= 8 pi^2 U) is drawn as a sphere of the same probability.
            CMVector[] sphere = SemiAxes(CMThermalEllipsoid.CreateBIso(8 * Math.PI * Math.PI * 0.04), dto);
            Assert.All(sphere, v => Assert.Equal(1.5382 * 0.2, v.Magnitude(), 6));
        }

        [Fact]
        public void ImpossibleDisplacementsAreRefusedOrDrawnAsSpheres()
        {
            double a = 5, b = 6, c = 7;
            Assert.Null(CMAnisotropicThermalEllipsoid.Create(new CMMatrix(0.01, 0, 0, 0, -0.02, 0, 0, 0, 0.03), 1 / a, 1 / b, 1 / c));

            // Positive diagonal and determinant, yet eigenvalues 0.05, -0.01, -0.01: no ellipsoid
            // exists, so the atom gets a sphere from the mean eigenvalue, 0.01.
            var u = new CMMatrix(0.01, 0.02, 0.02, 0.02, 0.01, 0.02, 0.02, 0.02, 0.01);
            var stored = CMAnisotropicThermalEllipsoid.Create(u, 1 / a, 1 / b, 1 / c);
            Assert.NotNull(stored);
            var editable = new CMThermalEllipsoidUij(stored.Uij(1 / a, 1 / b, 1 / c));
            Assert.Equal(0.01, editable.UIso, 9);
            CMVector[] axes = SemiAxes(editable, CMMatrixMath.TransformDirectToOrtho(a, b, c, 90, 90, 90));
            Assert.All(axes, v => Assert.Equal(1.5382 * 0.1, v.Magnitude(), 6));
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
    }
}
