/*
 * Font helpers and grid helpers for WPF. CMFontStyle holds a style together with OpenType stretch
 * and weight numbers. CMFont wraps a FontFamily and one of its typefaces, plus a size and colour,
 * to measure text with FormattedText. FromString splits a "Family-Style" font name into a family
 * name and a CMFontStyle. ColumnDefinitionExtended and RowDefinitionExtended collapse a grid
 * column or row to zero size while their Visible property is false, using coercion.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VelriRia
{
    /// <summary>
    /// Stretch and Weight hold OpenType numbers, for example 5 for normal stretch, 400 for normal
    /// weight and 700 for bold.
    /// </summary>
    [Serializable]
    public struct CMFontStyle
    {
        public FontStyle Style { get; set; }
        public int Stretch { get; set; }
        public int Weight { get; set; }

        /// <summary>
        /// Equal only when style, stretch and weight all match. A non-null argument of another type
        /// throws InvalidCastException at the unboxing cast.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            CMFontStyle other = (CMFontStyle)(obj);
            return (this.Style == other.Style) && (this.Stretch == other.Stretch) && (this.Weight == other.Weight);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public static CMFontStyle Default()
        {
            return new CMFontStyle()
            {
                Style = FontStyle.Normal,
                Stretch = FontStretches.Normal.ToOpenTypeStretch(),
                Weight = FontWeights.Normal.ToOpenTypeWeight()
            };
        }

        /// <summary>
        /// Any typeface style other than Normal or Italic is mapped to Oblique.
        /// </summary>
        public static CMFontStyle FromTypeface(Typeface typeface)
        {
            return new CMFontStyle()
            {
                Style = (typeface.Style == FontStyles.Normal) ? FontStyle.Normal : (typeface.Style == FontStyles.Italic ? FontStyle.Italic : FontStyle.Oblique),
                Stretch = typeface.Stretch.ToOpenTypeStretch(),
                Weight = typeface.Weight.ToOpenTypeWeight()
            };
        }
    }

    public class CMFont
    {
        private Typeface _Typeface;
        private FontFamily _Font;

        public double Size { get; set; }
        public FamilyTypeface FamilyTypeface { get; set; }

        /// <summary>
        /// Built from _Font and FamilyTypeface on first read and then cached. Assigning
        /// FamilyTypeface after that first read does not change the cached Typeface.
        /// </summary>
        public Typeface Typeface
        {
            get
            {
                if (_Typeface == null)
                {
                    _Typeface = new Typeface(_Font, this.FamilyTypeface.Style, this.FamilyTypeface.Weight, this.FamilyTypeface.Stretch);
                }
                return _Typeface;
            }
        }
        public Color Color { get; set; }
        public string FamilyName { get; private set;}
        public FontFamily FontFamily
        {
            get
            {
                return _Font;
            }
        }
        public CMUtils.CMColor CMColor
        {
            get
            {
                return new CMUtils.CMColor(this.Color.R, this.Color.G, this.Color.B, this.Color.A);
            }
        }

        /// <summary>
        /// Picks the family's typeface with normal style, stretch and weight, or else the first one
        /// listed; First() throws if the family lists no typefaces at all. Size starts at 14 and
        /// colour at black.
        /// </summary>
        public CMFont(string fontFamily = "Segoe UI")
        {
            this.FamilyName = fontFamily;
            this._Font = new FontFamily(fontFamily);
            this.FamilyTypeface = this._Font.FamilyTypefaces.FirstOrDefault(t => t.Style == FontStyles.Normal && t.Stretch == FontStretches.Normal && t.Weight == FontWeights.Normal);
            if (this.FamilyTypeface == null)
            {
                this.FamilyTypeface = this._Font.FamilyTypefaces.First();
            }
            this.Size = 14;
            this.Color = Colors.Black;
        }

        /// <summary>
        /// Measures the string as a single unwrapped run at 1.0 pixels per DIP, using the cached
        /// Typeface and the current Size.
        /// </summary>
        public Size MeasureString(string candidate)
        {
            var formattedText = new FormattedText(
                candidate,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                this.Typeface,
                this.Size,
                new SolidColorBrush(this.Color), 1.0);

            return new Size(formattedText.Width, formattedText.Height);
        }

        /// <summary>
        /// With MaxTextWidth set, the text wraps at maxWidth. Width is then the widest wrapped line
        /// and Height covers all lines, since MaxTextHeight is unbounded and trimming is off.
        /// </summary>
        public Size MeasureString(string candidate, double maxWidth)
        {
            var formattedText = new FormattedText(
                candidate,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                this.Typeface,
                this.Size,
                new SolidColorBrush(this.Color), 1.0);
            formattedText.Trimming = TextTrimming.None;
            formattedText.MaxTextWidth = maxWidth;
            formattedText.MaxTextHeight = double.MaxValue;

            return new Size(formattedText.Width, formattedText.Height);
        }

        /// <summary>
        /// The part before the first '-' is the family name, and the second part is searched for
        /// style words; any further parts are ignored. For example, "Arial-BoldItalic" gives
        /// ("Arial", weight 700, Italic). "Black" also maps to weight 700, and "Oblique" wins over
        /// "Italic". A name without '-' keeps the default style, and an empty name gives an empty
        /// family.
        /// </summary>
        public static Tuple<string,CMFontStyle> FromString(string fontName, double size)
        {
            string[] arr = fontName.Split('-');
            CMFontStyle fontstyle = CMFontStyle.Default();
            if (arr.Length == 0)
            {
                return new Tuple<string, CMFontStyle>("Segoe UI", fontstyle);
            }
            CMFont font = new CMFont();
            font.Size = size;
            if (arr.Length > 1)
            {
                string fs_str = arr[1];
                if (fs_str.Contains("Bold") || fs_str.Contains("Black"))
                {
                    fontstyle.Weight = FontWeights.Bold.ToOpenTypeWeight();
                }
                if (fs_str.Contains("Oblique"))
                {
                    fontstyle.Style = FontStyle.Oblique;
                }
                else if (fs_str.Contains("Italic"))
                {
                    fontstyle.Style = FontStyle.Italic;
                }

            }
            return new Tuple<string, CMFontStyle>(arr.First(), fontstyle);
        }
    }

    /// <summary>
    /// A grid column that reports zero Width and MinWidth while Visible is false. Coercion leaves
    /// the values that were set untouched, so setting Visible back to true restores them.
    /// </summary>
    public class ColumnDefinitionExtended : ColumnDefinition
    {
        public static System.Windows.DependencyProperty VisibleProperty;

        static ColumnDefinitionExtended()
        {
            VisibleProperty = System.Windows.DependencyProperty.Register("Visible",
                                                                typeof(bool),
                                                                typeof(ColumnDefinitionExtended),
                                                                new System.Windows.PropertyMetadata(true, OnVisibleChanged));

            // Overriding the metadata attaches the coerce callbacks to Width and MinWidth for this
            // type only. It keeps the defaults of 1* width and 0 minimum width.
            WidthProperty.OverrideMetadata(typeof(ColumnDefinitionExtended), new System.Windows.FrameworkPropertyMetadata(new GridLength(1, GridUnitType.Star), null, CoerceWidth));
            MinWidthProperty.OverrideMetadata(typeof(ColumnDefinitionExtended), new System.Windows.FrameworkPropertyMetadata(default(double), null, CoerceMinWidth));
        }

        public bool Visible
        {
            get { return (bool)this.GetValue(VisibleProperty); }
            set { this.SetValue(VisibleProperty, value); }
        }
        /// <summary>
        /// Static accessors that set or read Visible on any DependencyObject passed in.
        /// </summary>
        public static void SetVisible(DependencyObject obj, bool nVisible)
        {
            obj.SetValue(VisibleProperty, nVisible);
        }

        public static bool GetVisible(DependencyObject obj)
        {
            return (bool)obj.GetValue(VisibleProperty);
        }

        /// <summary>
        /// The coerce callbacks otherwise run only when Width or MinWidth change, so both are
        /// coerced again here to apply the new Visible value.
        /// </summary>
        private static void OnVisibleChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            obj.CoerceValue(WidthProperty);
            obj.CoerceValue(MinWidthProperty);
        }

        /// <summary>
        /// A hidden column gets new GridLength(0), an absolute width of zero; a visible column
        /// keeps the requested value, star widths included.
        /// </summary>
        private static object CoerceWidth(DependencyObject obj, object nValue)
        {
            if (!((ColumnDefinitionExtended)obj).Visible)
            {
                return new GridLength(0);
            }
            return nValue;
        }

        private static object CoerceMinWidth(DependencyObject obj, object nValue)
        {
            if (!((ColumnDefinitionExtended)obj).Visible)
            {
                return default(double);
            }
            return nValue;
        }
    }
    /// <summary>
    /// Row that collapses to zero Height and MinHeight while Visible is false, as
    /// ColumnDefinitionExtended does for a column. Coercion keeps the set values, so showing the
    /// row again restores them.
    /// </summary>
    public class RowDefinitionExtended : RowDefinition
    {
        public static System.Windows.DependencyProperty VisibleProperty;

        static RowDefinitionExtended()
        {
            VisibleProperty = System.Windows.DependencyProperty.Register("Visible",
                                                                typeof(bool),
                                                                typeof(RowDefinitionExtended),
                                                                new System.Windows.PropertyMetadata(true, OnVisibleChanged));

            // Height defaults to 1*, as Width does for the column type.
            HeightProperty.OverrideMetadata(typeof(RowDefinitionExtended), new System.Windows.FrameworkPropertyMetadata(new GridLength(1, GridUnitType.Star), null, CoerceHeight));
            MinHeightProperty.OverrideMetadata(typeof(RowDefinitionExtended), new System.Windows.FrameworkPropertyMetadata(default(double), null, CoerceMinHeight));
        }

        public bool Visible
        {
            get { return (bool)this.GetValue(VisibleProperty); }
            set { this.SetValue(VisibleProperty, value); }
        }

        /// <summary>
        /// Height and MinHeight are coerced again so the new Visible value takes effect
        /// immediately.
        /// </summary>
        private static void OnVisibleChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            obj.CoerceValue(HeightProperty);
            obj.CoerceValue(MinHeightProperty);
        }

        private static object CoerceHeight(DependencyObject obj, object nValue)
        {
            if (!((RowDefinitionExtended)obj).Visible)
            {
                return new GridLength(0);
            }
            return nValue;
        }

        private static object CoerceMinHeight(DependencyObject obj, object nValue)
        {
            if (!((RowDefinitionExtended)obj).Visible)
            {
                return default(double);
            }
            return nValue;
        }
    }
}
