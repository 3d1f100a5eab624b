/*
 * Works out the length, label and size of a scale bar from a scale and the space it may use. Most
 * appearance settings live on a private CMScaleBar and are shown through wrapper properties, while
 * scale, limits, orientation and the computed length, label and size are kept in this class's own
 * fields. The setters for Scale, MaxWidth, GuideLength, Thickness, InsetAmount and FontSize each
 * call Update. Update clamps the guide length to the space available, picks the largest round
 * value from a fixed descending list whose length at the current scale fits under the guide, and
 * sets ScaleBarLength, ScaleText and Size from it. Wrapper properties read ScaleBar directly, so
 * commands that change or reload it end with UpdateProperties to make bindings re-read every
 * wrapper.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using AlreDor.Model;
using AlreDor.Services;
using CMUtils;
using VelriRia;
using Prism.Commands;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using PropertyNames = WinCM.PropertyNames;

namespace AlreDor.ViewModel
{
    public partial class VMScaleBar : BindableBase
    {
        /// <summary>
        /// Order matters here: ScaleBar is created only partway through, and every wrapper property
        /// reads it, so none of them may be touched before that assignment.
        /// </summary>
        public VMScaleBar() {

            // Validate in run-mode
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject())) {
                // The navigation service is resolved only at run time, so in the designer it stays
                // unset and the font dialog cannot be opened.
                NavigationService = ContainerLocator.Container.Resolve<INavigationService>();
            }

            // Commands
            FontCommand = new DelegateCommand(OnFontCommand);

            // Bounding rectangle
            Frame = new Rect(); // NB: Use our own rectangle, don't want Rect.Empty from the start

            // Properties
            IsVerticalOrientation = false;
            // This goes through the private setter, so the empty label is raised as a change like
            // any later value.
            ScaleText = String.Empty;
            // From here on, wrapper properties such as Font, Thickness and DockChoice read and
            // write this object.
            ScaleBar = new CMScaleBar();
            // _isVisible starts as false, so this assignment passes the equality check and raises
            // the change.
            IsVisible = true;

            // Commands
            ScaleBarCommand = new DelegateCommand(() => IsVisible = !IsVisible);
            // Both this and the next command re-raise every wrapper property and recompute through
            // Update; neither does anything else in this class.
            SaveAsDefaultsCommand = new DelegateCommand(() => {
                UpdateProperties();
                Update();
            });
            RevertToDefaultsCommand = new DelegateCommand(() => {
                UpdateProperties();
                Update();
            });
            // The factory load is handed the bar itself, and afterwards all wrapper properties are
            // re-raised because none of them keeps its own copy of the values.
            RevertToFactoryCommand = new DelegateCommand(() => {
                ScaleBar.LoadScalebarFactory(ScaleBar);
                UpdateProperties();
                Update();
            });
        }

        public string Title => "Scale Bar";

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (_isVisible == value) return;
                _isVisible = value;
                OnPropertyChanged(PropertyNames.IsVisible);
            }
        }

        /// <summary>
        /// Scale is the length of one label unit in view units; Update multiplies the chosen round
        /// value by it, so 3 with a chosen 50 gives a 150-long bar.
        /// </summary>
        public double Scale
        {
            get => _scale;
            set
            {
                // The exact comparison suppresses repeat notifications only for identical doubles;
                // any other change recomputes before the change is raised.
                if (_scale == value) return;
                _scale = value;
                OnScaleChanged();
                OnPropertyChanged(PropertyNames.Scale);
            }
        }

        /// <summary>
        /// DockChoice has no backing field and is read straight from ScaleBar; Inset is raised with
        /// it because Inset is derived from the dock choice.
        /// </summary>
        public CMDockChoice DockChoice
        {
            get
            {
                return ScaleBar.DockChoice;
            }
            set
            {
                if (DockChoice == value) return;
                ScaleBar.DockChoice = value;
                OnPropertyChanged(PropertyNames.Inset);
                OnPropertyChanged(PropertyNames.DockChoice);
            }
        }

        public bool IsVerticalOrientation
        {
            get => _isVerticalOrientation;
            set
            {
                if (_isVerticalOrientation == value) return;
                _isVerticalOrientation = value;
                OnPropertyChanged(PropertyNames.IsVerticalOrientation);
            }
        }

        /// <summary>
        /// The label is set only by Update, in the form "&lt;value&gt; Å".
        /// </summary>
        public string ScaleText
        {
            get => _scaleText;

            private set
            {
                if (String.Equals(_scaleText, value, StringComparison.Ordinal)) return;
                _scaleText = value;
                OnPropertyChanged(PropertyNames.ScaleText);
            }
        }

        /// <summary>
        /// MaxWidth limits the guide length in horizontal orientation, and a change recomputes at
        /// once.
        /// </summary>
        public double MaxWidth
        {
            get => _maxWidth;
            set
            {
                if (_maxWidth == value) return;
                _maxWidth = value;
                OnMaxWidthChanged();
                OnPropertyChanged(PropertyNames.MaxWidth);
            }
        }

        /// <summary>
        /// MaxHeight limits the guide length in vertical orientation; unlike MaxWidth, setting it
        /// raises only its own change, and the new value is used on the next Update.
        /// </summary>
        public double MaxHeight
        {
            get => _maxHeight;
            set
            {
                if (_maxHeight == value) return;
                _maxHeight = value;
                OnPropertyChanged(PropertyNames.MaxHeight);
            }
        }

        /// <summary>
        /// Unlike the other wrappers, this setter has no equality check and raises the change on
        /// every assignment.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return ScaleBar.IsSelected;
            }
            set
            {
                ScaleBar.IsSelected = value;
                OnPropertyChanged(PropertyNames.IsSelected);
            }
        }

        public CMColor Color
        {
            get
            {
                return ScaleBar.Color;
            }
            set
            {
                // Equals(object, object) is used so that a null on either side is compared without
                // a null dereference in this line.
                if (Equals(Color, value)) return;
                ScaleBar.Color = value;
                OnPropertyChanged(PropertyNames.Color);
            }
        }

        public bool UseOutline
        {
            get
            {
                return ScaleBar.UseOutline;
            }
            set
            {
                if (UseOutline == value) return;
                ScaleBar.UseOutline = value;
                OnPropertyChanged(PropertyNames.UseOutline);
            }
        }

        public bool UseShadow
        {
            get
            {
                return ScaleBar.UseShadow;
            }
            set
            {
                if (UseShadow == value) return;
                ScaleBar.UseShadow = value;
                OnPropertyChanged(PropertyNames.UseShadow);
            }
        }

        /// <summary>
        /// GuideLength is the longest the bar may be; Update clamps it and then picks the bar
        /// length to fall under it.
        /// </summary>
        public double GuideLength
        {
            get
            {
                return ScaleBar.GuideLength;
            }
            set
            {
                // Update itself assigns this property, so the setter re-enters Update, and the
                // nested call runs with the clamped value before the outer call goes on.
                if (GuideLength == value) return;
                ScaleBar.GuideLength = value;
                OnGuideLengthChanged();
                OnPropertyChanged(PropertyNames.GuideLength);
            }
        }

        /// <summary>
        /// The inset shrinks the space Update allows, and it also moves the bar, so both Inset and
        /// the layout are refreshed.
        /// </summary>
        public double InsetAmount
        {
            get
            {
                return ScaleBar.InsetAmount;
            }
            set
            {
                if (InsetAmount == value) return;
                ScaleBar.InsetAmount = value;
                OnPropertyChanged(PropertyNames.Inset);
                OnInsetAmountChanged();
                OnPropertyChanged(PropertyNames.InsetAmount);
            }
        }

        /// <summary>
        /// Thickness feeds BarThickness, which adds to the bar's bounding height or width, so it
        /// raises the derived value and recomputes.
        /// </summary>
        public double Thickness
        {
            get
            {
                return ScaleBar.Thickness;
            }
            set
            {
                if (Thickness == value) return;
                ScaleBar.Thickness = value;
                OnPropertyChanged(PropertyNames.BarThickness);
                OnThicknessChanged();
                OnPropertyChanged(PropertyNames.Thickness);
            }
        }

        /// <summary>
        /// Set on every Update run as chosen value times Scale, even when the run then ends early
        /// without changing the label.
        /// </summary>
        public double ScaleBarLength
        {
            get => _scaleBarLength;
            private set
            {
                if (_scaleBarLength == value) return;
                _scaleBarLength = value;
                OnPropertyChanged(PropertyNames.ScaleBarLength);
            }
        }

        /// <summary>
        /// Replacing the font raises the three properties derived from it, but it does not
        /// recompute the size; callers such as OnFontCommand call Update afterwards.
        /// </summary>
        public CMFont Font
        {
            get
            {
                return ScaleBar.Font;
            }
            set
            {
                if (Equals(Font, value)) return;
                ScaleBar.Font = value;
                OnPropertyChanged(PropertyNames.FontSize);
                OnPropertyChanged(PropertyNames.LabelFontDescription);
                OnPropertyChanged(PropertyNames.FontFamily);
                OnPropertyChanged(PropertyNames.Font);
            }
        }

        /// <summary>
        /// FontSize changes the shared Font object in place rather than replacing it, so only the
        /// derived description and the size are raised, and Update re-measures the label.
        /// </summary>
        public double FontSize
        {
            get
            {
                return Font.Size;
            }
            set
            {
                if (FontSize == value) return;
                Font.Size = value;
                Update();
                OnPropertyChanged(PropertyNames.LabelFontDescription);
                OnPropertyChanged(PropertyNames.FontSize);
            }
        }

        public string FontFamily
        {
            get
            {
                return Font.FamilyName;
            }
        }

        /// <summary>
        /// Formatted as "&lt;family&gt; - &lt;size&gt;", for example "Arial - 12".
        /// </summary>
        public string LabelFontDescription
        {
            get
            {
                return $"{Font.FamilyName} - {Font.Size}";
            }
        }

        public ICommand FontCommand
        {
            get => _fontCommand;
            private set
            {
                if (Equals(_fontCommand, value)) return;
                _fontCommand = value;
                OnPropertyChanged(PropertyNames.FontCommand);
            }
        }

        /// <summary>
        /// The drawn bar is 2 units thicker than Thickness, so a thickness of 4 takes up 6 in the
        /// bounding size.
        /// </summary>
        public double BarThickness => Thickness + 2d;

        /// <summary>
        /// Gives margins that push the bar inward from its docked edge: left and top insets are
        /// positive, and right and bottom ones are negative. A bottom-right dock with an inset of
        /// 10 gives (0, 0, -10, -10). Any choice not listed gets the same inset on every side.
        /// </summary>
        public Thickness Inset => DockChoice switch {
            CMDockChoice.kLegendDockChoiceTopLeft => new Thickness(InsetAmount, InsetAmount, 0, 0),
            CMDockChoice.kLegendDockChoiceTopCentre => new Thickness(0, InsetAmount, 0, 0),
            CMDockChoice.kLegendDockChoiceTopRight => new Thickness(0, InsetAmount, -InsetAmount, 0),

            CMDockChoice.kLegendDockChoiceMiddleLeft => new Thickness(InsetAmount, 0, 0, 0),
            CMDockChoice.kLegendDockChoiceMiddleRight => new Thickness(0, 0, -InsetAmount, 0),

            CMDockChoice.kLegendDockChoiceBottomLeft => new Thickness(InsetAmount, 0, 0, -InsetAmount),
            CMDockChoice.kLegendDockChoiceBottomCentre => new Thickness(0, 0, 0, -InsetAmount),
            CMDockChoice.kLegendDockChoiceBottomRight => new Thickness(0, 0, -InsetAmount, -InsetAmount),

            _ => new Thickness(InsetAmount)
        };

        public ICommand SaveAsDefaultsCommand
        {
            get => _saveAsDefaultsCommand;
            private set
            {
                if (Equals(_saveAsDefaultsCommand, value)) return;
                _saveAsDefaultsCommand = value;
                OnPropertyChanged(PropertyNames.SaveAsDefaultsCommand);
            }
        }

        public ICommand RevertToDefaultsCommand
        {
            get => _revertToDefaultsCommand;
            private set
            {
                if (Equals(_revertToDefaultsCommand, value)) return;
                _revertToDefaultsCommand = value;
                OnPropertyChanged(PropertyNames.RevertToDefaultsCommand);
            }
        }

        public ICommand RevertToFactoryCommand
        {
            get => _revertToFactorCommand;
            private set
            {
                if (Equals(_revertToFactorCommand, value)) return;
                _revertToFactorCommand = value;
                OnPropertyChanged(PropertyNames.RevertToFactoryCommand);
            }
        }

        public ICommand TopLeftCommand
        {
            get => _topLeftCommand;
            private set
            {
                if (Equals(_topLeftCommand, value)) return;
                _topLeftCommand = value;
                OnPropertyChanged(PropertyNames.TopLeftCommand);
            }
        }

        public ICommand TopRightCommand
        {
            get => _topRightCommand;
            private set
            {
                if (Equals(_topRightCommand, value)) return;
                _topRightCommand = value;
                OnPropertyChanged(PropertyNames.TopRightCommand);
            }
        }

        public ICommand BottomLeftCommand
        {
            get => _bottomLeftCommand;
            private set
            {
                if (Equals(_bottomLeftCommand, value)) return;
                _bottomLeftCommand = value;
                OnPropertyChanged(PropertyNames.BottomLeftCommand);
            }
        }

        public ICommand BottomRightCommand
        {
            get => _bottomRightCommand;
            private set
            {
                if (Equals(_bottomRightCommand, value)) return;
                _bottomRightCommand = value;
                OnPropertyChanged(PropertyNames.BottomRightCommand);
            }
        }

        public ICommand LeftCommand
        {
            get => _leftCommand;
            private set
            {
                if (Equals(_leftCommand, value)) return;
                _leftCommand = value;
                OnPropertyChanged(PropertyNames.LeftCommand);
            }
        }

        public ICommand RightCommand
        {
            get => _rightCommand;
            private set
            {
                if (Equals(_rightCommand, value)) return;
                _rightCommand = value;
                OnPropertyChanged(PropertyNames.RightCommand);
            }
        }

        public ICommand TopCommand
        {
            get => _topCommand;
            private set
            {
                if (Equals(_topCommand, value)) return;
                _topCommand = value;
                OnPropertyChanged(PropertyNames.TopCommand);
            }
        }

        public ICommand BottomCommand
        {
            get => _bottomCommand;
            private set
            {
                if (Equals(_bottomCommand, value)) return;
                _bottomCommand = value;
                OnPropertyChanged(PropertyNames.BottomCommand);
            }
        }

        public ICommand ScaleBarCommand
        {
            get => _scaleBarCommand;
            private set
            {
                if (Equals(_scaleBarCommand, value)) return;
                _scaleBarCommand = value;
                OnPropertyChanged(PropertyNames.ScaleBarCommand);
            }
        }

        /// <summary>
        /// These change handlers all recompute the layout; they are kept separate so each setter
        /// calls its own hook.
        /// </summary>
        private void OnGuideLengthChanged() {
            Update();
        }

        private void OnThicknessChanged() {
            Update();
        }

        private void OnMaxWidthChanged() {
            Update();
        }

        private void OnInsetAmountChanged() {
            Update();
        }

        private void OnScaleChanged() {
            Update();
        }

        /// <summary>
        /// One parameter set carries the current font into the dialog, and the other receives the
        /// result under the same "Font" key.
        /// </summary>
        void OnFontCommand() {

            var parameters = new NavigationParameters();
            var navigationParams = new NavigationParameters();
            navigationParams.Add("Font", Font);
            // The result is compared with true, so a null or false outcome leaves the font
            // unchanged.
            var result = NavigationService.ShowFonts(navigationParams, parameters);
            if (result == true) {
                Font = parameters["Font"] as CMFont;
                // The Font setter does not recompute, so the label is measured again here with the
                // new font.
                Update();
            }
        }

        /// <summary>
        /// Raises by property name every wrapper and derived property that reads ScaleBar or Font,
        /// so bindings refresh after ScaleBar changes outside the setters. Inset and BarThickness
        /// are included because they are computed from those wrappers.
        /// </summary>
        private void UpdateProperties() {
            RaisePropertyChanged(nameof(Font));
            RaisePropertyChanged(nameof(DockChoice));
            RaisePropertyChanged(nameof(InsetAmount));
            RaisePropertyChanged(nameof(UseOutline));
            RaisePropertyChanged(nameof(Thickness));
            RaisePropertyChanged(nameof(BarThickness));
            // Colours live on ScaleBar and are raised through their wrapper properties.
            RaisePropertyChanged(nameof(ScaleBar)); // Colors
            RaisePropertyChanged(nameof(Color));
            RaisePropertyChanged(nameof(UseShadow));
            RaisePropertyChanged(nameof(GuideLength));
            RaisePropertyChanged(nameof(FontSize));
            RaisePropertyChanged(nameof(LabelFontDescription));
            RaisePropertyChanged(nameof(FontFamily));
            // Inset is raised last, after DockChoice and InsetAmount, which it is computed from.
            RaisePropertyChanged(nameof(Inset));
        }

        /// <summary>
        /// This is the bounding size of the bar and its label, set only by Update in
        /// device-independent pixels.
        /// </summary>
        public Size Size
        {
            get => _size;
            set
            {
                if (Equals(_size, value)) return;
                _size = value;
                OnPropertyChanged(PropertyNames.Size);
            }
        }

        /// <summary>
        /// Reads the orientation, limits, scale and font and writes GuideLength, ScaleBarLength,
        /// ScaleText, Frame.Size and Size.
        /// </summary>
        public void Update() {

            // Start: Current scale bar spacing
            var l = (IsVerticalOrientation ? MaxHeight : MaxWidth) - (InsetAmount + 20d);
            // The space left is the limit in the bar's direction minus the inset and a further 20.
            // For example, MaxWidth 400 with an inset of 10 leaves 370, and a longer guide is cut
            // to that value, while one under SCScaleBarMinLength (50) is raised to 50.
            if (GuideLength > l)
                GuideLength = l; // Continual progress to max spacing
            else if (GuideLength < SCScaleBarMinLength)
                GuideLength = SCScaleBarMinLength; // Continual progress to min spacing

            // Search: Round value to friendly number that's under the current spacing
            var b = Scale;
            var su = "Å";

            var units = 1d;

            // These are candidate label values in descending order; the named constants add 100,
            // 50, 25, 10 and 0.25, giving 1000, 500, 400, 300, 250, 200, 100, 50, 25, 20, 10, 5,
            // 4, 3, 2.5, 2, 1, 0.5, 0.25, 0.2 and 0.1.
            var units_array = new[] {
                1000d,
                500d,
                400d,
                300d,
                250d,
                200d,
                SCScaleBarMaxThickness,
                SCScaleBarMinLength,
                SCScaleBarSnapToDockDistance,
                20d,
                SCScaleBarInnerInsetAmount,
                5d,
                4d,
                3d,
                2.5,
                2d,
                1d,
                0.5,
                SCScaleBarMinThickness,
                0.2,
                0.1
            };

            // The first candidate whose length is under the guide wins. With Scale 3 and a guide
            // of 200, 100 gives 300 and fails, while 50 gives 150 and is taken. If none fits,
            // units is left at the last one, 0.1.
            foreach (var t in units_array) {
                units = t;
                if (units * b < GuideLength) {
                    break;
                }
            }

            // Result
            ScaleBarLength = units * b;
            // This is reached only when even 0.1 is too long, and then the earlier label and size
            // are kept.
            if (ScaleBarLength > GuideLength)
                return;
            // The format always shows at least one decimal place and up to five, so 50 shows as
            // "50.0 Å" and 0.25 as "0.25 Å".
            ScaleText = $"{units:0.0####} {su}";

            // Bounding rect (in device independent pixels)
            var s = Font.MeasureString(ScaleText);
            var s2 = new Size();

            // In vertical orientation the label sits beside the bar, so the label width is added
            // across and the bar length runs down, each with 10 of padding at both ends.
            if (IsVerticalOrientation) {
                s2.Width = SCScaleBarInnerInsetAmount + BarThickness + SCScaleBarTextOffset + s.Width + SCScaleBarInnerInsetAmount;
                s2.Height = SCScaleBarInnerInsetAmount + units * b + SCScaleBarInnerInsetAmount;
            } else {
                s2.Width = SCScaleBarInnerInsetAmount + units * b + SCScaleBarInnerInsetAmount;
                // Horizontal example: Thickness 4 (bar 6) and a label 16 high give a height of 10
                // + 6 + 8 + 16 + 10 = 50.
                s2.Height = SCScaleBarInnerInsetAmount + BarThickness + SCScaleBarTextOffset + s.Height + SCScaleBarInnerInsetAmount;
            }

            // Set values
            Frame.Size = s2;
            // Frame.Size is set before this, and WPF's Rect rejects a size set on Rect.Empty,
            // which is why the constructor starts from a zero Rect.
            Size = s2;
        }

        /// <summary>
        /// This holds the stored appearance settings that the wrapper properties read and write,
        /// and is the object reloaded by the factory command.
        /// </summary>
        private CMScaleBar ScaleBar;

        private INavigationService NavigationService;
        private bool _isVisible;
        private double _scale;
        private bool _isVerticalOrientation;
        private string _scaleText;
        private double _maxWidth;
        private double _maxHeight;
        private double _scaleBarLength;
        private ICommand _fontCommand;
        private ICommand _saveAsDefaultsCommand;
        private ICommand _revertToDefaultsCommand;
        private ICommand _revertToFactorCommand;
        private ICommand _topLeftCommand;
        private ICommand _topRightCommand;
        private ICommand _bottomLeftCommand;
        private ICommand _bottomRightCommand;
        private ICommand _leftCommand;
        private ICommand _rightCommand;
        private ICommand _topCommand;
        private ICommand _bottomCommand;
        private ICommand _scaleBarCommand;
        private Size _size;
        /// <summary>
        /// Only its size is kept, and it is written in step with Size at the end of each full
        /// Update.
        /// </summary>
        private Rect Frame;
        /// <summary>
        /// Apart from their names, the 25, 10, 100, 50 and 0.25 constants also serve as candidates
        /// in Update's list of label values.
        /// </summary>
        private const double SCScaleBarSnapToDockDistance = 25;
        private const double SCScaleBarTextOffset = 8;
        private const double  SCScaleBarMinLength = 50;
        private const double SCScaleBarInnerInsetAmount = 10;
        private const double SCScaleBarMinThickness = 0.25;
        private const double SCScaleBarMaxThickness = 100;
        private const double SCScaleBarDashLength = 3;
    }
}
