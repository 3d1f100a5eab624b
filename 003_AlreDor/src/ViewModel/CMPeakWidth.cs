/*
 * Member names give peak widths, while the values run from 1 to 6 in order, so a value is not the
 * width itself.
 */
# pragma warning disable CS8602, CS8604, CS8509

namespace AlreDor.ViewModel
{
    public enum CMPeakWidth
    {
        One = 1, Five = 2, Ten = 3, TwentyFive = 4, Fifty = 5, SeventyFive = 6
    }
}
