/*
 * Checks the token scanner in both of its modes and the way crystallographic fractions are
 * formatted.
 */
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
            // With false, a token that is not a number ends the numeric run: hasNextDouble turns
            // false at augmentation, and the trailing 7 is never read.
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
            // With true, every token counts as a value: the asterisks make hasNextDouble report
            // true, throw FormatException when read, and are still consumed, so 3.0 follows.
            var scanner = new CMScanner("1.0 ******* 3.0", true);
            Assert.Equal(1.0, scanner.nextDouble());
            Assert.True(scanner.hasNextDouble());
            Assert.Throws<FormatException>(() => scanner.nextDouble());
            Assert.Equal(3.0, scanner.nextDouble());
            Assert.False(scanner.hasNextDouble());
            // Reading past the last token throws InvalidOperationException instead of returning a
            // value.
            Assert.Throws<InvalidOperationException>(() => scanner.nextDouble());
        }

        [Fact]
        public void CrystalFractionsAreWrittenAsOneCharacterOrAsAPlainFraction()
        {
            Assert.True(0.5.NumberHasCrystalFraction());
            Assert.Equal("½", 0.5.StringForFraction());
            Assert.Equal("-1¾", (-1.75).StringForFraction());
            // 0.375 has no single-glyph form, so DoubleToFrac writes it as a plain fraction.
            Assert.Equal("3/8", 0.375.DoubleToFrac());
            Assert.False(0.3.NumberHasCrystalFraction());
            // A whole number is not reported as a crystal fraction.
            Assert.False(1.0.NumberHasCrystalFraction());
        }
    }
}
