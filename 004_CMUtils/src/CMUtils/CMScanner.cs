using System;
using System.Globalization;

namespace CMUtils
{
    /// <summary>
    /// Reads the numbers of one line of a data file one at a time, as the volumetric grid
    /// importers do: tokens are separated by spaces or tabs and read in the invariant culture
    /// ("1.5E-03"). Each next call uses up one token, whether or not it reads as a number.
    /// With invalidTokensAreValues false, hasNextDouble and hasNextInt are true only when the next
    /// token reads as such a number, so a line ends at its first word. With it true, they are true
    /// for any token left, and nextDouble or nextInt throw a FormatException for one that is no
    /// number, so that a caller can count the bad value and go on with the rest of the line.
    /// </summary>
    public class CMScanner
    {
        private static readonly char[] kSeparators = { ' ', '\t' };

        private readonly string[] tokens;
        private readonly bool invalidTokensAreValues;
        private int position;

        public CMScanner(string text, bool invalidTokensAreValues)
        {
            tokens = (text ?? string.Empty).Split(kSeparators, StringSplitOptions.RemoveEmptyEntries);
            this.invalidTokensAreValues = invalidTokensAreValues;
        }

        /// <summary>
        /// True when a token is left that is taken as a double (see the class).
        /// </summary>
        public bool hasNextDouble()
        {
            if (position >= tokens.Length)
                return false;
            return invalidTokensAreValues || TryParseDouble(tokens[position], out _);
        }

        /// <summary>
        /// True when a token is left that is taken as an int (see the class).
        /// </summary>
        public bool hasNextInt()
        {
            if (position >= tokens.Length)
                return false;
            return invalidTokensAreValues || TryParseInt(tokens[position], out _);
        }

        /// <summary>
        /// Returns the next token as a double. Throws InvalidOperationException when no token is
        /// left, FormatException when the token is no number.
        /// </summary>
        public double nextDouble()
        {
            string token = NextToken();
            if (!TryParseDouble(token, out double value))
                throw new FormatException(string.Format(CultureInfo.InvariantCulture, "\"{0}\" is not a number", token));
            return value;
        }

        /// <summary>
        /// Returns the next token as an int. Throws InvalidOperationException when no token is
        /// left, FormatException when the token is no whole number.
        /// </summary>
        public int nextInt()
        {
            string token = NextToken();
            if (!TryParseInt(token, out int value))
                throw new FormatException(string.Format(CultureInfo.InvariantCulture, "\"{0}\" is not a whole number", token));
            return value;
        }

        private string NextToken()
        {
            if (position >= tokens.Length)
                throw new InvalidOperationException("No more values on the line");
            return tokens[position++];
        }

        private static bool TryParseDouble(string token, out double value)
        {
            return double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static bool TryParseInt(string token, out int value)
        {
            return int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }
    }
}
