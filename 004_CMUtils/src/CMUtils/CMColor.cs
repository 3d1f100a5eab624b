using CMUtils.Internal;
using System;
using System.Drawing;
using System.Linq;

namespace CMUtils
{
    /// <summary>
    /// A representation of a color in RGB space with an Alpha value
    /// </summary>
    [Serializable()]
    public class CMColor : CMIClone<CMColor>
    {
        /// <summary>
        /// A value from 0 to 1 representing the amount of Red in the color.
        /// </summary>
        public double Red { get; set; }
        /// <summary>
        /// A value from 0 to 1 representing the amount of Green in the color.
        /// </summary>
        public double Green { get; set; }
        /// <summary>
        /// A value from 0 to 1 representing the amount of Blue in the color.
        /// </summary>
        public double Blue { get; set; }
        /// <summary>
        /// A value from 0 to 1 representing the amount of Alpha on the color.
        /// </summary>
        public double Alpha { get; set; }
        /// <summary>
        /// Creates a color from a 3D vector, where X = red, Y = Green, 
        /// and Z = Blue. 
        /// </summary>
        /// <param name="vector"></param>
        public CMColor(CMVector vector)
        {
            // Alpha is always 1 here; the vector carries only three components, so copying a
            // colour's RGB out to a vector and back drops its alpha.
            Red = vector.X;
            Green = vector.Y;
            Blue = vector.Z;
            Alpha = 1;
        }

        /// <summary>
        /// Creates a color with values 0, 0, 0, 1
        /// </summary>
        public CMColor()
        {
            Red = Green = Blue = 0;
            Alpha = 1;
        }
        /// <summary>
        /// Creates a color from doubles with a set alpha
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        /// <param name="alpha"></param>
        public CMColor(double x, double y, double z, double alpha = 1)
        {
            Red = x;
            Green = y;
            Blue = z;
            Alpha = alpha;
        }
        /// <summary>
        /// Creates a color from bytes representing color values.
        /// </summary>
        /// <param name="r"></param>
        /// <param name="g"></param>
        /// <param name="b"></param>
        public CMColor(byte r, byte g, byte b)
        {
            // Each byte maps linearly onto 0..1, so 255 gives 1.0 and 128 gives about 0.502.
            Red = r / 255.0;
            Green = g / 255.0;
            Blue = b / 255.0;
            Alpha = 1;
        }
        /// <summary>
        /// Creates a color from bytes with a set alpha
        /// </summary>
        /// <param name="r"></param>
        /// <param name="g"></param>
        /// <param name="b"></param>
        /// <param name="a"></param>
        public CMColor(byte r, byte g, byte b, byte a)
        {
            Red = r / 255.0;
            Green = g / 255.0;
            Blue = b / 255.0;
            Alpha = a / 255.0;
        }

        /// <summary>
        /// Compares two colors, making sure that each RGB value is within .001 of 
        /// each other. Returns true if both colors are null and false if only one is.
        /// </summary>
        /// <param name="color1"></param>
        /// <param name="color2"></param>
        /// <returns></returns>
        public static bool AreEqual(CMColor color1, CMColor color2)
        {
            // Null handling is symmetric: two nulls are equal, and exactly one null is unequal, so
            // no null check is needed before calling.
            if (color1 == null)
            {
                if (color2 == null)
                    return true;
                return false;
            }
            if (color2 == null)
                return false;
            // Alpha is not compared here, unlike Equals, so two colours that differ only in alpha
            // still count as equal.
            if (Math.Abs(color1.Red - color2.Red) < 1E-3 &&
                Math.Abs(color1.Green - color2.Green) < 1E-3 &&
                Math.Abs(color1.Blue - color2.Blue) < 1E-3)
                return true;
            return false;
        }

        /// <summary>
        /// Returns a color that is a blend of both colors. 0 is pure color2 and 1 is 
        /// pure color1. .5 is an even color.
        /// </summary>
        /// <param name="color1"></param>
        /// <param name="color2"></param>
        /// <param name="fraction1"></param>
        /// <returns></returns>
        public static CMColor BlendColors(CMColor color1, CMColor color2, double fraction1)
        {
            CMColor output = new CMColor();

            // Fractions outside 0..1 are clamped by returning a clone of the matching colour, so
            // the result is never shared with an input.
            if (fraction1 <= 0)
            {
                output = color2.Clone();
            }
            else if (fraction1 >= 1)
            {
                output = color1.Clone();
            }
            else
            {
                // This is a linear mix on each channel, alpha included; for example fraction1 =
                // 0.25 with reds 1 and 0 gives red 0.25.
                output.Red = fraction1 * color1.Red + (1 - fraction1) * color2.Red;
                output.Green = fraction1 * color1.Green + (1 - fraction1) * color2.Green;
                output.Blue = fraction1 * color1.Blue + (1 - fraction1) * color2.Blue;
                output.Alpha = fraction1 * color1.Alpha + (1 - fraction1) * color2.Alpha;
            }
            return output;
        }

        /// <summary>
        /// Returns a color from an HSV color representation. 
        /// </summary>
        /// <param name="h"></param>
        /// <param name="S"></param>
        /// <param name="V"></param>
        /// <param name="a"></param>
        /// <returns></returns>
        public static CMColor FromHSV(double h, double S, double V, double a)
        {
            while (h < 0) { h += 360; };
            while (h >= 360) { h -= 360; };
            double R, G, B;
            if (V <= 0)
            { R = G = B = 0; }
            else if (S <= 0)
            {
                R = G = B = V;
            }
            else
            {
                // Each 60-degree sector of the hue selects one switch case; for example h = 150
                // gives hf = 2.5, so i = 2 and f = 0.5.
                double hf = h / 60.0;
                int i = (int)Math.Floor(hf);
                double f = hf - i;
                double pv = V * (1 - S);
                double qv = V * (1 - S * f);
                double tv = V * (1 - S * (1 - f));
                // The while loops keep h in [0, 360), so i should only be 0..5; the extra cases
                // and the default keep R, G and B definitely assigned.
                switch (i)
                {
                    // Red is the dominant color
                    case 0:
                        R = V;
                        G = tv;
                        B = pv;
                        break;

                    // Green is the dominant color
                    case 1:
                        R = qv;
                        G = V;
                        B = pv;
                        break;
                    case 2:
                        R = pv;
                        G = V;
                        B = tv;
                        break;

                    // Blue is the dominant color
                    case 3:
                        R = pv;
                        G = qv;
                        B = V;
                        break;
                    case 4:
                        R = tv;
                        G = pv;
                        B = V;
                        break;

                    // Red is the dominant color
                    case 5:
                        R = V;
                        G = pv;
                        B = qv;
                        break;

                    // Just in case we overshoot on our math by a little, we put these here. Since its a switch it won't slow us down at all to put these here.
                    case 6:
                        R = V;
                        G = tv;
                        B = pv;
                        break;
                    case -1:
                        R = V;
                        G = pv;
                        B = qv;
                        break;

                    default:
                        R = G = B = V; // Just pretend its black/white
                        break;
                }
            }
            return new CMColor(R, G, B, a);
        }
        /// <summary>
        /// Clamps an integer
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        private static int Clamp(int i)
        {
            if (i < 0) return 0;
            if (i > 255) return 255;
            return i;
        }

        /// <summary>
        /// Returns a color from an HSL representation of the color.
        /// </summary>
        /// <param name="hue"></param>
        /// <param name="saturation"></param>
        /// <param name="brightness"></param>
        /// <param name="alpha"></param>
        /// <returns></returns>
        public static CMColor FromHSL(double hue, double saturation, double brightness, double alpha)
        {
            // The hue is rescaled to a 0..240 scale and then multiplied by 1/240, so h ends up as
            // hue/360 clamped to 0..1; for example 180 becomes 120 and then 0.5.
            hue = (hue / 360.0) * 240.0;
            double h = Math.Min(Math.Max(0.0, (double)(hue * 0.0041666666666666666665)), 1.0);
            // Saturation, lightness and alpha are expected as percentages from 0 to 100 and are
            // clamped to 0..1 here, unlike the 0..1 inputs of FromHSV and FromHSI.
            double s = Math.Min(Math.Max(0.0, (double)(saturation / 100)), 1.0);
            double l = Math.Min(Math.Max(0.0, (double)(brightness / 100)), 1.0);
            float a = Math.Min(Math.Max(0.0f, (float)(alpha / 100)), 1.0f);
            double r, g, b;
            // A zero saturation gives a gray of the lightness level, so the hue is ignored.
            if (s < double.Epsilon)
            {
                r = l;
                g = l;
                b = l;
            }
            else
            {
                double tmp1, tmp2;
                if (l < 0.5)
                {
                    tmp2 = l * (1.0 + s);
                }
                else
                {
                    tmp2 = (l + s) - (l * s);
                }
                tmp1 = 2.0 * l - tmp2;
                // Red and blue sample the hue one third of a turn either side of green, wrapped
                // back into 0..1.
                r = h + (1.0 / 3.0);
                if (r > 1.0)
                {
                    r--;
                }
                g = h;
                b = h - (1.0 / 3.0);
                if (b < 0)
                {
                    b++;
                }
                r = GetRGB(r, tmp1, tmp2);
                g = GetRGB(g, tmp1, tmp2);
                b = GetRGB(b, tmp1, tmp2);
            }
            // The channels are passed through the sRGB-to-linear curve before the colour is built,
            // so the stored values are linear rather than gamma-encoded.
            float rf = GetScRGB(r);
            float gf = GetScRGB(g);
            float bf = GetScRGB(b);
            return new CMColor(rf, gf, bf, a);
        }
        /// <summary>
        /// Returns a color from an HSI color representation. 
        /// </summary>
        /// <param name="hue"></param>
        /// <param name="saturation"></param>
        /// <param name="brightness"></param>
        /// <param name="alpha"></param>
        /// <returns></returns>
        public static CMColor FromHSI(double hue, double saturation, double brightness, double alpha = 1)
        {
            // Alpha is taken on a 0..1 scale and turned into a byte, then clamped to 0..255 so
            // that out-of-range inputs cannot wrap around when cast.
            int a = (int)(alpha * 255.0);
            // The hue is clamped rather than wrapped, so 360 gives j = 6, which is handled
            // together with sector 0 and gives the same colour as a hue of 0.
            double h = Math.Max(0.0, Math.Min(360.0, hue));
            double s = Math.Max(0.0, Math.Min(1.0, saturation));
            double i = Math.Max(0.0, Math.Min(1.0, brightness));
            a = Math.Max(0, Math.Min(255, a));

            double r = 0, g = 0, b = 0;

            if (Math.Abs(s) < double.Epsilon)
            {
                r = i; g = i; b = i;
            }
            else
            {
                double hF = h / 60.0;
                int j = (int)Math.Floor(hF);
                double f = hF - j;
                double p = i * (1 - s);
                double q = i * (1 - s * f);
                double t = i * (1 - s * (1 - f));

                switch (j)
                {
                    case 0:
                    case 6:
                        r = i; g = t; b = p;
                        break;
                    case 1:
                        r = q; g = i; b = p;
                        break;
                    case 2:
                        r = p; g = i; b = t;
                        break;
                    case 3:
                        r = p; g = q; b = i;
                        break;
                    case 4:
                        r = t; g = p; b = i;
                        break;
                    case 5:
                        r = i; g = p; b = q;
                        break;
                }
            }
            // Each channel is scaled to 0..255, rounded to two decimals through a string, and then
            // rounded to an integer before the byte constructor divides it by 255 again.
            return new CMColor(
                (byte)Math.Min(255, Convert.ToInt32((double.Parse(string.Format("{0:0.00}", r * 255.0))))),
                (byte)Math.Max(0, Math.Min(255, Convert.ToInt32((double.Parse(string.Format("{0:0.00}", g * 255.0)))))),
                (byte)Math.Max(0, Math.Min(255, Convert.ToInt32((double.Parse(string.Format("{0:0.00}", b * 255.0)))))),
                (byte)a);
        }
        /// <summary>
        /// Gets an RGB value from a color.
        /// </summary>
        /// <param name="v"></param>
        /// <param name="tmp1"></param>
        /// <param name="tmp2"></param>
        /// <returns></returns>
        private static double GetRGB(double v, double tmp1, double tmp2)
        {
            // This is the piecewise HSL helper: a rising ramp below 1/6, a plateau up to 1/2, a
            // falling ramp up to 2/3, and the floor tmp1 beyond that.
            if (v < (1.0 / 6.0)) return tmp1 + (tmp2 - tmp1) * 6.0 * v;
            else if (v < 0.5) return tmp2;
            else if (v < (2.0 / 3.0)) return tmp1 + (tmp2 - tmp1) * ((2.0 / 3.0) - v) * 6.0;
            else return tmp1;
        }
        /// <summary>
        /// Gets a float value to match a ScRGB value
        /// </summary>
        /// <param name="rgb"></param>
        /// <returns></returns>
        private static float GetScRGB(double rgb)
        {
            if (rgb < double.Epsilon)
            {
                return 0.0f;
            }
            // At or below 0.04045 the curve is linear, dividing by 12.92; above it, ((c + 0.055) /
            // 1.055) ^ 2.4 is used, so 0.5 maps to about 0.214.
            if (rgb <= 0.04045)
            {
                return (float)(rgb * 0.07739938080495357);
            }
            if (rgb < 1.0)
            {
                return (float)Math.Pow((rgb + 0.055) * 0.9478672985781991, 2.4);
            }
            return 1f;
        }

        /// <summary>
        /// Returns true if the colors are closer to each other than the delta value.
        /// </summary>
        /// <param name="color2"></param>
        /// <param name="delta"></param>
        /// <returns></returns>
        public bool AreWithinTolerance(CMColor color2, double delta)
        {
            // The comparisons are strict, so a delta of 0 never matches, not even for identical
            // colours; alpha is ignored.
            if (Math.Abs(Red - color2.Red) < delta &&
                Math.Abs(Green - color2.Green) < delta &&
                Math.Abs(Blue - color2.Blue) < delta)
                return true;
            return false;
        }

        /// <summary>
        /// Returns a the brightness of a grayscale version of this color.
        /// </summary>
        /// <returns></returns>
        public double ToGrayscale()
        {
            // Color.FromArgb throws on channels outside 0..255, so every component must lie within
            // 0..1; the int cast truncates, for example 0.999 gives 254.
            Color tmp = Color.FromArgb((int)((Alpha / 1.0) * 255), (int)((Red / 1.0) * 255), (int)((Green / 1.0) * 255), (int)((Blue / 1.0) * 255));
            // These are the Rec. 601 luma weights, and the result lies in 0..1.
            return (.299 * tmp.R + .587 * tmp.G + .114 * tmp.B) / 255.0;
        }

        /// <summary>
        /// Returns the brightness value of the color.
        /// </summary>
        /// <returns></returns>
        public double GetBrightness()
        {
            Color tmp = Color.FromArgb((int)((Alpha / 1.0) * 255), (int)((Red / 1.0) * 255), (int)((Green / 1.0) * 255), (int)((Blue / 1.0) * 255));
            return tmp.GetBrightness();
        }

        /// <summary>
        /// Returns a color that's optimally visible in anaglyph stereo, especially red blue.
        /// </summary>
        /// <param name="useGreyscale"></param>
        /// <returns></returns>
        public CMColor OptimizeColorForRedBlueStereo(bool useGreyscale)
        {
            if (useGreyscale)
            {
                double level = ToGrayscale();
                return new CMColor(level, level, level, Alpha);
            }
            
            CMColor ourColor = Clone();
            double h = 0.0;
            double s = 0.0;
            double v = 0.0;
            double a = 1.0;
            Color HSVColor = Color.FromArgb((int)((Alpha / 1.0) * 255), (int)((Red / 1.0) * 255), (int)((Green / 1.0) * 255), (int)((Blue / 1.0) * 255));
            // System.Drawing's GetBrightness is HSL lightness (max+min)/2, not HSV value, and its
            // results feed FromHSL below.
            v = HSVColor.GetBrightness();
            h = HSVColor.GetHue();
            s = HSVColor.GetSaturation();
            a = Alpha;
            // Grays and black have no hue to remap, so an unchanged copy is returned.
            if (s == 0.0 || v == 0.0)
            {
                return ourColor;
            }
            double testH = h;
            if (testH < 0)
                testH += 360;
            if (v > 0.9)
            {
                v = 1.0;
            }
            // Saturation is capped at 0.6 for hues strictly between 90 and 270.
            if (testH > 90 && testH < 270 && s > .6)
                s = .6;

            // Hues within 15 degrees of pure red or pure cyan snap onto them before the mapping.
            if (testH > 345 || testH < 15)
                testH = 0;
            else if (testH > 165 && testH < 195)
                testH = 180;
            // Hues below 180 map into 30..150 and the rest into 210..330; for example 90 gives 90
            // and 270 gives 270.
            double scale = 2.0 / 3.0;
            if (testH >= 0 && testH < 180)
                testH = 30 + testH * scale;
            else testH = 90 + testH * scale;
            if (testH < 0)
                testH += 360;

            // FromHSL takes percentages, so the 0..1 values are scaled by 100; alpha, which
            // FromHSL also divides by 100, makes the round trip unchanged.
            ourColor = FromHSL(testH, s * 100, v * 100, a * 100);
            return ourColor;
        }

        /// <summary>
        /// Returns true if the Alpha value is greater than 0.
        /// </summary>
        /// <returns></returns>
        public bool IsVisible()
        {
            return Alpha > 0;
        }
        /// <summary>
        /// Outputs a double array with the values RGBA
        /// </summary>
        /// <returns></returns>
        public double[] ToArray()
        {
            // The channel order is R, G, B, A.
            return new double[] { Red, Green, Blue, Alpha };
        }

        /// <summary>
        /// Returns a copy of this color with new alpha.
        /// </summary>
        /// <param name="alpha"></param>
        /// <returns></returns>
        public CMColor ColorWithAlpha(double alpha)
        {
            CMColor retVal = Clone();
            retVal.Alpha = alpha;
            return retVal;
        }
        /// <summary>
        /// Returns a shallow copy of this color.
        /// </summary>
        /// <returns></returns>
        public CMColor Clone()
        {
            // MemberwiseClone is enough for a full copy because every field is a double.
            return (CMColor)MemberwiseClone();
        }
        /// <summary>
        /// Generates a string representation of the color.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The invariant culture keeps the decimal separator a '.' whatever the machine locale.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1} {2} {3}", Red, Green, Blue, Alpha);
        }
        /// <summary>
        /// Compares this color to another object and returns true if the objects are equal.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            CMColor color = obj as CMColor;
            if (color == null)
                return false;
            // RGB is compared with a 0.001 tolerance but alpha must match exactly, so the
            // hash is taken from alpha alone.
            if (Math.Abs(Red - color.Red) < 1E-3 &&
                Math.Abs(Green - color.Green) < 1E-3 &&
                Math.Abs(Blue - color.Blue) < 1E-3 &&
                Alpha == color.Alpha)
                return true;
            return false;
        }
        /// <summary>
        /// Returns the hashcode.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            return Alpha.GetHashCode();
        }
    }
}
