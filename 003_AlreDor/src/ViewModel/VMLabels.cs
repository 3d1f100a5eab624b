/*
 * View model for an inspector panel that edits how atom labels are drawn for the current
 * Structure: the font, the label type, the label position and whether labels are shown. When the
 * active selection changes, it unsubscribes its own PropertyChanged listener, loads every setting
 * from Structure, rebuilds the label-type list and then subscribes again. After that, any edit to
 * a tracked property writes all label settings back to Structure and replots. Toggling IsEnabled
 * changes label visibility and publishes ShowAtomLabelsEvent. FontCommand opens a font dialog
 * through the navigation service and applies the chosen font through the same setters.
 */
using Prism.Commands;
using Prism.Ioc;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using AlreDor.Model;
using CMUtils;
using VelriRia;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using AlreDor.Services;
using Prism.Regions;

namespace AlreDor.ViewModel
{
    public class VMLabels : VMInspectorPanelBase
    {
        // The name of the font
        private string _fontFamily;
        public string FontFamily
        {
            get => _fontFamily;
            set
            {
                // Ordinal comparison, so a name that differs only in case still counts as a change
                // and raises notifications, which leads to a write-back and replot.
                if (String.Equals(_fontFamily, value, StringComparison.Ordinal))
                    return;
                _fontFamily = value;
                // LabelFontDescription is built from FontFamily and FontSize, so it is raised here
                // and in the FontSize setter for bindings to refresh; e.g. "Segoe UI" and 14 give
                // "Segoe UI - 14".
                OnPropertyChanged(nameof(LabelFontDescription));
                OnPropertyChanged(nameof(FontFamily));
            }
        }

        // The typeface of the font
        private FamilyTypeface _fontTypeface;
        public FamilyTypeface FontTypeface
        {
            get => _fontTypeface;
            set
            {
                // The static object.Equals treats two nulls as equal and does not throw when only
                // one side is null.
                if (Equals(_fontTypeface, value))
                    return;
                _fontTypeface = value;
                OnPropertyChanged(nameof(FontTypeface));
            }
        }

        // The font size
        private double _fontSize;
        public double FontSize
        {
            get => _fontSize;
            set
            {
                // Exact double comparison: 14.0 to 14.0 returns early, but any tiny difference
                // counts as a change.
                if (_fontSize == value)
                    return;
                _fontSize = value;
                OnPropertyChanged(nameof(LabelFontDescription));
                OnPropertyChanged(nameof(FontSize));
            }
        }

        // The font style
        private CMFontStyle _fontStyle;
        public CMFontStyle FontStyle
        {
            get => _fontStyle;
            set
            {
                // Uses CMFontStyle's own equality, so a style that compares equal raises no
                // notification.
                if (EqualityComparer<CMFontStyle>.Default.Equals(_fontStyle, value)) return;
                _fontStyle = value;
                OnPropertyChanged(nameof(FontStyle));
            }
        }

        // Show the font interface
        private ICommand _fontCommand;
        public ICommand FontCommand {
            get => _fontCommand;
            // Only the constructor assigns this, with a single DelegateCommand.
            private set
            {
                if (Equals(_fontCommand, value))
                    return;
                _fontCommand = value;
                OnPropertyChanged(nameof(FontCommand));
            }
        }

        // the description of the font
        public string LabelFontDescription => string.Format(CultureInfo.InvariantCulture, "{0} - {1}", FontFamily, FontSize);

        // The type of atom label
        private CMAtomLabelType? _atomLabelType;
        public CMAtomLabelType? AtomLabelType
        {
            get => _atomLabelType;
            set
            {
                // Reads through the property, which returns the field; Nullable.Equals treats two
                // nulls as equal.
                if (Nullable.Equals(AtomLabelType, value))
                    return;
                _atomLabelType = value;
                OnPropertyChanged(nameof(AtomLabelType));
            }
        }

        // The position of atom label
        private CMAtomLabelPosition _atomLabelPosition;
        public CMAtomLabelPosition AtomLabelPosition
        {
            get => _atomLabelPosition;
            set
            {
                if (_atomLabelPosition == value) return;
                _atomLabelPosition = value;
                OnPropertyChanged(nameof(AtomLabelPosition));
            }
        }

        // Auto Orientation
        private bool _atomLabelAutoPosition;
        public bool AtomLabelAutoPosition
        {
            get => _atomLabelAutoPosition;
            set
            {
                if (_atomLabelAutoPosition == value) return;
                _atomLabelAutoPosition = value;
                OnPropertyChanged(nameof(AtomLabelAutoPosition));
            }
        }

        // A list of the AtomLabelTypes
        private List<VMAtomLabelType> _atomLabelTypes;
        public List<VMAtomLabelType> AtomLabelTypes {
            get => _atomLabelTypes;
            private set
            {
                // List<T> compares by reference, so each new list from BuildAtomLabelTypes counts
                // as a change even with identical contents.
                if (Equals(AtomLabelTypes, value))
                    return;
                _atomLabelTypes = value;
                OnPropertyChanged(nameof(AtomLabelTypes));
            }
        }

        // Whether the atoms labels are enabled
        private bool _isEnabled;
        public bool IsEnabled {
            get => _isEnabled;
            set
            {
                if (_isEnabled == value)
                    return;
                _isEnabled = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        // Navigation Service
        private INavigationService NavigationService;

        // The show atom labels event
        private ShowAtomLabelsEvent ShowAtomLabelsEvent;

        // Constructor
        public VMLabels() : base("Labels")
        {
            ImagePath = "PlotLabels";
            PreferencesRegion = "Labels";
            // In the designer, NavigationService and ShowAtomLabelsEvent stay null.
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject())) {
                NavigationService = Prism.Ioc.ContainerLocator.Container.Resolve<INavigationService>();
                ShowAtomLabelsEvent = EventAggregator.GetEvent<ShowAtomLabelsEvent>();
            }

            // The PropertyChanged listener is not subscribed yet, so these defaults do not touch
            // Structure.
            FontFamily = "Segoe UI";
            FontSize = 14d;
            FontStyle = CMFontStyle.Default();
            // A non-null default matters because the write-back reads AtomLabelType.Value.
            AtomLabelType = CMAtomLabelType.kAtomLabelTypeSite;
            AtomLabelAutoPosition = true;
            AtomLabelPosition = CMAtomLabelPosition.kAtomLabelPositionTopLeft;
            FontCommand = new DelegateCommand(OnFontCommand);
        }

        // On active selection changed
        protected override void OnActiveSelectionEventHandler()
        {
            // Unsubscribe first so each load below does not copy half-loaded values into Structure
            // and replot once per property. Removing before adding also keeps repeated selection
            // changes from stacking duplicate handlers.
            PropertyChanged -= VMLabels_PropertyChanged;
            // Runs before AtomLabelType is assigned, so the list already matches the new
            // structure's IsMolecule when the type changes.
            BuildAtomLabelTypes();
            FontFamily = Structure.LabelFontName;
            FontSize = Structure.LabelFontSize;
            FontStyle = Structure.LabelFontStyle;
            AtomLabelType = Structure.AtomLabelType;
            AtomLabelPosition = Structure.AtomLabelPosition;
            AtomLabelAutoPosition = Structure.AtomLabelAutoPosition;
            // Matches IsEnabled to the structure's actual visibility, so a later toggle compares
            // against the real state.
            IsEnabled = Structure.AreAtomLabelsVisible();
            PropertyChanged += VMLabels_PropertyChanged;
        }

        // Property changed
        private void VMLabels_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // With no Structure, edits stay only in the view model.
            if (Structure != null) {
                if (e.PropertyName == this.GetMemberName(v => v.FontFamily) || 
                    e.PropertyName == this.GetMemberName(v => v.FontSize) ||
                    e.PropertyName == this.GetMemberName(v => v.FontStyle) ||
                    e.PropertyName == this.GetMemberName(v => v.AtomLabelType) ||
                    e.PropertyName == this.GetMemberName(v => v.AtomLabelPosition) ||
                    e.PropertyName == this.GetMemberName(v => v.AtomLabelAutoPosition)) {
                    // All six settings are copied, not just the one named in the event, so
                    // Structure receives the full set from this panel.
                    Structure.LabelFontName = FontFamily;
                    Structure.LabelFontSize = FontSize;
                    Structure.LabelFontStyle = FontStyle;
                    // AtomLabelType must be non-null here, because .Value throws
                    // InvalidOperationException on null.
                    Structure.AtomLabelType = AtomLabelType.Value;
                    Structure.AtomLabelPosition = AtomLabelPosition;
                    Structure.AtomLabelAutoPosition = AtomLabelAutoPosition;
                    ReplotAndUpdatePreview(null);
                }

                if (e.PropertyName == this.GetMemberName(v => v.IsEnabled)) {
                    // Visibility changes and the event is published only when the new value
                    // differs from Structure's. The replot below runs either way.
                    if (IsEnabled != Structure.AreAtomLabelsVisible()) {
                        Structure.ShowAtomLabels(IsEnabled);
                        ShowAtomLabelsEvent.Publish(null);
                    }
                    ReplotAndUpdatePreview(null);
                }
            }
        }

        // On the font command
        private void OnFontCommand()
        {
            // "returned" receives the dialog's output; "parameters" carries the current font in.
            var returned = new NavigationParameters();
            var parameters = new NavigationParameters();
            
            // Builds the typeface from the stored style's weight, style name and stretch, so the
            // dialog opens on the current choice.
            var font = new CMFont(FontFamily) {
                Size = FontSize,
                FamilyTypeface = FontUtils.GetTypeface(FontFamily, FontStyle.Weight, FontStyle.Style.ToString(), FontStyle.Stretch)
            };
            parameters.Add("Font", font);
            var result = NavigationService.ShowFonts(parameters, returned);
            // A null or false result leaves every setting unchanged.
            if (result.GetValueOrDefault() == true) {
                font = returned["Font"] as CMFont;
                // With the listener subscribed, each of these three assignments that changes a
                // value triggers its own write-back and replot; changing the family, the size and
                // the style means three replots.
                FontFamily = font.FamilyName;
                FontSize = font.Size;
                FontStyle = CMFontStyle.FromTypeface(font.Typeface);
            }
        }

        // Build the list of atom label types
        private void BuildAtomLabelTypes()
        {
            // Entries built with new VMAtomLabelType() have a null Type and Description and fall
            // between groups. The first block adds five entries, so the list ends with 11 entries
            // for a molecule and 12 otherwise.
            var labelTypes = new List<VMAtomLabelType>();
            labelTypes.Add(new VMAtomLabelType() {Type = CMAtomLabelType.kAtomLabelTypeSite, Description = "Atom Label"});
            labelTypes.Add(new VMAtomLabelType() {Type = CMAtomLabelType.kAtomLabelTypeElement, Description = "Chemical Element"});
            labelTypes.Add(new VMAtomLabelType() {Type = CMAtomLabelType.kAtomLabelTypeNumber, Description = "Atom Number"});
            labelTypes.Add(new VMAtomLabelType());
            labelTypes.Add(new VMAtomLabelType() {Type = CMAtomLabelType.kAtomLabelTypeHeight, Description = "Height [Å]"});
            // Both branches use the same kAtomLabelTypeFrac* values. Molecules get plain
            // coordinate descriptions and no fractional height; other structures get "Fractional"
            // wording plus kAtomLabelTypeHeightFraction.
            if (Structure.IsMolecule) {
                labelTypes.Add(new VMAtomLabelType());
                labelTypes.Add(new VMAtomLabelType() {Type = CMAtomLabelType.kAtomLabelTypeFracXCoordinate, Description = "X Coordinate"});
                labelTypes.Add(new VMAtomLabelType() {Type = CMAtomLabelType.kAtomLabelTypeFracYCoordinate, Description = "Y Coordinate"});
                labelTypes.Add(new VMAtomLabelType() {Type = CMAtomLabelType.kAtomLabelTypeFracZCoordinate, Description = "Z Coordinate"});
                labelTypes.Add(new VMAtomLabelType());
                labelTypes.Add(new VMAtomLabelType() {Type = CMAtomLabelType.kAtomLabelTypeFracCoordinates, Description = "Coordinates"});
            } else {
                labelTypes.Add(new VMAtomLabelType() {Type = CMAtomLabelType.kAtomLabelTypeHeightFraction, Description = "Height (Fractional)"});
                labelTypes.Add(new VMAtomLabelType());
                labelTypes.Add(new VMAtomLabelType() {Type = CMAtomLabelType.kAtomLabelTypeFracXCoordinate, Description = "Fractional X Coordinate"});
                labelTypes.Add(new VMAtomLabelType() {Type = CMAtomLabelType.kAtomLabelTypeFracYCoordinate, Description = "Fractional Y Coordinate"});
                labelTypes.Add(new VMAtomLabelType() {Type = CMAtomLabelType.kAtomLabelTypeFracZCoordinate, Description = "Fractional Z Coordinate"});
                labelTypes.Add(new VMAtomLabelType());
                labelTypes.Add(new VMAtomLabelType() {Type = CMAtomLabelType.kAtomLabelTypeFracCoordinates, Description = "Fractional Coordinates"});
            }
            // A fresh list is assigned each time, so the setter always raises AtomLabelTypes.
            AtomLabelTypes = labelTypes;
        }

    }

    /// <summary>
    /// A ViewModel representing an atom label type
    /// </summary>
    public class VMAtomLabelType
    {
        /// <summary>
        /// Nullable so the blank entries in the list can have no type.
        /// </summary>
        public CMAtomLabelType? Type { get; set; }
        public string Description { get; set; }
    }
}
