/*
 * Keeps a crystal's plot range editable as six bounds, a lower and an upper one per axis, and
 * pushes every change back into the structure for regeneration and replotting. Update or a
 * selection change copies the crystal's RangeMin and RangeMax into the bound properties with the
 * change listener detached. It then reattaches the listener, so each later single edit goes
 * through PlotRangeChanged. Every command runs through CheckCommand, which acts only on a
 * CMCrystal, detaches the listener while the action sets several bounds, then calls
 * PlotRangeChanged once and reattaches it. PlotRangeChanged writes the bounds into the crystal,
 * regenerates it, may request auto-scaling, replots and publishes a StructureInfoEvent.
 */
using System;
using System.Globalization;
using System.Windows.Input;

using CMUtils;
using AlreDor.Model;
using Prism.Commands;

namespace AlreDor.ViewModel
{
    public partial class VMRange : VMInspectorPanelBase
    {
        #region Constructors

        /// <summary>
        /// Each command wraps its action in CheckCommand, so for a structure that is not a
        /// CMCrystal a command does nothing. For a crystal, the several bound changes an action
        /// makes lead to a single replot. Axis-specific commands pass 0, 1 or 2 as the axis index,
        /// or a unit vector along that axis.
        /// </summary>
        public VMRange()
            : base("Range")
        {
            ExpandRangeCommand       = new DelegateCommand(() => CheckCommand(OnExpandRangeCommand));
            ContractRangeCommand     = new DelegateCommand(() => CheckCommand(OnContractRangeCommand));
            AddCellsCommand          = new DelegateCommand(() => CheckCommand(OnAddCellsCommand));
            RemoveCellsCommand       = new DelegateCommand(() => CheckCommand(OnRemoveCellsCommand));
            ResetRangeCommand        = new DelegateCommand(() => CheckCommand(OnResetRangeCommand));
            CellContentsCommand     = new DelegateCommand(() => CheckCommand(OnCellContentsCommand));
            AutoRangeCommand        = new DelegateCommand(() => CheckCommand(OnAutoRangeCommand));
            AddCellAlongXCommand    = new DelegateCommand(() => CheckCommand(() => AddCellsXYZ(new CMVector(1, 0, 0))));
            AddCellAlongYCommand    = new DelegateCommand(() => CheckCommand(() => AddCellsXYZ(new CMVector(0, 1, 0))));
            AddCellAlongZCommand    = new DelegateCommand(() => CheckCommand(() => AddCellsXYZ(new CMVector(0, 0, 1))));
            CentreRangeXCommand     = new DelegateCommand(() => CheckCommand(() => CentreRangeForAxis(0)));
            CentreRangeYCommand     = new DelegateCommand(() => CheckCommand(() => CentreRangeForAxis(1)));
            CentreRangeZCommand     = new DelegateCommand(() => CheckCommand(() => CentreRangeForAxis(2)));
            ResetRangeXCommand      = new DelegateCommand(() => CheckCommand(() => ResetRangeForAxis(0)));
            ResetRangeYCommand      = new DelegateCommand(() => CheckCommand(() => ResetRangeForAxis(1)));
            ResetRangeZCommand      = new DelegateCommand(() => CheckCommand(() => ResetRangeForAxis(2)));
            ZeroMinXCommand         = new DelegateCommand(() => CheckCommand(() => ZeroMinForAxis(0)));
            ZeroMinYCommand         = new DelegateCommand(() => CheckCommand(() => ZeroMinForAxis(1)));
            ZeroMinZCommand         = new DelegateCommand(() => CheckCommand(() => ZeroMinForAxis(2)));
            ExpandRangeXCommand     = new DelegateCommand(() => CheckCommand(OnExpandRangeXCommand));
            ExpandRangeYCommand     = new DelegateCommand(() => CheckCommand(OnExpandRangeYCommand));
            ExpandRangeZCommand     = new DelegateCommand(() => CheckCommand(OnExpandRangeZCommand));
        }

        #endregion

        #region Update

        /// <summary>
        /// Sets the structure before reloading the bounds, because the handler reads Structure to
        /// decide what to copy.
        /// </summary>
        public void Update(CMStructure structure)
        {
            Structure = structure;
            OnActiveSelectionEventHandler();
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Reloads the six bounds from the selected structure. The listener is removed first so
        /// that copying values in does not write them straight back and replot. For a molecule it
        /// stays removed, so later bound edits do not touch the structure.
        /// </summary>
        protected override void OnActiveSelectionEventHandler()
        {
            // Turn off property changed listener.           
            PropertyChanged -= VMRangeCell_PropertyChanged;

            // If the structure is a molecule, there is nothing to do.
            if (Structure.IsMolecule)
            {
                //Do nothing.
            }

            else
            {
                // Set the values for the range.
                CMCrystal structure = Structure as CMCrystal;
                var rangeMin = structure.RangeMin;
                var rangeMax = structure.RangeMax;
                // The setters skip equal values, so only bounds that differ from the current
                // fields raise notifications here.
                XMin = rangeMin.X;
                XMax = rangeMax.X;
                YMin = rangeMin.Y;
                YMax = rangeMax.Y;
                ZMin = rangeMin.Z;
                ZMax = rangeMax.Z;

                // Turn on property changed listener.
                PropertyChanged += VMRangeCell_PropertyChanged;
            }
        }

        /// <summary>
        /// Replots on any property change except the derived range strings and UseAutoScale. Each
        /// bound setter raises its range string first and then its own name, so one edit of XMin
        /// gives one replot, triggered by the XMin notification.
        /// </summary>
        void VMRangeCell_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == StaticReflection.GetMemberName(this, (VMRange r) => r.XRange)
                                || e.PropertyName == StaticReflection.GetMemberName(this, (VMRange r) => r.YRange)
                                || e.PropertyName == StaticReflection.GetMemberName(this, (VMRange r) => r.ZRange)
                                || e.PropertyName == StaticReflection.GetMemberName(this, (VMRange r) => r.UseAutoScale))
            {
                return;
            }

            PlotRangeChanged();

        }

        /// <summary>
        /// Called from the XMax setter after xMax is stored and before the XMax notification.
        /// Lowering XMax below XMin pulls XMin down to match: XMin 2 with a new XMax of 1 gives
        /// XMin 1. With the listener attached, that XMin change replots before the XMax
        /// notification replots again.
        /// </summary>
        void OnXMaxChanged()
        {
            if (XMin > XMax)
                XMin = XMax;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Raises the upper bounds by whole-cell counts, starting from the crystal's RangeMax
        /// rather than the fields. RangeMax (1,1,1) with (1,0,0) gives XMax 2, while Y and Z get
        /// their existing values back, which the setters ignore.
        /// </summary>
        void AddCellsXYZ(CMVector deltaCells)
        {
            CMCrystal crystal = Structure as CMCrystal;
            if (crystal == null)
                return;

            CMVector rangeMax = crystal.RangeMax.Clone();
            rangeMax.X += deltaCells.X;
            rangeMax.Y += deltaCells.Y;
            rangeMax.Z += deltaCells.Z;

            XMax = rangeMax.X;
            YMax = rangeMax.Y;
            ZMax = rangeMax.Z;
        }

        /// <summary>
        /// Keeps the width of one axis and moves that axis so its midpoint is 0.5. Example: min 0
        /// and max 3 give halfJump 1.5 and a new range of -1 to 2. The other two axes are
        /// reassigned from the crystal unchanged.
        /// </summary>
        void CentreRangeForAxis(int iAxis)
        {
            CMCrystal structure = Structure as CMCrystal;
            if (structure == null)
                return;

            var rangeMin = structure.RangeMin.Clone();
            var rangeMax = structure.RangeMax.Clone();
            double halfJump = 0.5 * (rangeMax[iAxis] - rangeMin[iAxis]);
            rangeMin[iAxis] = .5 - halfJump;
            rangeMax[iAxis] = .5 + halfJump;

            // Maxima are set before minima, so any XMin clamp done by the XMax setter is then
            // overwritten by the XMin assignment.
            XMax = rangeMax.X;
            YMax = rangeMax.Y;
            ZMax = rangeMax.Z;
            XMin = rangeMin.X;
            YMin = rangeMin.Y;
            ZMin = rangeMin.Z;
        }

        /// <summary>
        /// Puts one axis back to 0..1 and leaves the other two as the crystal has them, with maxima
        /// again assigned before minima.
        /// </summary>
        void ResetRangeForAxis(int iAxis)
        {
            CMCrystal structure = Structure as CMCrystal;
            if (structure == null)
                return;

            var rangeMin = structure.RangeMin.Clone();
            var rangeMax = structure.RangeMax.Clone();
            rangeMin[iAxis] = 0;
            rangeMax[iAxis] = 1;

            XMax = rangeMax.X;
            YMax = rangeMax.Y;
            ZMax = rangeMax.Z;
            XMin = rangeMin.X;
            YMin = rangeMin.Y;
            ZMin = rangeMin.Z;
        }

        /// <summary>
        /// Sets only the lower bound of one axis to 0 and leaves every upper bound as it is.
        /// </summary>
        void ZeroMinForAxis(int iAxis)
        {
            CMCrystal structure = Structure as CMCrystal;
            if (structure == null)
                return;

            var rangeMin = structure.RangeMin.Clone();
            rangeMin[iAxis] = 0;

            XMin = rangeMin.X;
            YMin = rangeMin.Y;
            ZMin = rangeMin.Z;
        }

        /// <summary>
        /// Moves both ends of every axis outward by CMRangeExpansionFraction, so each width grows
        /// by 0.2: 0..1 becomes -0.1..1.1.
        /// </summary>
        void OnExpandRangeCommand()
        {
            ExpandPlotRange(CMRangeExpansionFraction);
        }

        /// <summary>
        /// The negative delta pulls both ends inward by 0.1. ExpandPlotRange leaves an axis whose
        /// width is 0.2 or less unchanged, since its new max would not exceed its new min.
        /// </summary>
        void OnContractRangeCommand()
        {
            ExpandPlotRange(-CMRangeExpansionFraction);
        }

        /// <summary>
        /// Adds one whole cell at each end of every axis, so 0..1 becomes -1..2.
        /// </summary>
        void OnAddCellsCommand()
        {
            ExpandPlotRange(1);
        }

        /// <summary>
        /// Removes one cell from each end. An axis changes only when its width is over 2: -1..2
        /// becomes 0..1, while 0..1 stays as it is.
        /// </summary>
        void OnRemoveCellsCommand()
        {
            ExpandPlotRange(-1);
        }

        /// <summary>
        /// Public, so it can be called outside ResetRangeCommand, with no CheckCommand wrapping it.
        /// Whether each changed bound then replots on its own depends on whether the listener is
        /// attached. The chained assignments run right to left, so XMax, YMax and ZMax are set in
        /// turn before any minimum.
        /// </summary>
        public void OnResetRangeCommand()
        {
            ZMax = YMax = XMax = 1;
            ZMin = YMin = XMin = 0;
        }

        /// <summary>
        /// Same as a reset, but with upper bounds of 0.99999 instead of 1.
        /// </summary>
        void OnCellContentsCommand()
        {
            ZMax = YMax = XMax = 0.99999;
            ZMin = YMin = XMin = 0;
        }

        /// <summary>
        /// Lets the crystal choose its own range, then copies that range into the bounds. The
        /// PlotRangeChanged that CheckCommand runs next writes the same values back and regenerates
        /// the crystal.
        /// </summary>
        void OnAutoRangeCommand()
        {
            CMCrystal crystal = Structure as CMCrystal;

            if (crystal != null)
            {
                crystal.AutoSetPlotRange();

                var rangeMin = crystal.RangeMin;
                var rangeMax = crystal.RangeMax;
                XMax = rangeMax.X;
                YMax = rangeMax.Y;
                ZMax = rangeMax.Z;
                XMin = rangeMin.X;
                YMin = rangeMin.Y;
                ZMin = rangeMin.Z;
            }
        }

        #endregion

        #region PlotRangeChanged

        /// <summary>
        /// Pushes the six fields into the crystal and refreshes everything that depends on the
        /// range. The bounds are written before Regenerate, and regeneration comes before the
        /// optional auto-scale request, the replot, the info update and the StructureInfoEvent.
        /// Does nothing when the structure is not a CMCrystal.
        /// </summary>
        void PlotRangeChanged()
        {
            CMCrystal crystal = Structure as CMCrystal;

            if (crystal != null)
            {
                // The fields are assigned into the components of the vectors returned by RangeMin
                // and RangeMax; the properties themselves are not reassigned.
                CMVector rangeMin = crystal.RangeMin;
                CMVector rangeMax = crystal.RangeMax;

                rangeMin.X = XMin;
                rangeMax.X = XMax;
                rangeMin.Y = YMin;
                rangeMax.Y = YMax;
                rangeMin.Z = ZMin;
                rangeMax.Z = ZMax;

                // Regenerate everything and update...	
                crystal.Regenerate();

                // The preference is read on every replot, so toggling UseAutoScale only affects
                // the next range change.
                bool autoScale = UserPreferences.SetRangeUsesAutoScale;

                if (autoScale)
                {
                    crystal.RequestAutoScale();
                }

                ReplotAndUpdatePreview(null);
                crystal.UpdateInfo();

                EventAggregator.GetEvent<StructureInfoEvent>().Publish(crystal);


            }
        }

        #endregion

        #region CheckCommand

        /// <summary>
        /// Runs a command action only for a CMCrystal. The listener is removed so the action's
        /// several setter calls do not each replot. PlotRangeChanged then runs once, even if the
        /// action changed nothing, and the listener is added back. Because it is removed before
        /// being added, this does not create a second subscription.
        /// </summary>
        void CheckCommand(Action command)
        {
            CMCrystal structure = Structure as CMCrystal;

            if (structure != null)
            {

                // Turn off property changed listener.
                PropertyChanged -= VMRangeCell_PropertyChanged;

                // The actions start from the crystal's current range, which PlotRangeChanged then
                // overwrites with the new fields.
                command();

                // Plot new range.
                PlotRangeChanged();

                // Turn on property changed listener.
                PropertyChanged += VMRangeCell_PropertyChanged;
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Holding Shift reverses the step, so the same command contracts the X range instead of
        /// expanding it.
        /// </summary>
        void OnExpandRangeXCommand()
        {
            if (Keyboard.Modifiers == ModifierKeys.Shift)
                ExpandCells(-CMRangeExpansionFraction, 0, 0);
            else
                ExpandCells(CMRangeExpansionFraction, 0, 0);
        }

        /// <summary>
        /// As for X, Shift turns the Y expansion into a contraction.
        /// </summary>
        void OnExpandRangeYCommand()
        {
            if (Keyboard.Modifiers == ModifierKeys.Shift)
                ExpandCells(0, -CMRangeExpansionFraction, 0);
            else
                ExpandCells(0, CMRangeExpansionFraction, 0);
        }

        /// <summary>
        /// As for X, Shift turns the Z expansion into a contraction.
        /// </summary>
        void OnExpandRangeZCommand()
        {
            if (Keyboard.Modifiers == ModifierKeys.Shift)
                ExpandCells(0, 0, -CMRangeExpansionFraction);
            else
                ExpandCells(0, 0, CMRangeExpansionFraction);
        }

        /// <summary>
        /// Grows or shrinks each axis at both ends by a step scaled by smallest edge divided by
        /// that axis's edge, so every axis changes by the same length. With A 5, B 10, C 20 and
        /// delta 0.1 on every axis, the X ends move 0.1 cells, Y 0.05 and Z 0.025, each 0.5 in
        /// edge-length units.
        /// </summary>
        void ExpandCells(double deltaX, double deltaY, double deltaZ)
        {
            CMCrystal structure = Structure as CMCrystal;
            if (structure != null)
            {
                var smallestCellDimension = MathExtension.SmallestOfThree(structure.A, structure.B, structure.C);
                var rangeMax = structure.RangeMax;
                var rangeMin = structure.RangeMin;

                double newMinX = rangeMin.X - (deltaX) * (smallestCellDimension / structure.A);
                double newMaxX = rangeMax.X + (deltaX) * (smallestCellDimension / structure.A);
                // An axis is updated only when the result keeps max above min, so a contraction
                // cannot empty or invert it. If A is the smallest edge, 0.4..0.6 with deltaX -0.1
                // gives 0.5..0.5 and is skipped.
                if (newMaxX > newMinX)
                {
                    XMax = newMaxX;
                    XMin = newMinX;
                }

                // A zero delta for this axis recomputes the current min and max, which the setters
                // ignore as unchanged.
                double newMinY = rangeMin.Y - (deltaY) * (smallestCellDimension / structure.B);
                double newMaxY = rangeMax.Y + (deltaY) * (smallestCellDimension / structure.B);
                if (newMaxY > newMinY)
                {
                    YMax = newMaxY;
                    YMin = newMinY;
                }

                double newMinZ = rangeMin.Z - (deltaZ) * (smallestCellDimension / structure.C);
                double newMaxZ = rangeMax.Z + (deltaZ) * (smallestCellDimension / structure.C);
                if (newMaxZ > newMinZ)
                {
                    ZMax = newMaxZ;
                    ZMin = newMinZ;
                }
            }
        }

        /// <summary>
        /// Moves every lower bound down and every upper bound up by delta cells. A contraction
        /// that would make an axis empty or inverted skips that axis, as in ExpandCells.
        /// </summary>
        void ExpandPlotRange(double delta)
        {
            CMCrystal structure = Structure as CMCrystal;
            if (structure == null)
                return;

            // Example: 0..1 with delta -0.1 gives 0.9 > 0.1 and becomes 0.1..0.9. With delta -1 it
            // gives 0 > 1, which is false, so the axis is left as it is.
            var rangeMax = structure.RangeMax;
            var rangeMin = structure.RangeMin;
            if (rangeMax.X + delta > rangeMin.X - delta)
            {
                XMax = rangeMax.X + delta;
                XMin = rangeMin.X - delta;
            }
            if (rangeMax.Y + delta > rangeMin.Y - delta)
            {
                YMax = rangeMax.Y + delta;
                YMin = rangeMin.Y - delta;
            }
            if (rangeMax.Z + delta > rangeMin.Z - delta)
            {
                ZMax = rangeMax.Z + delta;
                ZMin = rangeMin.Z - delta;
            }
        }

        #endregion   
        #region Properties

        /// <summary>
        /// Each bound setter ignores an unchanged value, then raises the axis range string before
        /// its own name. The listener skips the range string, so only the second notification
        /// replots.
        /// </summary>
        public double XMin
        {
            get { return xMin; }
            set
            {
                if (xMin == value)
                    return;
                xMin = value;
                OnPropertyChanged("XRange");
                OnPropertyChanged("XMin");
            }
        }

        /// <summary>
        /// Unlike the other bounds, this setter also runs OnXMaxChanged between its two
        /// notifications, which may lower XMin.
        /// </summary>
        public double XMax
        {
            get { return xMax; }
            set
            {
                if (xMax == value)
                    return;
                xMax = value;
                OnPropertyChanged("XRange");
                OnXMaxChanged();
                OnPropertyChanged("XMax");
            }
        }

        public double YMin
        {
            get { return yMin; }
            set
            {
                if (yMin == value)
                    return;
                yMin = value;
                OnPropertyChanged("YRange");
                OnPropertyChanged("YMin");
            }
        }

        public double YMax
        {
            get { return yMax; }
            set
            {
                if (yMax == value)
                    return;
                yMax = value;
                OnPropertyChanged("YRange");
                OnPropertyChanged("YMax");
            }
        }

        public double ZMin
        {
            get { return zMin; }
            set
            {
                if (zMin == value)
                    return;
                zMin = value;
                OnPropertyChanged("ZRange");
                OnPropertyChanged("ZMin");
            }
        }

        public double ZMax
        {
            get { return zMax; }
            set
            {
                if (zMax == value)
                    return;
                zMax = value;
                OnPropertyChanged("ZRange");
                OnPropertyChanged("ZMax");
            }
        }

        /// <summary>
        /// Width of each axis as text with one decimal in invariant culture. Math.Abs keeps it
        /// non-negative when min exceeds max; XMin 0 and XMax 3.14 show 3.1.
        /// </summary>
        public string XRange { get { return string.Format(CultureInfo.InvariantCulture, "{0:F1}", Math.Abs((XMax - XMin))); } }
        public string YRange { get { return string.Format(CultureInfo.InvariantCulture, "{0:F1}", Math.Abs((YMax - YMin))); } }
        public string ZRange { get { return string.Format(CultureInfo.InvariantCulture, "{0:F1}", Math.Abs((ZMax - ZMin))); } }

        /// <summary>
        /// The command properties are assigned once in the constructor; their private setters skip
        /// equal values and notify on change.
        /// </summary>
        public ICommand ExpandRangeCommand { get { return expandRangeCommand; } private set { if (object.Equals(expandRangeCommand, value)) return; expandRangeCommand = value; OnPropertyChanged("ExpandRangeCommand"); } }
        public ICommand ContractRangeCommand { get { return contractRangeCommand; } private set { if (object.Equals(contractRangeCommand, value)) return; contractRangeCommand = value; OnPropertyChanged("ContractRangeCommand"); } }
        public ICommand AddCellsCommand { get { return addCellsCommand; } private set { if (object.Equals(addCellsCommand, value)) return; addCellsCommand = value; OnPropertyChanged("AddCellsCommand"); } }
        public ICommand RemoveCellsCommand { get { return removeCellsCommand; } private set { if (object.Equals(removeCellsCommand, value)) return; removeCellsCommand = value; OnPropertyChanged("RemoveCellsCommand"); } }
        public ICommand ResetRangeCommand { get { return resetRangeCommand; } private set { if (object.Equals(resetRangeCommand, value)) return; resetRangeCommand = value; OnPropertyChanged("ResetRangeCommand"); } }
        public ICommand CellContentsCommand { get { return cellContentsCommand; } private set { if (object.Equals(cellContentsCommand, value)) return; cellContentsCommand = value; OnPropertyChanged("CellContentsCommand"); } }
        public ICommand AutoRangeCommand { get { return autoRangeCommand; } private set { if (object.Equals(autoRangeCommand, value)) return; autoRangeCommand = value; OnPropertyChanged("AutoRangeCommand"); } }
        public ICommand AddCellAlongXCommand { get { return addCellAlongXCommand; } private set { if (object.Equals(addCellAlongXCommand, value)) return; addCellAlongXCommand = value; OnPropertyChanged("AddCellAlongXCommand"); } }
        public ICommand AddCellAlongYCommand { get { return addCellAlongYCommand; } private set { if (object.Equals(addCellAlongYCommand, value)) return; addCellAlongYCommand = value; OnPropertyChanged("AddCellAlongYCommand"); } }
        public ICommand AddCellAlongZCommand { get { return addCellAlongZCommand; } private set { if (object.Equals(addCellAlongZCommand, value)) return; addCellAlongZCommand = value; OnPropertyChanged("AddCellAlongZCommand"); } }
        public ICommand CentreRangeXCommand { get { return centreRangeXCommand; } private set { if (object.Equals(centreRangeXCommand, value)) return; centreRangeXCommand = value; OnPropertyChanged("CentreRangeXCommand"); } }
        public ICommand CentreRangeYCommand { get { return centreRangeYCommand; } private set { if (object.Equals(centreRangeYCommand, value)) return; centreRangeYCommand = value; OnPropertyChanged("CentreRangeYCommand"); } }
        public ICommand CentreRangeZCommand { get { return centreRangeZCommand; } private set { if (object.Equals(centreRangeZCommand, value)) return; centreRangeZCommand = value; OnPropertyChanged("CentreRangeZCommand"); } }
        public ICommand ResetRangeXCommand { get { return resetRangeXCommand; } private set { if (object.Equals(resetRangeXCommand, value)) return; resetRangeXCommand = value; OnPropertyChanged("ResetRangeXCommand"); } }
        public ICommand ResetRangeYCommand { get { return resetRangeYCommand; } private set { if (object.Equals(resetRangeYCommand, value)) return; resetRangeYCommand = value; OnPropertyChanged("ResetRangeYCommand"); } }
        public ICommand ResetRangeZCommand { get { return resetRangeZCommand; } private set { if (object.Equals(resetRangeZCommand, value)) return; resetRangeZCommand = value; OnPropertyChanged("ResetRangeZCommand"); } }
        public ICommand ZeroMinXCommand { get { return zeroMinXCommand; } private set { if (object.Equals(zeroMinXCommand, value)) return; zeroMinXCommand = value; OnPropertyChanged("ZeroMinXCommand"); } }
        public ICommand ZeroMinYCommand { get { return zeroMinYCommand; } private set { if (object.Equals(zeroMinYCommand, value)) return; zeroMinYCommand = value; OnPropertyChanged("ZeroMinYCommand"); } }
        public ICommand ZeroMinZCommand { get { return zeroMinZCommand; } private set { if (object.Equals(zeroMinZCommand, value)) return; zeroMinZCommand = value; OnPropertyChanged("ZeroMinZCommand"); } }
        public ICommand ExpandRangeXCommand { get { return expandRangeXCommand; } private set { if (object.Equals(expandRangeXCommand, value)) return; expandRangeXCommand = value; OnPropertyChanged("ExpandRangeXCommand"); } }
        public ICommand ExpandRangeYCommand { get { return expandRangeYCommand; } private set { if (object.Equals(expandRangeYCommand, value)) return; expandRangeYCommand = value; OnPropertyChanged("ExpandRangeYCommand"); } }
        public ICommand ExpandRangeZCommand { get { return expandRangeZCommand; } private set { if (object.Equals(expandRangeZCommand, value)) return; expandRangeZCommand = value; OnPropertyChanged("ExpandRangeZCommand"); } }

        /// <summary>
        /// Backed by the user preferences rather than a field, and a new value saves the
        /// preferences at once. The range listener ignores this property, so changing it causes no
        /// replot by itself.
        /// </summary>
        public bool UseAutoScale
        {
            get
            {
                return UserPreferences.SetRangeUsesAutoScale;
            }
            set
            {
                if (UseAutoScale == value)
                    return;
                UserPreferences.SetRangeUsesAutoScale = value;
                Preferences.Save(true, false);
                OnPropertyChanged("UseAutoScale");
            }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Backing values of the six bounds, copied from the crystal on selection and written back
        /// in PlotRangeChanged; hidden from the debugger's variable view.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        double xMin;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        double xMax;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        double yMin;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        double yMax;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        double zMin;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        double zMax;
        /// <summary>
        /// Backing stores for the command properties, hidden from the debugger like the bounds.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        ICommand expandRangeCommand;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        ICommand contractRangeCommand;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        ICommand addCellsCommand;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        ICommand removeCellsCommand;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        ICommand resetRangeCommand;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        ICommand cellContentsCommand;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        ICommand autoRangeCommand;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        ICommand addCellAlongXCommand;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        ICommand addCellAlongYCommand;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        ICommand addCellAlongZCommand;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        ICommand centreRangeXCommand;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        ICommand centreRangeYCommand;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        ICommand centreRangeZCommand;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        ICommand resetRangeXCommand;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        ICommand resetRangeYCommand;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        ICommand resetRangeZCommand;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        ICommand zeroMinXCommand;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        ICommand zeroMinYCommand;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        ICommand zeroMinZCommand;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        ICommand expandRangeXCommand;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        ICommand expandRangeYCommand;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        ICommand expandRangeZCommand;

        /// <summary>
        /// Step used by the expand and contract commands. ExpandPlotRange applies it directly as
        /// cells, while ExpandCells scales it by the edge ratio for each axis.
        /// </summary>
        const double CMRangeExpansionFraction = 0.1;

        #endregion
    }
}
