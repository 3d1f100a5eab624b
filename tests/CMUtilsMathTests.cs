/*
 * Checks matrix, space-group and colour routines of CMUtils against values worked out by hand:
 * inverting a cell matrix, building a view orientation from the metric tensor, the order of
 * ellipsoid terms, symbol conversion for CIF and GULP, and HSI colour. AssertMatrix compares all
 * nine entries to nine decimals, so rounding in the products does not fail a test.
 */
using System;
using System.Linq;
using CMUtils;
using Xunit;

namespace Tests
{
    public class CMUtilsMathTests
    {
        static void AssertMatrix(CMMatrix expected, CMMatrix actual)
        {
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    Assert.Equal(expected[i, j], actual[i, j], 9);
        }

        [Fact]
        public void InverseOfACellMatrixTimesTheMatrixIsIdentityAndASingularMatrixIsRefused()
        {
            // A triclinic cell with no angle of 90, so the inverse is tested on a general matrix.
            CMMatrix cell = CMMatrixMath.TransformDirectToOrtho(5.1, 6.2, 7.3, 81, 95, 103);
            Assert.True(CMMatrixMath.Invert(cell, out CMMatrix inverse));
            AssertMatrix(CMMatrixMath.Identity(), CMMatrixMath.MultiplyMatrix(cell, inverse));

            // The second row is twice the first, so the determinant is 0; Invert must return false
            // and hand back an empty matrix.
            var singular = new CMMatrix(1, 2, 3, 2, 4, 6, 0, 1, 1);
            Assert.False(CMMatrixMath.Invert(singular, out CMMatrix none));
            Assert.True(CMMatrixMath.IsEmpty(none));
        }

        [Fact]
        public void OrientationMatrixLooksAlongTheViewWithTheVerticalUp()
        {
            // Angles 90, 100, 90 keep a perpendicular to b, since gamma is 90, but tilt c, so the
            // vertical b can map exactly onto screen y.
            CMMatrix cell = CMMatrixMath.TransformDirectToOrtho(4, 5, 6, 90, 100, 90);
            // Metric tensor G = CᵀC, the input that OrientationMatrixWithVertical works from.
            CMMatrix metric = CMMatrixMath.MultiplyMatrix(CMMatrixMath.Transpose(cell), cell);
            CMVector view = new CMVector(1, 0, 0), vertical = new CMVector(0, 1, 0);

            CMMatrix ori = CMMatrixMath.OrientationMatrixWithVertical(metric, view, vertical);

            CMVector screenView = CMVectorMath.Normalize(CMMatrixMath.MultiplyVector(ori, view));
            CMVector screenUp = CMVectorMath.Normalize(CMMatrixMath.MultiplyVector(ori, vertical));
            // Viewing along a must send it into the screen, along -z, with b pointing straight up,
            // along +y.
            Assert.True(CMVectorMath.AreWithinTolerance(new CMVector(0, 0, -1), screenView, 1e-9));
            Assert.True(CMVectorMath.AreWithinTolerance(new CMVector(0, 1, 0), screenUp, 1e-9));
            // A rotation keeps lengths: the lattice vector a is still 4 long on screen.
            Assert.Equal(4.0, CMMatrixMath.MultiplyVector(ori, view).Magnitude(), 9);
        }

        [Fact]
        public void EllipsoidTermsInTheSavedDocumentsOrderRebuildTheTensor()
        {
            // DocumentExporter writes the six terms as 11, 22, 33, 23, 13, 12; the importer hands
            // them on in that order.
            var saved = new CMMatrix(1, 6, 5, 6, 2, 4, 5, 4, 3);
            // The symmetric matrix holds 11=1, 22=2, 33=3, 23=4, 13=5 and 12=6; passing them in
            // the saved order must rebuild every entry, both mirror halves included.
            AssertMatrix(saved, CMMatrixMath.CMTensorFromComponents(saved[0, 0], saved[1, 1], saved[2, 2], saved[1, 2], saved[0, 2], saved[0, 1]));
        }

        [Fact]
        public void CifSymbolWithOriginSuffixGivesThatSettingAndItsCentring()
        {
            string symbol = "Fd-3m:2";
            int origin = 0;
            // The ':2' suffix is split off into the origin choice, and the symbol is respaced into
            // the table's form.
            Assert.True(CMSpaceGroups.ConvertSpacegroupSymbol(ref symbol, ref origin));
            Assert.Equal(("F d -3 m", 2), (symbol, origin));

            char lattice = 'P';
            int count = 0;
            // 48 slots hold the operators of one lattice point, the most any space group has.
            var cards = new char[48][];
            CMSpaceGroups.SpaceG(symbol, origin, 90, 90, 90, ref lattice, ref count, ref cards);
            int centrings = 0;
            // Bravais gives the centring count for the lattice letter that SpaceG set; F has four,
            // so 48 operators times 4 gives the group's 192.
            CMSpaceGroups.Bravais(lattice, ref centrings, new double[4, 3]);
            Assert.Equal(192, count * centrings);
            // Origin choice 2 lies on a centre of symmetry.
            Assert.Contains("-x,-y,-z", cards.Take(count).Select(c => new string(c)));
        }

        [Fact]
        public void GulpCubicSymbolsWithoutTheBarGiveTheirGroup()
        {
            // The GULP importer converts the symbol of its output, written as "F M 3 M"; a
            // trigonal 3 after the lattice letter keeps its meaning.
            foreach (var (gulp, table) in new[] { ("F M 3 M", "F m -3 m"), ("I A 3 D", "I a -3 d"), ("P 3 M 1", "P 3 m 1") })
            {
                // A copy, since ConvertSpacegroupSymbol rewrites its ref argument in place.
                string symbol = gulp;
                int origin = 0;
                Assert.True(CMSpaceGroups.ConvertSpacegroupSymbol(ref symbol, ref origin));
                Assert.Equal(table, symbol);
            }
        }

        [Fact]
        public void HsiHueOf360GivesRedLikeHue0()
        {
            // Hue 360 must wrap to 0, where full saturation and intensity give pure red.
            CMColor red = CMColor.FromHSI(360, 1, 1);
            Assert.Equal((1.0, 0.0, 0.0), (red.Red, red.Green, red.Blue));
        }
    }
}
