/*
 * Builds and maintains the rows of an on-screen legend for the current structure, along with the
 * display options bound to its context menu: dock position, frame, background, font and
 * orientation. Selection and legend events set Structure and call Rebuild. Rebuild takes one of
 * three paths: a summary of distinct bond looks for stick and wire-frame models, one row per
 * element for very large structures, or grouped atom rows for everything else. Each path ends by
 * assigning Rows, and that setter also raises IsVisible. Changes to MaxHeight, MaxWidth or
 * IsVerticalOrientation call FitLegend, which shares the OverflowLegend and MaxLabelWidth state
 * with Rebuild and trims rows behind a "....." marker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MelteVan;
using AutoMapper;
using AlreDor.CMGraphics;
using AlreDor.Model;
using AlreDor.Services;
using AlreDor.Utils;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using CMUtils;
using VelriRia;
using Brushes = System.Windows.Media.Brushes;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;

namespace AlreDor.ViewModel
{
    // Note that this object manages all its own preview drawing. See RebuildUsingElements.

    public class VMLegend : BindableBase
    {
        public string Title { get { return "Legend"; } }

        /// <summary>
        /// Current legend rows. Rebuild leaves this null when it finds no visible atoms, and
        /// IsVisible treats null as hidden.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private List<VMLegendRow> _rows;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private CMColor _backColor;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private CMColor _foreColor;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _showFrame;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _fillBackground;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _showLegend;
        /// <summary>
        /// Where the legend is docked over the view. The constructor starts it at top right, and
        /// each of the eight position commands sets one fixed value.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private CMDockChoice _dockChoice;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _saveAsDefaultsCommand;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _revertToDefaultsCommand;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _revertToFactoryCommand;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _atomInspectorCommand;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _legendCommand;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _topLeftCommand;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _topRightCommand;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _bottomLeftCommand;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _bottomRightCommand;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _leftCommand;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _rightCommand;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _topCommand;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _bottomCommand;
        /// <summary>
        /// Turned off by the copy constructor, so copies show no context menu.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _showContextMenu;
        /// <summary>
        /// Selects the overflow budget: vertical layouts count rows against MaxHeight, horizontal
        /// ones count rows against MaxWidth.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _isVerticalOrientation;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _frameCommand;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _fillBackgroundCommand;
        /// <summary>
        /// NaN means no limit. Init sets both limits to NaN, and the overflow checks in Rebuild and
        /// FitLegend skip a NaN limit.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private double _maxHeight;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private double _maxWidth;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _fontCommand;
        
        /// <summary>
        /// Resolved from the Prism container in Init, and left null when running in the designer.
        /// </summary>
        private IEventAggregator EventAggregator;
        private INavigationService NavigationService;

        /// <summary>
        /// Last structure received from an event or SetStructure. FitLegend rebuilds from it when
        /// earlier rows were cut.
        /// </summary>
        protected VMStructure Structure;

        /// <summary>
        /// Sets up the interactive legend: subscriptions, default options and every command. Init
        /// must run first so that EventAggregator and the NaN size limits exist before any setter
        /// reaches FitLegend.
        /// </summary>
        public VMLegend()
        {
            Init();

            // Uses Prism's default subscription, so the handler runs on the publisher's thread and
            // is held by a weak reference, unlike the two subscriptions in Init.
            EventAggregator.GetEvent<ActiveSelectionEvent>().Subscribe(s => { Structure = s; Rebuild(Structure); });

            // Starts as an empty list rather than null, so IsVisible is false and FitLegend does
            // not return early.
            Rows = new List<VMLegendRow>();
            DockChoice = CMDockChoice.kLegendDockChoiceTopRight;
            ShowFrame = FillBackground = false;
            ShowLegend = true;

            // The starting foreground is (1,1,1,1). Its red part is above 0.5, so ApplyHiliteColor
            // sets BackColor to (0,0,0,0.75).
            ApplyHiliteColor(new CMColor(1, 1, 1, 1));

            // Publishes an empty descriptor set for the current structure. It reads
            // Structure.Structure, so Structure must be set before this command runs.
            AtomInspectorCommand = new DelegateCommand(() => EventAggregator.GetEvent<AtomHighlightEvent>().Publish(new AtomHighlightEventArgs(Structure.Structure, Enumerable.Empty<CMAtomDescriptor>())));
            LegendCommand = new DelegateCommand(() => ShowLegend = !ShowLegend);
            TopLeftCommand = new DelegateCommand(() => DockChoice = CMDockChoice.kLegendDockChoiceTopLeft);
            TopRightCommand = new DelegateCommand(() => DockChoice = CMDockChoice.kLegendDockChoiceTopRight);
            BottomLeftCommand = new DelegateCommand(() => DockChoice = CMDockChoice.kLegendDockChoiceBottomLeft);
            BottomRightCommand = new DelegateCommand(() => DockChoice = CMDockChoice.kLegendDockChoiceBottomRight);
            LeftCommand = new DelegateCommand(() => DockChoice = CMDockChoice.kLegendDockChoiceMiddleLeft);
            RightCommand = new DelegateCommand(() => DockChoice = CMDockChoice.kLegendDockChoiceMiddleRight);
            TopCommand = new DelegateCommand(() => DockChoice = CMDockChoice.kLegendDockChoiceTopCentre);
            BottomCommand = new DelegateCommand(() => DockChoice = CMDockChoice.kLegendDockChoiceBottomCentre);
            FrameCommand = new DelegateCommand(() => ShowFrame = !ShowFrame);
            FillBackgroundCommand = new DelegateCommand(() => FillBackground = !FillBackground);
            ShowContextMenu = true;
            // This setter calls FitLegend through OnIsVerticalOrientationChanged. Rows is still
            // the empty list at this point, so the call only reassigns an empty list.
            IsVerticalOrientation = true;
            // Font, FontSize and IsSelected all read Legend. None of the setters above touch it,
            // so it can be created last.
            Legend = new CMLegend();
            
            #region Context Menu
            // Each of these three commands calls UpdateProperties so bindings reread the font,
            // frame, background and dock settings.
            SaveAsDefaultsCommand = new DelegateCommand(() =>
            {
              UpdateProperties();
            });
            RevertToDefaultsCommand = new DelegateCommand(() =>
            {
               UpdateProperties();
            });
            RevertToFactoryCommand = new DelegateCommand(() =>
            {
              UpdateProperties();
            });
            #endregion
            
            FontCommand = new DelegateCommand(OnFontCommand);
        }

        /// <summary>
        /// Shared by both constructors. Outside the designer it resolves services from the Prism
        /// container and subscribes to legend and highlight-colour events; in the designer it skips
        /// all of that. In both cases it sets the two size limits to NaN, meaning no limit.
        /// </summary>
        private void Init()
        {
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                EventAggregator = ContainerLocator.Container.Resolve<IEventAggregator>();
                NavigationService = ContainerLocator.Container.Resolve<INavigationService>();

                // A LegendEvent with a null payload keeps the current Structure and just rebuilds,
                // so publishing null acts as a refresh. The handler runs on a background thread,
                // and keepSubscriberReferenceAlive is true, so the aggregator holds a strong
                // reference to this view model.
                EventAggregator.GetEvent<LegendEvent>().Subscribe(o =>
                {
                    if (o != null) Structure = o;
                    Rebuild(Structure);
                }, ThreadOption.BackgroundThread, true);

                // Also runs on a background thread. ApplyHiliteColor ignores null colours and
                // colours equal to the current one.
                EventAggregator.GetEvent<HiliteColorEvent>().Subscribe(o =>
                {
                    ApplyHiliteColor(o);
                }, ThreadOption.BackgroundThread, true);
            }

            MaxHeight = double.NaN;
            MaxWidth = double.NaN;
        }

        /// <summary>
        /// Makes a display copy of another legend. Rows becomes a new list holding the same row
        /// objects, colours are taken through Clone(), the legend is forced visible and the context
        /// menu is turned off. No commands are created here, and Font comes from the fresh CMLegend
        /// rather than from the source.
        /// </summary>
        public VMLegend(VMLegend legend)
        {
            Init();

            Legend = new CMLegend();
            Rows = legend.Rows?.ToList();
            ShowFrame = legend.ShowFrame;
            FillBackground = legend.FillBackground;
            DockChoice = legend.DockChoice;
            ForeColor = legend.ForeColor.Clone();
            BackColor = legend.BackColor.Clone(); 
            ShowLegend = true;
            ShowContextMenu = false;
            // Set last. If the value changes, FitLegend runs against the copied rows with both
            // size limits NaN, which leaves the row count unchanged.
            IsVerticalOrientation = legend.IsVerticalOrientation;
        }

        /// <summary>
        /// Lets a caller set the structure directly instead of through an event; the effect is the
        /// same as an ActiveSelectionEvent.
        /// </summary>
        public void SetStructure(VMStructure structure)
        {
            Structure = structure;
            Rebuild(Structure);
        }

        /// <summary>
        /// Opens the font dialog through NavigationService, passing the current Font under the key
        /// "Font". Only a result equal to true replaces Font; any other result leaves it as it is.
        /// </summary>
        private void OnFontCommand()
        {
            var result = new NavigationParameters();
            var parameters = new NavigationParameters();
            parameters.Add("Font", Font);

            if (NavigationService.ShowFonts(parameters, result) == true)
            {
                Font = result["Font"] as CMFont;
            }
        }

        /// <summary>
        /// Re-raises notifications so bound controls reread these four settings. It does not change
        /// any value.
        /// </summary>
        private void UpdateProperties()
        {
            RaisePropertyChanged(nameof(Font));
            RaisePropertyChanged(nameof(ShowFrame));
            RaisePropertyChanged(nameof(FillBackground));
            RaisePropertyChanged(nameof(DockChoice));
        }

        /// <summary>
        /// Raises PropertyChanged for the property the lambda reads, for example p => p.Rows.
        /// </summary>
        private void OnPropertyChanged(System.Linq.Expressions.Expression<Func<VMLegend, object>> property)
        {
            RaisePropertyChanged(StaticReflection.GetMemberName(property));
        }

        public List<VMLegendRow> Rows
        {
            get { return _rows; }
            private set
            {
                // This is a reference comparison, so assigning a new list always notifies, even if
                // the contents are the same. IsVisible is raised too because it depends on Rows.
                if (Equals(Rows, value))
                    return;
                _rows = value;
                OnPropertyChanged(p => p.IsVisible);
                OnPropertyChanged(p => p.Rows);
            }
        }

        /// <summary>
        /// Set only by ApplyHiliteColor, to contrast with ForeColor.
        /// </summary>
        public CMColor BackColor
        {
            get { return _backColor; }
            private set
            {
                if (Equals(_backColor, value))
                    return;
                _backColor = value;
                OnPropertyChanged(p => p.BackColor);
            }
        }

        public CMColor ForeColor
        {
            get { return _foreColor; }
            private set
            {
                if (Equals(_foreColor, value))
                    return;
                _foreColor = value;
                OnPropertyChanged(p => p.ForeColor);
            }
        }

        public bool ShowFrame
        {
            get { return _showFrame; }
            set
            {
                if (_showFrame == value)
                    return;
                _showFrame = value;
                OnPropertyChanged(p => p.ShowFrame);
            }
        }

        public bool FillBackground
        {
            get { return _fillBackground; }
            set
            {
                if (_fillBackground == value)
                    return;
                _fillBackground = value;
                OnPropertyChanged(p => p.FillBackground);
            }
        }

        public bool ShowLegend
        {
            get { return _showLegend; }
            set
            {
                if (_showLegend == value)
                    return;
                _showLegend = value;
                // IsVisible depends on this flag, so it is raised as well.
                OnPropertyChanged(p => p.IsVisible);
                OnPropertyChanged(p => p.ShowLegend);
            }
        }

        public bool IsSelected
        {
            get { return Legend.IsSelected; }
            set
            {
                // The state lives on Legend, and the setter notifies even when the value is
                // unchanged.
                Legend.IsSelected = value;

                OnPropertyChanged(p => p.IsSelected);
            }
        }

        public bool IsVisible
        {
            // Hidden when the user turned the legend off or when there is nothing to show; a null
            // Rows and an empty list both count as nothing.
            get { return ShowLegend && Rows != null && Rows.Count > 0; }
        }

        public CMDockChoice DockChoice
        {
            get { return _dockChoice; }
            set
            {
                if (_dockChoice == value)
                    return;
                _dockChoice = value;
                OnPropertyChanged(p => p.DockChoice);
            }
        }

        #region Context Menu Commands

        public ICommand SaveAsDefaultsCommand
        {
            get { return _saveAsDefaultsCommand; }
            private set
            {
                if (Equals(_saveAsDefaultsCommand, value))
                    return;
                _saveAsDefaultsCommand = value;
                OnPropertyChanged(p => p.SaveAsDefaultsCommand);
            }
        }

        public ICommand RevertToDefaultsCommand
        {
            get { return _revertToDefaultsCommand; }
            private set
            {
                if (Equals(_revertToDefaultsCommand, value))
                    return;
                _revertToDefaultsCommand = value;
                OnPropertyChanged(p => p.RevertToDefaultsCommand);
            }
        }

        public ICommand RevertToFactoryCommand
        {
            get { return _revertToFactoryCommand; }
            private set
            {
                if (Equals(_revertToFactoryCommand, value))
                    return;
                _revertToFactoryCommand = value;
                OnPropertyChanged(p => p.RevertToFactoryCommand);
            }
        }

        public ICommand AtomInspectorCommand
        {
            get { return _atomInspectorCommand; }
            private set
            {
                if (Equals(_atomInspectorCommand, value))
                    return;
                _atomInspectorCommand = value;
                OnPropertyChanged(p => p.AtomInspectorCommand);
            }
        }

        public ICommand LegendCommand
        {
            get { return _legendCommand; }
            private set
            {
                if (Equals(_legendCommand, value))
                    return;
                _legendCommand = value;
                OnPropertyChanged(p => p.LegendCommand);
            }
        }

        public ICommand TopLeftCommand
        {
            get { return _topLeftCommand; }
            private set
            {
                if (Equals(_topLeftCommand, value))
                    return;
                _topLeftCommand = value;
                OnPropertyChanged(p => p.TopLeftCommand);
            }
        }

        public ICommand TopRightCommand
        {
            get { return _topRightCommand; }
            private set
            {
                if (Equals(_topRightCommand, value))
                    return;
                _topRightCommand = value;
                OnPropertyChanged(p => p.TopRightCommand);
            }
        }

        public ICommand BottomLeftCommand
        {
            get { return _bottomLeftCommand; }
            private set
            {
                if (Equals(_bottomLeftCommand, value))
                    return;
                _bottomLeftCommand = value;
                OnPropertyChanged(p => p.BottomLeftCommand);
            }
        }

        public ICommand BottomRightCommand
        {
            get { return _bottomRightCommand; }
            private set
            {
                if (Equals(_bottomRightCommand, value))
                    return;
                _bottomRightCommand = value;
                OnPropertyChanged(p => p.BottomRightCommand);
            }
        }

        public ICommand LeftCommand
        {
            get { return _leftCommand; }
            private set
            {
                if (Equals(_leftCommand, value))
                    return;
                _leftCommand = value;
                OnPropertyChanged(p => p.LeftCommand);
            }
        }

        public ICommand RightCommand
        {
            get { return _rightCommand; }
            private set
            {
                if (Equals(_rightCommand, value))
                    return;
                _rightCommand = value;
                OnPropertyChanged(p => p.RightCommand);
            }
        }

        public ICommand TopCommand
        {
            get { return _topCommand; }
            private set
            {
                if (Equals(_topCommand, value))
                    return;
                _topCommand = value;
                OnPropertyChanged(p => p.TopCommand);
            }
        }

        public ICommand BottomCommand
        {
            get { return _bottomCommand; }
            private set
            {
                if (Equals(_bottomCommand, value))
                    return;
                _bottomCommand = value;
                OnPropertyChanged(p => p.BottomCommand);
            }
        }

        public bool ShowContextMenu
        { 
            get { return _showContextMenu; }
            private set
            {
                if (_showContextMenu == value)
                    return;
                _showContextMenu = value;
                OnPropertyChanged(p => p.ShowContextMenu);
            }
        }

        public bool IsVerticalOrientation { 
            get { return _isVerticalOrientation; }
            set
            {
                if (_isVerticalOrientation == value)
                    return;
                _isVerticalOrientation = value;
                // FitLegend runs before the notification, so Rows is already refitted to the new
                // orientation when bound views see the change.
                OnIsVerticalOrientationChanged();
                OnPropertyChanged(p => p.IsVerticalOrientation);
            }
        }

        public ICommand FrameCommand
        {
            get { return _frameCommand; }
            private set
            {
                if (Equals(_frameCommand, value))
                    return;
                _frameCommand = value;
                OnPropertyChanged(p => p.FrameCommand);
            }
        }

        public ICommand FillBackgroundCommand
        {
            get { return _fillBackgroundCommand; }
            private set
            {
                if (Equals(_fillBackgroundCommand, value))
                    return;
                _fillBackgroundCommand = value;
                OnPropertyChanged(p => p.FillBackgroundCommand);
            }
        }

        public double MaxHeight
        {
            get { return _maxHeight; }
            set
            {
                // This uses ==, and NaN never equals NaN. Assigning NaN while the value is already
                // NaN therefore still calls OnMaxHeightChanged and refits.
                if (_maxHeight == value)
                    return;
                _maxHeight = value;
                OnMaxHeightChanged();
                OnPropertyChanged(p => p.MaxHeight);
            }
        }

        public double MaxWidth
        {
            get { return _maxWidth; }
            set
            {
                // Same NaN behaviour as MaxHeight: reassigning NaN still refits.
                if (_maxWidth == value)
                    return;
                _maxWidth = value;
                OnMaxWidthChanged();
                OnPropertyChanged(p => p.MaxWidth);
            }
        }
               
        public CMFont Font 
        { 
            get { return Legend.Font; }
            set
            {
                // Font is stored on Legend, not in a field of this class. The dependent display
                // properties are raised before Font itself.
                if (Equals(Font, value))
                    return;
                Legend.Font = value;
                OnPropertyChanged(p => p.FontSize);
                OnPropertyChanged(p => p.LabelFontDescription);
                OnPropertyChanged(p => p.FontFamily);
                OnPropertyChanged(p => p.Font);
            }
        }


       /// <summary>
       /// Changes the size in place on the current CMFont object, so Legend.Font sees the change
       /// without a new assignment. Font must be non-null for both the getter and the setter.
       /// </summary>
       public double FontSize       // property
        {
            get { return Font.Size; }
                     
            set
            {
                if (FontSize == value)
                    return;
                
                Font.Size = value;
                OnPropertyChanged(p => p.LabelFontDescription);
                OnPropertyChanged(p => p.FontSize);
            }
        }
        
        public string FontFamily { get { return Font.FamilyName; } }

        /// <summary>
        /// For example, family "Serif" at size 12 gives "Serif - 12". The size is formatted with
        /// the current culture's number format.
        /// </summary>
        public string LabelFontDescription { get { return $"{Font.FamilyName} - {Font.Size}"; } }

        public ICommand FontCommand
        {
            get { return _fontCommand; }
            private set
            {
                if (Equals(_fontCommand, value))
                    return;
                _fontCommand = value;
                OnPropertyChanged(p => p.FontCommand);
            }
        }
        
        #endregion
        
        /// <summary>
        /// Label of the marker row that stands in for rows cut off for lack of space. The marker
        /// row is given only this label.
        /// </summary>
        const string kOverflowRow = ".....";

        /// <summary>
        /// True once rows were cut and the marker added. FitLegend then rebuilds from Structure
        /// instead of trimming again, because trimmed rows cannot be restored from Rows. The
        /// atom-row path of Rebuild resets it.
        /// </summary>
        private bool OverflowLegend = false;
        /// <summary>
        /// Widest label measured during the last atom-row rebuild. The horizontal layout budgets 42
        /// plus this width for each row.
        /// </summary>
        private double MaxLabelWidth = 0.0;
        
        // The Legend class is a highly optimized class for handling the drawing of presentation-quality legends that may contain thousands of fragments without slowdown.
        // There's a little extra code in VMLegend to handle this. We need to manually generate the preview
        // image, so we can't have a data template tied to a list. Hence this rather odd arrangement.
        private CMLegend Legend; 
        /// <summary>
        /// Shared singleton that renders the bond preview images.
        /// </summary>
        private CMPreviewGraphicsEngine PreviewGraphicsEngine { get { return CMPreviewGraphicsEngine.Instance; } }

        /// <summary>
        /// Builds one row per distinct bond look for stick and wire-frame models. Bonds whose atoms
        /// are hidden are skipped. A bond that ShouldHaveSamePreviewAsBond matches to an earlier
        /// kept bond only raises that bond's count. The least frequent looks are then dropped until
        /// 16 remain. A null or empty bond list returns at once and leaves Rows as it was.
        /// </summary>
        void RebuildForBondsInStructure(CMStructure curStructure)
        {
            // Create a list of unique bond styles in the structure (no duplicates of bonds that look the same).

            if (curStructure.Bonds == null || curStructure.Bonds.Count == 0)
                return;

            // Locate unique bonds.
            var uniqueBonds = new List<CMBond>(); // Nonoverlapping bonds.
            // Keyed by the first bond seen with a given look. Later look-alikes add to that entry
            // and never get a key of their own.
            var frequencies = new Dictionary<CMBond, int>(); // Frequencies of bond types.

            foreach (var bond in curStructure.Bonds)
            {
                if (bond.HasVisibleAtoms == false)
                {
                    continue;
                }

                var foundBond = false;

                // Linear scan over the kept looks, so the cost grows with bonds times distinct
                // looks. The first matching look wins.
                foreach (var uniqueBond in uniqueBonds)
                {
                    if (uniqueBond.ShouldHaveSamePreviewAsBond(bond))
                    {
                        // Increment frequency for the unique bond we found.
                        var n = 0;

                        // Every kept bond is entered with count 1 when it is added below, so this
                        // lookup is expected to succeed. If it fails, the error is logged and the
                        // bond is then added as a new look.
                        if (frequencies.TryGetValue(uniqueBond, out n))
                        {
                            var p = 1 + n;
                            frequencies[uniqueBond] = p;
                            foundBond = true;
                        }
                        else
                        {
                            WindowLogger.Instance.Error("There was an error building the legend for bonds.");
                            // This shouldn't happen - but if it does, just log the error.
                        }

                        break; // Done with matching.
                    }
                }

                if (!foundBond)
                {
                    // Add unique bond, since not a duplicate of a previously added bond.
                    frequencies[bond] = 1;
                    uniqueBonds.Add(bond);
                }
            }

            // Heuristic: Remove the least probable bonds until we've got 16 bonds left in the unique bonds array.
            while (uniqueBonds.Count > 16)
            {
                // Each pass drops the one bond with the lowest count, and the strict less-than
                // sends ties to the earliest kept bond. For example, with 18 distinct looks of
                // which two were seen once, two passes remove both of those and keep the rest in
                // order.
                var lowFrequency = int.MaxValue;
                CMBond lowSortedBond = null;

                foreach (var uniqueBond in uniqueBonds)
                {
                    var frequency = frequencies[uniqueBond];
                    if (frequency < lowFrequency)
                    {
                        lowFrequency = frequency;
                        lowSortedBond = uniqueBond;
                    }
                }

                if (lowSortedBond != null)
                {
                    uniqueBonds.Remove(lowSortedBond);
                }
            }

            var rows = new List<VMLegendRow>(uniqueBonds.Count);

            foreach (var uniqueBond in uniqueBonds)
            {
                var row = new VMLegendRow();
                // Labels the row by the two end elements in bond order, for example "C - O". The
                // invariant culture keeps the format independent of locale.
                row.Label = string.Format(CultureInfo.InvariantCulture, "{0} - {1}", uniqueBond.Atom1.PrincipalElementSymbol(), uniqueBond.Atom2.PrincipalElementSymbol());

                CMColor color1 = null;
                CMColor color2 = null;

                // Styles for which UseAtomColorsForStyle is true take their colours from the two
                // atoms; all other styles use the bond's own two colours.
                if (CMBond.UseAtomColorsForStyle(uniqueBond.Style))
                {
                    color1 = uniqueBond.Atom1.Color;
                    color2 = uniqueBond.Atom2.Color;
                }
                else
                {
                    color1 = uniqueBond.Color1;
                    color2 = uniqueBond.Color2;
                }

                Bitmap previewImage = null;

                // Blank bonds get no preview image, and their row shows only the label.
                if (uniqueBond.Style != CMBondStyle.kBondStyleBlank)
                {
                    // The image is rendered on the UI thread at background priority. Invoke blocks
                    // until rendering finishes, so previewImage is set before the next line, even
                    // when Rebuild runs on the background thread used by the event subscriptions.
                    var x = Application.Current.Dispatcher.Invoke(
                        DispatcherPriority.Background,
                        new Action(() =>
                        {
                            previewImage = PreviewGraphicsEngine.ImageForBond(uniqueBond.Style,
                                color1,
                                color2, 
                                curStructure.BondReflectivity,
                                CMGraphicsEngine.kBondPreviewSize);
                        }));
                    row.Preview = previewImage;
                }

                rows.Add(row);
            }

            // Replaces Rows in one assignment so bindings see the complete list.
            Rows = rows;
        }

        /// <summary>
        /// Fast path for very large structures: one row per symbol from ArrayOfElementSymbols, in
        /// that order. Each row is styled from the first VMAtom whose Label equals the symbol
        /// exactly, case included, and symbols with no such atom get no row. No overflow check is
        /// made here, so OverflowLegend and MaxLabelWidth keep their earlier values.
        /// </summary>
        public void RebuildUsingElements(CMStructure curStructure, List <VMAtom> atomRows)
        {
            var arrayOfSymbolNames = curStructure.ArrayOfElementSymbols();
            var rows = new List <VMLegendRow> ();

            foreach (var symbol in arrayOfSymbolNames) {
                VMAtom symbolInAtomRows = null;

                foreach (var atomRow in atomRows) {
                    if (atomRow.Label.Equals (symbol)) {
                        symbolInAtomRows = atomRow;
                        break;
                    }
                }

                if (symbolInAtomRows == null) {
                    continue;
                }

                var legendRow = new VMLegendRow ();
                legendRow.Label = symbol;
                legendRow.SphereStyle = symbolInAtomRows.SphereStyle;
                legendRow.EllipsoidStyle = symbolInAtomRows.EllipsoidStyle;
                legendRow.PlotEllipsoidAsSphere = symbolInAtomRows.PlotEllipsoidAsSphere;
                legendRow.PolyStyle = symbolInAtomRows.PolyStyle;
                legendRow.Color = symbolInAtomRows.Color.Clone ();
                legendRow.Radius = symbolInAtomRows.Radius;
                legendRow.Descriptor = symbolInAtomRows.Descriptor;

                // Uses the atom's own preview when it has one; otherwise a simple disc in the
                // row's colour is drawn.
                SetPreview (legendRow, symbolInAtomRows.Preview);
            
                rows.Add (legendRow);
            }

            Rows = rows;
        }

        /// <summary>
        /// Rebuilds Rows from a structure view model, choosing the path by model type and size. A
        /// null structure or null Atoms gives an empty list, and a non-stick structure with no
        /// visible atoms gives null Rows. IsVisible hides the legend in both cases.
        /// </summary>
        void Rebuild(VMStructure structure)
        {
            if (structure == null || structure.Atoms == null)
            {
                Rows = new List<VMLegendRow>();
                return;
            }

            var curStructure = structure.Structure;

            // If we are in stick mode and are to show bonds (there always seems to be a
            // pool of atoms for sticks, but only edited sticks are meaningful)
            // then add legend entries for unique bonds.

            if (curStructure.ModelType == CMModelType.kModelTypeStick
                || curStructure.ModelType == CMModelType.kModelTypeWireFrame)
            {
                RebuildForBondsInStructure(curStructure);
            }
            else
            {
                var visibleAtoms = curStructure.VisibleAtomsOrSites();

                if (!(curStructure.Atoms != null && visibleAtoms != null) ||
                    visibleAtoms.Count() == 0)
                {
                    Rows = null; // No rows
                }
                else
                {
                    // Above 100000 visible atoms, the per-atom grouping below is skipped in favour
                    // of one row per element.
                    if (visibleAtoms.Count() > 100000)
                    {
                        RebuildUsingElements(curStructure, structure.Atoms);
                    }
                    else
                    {
                        var visibleAtomsList = visibleAtoms.ToArray (); 

                        // The order from AtomDescriptorComparerByOccupancy decides the grouping.
                        // The scan below only merges an atom into rows of the element run it
                        // continues, so atoms of one element that are not adjacent after sorting
                        // start a new run.
                        visibleAtomsList = visibleAtomsList.OrderBy (a => a, new AtomDescriptorComparerByOccupancy ()).ToArray ();

                        visibleAtoms = visibleAtomsList.ToList ();

                        // rows, labels and counts are parallel lists: index i in each describes
                        // the same legend row, and every add or remove below touches all three.
                        var rows = new List<VMLegendRow>(16);
                        var labels = new List<string>(16);
                        var counts = new List<int>(16);

                        // previousFirstElement is the element of the current run, and
                        // currentRowIndex is the index of that run's first row. The match scan
                        // starts at that index, so it never merges into rows of an earlier run.
                        var previousFirstElement = "";
                        var currentRowIndex = 0;
                        MaxLabelWidth = 0;
                        OverflowLegend = false;
                        
                        foreach (var site in visibleAtoms)
                        {
                            // Atoms drawn blank in this model type get no row and do not change
                            // the current run.
                            if (IsStyleBlankForAtomDescriptor(site, curStructure.ModelType))
                                continue;

                            // Get the principal element - we pass that down to the legend for 
                            // matching with unique values below.

                            var principalElement = site.PrincipalElementSymbol();

                            // Detect if we need to create a new row.
                            var shouldCreateRow = false;
                            var shouldUpdateInfoRow = false;

                            // A new element always starts a new run and a new row. The empty start
                            // value means the first atom does so too.
                            if (!principalElement.Equals(previousFirstElement))
                            {
                                shouldUpdateInfoRow = true;
                                shouldCreateRow = true;
                            }
                            else
                            {

                                // Element symbol is the same as previous. Perform scan of current rows
                                // to see if there's a match.
                                var foundMatchingManyAtomsOneRow = false;

                                // A same-element atom joins the first row of the run that
                                // CanMatchAtomDescriptor accepts. If no row accepts it, it gets
                                // its own row in the same run.
                                for (var rowIndex = currentRowIndex; rowIndex < rows.Count; ++rowIndex)
                                {
                                    var row = rows[rowIndex];

                                    if (CanMatchAtomDescriptor(site, row, curStructure.ModelType))
                                    {
                                        foundMatchingManyAtomsOneRow = true;

                                        // A row that absorbs another atom is relabelled with just
                                        // the element symbol.
                                        row.Label = previousFirstElement;

                                        var rowCount = counts[rowIndex];

                                        counts[rowIndex] = rowCount + 1;

                                        break;
                                    }
                                }

                                shouldCreateRow = !foundMatchingManyAtomsOneRow;
                            }

                            // Create row for site's element
                            if (shouldCreateRow)
                            {
                                // Check overflow - only if there is a maximum height
                                var insertOverflowRow = false;

                                // The vertical layout budgets 16 plus 32 per row. With MaxHeight
                                // 200 and 5 rows, a sixth row needs 16 + 6 * 32 = 208, which is at
                                // least 200. The fifth row is therefore replaced by the marker,
                                // and the legend stays at 5 rows.
                                if (IsVerticalOrientation)
                                {
                                    if (!double.IsNaN(MaxHeight) && (16 + ((rows.Count + 1) * 32) ) >= MaxHeight)
                                    {
                                        insertOverflowRow = true;
                                    }
                                }
                                else
                                {
                                    // The horizontal layout budgets 16 plus 42 plus the widest
                                    // label for each row. The label measured is
                                    // previousFirstElement, the element of the run so far, not the
                                    // new atom's element. With MaxLabelWidth 20 and MaxWidth 300,
                                    // four existing rows give 16 + 5 * 62 = 326, so the marker
                                    // replaces the fourth row.
                                    var size = Font.MeasureString(previousFirstElement);
                                    if (size.Width > MaxLabelWidth) MaxLabelWidth = size.Width;
                                    if (!double.IsNaN(MaxWidth) && (16 + (rows.Count + 1) * (42 + MaxLabelWidth) ) >= MaxWidth)
                                    {
                                        insertOverflowRow = true;
                                    }


                                }
                                 

                                // The last real row is dropped so the marker takes its slot
                                // instead of adding a row beyond the limit. The loop then stops,
                                // so later atoms are not listed.
                                if (insertOverflowRow)
                                {
                                    if (rows.Count > 0)
                                    {
                                        rows.RemoveAt(rows.Count - 1);
                                        labels.RemoveAt(labels.Count - 1);
                                        counts.RemoveAt(counts.Count - 1);
                                    }

                                    var overflowRow = new VMLegendRow();
                                    overflowRow.Label = kOverflowRow;
                                    rows.Add(overflowRow);
                                    labels.Add(kOverflowRow);
                                    counts.Add(1);
                                    OverflowLegend = true;
                                    break; // we are done.
                                }

                                // AutoMapper's static mapper builds the row's styling from the
                                // descriptor. Descriptor is set afterwards so the preview lookup
                                // below can find this site again.
                                var legendRow =
                                    AutoMapper.Mapper.Map<VMLegendRow>(site);

                                legendRow.Descriptor = site; 

                                rows.Add(legendRow);

                                // Only a row that begins a new run moves currentRowIndex; a second
                                // row for the same element stays in the current run.
                                if (shouldUpdateInfoRow)
                                {
                                    previousFirstElement = principalElement;
                                    currentRowIndex = rows.Count - 1;
                                }

                                // previousFirstElement already holds this atom's element at this
                                // point, so labels records the element of every row.
                                labels.Add(previousFirstElement);
                                counts.Add(1);
                            }
                        }


                        var previousFirstLabel = "";
                        var previousCount = 0;

                        // Second pass over runs of equal labels: any run with a single row has its
                        // label reset to the bare symbol, including the last run, which is handled
                        // at i == rows.Count - 1. For labels [Fe, O, O, Si], the Fe and Si rows
                        // are relabelled and the two O rows are left as they are.
                        for (var i = 0; i < rows.Count; ++i)
                        {
                            var label = labels[i];

                            if (label == previousFirstLabel)
                            {
                                ++previousCount;
                            }
                            else
                            {
                                if (i > 0)
                                {
                                    // If we only got one of something, label with just the symbol.
                                    var prevRow = rows[i - 1];

                                    if (previousCount == 1)
                                        prevRow.Label = previousFirstLabel;
                                }

                                previousCount = 1;
                                previousFirstLabel = label;
                            }

                            if (i == rows.Count - 1)
                            {
                                if (previousCount == 1)
                                {
                                    var finalRow = rows[i];
                                    finalRow.Label = label;
                                }
                            }
                        }

                        // Assign array of atom view models or atoms grouped by element to determine if we are grouping atoms in the legend by element
                        List <VMAtom> arrayOfViewModels = null;

                        // When atoms are grouped by element, the previews live on the visible
                        // child view models, so those are flattened into one list. Otherwise the
                        // top-level atoms are used.
                        if (structure.GroupAtomsByElement)
                        {
                            var list = new List <VMAtom>();

                            foreach (var vmAtom in structure.Atoms)
                            {
                                foreach (var vmAtomChild in vmAtom.Children)
                                {
                                    if (!vmAtomChild.Visible)
                                        continue;
                                
                                    list.Add(vmAtomChild);
                                }
                            }


                            arrayOfViewModels = list;
                        }
                        else
                        {
                            arrayOfViewModels = structure.Atoms;
                        }

                        // Set preview images of all atoms that have been mapped to rows in legend.
                        if (arrayOfViewModels != null)
                        {
                            // Parallel to arrayOfViewModels, so an index found in this list picks
                            // the matching view model from the other.
                            var arrayOfSites = arrayOfViewModels.Select(a => a.Descriptor).ToList();
                            
                            foreach (var row in rows)
                            {
                                // Finds the view model whose Descriptor equals the row's. Rows
                                // with no match keep whatever Preview they already had.
                                var rowIndex = arrayOfSites.IndexOf(row.Descriptor);

                                if (rowIndex == -1) // atom has been deleted most likely
                                {
                                    continue;
                                }
                            
                                var correspondingViewModel = arrayOfViewModels[rowIndex];

                                row.Preview = correspondingViewModel.Preview;
                            }

                            Rows = rows;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether an atom can share a legend row. The colours must be within 0.1 by
        /// AreWithinTolerance, and then the style that matters for the model type must be equal.
        /// Stick, wire-frame and any model type not listed compare colour only.
        /// </summary>
        private bool CanMatchAtomDescriptor(CMAtomDescriptor site, VMLegendRow row, CMModelType modelType)
        {
            var canMatch = true;

            var siteColor = site.Color;
            var rowColor = row.Color;

            // Don't match atoms that differ in terms of color
            if (!rowColor.AreWithinTolerance(siteColor, 0.1))
            {
                canMatch = false;
            }
            else
            {
                switch (modelType) // Use correct sphere type
                {
                    case (CMModelType.kModelTypeBallAndStick):
                    case (CMModelType.kModelTypeSpaceFilling):
                    {
                        if (site.SphereStyle != row.SphereStyle)
                            canMatch = false;
                        break;
                    }

                    case (CMModelType.kModelTypeWireFrame):
                    case (CMModelType.kModelTypeStick):
                    {
                        break;
                    }

                    case (CMModelType.kModelTypePolyhedral):
                    {
                        if (site.PolyStyle != row.PolyStyle)
                            canMatch = false;

                        break;
                    }

                    case (CMModelType.kModelTypeThermalEllipsoid):
                    {
                        if (site.EllipsoidStyle != row.EllipsoidStyle)
                            canMatch = false;

                        break;
                    }
                }
            }

            return canMatch;
        }

        /// <summary>
        /// Returns true when the atom's style for this model type is the blank style; such atoms
        /// are left out of the legend. Stick, wire-frame and unlisted model types never count as
        /// blank here.
        /// </summary>
        private bool IsStyleBlankForAtomDescriptor(CMAtomDescriptor site, CMModelType modelType)
        {
            var isBlank = false;

            switch (modelType)
            {
                case (CMModelType.kModelTypeBallAndStick):
                case (CMModelType.kModelTypeSpaceFilling):
                {
                    isBlank = site.SphereStyle == CMSphereStyle.kSphereStyleBlank;
                    break;
                }

                case (CMModelType.kModelTypeWireFrame):
                case (CMModelType.kModelTypeStick):
                {
                    break;
                }

                case (CMModelType.kModelTypePolyhedral):
                {
                    isBlank = site.PolyStyle == CMPolyStyle.kPolyStyleBlank;
                    break;
                }

                case (CMModelType.kModelTypeThermalEllipsoid):
                {
                    // An ellipsoid plotted as a sphere is judged by its sphere style.
                    if (site.PlotEllipsoidAsSphere)
                    {
                        isBlank = site.SphereStyle == CMSphereStyle.kSphereStyleBlank;
                    }
                    else
                    {
                        isBlank = site.EllipsoidStyle == CMEllipsoidStyle.kEllipsoidStyleBlank;
                    }

                    break;
                }
            }

            return isBlank;
        }

        /// <summary>
        /// Takes the highlight colour as the legend's foreground and picks a contrasting background
        /// from its red part alone. Red above 0.5 gives (0,0,0,0.75); anything else gives
        /// (1,1,1,0.75). A null colour, or one equal to the current ForeColor under
        /// VMUtils.AreEqual, changes nothing.
        /// </summary>
        private void ApplyHiliteColor(CMColor color)
        {
            if (color == null)
                return;

            if (ForeColor != null)
            {
                if (VMUtils.AreEqual(ForeColor,color))
                    return;
            }
            ForeColor = color.Clone();

            if (color.Red > 0.5) BackColor = new CMColor(0.0, 0.0, 0.0, 0.75);
            else BackColor = new CMColor(1.0, 1.0, 1.0, 0.75);
        }


        /// <summary>
        /// Uses the given preview as it is when it is non-null. Otherwise it draws, centred, a
        /// white disc with a 2-pixel black outline and an inner disc in the row colour, into a
        /// bitmap of kAtomPreviewSize. It then PNG-encodes the image into memory and loads that as
        /// a System.Drawing.Bitmap.
        /// </summary>
        private void SetPreview (VMLegendRow legendRow, object preview)
        {


            if (preview != null) {
                legendRow.Preview = preview;
            } else {
                var size = CMGraphicsEngine.kAtomPreviewSize;
                int w = size.Width;
                int h = size.Height;

                var min = Math.Min (w, h);

                // The outer radius is half the shorter side less 20, and the inner radius is 10
                // less again; at 128 by 128 that gives 44 and 34.
                var side = min / 2.0 - 20.0;

                var g = new DrawingVisual ();
                var ctx = g.RenderOpen ();

                ctx.DrawEllipse (Brushes.White, new Pen (Brushes.Black, 2), new Point (w * 0.5, h * 0.5), side, side);
                ctx.DrawEllipse (legendRow.Color.ToBrush (), null, new Point (w * 0.5, h * 0.5), side - 10.0, side - 10.0);
                ctx.Close ();

                // At 96 DPI one device-independent unit is one pixel, so the drawing coordinates
                // above are pixels.
                var bmp = new RenderTargetBitmap (w, h, 96.0, 96.0, PixelFormats.Pbgra32);
                bmp.Render (g);

                var ms = new MemoryStream ();
                var e = new PngBitmapEncoder ();
                e.Frames.Add (BitmapFrame.Create (bmp));
                e.Save (ms);

                // The stream is left open because a System.Drawing.Bitmap loaded from a stream
                // needs that stream for as long as the bitmap is used.
                legendRow.Preview = new Bitmap (ms);
            }
        }
        
        private void OnIsVerticalOrientationChanged()
        {
            FitLegend();
        }

        private void OnMaxWidthChanged()
        {
            FitLegend();
        }

        private void OnMaxHeightChanged()
        {
            FitLegend();
        }

        /// <summary>
        /// Refits Rows after a size or orientation change, and does nothing when Rows is null. If
        /// rows were already cut, it rebuilds from Structure because the removed rows are gone.
        /// Otherwise it works out how many rows fit and, if there are more, keeps the first ones
        /// and adds the marker.
        /// </summary>
        private void FitLegend()
        {
            if (Rows == null) return;
            if (OverflowLegend)
            {
                Rebuild(Structure);
            }
            else
            {
                var listRows = Rows.ToList();
                
                int availableRows = listRows.Count;
                
                if (IsVerticalOrientation && !double.IsNaN(MaxHeight))
                {
                    // Same budget as Rebuild, less one slot. MaxHeight 200 gives (200 - 16) / 32 =
                    // 5.75, truncated to 5, minus 1, so 4 rows.
                    availableRows = (int)((MaxHeight - 16) / 32) - 1;
                } else if ((!double.IsNaN(MaxWidth)))
                {
                    // Used when the layout is horizontal, or when it is vertical with no height
                    // limit; MaxLabelWidth comes from the last atom-row rebuild. With both limits
                    // NaN, the count stays as it is and nothing is cut.
                    availableRows = (int)((MaxWidth - 16) / (42 + MaxLabelWidth)) - 1;
                }
                if (listRows.Count > availableRows && !OverflowLegend)
                {
                    // With 10 rows and 4 available, this removes 7 rows starting at index 3. That
                    // leaves 3 real rows, and the overflow marker brings the total back to 4.
                    var keepRows = Math.Max(availableRows - 1, 0);
                    // A limit of 1 or less makes keepRows 0, so only the marker remains.
                    listRows.RemoveRange(keepRows, listRows.Count - keepRows);
                    var overflowRow = new VMLegendRow();
                    overflowRow.Label = kOverflowRow;
                    listRows.Add(overflowRow);
                    OverflowLegend = true;
                }
                // Always assigns a new list, so Rows notifies even when nothing was trimmed.
                Rows = listRows;
                }
        }
    }
}
