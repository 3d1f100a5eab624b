using System;
using CMUtils;
using Xunit;

namespace Tests
{
    public class CMUtilsParsingTests
    {
        [Fact]
        public void ScannerReadsTheNumbersOfALineAndStopsAtAWord()
        {
            var scanner = new CMScanner("0.5  -1.25E-02\t3 augmentation 7", false);
            Assert.True(scanner.hasNextDouble());
            Assert.Equal(0.5, scanner.nextDouble());
            Assert.Equal(-0.0125, scanner.nextDouble());
            Assert.True(scanner.hasNextInt());
            Assert.Equal(3, scanner.nextInt());
            Assert.False(scanner.hasNextDouble());
        }

        [Fact]
        public void ScannerThatTakesEveryTokenAsAValueThrowsForABadOneAndGoesOn()
        {
            var scanner = new CMScanner("1.0 ******* 3.0", true);
            Assert.Equal(1.0, scanner.nextDouble());
            Assert.True(scanner.hasNextDouble());
            Assert.Throws<FormatException>(() => scanner.nextDouble());
            Assert.Equal(3.0, scanner.nextDouble());
            Assert.False(scanner.hasNextDouble());
            Assert.Throws<InvalidOperationException>(() => scanner.nextDouble());
        }

        [Fact]
        public void SavedSymmetryNumberUnpacksToItsCardPaddedWithNulls()
        {
            // Rows of ten bits: coefficients of x, y, z (two bits each, 3 for -1), then the
            // translation in twelfths. -y ; x-y ; z+1/3 (4/12).
            uint x = 3u << 2;
            uint y = 1u | (3u << 2);
            uint z = (1u << 4) | (4u << 6);
            var card = new char[32];
            CMSpaceGroups.DecodeSymmCard(x | (y << 10) | (z << 20), ref card);
            Assert.Equal(32, card.Length);
            Assert.Equal("-y,x-y,z+1/3", new string(card).TrimEnd('\0'));
        }

        [Fact]
        public void CrystalFractionsAreWrittenAsOneCharacterOrAsAPlainFraction()
        {
            Assert.True(0.5.NumberHasCrystalFraction());
            Assert.Equal("½", 0.5.StringForFraction());
            Assert.Equal("-1¾", (-1.75).StringForFraction());
            Assert.Equal("3/8", 0.375.DoubleToFrac());
            Assert.False(0.3.NumberHasCrystalFraction());
            Assert.False(1.0.NumberHasCrystalFraction());
        }
    }
}
