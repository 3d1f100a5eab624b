/*
 * WPF binding helpers for a materials-editing interface, all in one namespace. Most classes are
 * value or multi-value converters that double as markup extensions, and each hands every XAML use
 * one lazily created shared instance. SiteOccupancyConverter renders a site's occupants as symbols
 * with subscript amounts. SiteOccupancyEditConverter turns them into editable text and parses text
 * such as "Fe0.5Mg0.5" back into a sorted occupant list, and SiteOccupancyValidationRule reuses
 * that parser. The rest convert margins, colours, images and integers for display, while
 * ExpanderEx holds attached properties that wire an Expander's header, expansion and visibility to
 * an inspector panel object.
 */
using CMUtils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using Image = System.Drawing.Image;

namespace MelteVan
{
    namespace Converters
    {
        /// <summary>
        /// Read-only display converter that turns a collection of site occupants into formatted
        /// inline text runs, with each occupancy shown as a smaller subscript after its symbol.
        /// </summary>
        public class SiteOccupancyConverter : MarkupExtension, IValueConverter
        {
            /// <summary>
            /// Single shared instance handed out by ProvideValue, created on the first XAML use and
            /// reused by every later one.
            /// </summary>
            private static SiteOccupancyConverter _converter = null;

            public SiteOccupancyConverter()
            {
            }

            /// <summary>
            /// Returns the shared instance rather than the object XAML just constructed, so all
            /// bindings using this extension share one converter.
            /// </summary>
            public override object ProvideValue(IServiceProvider serviceProvider)
            {
                if (_converter == null)
                {
                    _converter = new SiteOccupancyConverter();
                }
                return _converter;
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Any value that is not an occupant sequence becomes null through the cast, and
                // OccupantsToString then returns null.
                return OccupantsToString(value as IEnumerable<CMSiteOccupant>);
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Display is one-way, so whatever comes back is passed through unchanged.
                return value;
            }

            /// <summary>
            /// Builds an inline list per occupant: a plain run for the symbol, then a run for the
            /// occupancy at font size 10 with subscript baseline. For example, Fe 0.5 and Mg 0.5
            /// render as "Fe" "0.5" " " "Mg" "0.5".
            /// </summary>
            private ObservableCollection<Inline> OccupantsToString(IEnumerable<CMSiteOccupant> occupants)
            {
                ObservableCollection<Inline> il = new ObservableCollection<Inline>();
                if (occupants == null)
                {
                    return null;
                }
                foreach (CMSiteOccupant o in occupants)
                {
                    // The "0.0###" format keeps at least one and at most four decimals, so 1 shows
                    // as "1.0" and 0.333333 as "0.3333".
                    Run r = new Run(String.Format("{0:0.0###}", o.Occupancy));
                    r.SetValue(Inline.BaselineAlignmentProperty, BaselineAlignment.Subscript);
                    r.SetValue(TextElement.FontSizeProperty, 10.0);
                    il.Add(new Run(o.Symbol));
                    il.Add(r);
                    // A single space run separates occupants but is left out after the last one;
                    // Last() is evaluated on every pass, so the sequence is enumerated again each
                    // time.
                    if (o != occupants.Last())
                    {
                        il.Add(new Run(" "));
                    }
                }
                return il;
            }
        }

        /// <summary>
        /// Two-way converter for editing a site's occupants as one compact string, such as
        /// "Fe0.5Mg0.5", and parsing edited text back into occupant objects.
        /// </summary>
        public class SiteOccupancyEditConverter : MarkupExtension, IValueConverter
        {
            /// <summary>
            /// Lazily created instance shared by every XAML use of this extension.
            /// </summary>
            private static SiteOccupancyEditConverter _converter = null;

            public SiteOccupancyEditConverter()
            {
            }

            public override object ProvideValue(IServiceProvider serviceProvider)
            {
                if (_converter == null)
                {
                    _converter = new SiteOccupancyEditConverter();
                }
                return _converter;
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Produces the edit text; null or a non-occupant value yields an empty string.
                return OccupantsToString(value as IEnumerable<CMSiteOccupant>);
            }

            /// <summary>
            /// Strings go through StringToOccupants, which returns null and shows an error box when
            /// the text is rejected; any other value is passed through unchanged.
            /// </summary>
            public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value is string)
                {
                    return StringToOccupants(value as string);
                }
                else
                {
                    return value;
                }
            }

            /// <summary>
            /// Parses an occupancy string into symbol/amount pairs. Each regex match is a run of
            /// letters and whitespace followed by a run of digits, dots and commas. Amounts are
            /// clamped to 0..1 and must total at most 1, and symbols are case-normalised. The
            /// result is sorted by occupancy, highest first. Every rejection shows a message box
            /// and returns null, so callers only see null.
            /// </summary>
            public static List<CMSiteOccupant> StringToOccupants(string cs)
            {
                // Null or empty text is rejected at once, before the regex runs.
                if (String.IsNullOrEmpty(cs))
                {
                    MessageBox.Show(string.Format("'{0}' is not a site occupancy string", cs), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return null;
                }

                // Both groups may be empty, so the pattern also yields zero-length matches, for
                // example at a character such as '-' or at the end of the string; whitespace
                // counts as part of the symbol run.
                var re = new Regex("(?<Alpha>[a-zA-Z\\s]*)(?<Numeric>[0-9.,]*)");
                var matches = re.Matches(cs);
                var alphaList = new List<Group>();
                var numericList = new List<Group>();

                foreach (Match match in matches)
                {
                    // Zero-length matches are skipped, so "Fe-Mg" gives two alpha runs, "Fe" and
                    // "Mg", while "Fe Mg" is one alpha run, "Fe Mg", because whitespace stays
                    // inside the symbol group.
                    if (match.Length > 0)
                    {
                        alphaList.Add(match.Groups["Alpha"]);
                        var numericGroup = match.Groups["Numeric"];
                        // A match such as "Mg" at the end of the text has an empty numeric group,
                        // which is not counted; this is what lets the two counts differ below.
                        if (!String.IsNullOrEmpty(numericGroup.Value))
                        {
                            numericList.Add(numericGroup);
                        }
                    }
                }

                var symbols = new List<string>();
                var numbers = new List<double>();
                int n = alphaList.Count;

                // When every symbol has an amount, the counts match and each amount is parsed.
                // Symbols without any amounts are split evenly, so "Fe-Mg" gives 0.5 each. A
                // partial mix such as "Fe0.5Mg" (2 symbols, 1 amount) is rejected.
                if (alphaList.Count != numericList.Count)
                {
                    if (numericList.Count == 0)
                    {
                        // n is at least 1 here, because the text was non-empty and had no numbers,
                        // so at least one non-empty alpha match exists; three symbols give 1/3
                        // each.
                        double m = 1.0 / (1.0 * n);
                        for (int i = 0; i < n; i++)
                        {
                            numbers.Add(m);
                        }
                    }
                    else
                    {
                        MessageBox.Show(string.Format("'{0}' is not a site occupancy string", cs), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return null;
                    }
                }
                else
                {
                    foreach (Group numericGroup in numericList)
                    {
                        // TryParse follows the current culture's number format, so whether "0,5"
                        // or "0.5" is accepted depends on that culture; text such as "0.5.5" fails
                        // and is rejected.
                        if (Double.TryParse(numericGroup.Value, out double number))
                        {
                            numbers.Add(number);
                        }
                        else
                        {
                            MessageBox.Show(string.Format("'{0}' is not a site occupancy string", cs), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            return null;
                        }
                    }
                }

                double netOccupancy = 0;
                // Each amount is clamped into 0..1 before summing, so "Fe2" becomes Fe 1.0 rather
                // than being rejected.
                for (int i = 0; i < n; i++)
                {
                    var occ = numbers[i];
                    if (occ > 1.0)
                    {
                        occ = 1.0;
                    }
                    else if (occ < 0.0)
                    {
                        occ = 0.0;
                    }
                    numbers[i] = occ;
                    netOccupancy += occ;
                }

                // The small tolerance lets rounded entries through, for example three times
                // 0.33334 summing to 1.00002 still fails, but 0.333333 three times (0.999999)
                // passes.
                if (netOccupancy > 1.00001)
                {
                    MessageBox.Show("Total occupancy for this site must not exceed 1", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return null;
                }

                // Each symbol is trimmed, must be non-empty, gets its first letter upper-cased and
                // its second letter lower-cased. For example "fe" and "FE" both become "Fe", and
                // "0.5" alone fails because its symbol is empty.
                for (int i = 0; i < n; i++)
                {
                    var sym = alphaList[i].Value.Trim();
                    var symlen = sym.Length;
                    if (symlen == 0)
                    {
                        MessageBox.Show(string.Format("Invalid element symbol '{0}' - must begin with a letter A-Z", sym), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return null;
                    }
                    if (sym[0] < 'A' || sym[0] > 'Z')
                    {
                        if (sym[0] >= 'a' && sym[0] <= 'z')
                        {
                            sym = sym.Substring(0, 1).ToUpper() + sym.Substring(1);
                        }
                        else if (symlen > 0)
                        {
                            MessageBox.Show(string.Format("Invalid element symbol '{0}' - must begin with a letter A-Z", sym), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            return null;
                        }
                    }
                    if (symlen > 1)
                    {
                        // Symbols starting with "OH" (after capitalisation, so "oH" as well) keep
                        // their upper-case H; any other second capital is lowered, so "MG" becomes
                        // "Mg".
                        if (!(sym[0] == 'O' && sym[1] == 'H'))
                        {
                            if (sym[1] >= 'A' && sym[1] <= 'Z')
                            {
                                sym = sym.Substring(0, 1) + sym.Substring(1, 1).ToLower() + sym.Substring(2);
                            }
                        }
                    }
                    symbols.Add(sym);
                }

                var siteoccs = new List<CMSiteOccupant>();
                for (int i = 0; i < n; i++)
                {
                    CMSiteOccupant so = new CMSiteOccupant(symbols[i], numbers[i]);
                    siteoccs.Add(so);
                }
                // Sorting puts the largest occupancy first, so "Mg0.3Fe0.7" comes back as Fe 0.7
                // then Mg 0.3; equal occupancies keep their typed order because OrderByDescending
                // is stable.
                siteoccs = siteoccs.OrderByDescending(o => o.Occupancy).ToList();
                return siteoccs;
            }

            /// <summary>
            /// Concatenates symbol and amount with no separator, for example Fe 0.5 and Mg 0.5 give
            /// "Fe0.5Mg0.5". This is the form StringToOccupants parses back.
            /// </summary>
            private string OccupantsToString(IEnumerable<CMSiteOccupant> occupants)
            {
                if (occupants == null)
                {
                    return String.Empty;
                }
                string s = string.Empty;
                foreach (CMSiteOccupant o in occupants)
                {
                    string x;
                    // "0.#####" drops trailing zeros and keeps up to five decimals, so 1.0 prints
                    // as "1" and 0.1234567 as "0.12346".
                    x = String.Format("{0}{1:0.#####}", o.Symbol, o.Occupancy);
                    s += x;
                }
                return s;
            }
        }

        /// <summary>
        /// Binding validation that accepts text only when StringToOccupants returns a list; because
        /// the parser shows its own message box, invalid input also raises that dialog during
        /// validation.
        /// </summary>
        public class SiteOccupancyValidationRule : ValidationRule
        {
            public override ValidationResult Validate(object value, CultureInfo cultureInfo)
            {
                IList<CMSiteOccupant> iso = null;
                try
                {
                    // A non-string value becomes null through the cast, which the parser rejects
                    // as empty.
                    iso = SiteOccupancyEditConverter.StringToOccupants(value as string);
                }
                catch (FormatException)
                {
                    return new ValidationResult(false, "Value is not a valid date.");
                }

                if (iso == null)
                {
                    return new ValidationResult(false, "Please enter a date in the future.");
                }

                return ValidationResult.ValidResult;
            }
        }

        /// <summary>
        /// One-way converter that turns a space-group name into formatted text through
        /// CMSpaceGroups' tagged string and VelriRia's tag conversion, using one shared 14-point
        /// font.
        /// </summary>
        public class SpacegroupSymbolConverter : MarkupExtension, IValueConverter
        {
            public SpacegroupSymbolConverter()
            {
            }

            /// <summary>
            /// Hands every XAML use the lazily created shared instance declared at the bottom of
            /// the class.
            /// </summary>
            public override object ProvideValue(IServiceProvider serviceProvider)
            {
                if (_converter == null)
                {
                    _converter = new SpacegroupSymbolConverter();
                }
                return _converter;
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Only strings are converted; any other value, including null, passes through
                // untouched.
                if (value is string sgname)
                {
                    return VelriRia.StringFormatting.ConvertTags(CMSpaceGroups.TaggedStringForSpacegroup(sgname), Font);
                }
                else
                {
                    return value;
                }
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return value;
            }

            private static SpacegroupSymbolConverter _converter = null;
            /// <summary>
            /// Static font shared by every conversion; it is created once, when the class is first
            /// used.
            /// </summary>
            private static VelriRia.CMFont Font = new VelriRia.CMFont("Times New Roman") { Size = 14.0 };
        }

        /// <summary>
        /// Multi-value converter that takes a margin and an expanded flag and returns the margin
        /// with its top set to 1 when the expander is collapsed.
        /// </summary>
        public class ExpanderMarginConverter : MarkupExtension, IMultiValueConverter
        {
            private static ExpanderMarginConverter _converter = null;

            public ExpanderMarginConverter()
            {
            }

            public override object ProvideValue(IServiceProvider serviceProvider)
            {
                if (_converter == null)
                {
                    _converter = new ExpanderMarginConverter();
                }
                return _converter;
            }

            /// <summary>
            /// Expects exactly two values, margin then expanded flag; any other count yields null.
            /// A first value that is not a Thickness yields a zero margin.
            /// </summary>
            public object Convert(object[] value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value.Length != 2)
                {
                    return null;
                }
                if (value[0] is Thickness parentMargin)
                {
                    // Thickness is a struct, so changing Top alters only this local copy, never
                    // the bound source. For example, margin (4,8,4,0) collapsed returns (4,1,4,0),
                    // and when expanded it is returned as is.
                    if (value[1] is bool isExpanded && !isExpanded)
                    {
                        parentMargin.Top = 1;
                    }
                    return parentMargin;
                }
                return new Thickness(0);
            }

            public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
            {
                return null;
            }
        }

        /// <summary>
        /// Converter that shifts a margin 19 units to the left, for example Left 0 becomes -19 and
        /// Left 10 becomes -9.
        /// </summary>
        public class TreeViewMarginConverter : MarkupExtension, IValueConverter
        {
            private static TreeViewMarginConverter _converter = null;

            public TreeViewMarginConverter()
            {
            }

            public override object ProvideValue(IServiceProvider serviceProvider)
            {
                if (_converter == null)
                {
                    _converter = new TreeViewMarginConverter();
                }
                return _converter;
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // The pattern variable is a copy of the struct, so the source margin is not
                // changed.
                if (value is Thickness th)
                {
                    th.Left -= 19;
                    return th;
                }
                return new Thickness(0);
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return null;
            }
        }

        /// <summary>
        /// Converter that turns a margin's left offset into a width: 280 minus the absolute left
        /// offset, minus 24 and 16.
        /// </summary>
        public class TreeViewMarginToTextConverter : MarkupExtension, IValueConverter
        {
            private static TreeViewMarginToTextConverter _converter = null;

            public TreeViewMarginToTextConverter()
            {
            }

            public override object ProvideValue(IServiceProvider serviceProvider)
            {
                if (_converter == null)
                {
                    _converter = new TreeViewMarginToTextConverter();
                }
                return _converter;
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value is Thickness th)
                {
                    // The result is 240 - |Left| as an int, for example Left -19 gives 221 and
                    // Left 0 gives 240; the absolute value makes negative and positive offsets
                    // give the same width.
                    return 280 - Math.Abs(th.Left) - 24 - 16;
                }
                return new Thickness(0);
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return null;
            }
        }

        /// <summary>
        /// Attached properties used by expander templates and styles. Most simply store a value
        /// with a default, while the two inspector-panel properties also bind the expander to a
        /// panel object when they are set.
        /// </summary>
        public static class ExpanderEx
        {
            /// <summary>
            /// Defaults to Collapsed, so the indicator stays hidden unless a style sets it.
            /// </summary>
            public static readonly DependencyProperty ShowIndicatorProperty = DependencyProperty.RegisterAttached(
                "ShowIndicator",
                typeof(Visibility),
                typeof(ExpanderEx),
                new PropertyMetadata(Visibility.Collapsed));
            public static Visibility GetShowIndicator(DependencyObject obj)
            {
                return (Visibility)obj.GetValue(ShowIndicatorProperty);
            }
            public static void SetShowIndicator(DependencyObject obj, Visibility value)
            {
                obj.SetValue(ShowIndicatorProperty, value);
            }

            /// <summary>
            /// Defaults to square corners.
            /// </summary>
            public static readonly DependencyProperty RadiusProperty = DependencyProperty.RegisterAttached(
                "Radius",
                typeof(CornerRadius),
                typeof(ExpanderEx),
                new PropertyMetadata(new CornerRadius(0)));
            public static CornerRadius GetRadius(DependencyObject obj)
            {
                return (CornerRadius)obj.GetValue(RadiusProperty);
            }
            public static void SetRadius(DependencyObject obj, CornerRadius value)
            {
                obj.SetValue(RadiusProperty, value);
            }

            /// <summary>
            /// Default is a new transparent brush, so hover has no visible effect until a style
            /// sets a brush.
            /// </summary>
            public static readonly DependencyProperty HoverBackgroundProperty = DependencyProperty.RegisterAttached(
                "HoverBackground",
                typeof(Brush),
                typeof(ExpanderEx),
                new PropertyMetadata(new SolidColorBrush(Colors.Transparent)));
            public static Brush GetHoverBackground(DependencyObject obj)
            {
                return (Brush)obj.GetValue(HoverBackgroundProperty);
            }
            public static void SetHoverBackground(DependencyObject obj, Brush value)
            {
                obj.SetValue(HoverBackgroundProperty, value);
            }

            /// <summary>
            /// Default is a new transparent brush, so the expanded state has no visible effect
            /// until a style sets a brush.
            /// </summary>
            public static readonly DependencyProperty ExpandedBackgroundProperty = DependencyProperty.RegisterAttached(
                "ExpandedBackground",
                typeof(Brush),
                typeof(ExpanderEx),
                new PropertyMetadata(new SolidColorBrush(Colors.Transparent)));
            public static Brush GetExpandedBackground(DependencyObject obj)
            {
                return (Brush)obj.GetValue(ExpandedBackgroundProperty);
            }
            public static void SetExpandedBackground(DependencyObject obj, Brush value)
            {
                obj.SetValue(ExpandedBackgroundProperty, value);
            }

            /// <summary>
            /// Setting this on an Expander runs OnInspectorPanelChanged, which binds the expander's
            /// header, expansion and visibility to the panel.
            /// </summary>
            public static readonly DependencyProperty InspectorPanelProperty = DependencyProperty.RegisterAttached(
                "InspectorPanel",
                typeof(CMInspectorPanel),
                typeof(ExpanderEx),
                new PropertyMetadata(null, OnInspectorPanelChanged));
            public static CMInspectorPanel GetInspectorPanel(DependencyObject obj)
            {
                return (CMInspectorPanel)obj.GetValue(InspectorPanelProperty);
            }
            public static void SetInspectorPanel(DependencyObject obj, CMInspectorPanel value)
            {
                obj.SetValue(InspectorPanelProperty, value);
            }
            /// <summary>
            /// Only acts on Expanders and on non-null panels. It binds Header to the panel's Title,
            /// binds IsExpanded two-way so toggling updates the panel at once, and binds Visibility
            /// to Visible through BooleanToVisibilityConverter, so false collapses the expander.
            /// Clearing the property leaves the existing bindings in place.
            /// </summary>
            private static void OnInspectorPanelChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
            {
                var target = o as Expander;
                if (target == null)
                    return;
                if (e.NewValue is CMInspectorPanel panel)
                {
                    var headerBinding = new Binding("Title");
                    headerBinding.Source = panel;
                    target.SetBinding(HeaderedContentControl.HeaderProperty, headerBinding);

                    var isExpandedBinding = new Binding("IsExpanded");
                    isExpandedBinding.Source = panel;
                    isExpandedBinding.Mode = BindingMode.TwoWay;
                    isExpandedBinding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                    target.SetBinding(Expander.IsExpandedProperty, isExpandedBinding);
                    // Copies the panel's current expansion onto the expander right after the
                    // binding is set up.
                    target.IsExpanded = panel.IsExpanded;

                    var visibilityBinding = new Binding("Visible");
                    visibilityBinding.Source = panel;
                    visibilityBinding.Converter = new BooleanToVisibilityConverter();
                    // NotifyOnTargetUpdated raises TargetUpdated each time Visible changes; the
                    // handler then forces a redraw and an immediate layout pass.
                    visibilityBinding.NotifyOnTargetUpdated = true;
                    Binding.AddTargetUpdatedHandler(target, (sender, args) =>
                    {
                        var inspectorExpander = sender as Expander;
                        if (inspectorExpander != null)
                        {
                            inspectorExpander.InvalidateVisual();
                            inspectorExpander.UpdateLayout();
                        }
                    });
                    // The visibility binding is applied after the handler is attached, so even its
                    // first value update reaches the handler.
                    target.SetBinding(Expander.VisibilityProperty, visibilityBinding);
                }
            }

            public static readonly DependencyProperty InspectorPanelNoHeaderProperty = DependencyProperty.RegisterAttached(
                "InspectorPanelNoHeader",
                typeof(CMInspectorPanel),
                typeof(ExpanderEx),
                new PropertyMetadata(null, OnInspectorPanelNoHeaderChanged));
            public static CMInspectorPanel GetInspectorPanelNoHeader(DependencyObject obj)
            {
                return (CMInspectorPanel)obj.GetValue(InspectorPanelNoHeaderProperty);
            }
            public static void SetInspectorPanelNoHeader(DependencyObject obj, CMInspectorPanel value)
            {
                obj.SetValue(InspectorPanelNoHeaderProperty, value);
            }
            /// <summary>
            /// Same wiring as OnInspectorPanelChanged except for the header, which is bound to the
            /// panel object itself instead of its Title.
            /// </summary>
            private static void OnInspectorPanelNoHeaderChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
            {
                var target = o as Expander;
                if (target == null)
                    return;
                if (e.NewValue is CMInspectorPanel panel)
                {
                    // An empty path binds to the source object itself, so the header receives the
                    // panel.
                    var headerBinding = new Binding("");
                    headerBinding.Source = panel;
                    target.SetBinding(HeaderedContentControl.HeaderProperty, headerBinding);

                    var isExpandedBinding = new Binding("IsExpanded");
                    isExpandedBinding.Source = panel;
                    isExpandedBinding.Mode = BindingMode.TwoWay;
                    isExpandedBinding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                    target.SetBinding(Expander.IsExpandedProperty, isExpandedBinding);
                    target.IsExpanded = panel.IsExpanded;

                    var visibilityBinding = new Binding("Visible");
                    visibilityBinding.Source = panel;
                    visibilityBinding.Converter = new BooleanToVisibilityConverter();
                    visibilityBinding.NotifyOnTargetUpdated = true;
                    Binding.AddTargetUpdatedHandler(target, (sender, args) =>
                    {
                        var inspectorExpander = sender as Expander;
                        if (inspectorExpander != null)
                        {
                            inspectorExpander.InvalidateVisual();
                            inspectorExpander.UpdateLayout();
                        }
                    });
                    target.SetBinding(Expander.VisibilityProperty, visibilityBinding);
                }
            }

            /// <summary>
            /// Defaults to a 6-unit right margin.
            /// </summary>
            public static readonly DependencyProperty ContentMarginProperty = DependencyProperty.RegisterAttached(
                "ContentMargin",
                typeof(Thickness),
                typeof(ExpanderEx),
                new PropertyMetadata(new Thickness(0, 0, 6, 0)));
            public static Thickness GetContentMargin(DependencyObject obj)
            {
                return (Thickness)obj.GetValue(ContentMarginProperty);
            }
            public static void SetContentMargin(DependencyObject obj, Thickness value)
            {
                obj.SetValue(ContentMarginProperty, value);
            }
        }

        /// <summary>
        /// Converts a System.Drawing image into a frozen WPF BitmapSource; null gives null.
        /// </summary>
        [ValueConversion(typeof(Image), typeof(BitmapSource))]
        public class ImageToBitmapSourceConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value == null)
                {
                    return null;
                }
                // Copying into a new Bitmap means the incoming image object is never disposed
                // here; a non-Image value fails the cast and throws.
                Bitmap bm = new Bitmap((Image)value);
                // GetHbitmap creates a GDI bitmap the caller must release, so the handle is passed
                // to CMWin32.DeleteObject once the BitmapSource has been created from it.
                IntPtr hBitmap = bm.GetHbitmap();
                BitmapSource bs = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                // Freezing makes the result read-only and usable from threads other than the one
                // that created it.
                bs.Freeze();
                CMWin32.DeleteObject(hBitmap);
                bm.Dispose();
                return bs;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Converts a Bitmap or CMImage into a frozen BitmapSource, substituting a shared blank
        /// image for missing input unless the binding parameter is the boolean false.
        /// </summary>
        [ValueConversion(typeof(Bitmap), typeof(BitmapSource))]
        public class BitmapToBitmapSourceConverter : IValueConverter
        {
            /// <summary>
            /// Loaded once per class; it is null in design mode, see GetBlankImage.
            /// </summary>
            private static BitmapImage BlankImage = GetBlankImage();

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Only a boolean parameter changes this; any other parameter keeps the blank-image
                // fallback.
                bool returnBlankIfNull = true;
                if (parameter != null && (parameter is System.Boolean))
                {
                    returnBlankIfNull = ((System.Boolean?)parameter).Value;
                }
                if (value == null)
                {
                    if (!returnBlankIfNull)
                    {
                        return null;
                    }
                    return BlankImage;
                }

                BitmapSource bs = null;
                Bitmap bm = null;
                // A CMImage is used through its Image bitmap; a null bitmap there follows the same
                // blank-or-null rule as a null value.
                if (value is CMImage img)
                {
                    bm = img.Image;
                    if (bm == null)
                    {
                        if (!returnBlankIfNull)
                        {
                            return null;
                        }
                        return BlankImage;
                    }
                }
                else if (value is Bitmap)
                {
                    // A plain Bitmap is copied so the using block below disposes only the copy,
                    // not the bound object.
                    bm = new Bitmap((Bitmap)value);
                }

                // For any other value type bm stays null; the call inside the try then throws, the
                // exception is swallowed, and null is returned.
                using (bm)
                {
                    IntPtr ptr = IntPtr.Zero;
                    try
                    {
                        // Memory pressure is added before the GDI handle is created and removed in
                        // finally, so the two calls are always paired.
                        GC.AddMemoryPressure(IntPtr.Size);
                        ptr = bm.GetHbitmap();
                        bs = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(ptr, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                        bs.Freeze();
                        // Returning from inside try still runs finally, which releases the GDI
                        // handle after the frozen BitmapSource has been built.
                        return bs;
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        if (ptr != IntPtr.Zero)
                        {
                            CMWin32.DeleteObject(ptr);
                        }
                        GC.RemoveMemoryPressure(IntPtr.Size);
                    }
                }
                return bs;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Loads Blank.png from the application's resources as a frozen BitmapImage; in the
            /// designer it returns null so no pack URI is resolved there.
            /// </summary>
            public static BitmapImage GetBlankImage()
            {
                if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri("pack://application:,,,/MelteVan;Component/Resources/Blank.png");
                    bitmap.EndInit();
                    bitmap.Freeze();
                    return bitmap;
                }
                return null;
            }
        }

        /// <summary>
        /// Decodes image bytes held in a MemoryStream into a frozen BitmapImage; null gives the
        /// shared blank image, and a non-MemoryStream value fails the cast and throws.
        /// </summary>
        [ValueConversion(typeof(MemoryStream), typeof(BitmapSource))]
        public class MemoryStreamToBitmapSourceConverter : IValueConverter
        {
            private static BitmapImage BlankImage = GetBlankImage();

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value == null)
                {
                    return BlankImage;
                }
                // ToArray copies the bytes into a private stream, so the bound stream's position
                // and lifetime are not affected.
                using (MemoryStream ms = new MemoryStream(((MemoryStream)value).ToArray()))
                {
                    BitmapImage bi = new BitmapImage();
                    bi.BeginInit();
                    // OnLoad decodes everything during EndInit, which is why the private stream
                    // can be disposed when the using block ends.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.StreamSource = ms;
                    bi.EndInit();
                    bi.Freeze();
                    return bi;
                }

            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Same loading as BitmapToBitmapSourceConverter.GetBlankImage: a frozen Blank.png in
            /// normal runs, null in the designer.
            /// </summary>
            public static BitmapImage GetBlankImage()
            {
                if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri("pack://application:,,,/MelteVan;Component/Resources/Blank.png");
                    bitmap.EndInit();
                    bitmap.Freeze();
                    return bitmap;
                }
                return null;
            }
        }

        /// <summary>
        /// Multi-value converter that blends two colours channel by channel and returns a solid
        /// brush; the binding parameter is the blend weight of the second colour.
        /// </summary>
        public class MixedColorBrushConverter : MarkupExtension, IMultiValueConverter
        {
            private static MixedColorBrushConverter _converter = null;

            public MixedColorBrushConverter()
            {
            }

            public override object ProvideValue(IServiceProvider serviceProvider)
            {
                if (_converter == null)
                {
                    _converter = new MixedColorBrushConverter();
                }
                return _converter;
            }

            /// <summary>
            /// Needs exactly two Color values, otherwise it returns null. Each channel is old*(1-v)
            /// + new*v, then truncated by the byte cast. For example v = 0.25, with old A 255 and
            /// new A 0, gives 191.25, so alpha is 191. v = 0 gives the old colour and v = 1 the new
            /// one.
            /// </summary>
            public object Convert(object[] value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value.Length != 2)
                {
                    return null;
                }
                if (value[0] is Color oldColor && value[1] is Color newColor)
                {
                    // The parameter is parsed with the binding's culture, so a string weight such
                    // as "0.5" depends on that culture's decimal separator; a null parameter
                    // converts to 0.
                    double v = System.Convert.ToDouble(parameter, culture);
                    double oa = oldColor.A;
                    double na = newColor.A;
                    double or = oldColor.R;
                    double nr = newColor.R;
                    double og = oldColor.G;
                    double ng = newColor.G;
                    double ob = oldColor.B;
                    double nb = newColor.B;
                    double ca = oa * (1.0 - v) + na * v;
                    double cr = or * (1.0 - v) + nr * v;
                    double cg = og * (1.0 - v) + ng * v;
                    double cb = ob * (1.0 - v) + nb * v;
                    return new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)ca, (byte)cr, (byte)cg, (byte)cb));
                }
                return null;
            }

            public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
            {
                return null;
            }
        }

        /// <summary>
        /// Converter that ensures a binding target receives an inline collection: existing
        /// collections pass through, and other values are wrapped in a single Run.
        /// </summary>
        [ValueConversion(typeof(object), typeof(ObservableCollection<Inline>))]
        public class TextToInlinesConverter : MarkupExtension, IValueConverter
        {
            private static TextToInlinesConverter _converter = null;

            public TextToInlinesConverter()
            {
            }

            public override object ProvideValue(IServiceProvider serviceProvider)
            {
                if (_converter == null)
                {
                    _converter = new TextToInlinesConverter();
                }
                return _converter;
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value is ObservableCollection<Inline>)
                {
                    return value;
                }
                // The as-cast means only string values keep their text; any other value is wrapped
                // as a Run built from null.
                return new ObservableCollection<Inline> { new Run(value as string) };
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return value;
            }
        }

        /// <summary>
        /// Converter that compares an int value with an integer parameter, for example value 5 and
        /// parameter "3" give true.
        /// </summary>
        [ValueConversion(typeof(int), typeof(bool))]
        public class GreaterThanConverter : MarkupExtension, IValueConverter
        {
            private static GreaterThanConverter _converter = null;

            public GreaterThanConverter()
            {
            }

            public override object ProvideValue(IServiceProvider serviceProvider)
            {
                if (_converter == null)
                {
                    _converter = new GreaterThanConverter();
                }
                return _converter;
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // The value is unboxed as int, so null or any other numeric type throws; a null
                // parameter converts to 0.
                var v = (int)value;
                var test = System.Convert.ToInt32(parameter);
                return v > test;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return value;
            }
        }

        /// <summary>
        /// Converter that tests an int value for equality with an integer parameter, for example
        /// value 2 and parameter "2" give true.
        /// </summary>
        [ValueConversion(typeof(int), typeof(bool))]
        public class EqualToConverter : MarkupExtension, IValueConverter
        {
            private static EqualToConverter _converter = null;
            public EqualToConverter()
            {
            }

            public override object ProvideValue(IServiceProvider serviceProvider)
            {
                if (_converter == null)
                {
                    _converter = new EqualToConverter();
                }
                return _converter;
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Same unboxing and parameter rules as GreaterThanConverter: non-int values throw,
                // and a null parameter compares against 0.
                var v = (int)value;
                var test = System.Convert.ToInt32(parameter);
                return v == test;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return value;
            }
        }
    }
}
