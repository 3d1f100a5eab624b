/*
 * Drives a pane where the user either types or browses a spacegroup symbol, or builds a custom
 * list of general equivalent positions (GEPs), and shows the result as a preview crystal in a
 * graph view. Spacegroup input is normalised and looked up through CMSpaceGroups, which supplies
 * the lattice type, cell choice, origin choice and GEP list. In custom mode the GEP list itself is
 * expanded, squashed and tested for a lattice type or a spacegroup. Most changes end in
 * UpdatePreview, which rebuilds the crystal with one motif site and origin-shift markers, then
 * ReplotAtoms, which recolours and labels it. The shared Updating flag stops validation from
 * re-running while properties are set in batches, and Init must run before GEPS is used because
 * the list is created and hooked there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using MelteVan;
using AlreDor.Model;
using AlreDor.Services;
using AlreDor.Utils;
using CMUtils;
using VelriRia;
using PropertyChanged;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Timer = System.Timers.Timer;

namespace AlreDor.ViewModel
{
    /// <summary>
    /// INotifyPropertyChanged is implemented by hand: every setter compares with the stored value
    /// and returns early, so a notification and its side-effect handler run only on a real change.
    /// </summary>
    public class VMSymmetryExplorer : INotifyPropertyChanged
    {
        // ====================================================
        #region Members

        WindowLogEvent WindowLogEvent = null;
        /// <summary>
        /// Both services are resolved from the Prism container only outside design mode; in the
        /// designer they stay null, so commands that publish to the log or open the colour window
        /// need a running application.
        /// </summary>
        INavigationService NavigationService = null;
        /// <summary>
        /// The View drop-down built in BuildToolbar; ViewItemChanged looks up its entries by text
        /// to flip their Show/Hide captions. It stays null until BuildToolbar runs, so earlier
        /// caption updates are skipped.
        /// </summary>
        CMToolbarContextualItem ViewToolbarItem = null;

        /// <summary>
        /// Re-entrancy guard shared by the handlers: while true, symbol, motif, lattice-type,
        /// spacegroup-mode and background changes do not re-validate or rebuild.
        /// ValidateSpacegroupAndUpdate sets it on entry and always clears it on exit, whatever the
        /// caller had set before.
        /// </summary>
        private bool Updating;

        /// <summary>
        /// Text being typed in the symbol field; it is validated on each change, but the normalised
        /// form reaches mSpacegroupSymbol only when validation runs with update set.
        /// </summary>
        private string mEditingSpacegroupSymbol;
        private string mSpacegroupSymbol;
        private char mCellChoice;
        private OriginChoice mOriginChoice;
        private double mXOriginShift;
        private double mYOriginShift;
        private double mZOriginShift;
        private bool mUseSpacegroup;
        private IEnumerable<VMLatticeType> mLatticeTypes;
        private VMLatticeType mSelectedLatticeType;
        /// <summary>
        /// Operators edited in custom mode and replaced wholesale from the spacegroup table in
        /// spacegroup mode; created once in Init, with CollectionChanged hooked so edits to added
        /// items reach UpdatePreview.
        /// </summary>
        private ObservableCollection<VMSymmetryOperator> mGEPS;
        /// <summary>
        /// Bound to the list box selection; ReplotAtoms casts each entry to VMSymmetryOperator to
        /// highlight the positions it generates.
        /// </summary>
        private IList mSelectedGEPS;
        private bool mEditMode;
        private bool mIsValid;
        private ICommand mAddGEPCommand;
        private ICommand mRemoveGEPCommand;
        private ICommand mMakePrimitiveLatticeCommand;
        private ICommand mOkCommand;
        private ICommand mApplyCommand;
        private ICommand mPrintToLogCommand;
        private ICommand mAddCentreSymmetryCommand;
        private ICommand mGenerateAllPositionsCommand;
        private ICommand mDetectLatticeTypeCommand;
        private ICommand mClearListCommand;
        private bool mIsValidSpacegroup;
        private bool mConstrainCellParameters;
        private string mSpacegroupInformation;
        private string mLatticeTypeInformation;
        private ICommand mResetXMotifCommand;
        private ICommand mResetYMotifCommand;
        private ICommand mResetZMotifCommand;
        private ICommand mZoomInCommand;
        private ICommand mZoomOutCommand;
        private ICommand mAutoScaleCommand;
        private ICommand mSpinCommand;
        private ICommand mBackgroundCommand;
        private double mXMotif;
        private double mYMotif;
        private double mZMotif;
        private CMStructure mPrimarySelection;
        private bool mShowViewDirection;
        private bool mAutoRotate;
        private bool mShowPreview;
        private bool mShowUnitCell;
        private bool mShowPlanes;
        private bool mShowLabels;
        private bool mShowOriginShift;
        private bool mShowGrid;
        private bool mShowAxes;
        private VMGraphView mGraphView;
        private CMToolbar mToolbar;
        private VMSpacegroupBrowser mSpacegroupBrowser;
        private VMRotator mVMRotator;
        private VMSymmetryExplorerViewDirection mVMViewDirection;
        private CMColor mBackgroundColor;
        /// <summary>
        /// Setting it only raises a notification for the view.
        /// </summary>
        private bool mClose;

        #endregion
        #region Constants

        // These values define the default Motif positions
        // Established in cell units of the default cell in VMSymmatryExplorer
        private const double CMSymmetryControllerXMotif = 0.07;
        private const double CMSymmetryControllerYMotif = 0.117;
        private const double CMSymmetryControllerZMotif = 0.09;

        #endregion
        // ====================================================
        #region Public Properties = Values Bound directly to Controls

        // Spacegroup Symbol field in Spacegroup Group Box
        public string EditingSpacegroupSymbol
        {
            get => mEditingSpacegroupSymbol;
            set
            {
                // Ordinal comparison, so a change of case or spacing, for example "P 1" to "p 1",
                // counts as an edit and is validated again.
                if (string.Equals(mEditingSpacegroupSymbol, value,
                        StringComparison.Ordinal)) return;
                mEditingSpacegroupSymbol = value;

                // Validation runs before the notification, so listeners bound to
                // EditingSpacegroupSymbol already see SpacegroupInformation and IsValidSpacegroup
                // for the new text.
                OnEditingSpacegroupSymbolChanged();
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => EditingSpacegroupSymbol));
            }
        }

        public string SpacegroupSymbol
        {
            get => mSpacegroupSymbol;
            set
            {
                if (string.Equals(mSpacegroupSymbol, value,
                        StringComparison.Ordinal)) return;
                mSpacegroupSymbol = value;

                // With Updating false this re-validates the new symbol and replaces GEPS from the
                // table; code that only wants to store a normalised symbol sets Updating first, as
                // ValidateSpacegroupAndUpdate itself does.
                OnSpacegroupSymbolChanged();
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => SpacegroupSymbol));

            }
        }

        // Cell Choice radiobutton in Spacegroup Group Box
        public char CellChoice
        {
            get => mCellChoice;
            set
            {
                // Unlike the symbol setters, a new cell choice is stored and announced without
                // validation; it takes effect on the next ValidateSpacegroupAndUpdate, which
                // passes it to GetSpacegroupIndex.
                if (mCellChoice == value) return;
                // Do not do anything on cell choice changes
                mCellChoice = value;
                // Make sure to let the SpacegroupBroweser work on cell choice changes
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => CellChoice));
            }
        }

        // Origin Choice radiobutton in Spacegroup Group Box
        // NB- OriginChoice=1 is originChoice=0
        public OriginChoice OriginChoice
        {
            get => mOriginChoice;
            set
            {
                // OriginChoice is cast to int when sent to CMSpaceGroups and to the crystal, and
                // converted back with EnumConverter from the numbers those calls return.
                if (mOriginChoice == value) return;
                // Do not do anything on cell choice changes
                mOriginChoice = value;
                // Make sure to let the SpacegroupBroweser work on cell choice changes
                OnPropertyChanged(StaticReflection
                    .GetMemberName(() => OriginChoice));
            }
        }

        // Origin shift fields in Spcegroup Group Box

        public double XOriginShift
        {
            get => mXOriginShift;
            set
            {
                // Exact double comparison: any different value, however small, rebuilds the
                // preview.
                if (mXOriginShift == value) return;
                mXOriginShift = value;

                // The origin-shift handlers do not check Updating, so in
                // UpdateWithSpacegroupSymbol each changed component rebuilds the preview, up to
                // three times in a row.
                OnXOriginShiftChanged();
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => XOriginShift));
            }
        }

        public double YOriginShift
        {
            get => mYOriginShift;
            set
            {
                if (mYOriginShift == value) return;
                mYOriginShift = value;

                OnYOriginShiftChanged();
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => YOriginShift));
            }
        }

        public double ZOriginShift
        {
            get => mZOriginShift;
            set
            {
                if (mZOriginShift == value) return;
                mZOriginShift = value;

                OnZOriginShiftChanged();
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => ZOriginShift));
            }
        }

        // Spacegroup check box - must ensure it is selected before "Ok" button is enabled

        public bool UseSpacegroup
        {
            get => mUseSpacegroup;
            set
            {
                if (mUseSpacegroup == value) return;
                mUseSpacegroup = value;

                // Several commands observe this property, so toggling it also re-evaluates their
                // CanExecute; the handler switches between deriving GEPs from a spacegroup and
                // using the list as entered.
                OnUseSpacegroupChanged();
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => UseSpacegroup));
            }
        }

        // List of optional Geps for selecting a custom lattice type
        public IEnumerable<VMLatticeType> LatticeTypes
        {
            get => mLatticeTypes;
            private set
            {
                // Set once in the constructor; SetLatticeType, the LatticeType setter and
                // ValidateSpacegroupAndUpdate search it in list order.
                if (Equals(LatticeTypes, value)) return;
                mLatticeTypes = value;
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => LatticeTypes));
            }
        }
        
        // Theis is for customised lattice type, not for showing lattice type selection from spacegroup
        public VMLatticeType SelectedLatticeType
        {
            get => mSelectedLatticeType;
            set
            {
                if (Equals(mSelectedLatticeType, value)) return;
                mSelectedLatticeType = value;
                // LatticeType is computed from this field, so its notification is raised here as
                // well, before the handler rebuilds the preview and the lattice text.
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => LatticeType));
                OnSelectedLatticeTypeChanged();
                OnPropertyChanged(() => SelectedLatticeType);
            }
        }

        public char LatticeType
        {
            get
            {
                // '?' stands for no selection; assigning a letter that matches no entry, such as
                // '?', leaves SelectedLatticeType null and the getter returns '?' again.
                return SelectedLatticeType?.LatticeType ?? '?';
            }
            set
            {
                // The comparison is on the derived letter, so reassigning the current letter does
                // nothing, even when a different cell choice would pick another entry with the
                // same letter.
                if (LatticeType == value) return;

                Logger.Instance.WarnFormat(
                    "Selecting LatticeType {0} CellChoice {1}",
                    value, 
                    CellChoice);

                char cellChoice = CellChoice;

                // Prefers an entry matching both the letter and the current cell choice, otherwise
                // the first entry with the letter. Example: 'R' with CellChoiceNone matches
                // neither R entry exactly, so the fallback picks the rhombohedral one, which comes
                // first in the list.
                var t = LatticeTypes.FirstOrDefault(l =>
                    l.LatticeType == value && l.CellChoice == CellChoice);

                if (t == null)
                {
                    Logger.Instance.WarnFormat(
                        "LatticeType {0} CellChoice {1} combination not valid",
                        value, 
                        cellChoice);

                    t = LatticeTypes.FirstOrDefault(l => l.LatticeType == value);
                    if (t != null)
                        Logger.Instance.WarnFormat("SelectLatticeType {0} : {1}",
                            t.LatticeType, t.Description);
                }

                // Assigning through the property runs its handler, which rebuilds the preview and
                // the lattice heading unless Updating is set.
                SelectedLatticeType = t;

                if (SelectedLatticeType != null)
                    Logger.Instance.WarnFormat("Set SelectLatticeType {0} : {1}",
                        SelectedLatticeType.LatticeType, SelectedLatticeType.Description);

                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => LatticeType));
            }
        }

        // List of optional Geps for building a custom symmetry
        public ObservableCollection<VMSymmetryOperator> GEPS
        {
            get => mGEPS;
            set
            {
                if (Equals(mGEPS, value)) return;
                mGEPS = value;
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => GEPS));
            }
        }

        // List of selected Geps in list box
        // ReSharper disable once InconsistentNaming
        public IList SelectedGEPS
        {
            get => mSelectedGEPS;
            set
            {
                if (Equals(mSelectedGEPS, value)) return;
                mSelectedGEPS = value;

                // Changing the selection only recolours and relabels the existing preview atoms;
                // the crystal is not rebuilt.
                OnSelectedGEPSChanged();
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => SelectedGEPS));
            }
        }

        // The edit mode property can be used by the dialog box
        // to determine if it should be processing data or validating data.
        // If we are just treating editing the data then we should probably
        // not be performing the process/clean up/update functions that would
        // otherwise happen with that event.
        public bool EditMode
        {
            get => mEditMode;
            private set
            {
                // Toggled around adding an operator in OnAddGEPCommand; this class only sets it.
                if (mEditMode == value) return;
                mEditMode = value;
                OnPropertyChanged(() => EditMode);
            }
        }

        // IsValid marks if the data entered is currently valid
        // maintained for validation purposes. If not valid the
        // OK button should be disabled.
        public bool IsValid
        {
            get => mIsValid;
            set
            {
                if (mIsValid == value) return;
                mIsValid = value;

                // Becoming invalid triggers a duplicate sweep of GEPS; becoming valid again does
                // nothing.
                OnIsValidChanged();
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => IsValid));

            }
        }

        public ICommand AddGEPCommand
        {
            get => mAddGEPCommand;
            private set
            {
                if (Equals(mAddGEPCommand, value)) return;
                mAddGEPCommand = value;
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => AddGEPCommand));

            }
        }

        public ICommand RemoveGEPCommand
        {
            get => mRemoveGEPCommand;
            private set
            {
                if (Equals(mRemoveGEPCommand, value)) return;
                mRemoveGEPCommand = value;
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => RemoveGEPCommand));

            }
        }

        public ICommand MakePrimitiveLatticeCommand
        {
            get => mMakePrimitiveLatticeCommand;
            private set
            {
                if (Equals(mMakePrimitiveLatticeCommand, value)) return;
                mMakePrimitiveLatticeCommand = value;
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => MakePrimitiveLatticeCommand));

            }
        }

        /// <summary>
        /// Null after Restart and set to ApplyCommand at the end of UpdateWithSpacegroupSymbol, so
        /// the Ok binding has a command only once the pane has been set up with input.
        /// </summary>
        public ICommand OkCommand
        {
            get => mOkCommand;
            private set
            {
                if (Equals(mOkCommand, value)) return;
                mOkCommand = value;
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => OkCommand));

            }
        }
        
        public ICommand ApplyCommand
        {
            get => mApplyCommand;
            private set
            {
                if (Equals(mApplyCommand, value)) return;
                mApplyCommand = value;
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => ApplyCommand));

            }
        }

        public ICommand PrintToLogCommand
        {
            get => mPrintToLogCommand;
            private set
            {
                if (Equals(mPrintToLogCommand, value)) return;
                mPrintToLogCommand = value;
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => PrintToLogCommand));

            }
        }

        public ICommand AddCentreSymmetryCommand
        {
            get => mAddCentreSymmetryCommand;
            private set
            {
                if (Equals(mAddCentreSymmetryCommand, value)) return;
                mAddCentreSymmetryCommand = value;
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => AddCentreSymmetryCommand));

            }
        }

        public ICommand GenerateAllPositionsCommand
        {
            get => mGenerateAllPositionsCommand;
            private set
            {
                if (Equals(mGenerateAllPositionsCommand, value)) return;
                mGenerateAllPositionsCommand = value;
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => GenerateAllPositionsCommand));

            }
        }

        public ICommand DetectLatticeTypeCommand
        {
            get => mDetectLatticeTypeCommand;
            private set
            {
                if (Equals(mDetectLatticeTypeCommand, value)) return;
                mDetectLatticeTypeCommand = value;
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => DetectLatticeTypeCommand));

            }
        }

        public ICommand ClearListCommand
        {
            get => mClearListCommand;
            private set
            {
                if (Equals(mClearListCommand, value)) return;
                mClearListCommand = value;
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => ClearListCommand));

            }
        }

        /// <summary>
        /// Written only at the end of ValidateSpacegroupAndUpdate; in spacegroup mode UpdatePreview
        /// ignores the symbol and hides the motif while this is false.
        /// </summary>
        public bool IsValidSpacegroup
        {
            get => mIsValidSpacegroup;
            private set
            {
                if (mIsValidSpacegroup == value) return;
                mIsValidSpacegroup = value;
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => IsValidSpacegroup));
            }
        }

        /// <summary>
        /// Private setter; when true, UpdatePreview asks CMSpaceGroups for the cell constraints of
        /// the symbol instead of using a fixed cubic cell.
        /// </summary>
        public bool ConstrainCellParameters
        {
            get => mConstrainCellParameters;
            private set
            {
                if (mConstrainCellParameters == value) return;
                mConstrainCellParameters = value;
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => ConstrainCellParameters));
            }
        }

        /// <summary>
        /// Holds the crystal system, spacegroup number and any origin-choice and cell-choice text
        /// built in ValidateSpacegroupAndUpdate, or "Symbol not recognized".
        /// </summary>
        public string SpacegroupInformation
        {
            get => mSpacegroupInformation;
            private set
            {
                if (string.Equals(mSpacegroupInformation, 
                        value, StringComparison.Ordinal)) return;
                mSpacegroupInformation = value;
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => SpacegroupInformation));
            }
        }

        /// <summary>
        /// Heading with the total position count and, for centred lattices, the list of centring
        /// translations, built by UpdateLatticeInfoField.
        /// </summary>
        public string LatticeTypeInformation
        {
            get => mLatticeTypeInformation;
            private set
            {
                if (string.Equals(mLatticeTypeInformation, 
                        value, StringComparison.Ordinal)) return;
                mLatticeTypeInformation = value;
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => LatticeTypeInformation));
            }
        }

        #endregion
        // ====================================================
        #region Public Properties = Enability & Visibility

        #endregion
        // ====================================================
        #region Public Properties = Commands

        // Measurements are kept in the scale below
        //
        //                        +X (2)
        //                        +H
        //                                 +Z (0)
        // +Y (1) +K +X (0)      *--*     +L
        //                      /  /|
        //                     *--* |
        //                     |  | |
        //    +K        +Y (2) |  | *    +X (1)
        // +H +L                 |  |/
        //                       *--*
        //                     +Y (1) +L
        //    +Z (3) +H

        // NB - Screen X is 0, Screen Y is 1, Screen Z is 2
        // according to the Hall Magnussen system this is not
        // the same as the X Y Z co-ordinates!  Screen X is C
        // axis (Hall Magnussen Z). Screen Y is B axis (Hall Magnussen
        // Y). Screen Z is Hall Magnussen X.

        public ICommand ResetXMotifCommand
        {
            get => mResetXMotifCommand;
            private set
            {
                if (Equals(mResetXMotifCommand, value)) return;
                mResetXMotifCommand = value;
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => ResetXMotifCommand));

            }
        }

        public ICommand ResetYMotifCommand
        {
            get => mResetYMotifCommand;
            private set
            {
                if (Equals(mResetYMotifCommand, value)) return;
                mResetYMotifCommand = value;
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => ResetYMotifCommand));

            }
        }

        public ICommand ResetZMotifCommand
        {
            get => mResetZMotifCommand;
            private set
            {
                if (Equals(mResetZMotifCommand, value)) return;
                mResetZMotifCommand = value;
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => ResetZMotifCommand));

            }
        }
        
        public ICommand ZoomInCommand
        {
            get => mZoomInCommand;
            private set
            {
                if (Equals(mZoomInCommand, value)) return;
                mZoomInCommand = value;
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => ZoomInCommand));

            }
        }
        
        public ICommand ZoomOutCommand
        {
            get => mZoomOutCommand;
            private set
            {
                if (Equals(mZoomOutCommand, value)) return;
                mZoomOutCommand = value;
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => ZoomOutCommand));

            }
        }

        public ICommand AutoScaleCommand
        {
            get => mAutoScaleCommand;
            private set
            {
                if (Equals(mAutoScaleCommand, value)) return;
                mAutoScaleCommand = value;
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => AutoScaleCommand));

            }
        }

        public ICommand SpinCommand
        {
            get => mSpinCommand;
            private set
            {
                if (Equals(mSpinCommand, value)) return;
                mSpinCommand = value;
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => SpinCommand));

            }
        }

        public ICommand BackgroundCommand
        {
            get => mBackgroundCommand;
            private set
            {
                if (Equals(mBackgroundCommand, value)) return;
                mBackgroundCommand = value;
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => BackgroundCommand));

            }
        }

        #endregion
        // ====================================================
        #region Public Properties = Tracked Properties

        public double XMotif
        {
            get => mXMotif;
            set
            {
                if (mXMotif == value) return;
                mXMotif = value;

                // Motif coordinates are fractional; each change moves the single motif site, and
                // the rebuilt crystal places every generated copy of it again.
                OnXMotifChanged();
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => XMotif));

            }
        }

        public double YMotif
        {
            get => mYMotif;
            set
            {
                if (mYMotif == value) return;
                mYMotif = value;

                OnYMotifChanged();
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => YMotif));

            }
        }

        public double ZMotif
        {
            get => mZMotif;
            set
            {
                if (mZMotif == value) return;
                mZMotif = value;

                OnZMotifChanged();
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => ZMotif));

            }
        }

        /// <summary>
        /// Mirror of the graph view's primary selection, set each time UpdatePreview adds a new
        /// crystal, so bindings can follow the current preview object.
        /// </summary>
        public CMStructure PrimarySelection
        {
            get => mPrimarySelection;
            private set
            {
                if (Equals(mPrimarySelection, value))
                    return;

                mPrimarySelection = value;
                OnPropertyChanged(() => PrimarySelection);
            }
        }

        public bool ShowViewDirection
        {
            get => mShowViewDirection;
            set
            {
                if (mShowViewDirection == value) return;

                mShowViewDirection = value;
                // Nothing happens because placement of the inset isn't managed here.
                OnPropertyChanged(() => ShowViewDirection);
            }
        }

        public bool AutoRotate
        {
            get => mAutoRotate;
            set
            {
                if (mAutoRotate == value) return;

                mAutoRotate = value;
                // Nothing happens because placement of the inset isn't managed here.
                OnPropertyChanged(() => AutoRotate);
            }
        }

        public bool ShowPreview
        {
            get => mShowPreview;
            set
            {
                if (mShowPreview == value) return;

                mShowPreview = value;
                // Nothing happens because placement of the inset isn't managed here.
                OnPropertyChanged(() => ShowPreview);
            }
        }

        public bool ShowUnitCell
        {
            get => mShowUnitCell;
            set
            {
                if (mShowUnitCell == value) return;

                mShowUnitCell = value;

                // The handler runs before the notification; during construction GraphView and the
                // toolbar are still null, so it only stores the value.
                OnShowUnitCellChanged();
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => ShowUnitCell));

            }
        }

        public bool ShowPlanes
        {
            get => mShowPlanes;
            set
            {
                if (mShowPlanes == value) return;

                mShowPlanes = value;

                // Cell dividers are the three lattice planes UpdatePreview adds; ReplotAtoms
                // toggles them without rebuilding the crystal.
                OnShowPlanesChanged();
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => ShowPlanes));

            }
        }

        public bool ShowLabels
        {
            get => mShowLabels;
            set
            {
                if (mShowLabels == value) return;

                mShowLabels = value;

                // Labels need the generating operator of each motif atom, which ReplotAtoms looks
                // up only when labels are on or operators are selected.
                OnShowLabelsChanged();
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => ShowLabels));

            }
        }

        public bool ShowOriginShift
        {
            get => mShowOriginShift;
            set
            {
                if (mShowOriginShift == value) return;

                mShowOriginShift = value;

                // The origin markers are built inside UpdatePreview, so toggling them needs a full
                // rebuild rather than a replot.
                OnShowOriginShiftChanged();
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => ShowOriginShift));

            }
        }

        public bool ShowGrid
        {
            get => mShowGrid;
            set
            {
                if (mShowGrid == value) return;

                mShowGrid = value;

                // Grid and axes are flags on the displayed crystal, so a redraw is enough;
                // UpdatePreview copies the same flags onto each new crystal so they survive a
                // rebuild.
                OnShowGridChanged();
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => ShowGrid));
            }
        }

        public bool ShowAxes
        {
            get => mShowAxes;
            set
            {
                if (mShowAxes == value) return;

                mShowAxes = value;

                OnShowAxesChanged();
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => ShowAxes));
            }
        }


        // Show specific view features, although the initial trigger is an event attached
        // as part of the object model (ie setting ShowLabel=0 in a structure/object)
        // the ensuing action must be controlled by something here (eg if we have selected
        // Atom Labels to appear then we would set the ShowAtomsLabel flag.
        private void OnShowUnitCellChanged()
        {
            // Update the menu item
            ViewItemChanged("Unit Cell", ShowUnitCell);

            // Update the graph
            if (GraphView != null)
            {
                // Ensure the current crystal cell frame visibility is set
                CurrentCrystal.CellFrame.Show = ShowUnitCell;
                CurrentCrystal.RedimensionPlot();

                // Tell the graph to redraw
                GraphView.Draw();
            }
        }

        private void OnShowPlanesChanged()
        {
            // Update the menu item
            ViewItemChanged("Cell Dividers", ShowPlanes);

            // Update the graph
            ReplotAtoms();
        }

        private void OnShowLabelsChanged()
        {
            // Update the menu item
            ViewItemChanged("Atom Labels", ShowLabels);

            // Update the graph
            ReplotAtoms();
        }

        private void OnShowOriginShiftChanged()
        {
            // Update the menu item
            ViewItemChanged("Origin Shift", ShowOriginShift);

            // Update the preview
            UpdatePreview();
        }

        private void OnShowGridChanged()
        {
            // Update the menu item
            ViewItemChanged("Grid", ShowGrid);

            // Update the graph
            if (GraphView != null)
            {
                // Writes to the graph view's selected structure, which UpdatePreview keeps
                // pointing at the preview crystal.
                GraphView.PrimarySelection.PlotSpecs.ShowGrid = ShowGrid;
                GraphView.Draw();
            }
        }

        private void OnShowAxesChanged()
        {
            // Update the menu item
            ViewItemChanged("Axes", ShowAxes);

            // Update the graph
            if (GraphView != null)
            {
                GraphView.PrimarySelection.Axes.Show = ShowAxes;
                GraphView.Draw();
            }
        }

        /// <summary>
        /// Finds the first menu option whose text contains the feature name and rewrites it as the
        /// action the next click performs. Example: ShowGrid becoming true turns "Show Grid" into
        /// "Hide Grid". Matching is by substring, so each feature name must be distinct within the
        /// menu.
        /// </summary>
        private void ViewItemChanged(string text, bool value)
        {

            // Update the Toolbar string
            var item = ViewToolbarItem
                ?.ContextMenuItems
                .FirstOrDefault(i => i is CMToolbarMenuOption &&
                                     (i as CMToolbarMenuOption)?.Text.Contains(text) == true)
                as CMToolbarMenuOption;

            if (item != null) item.Text = value ? $"Hide {text}" : $"Show {text}";

        }

        public VMGraphView GraphView
        {
            get => mGraphView;
            private set
            {
                if (Equals(mGraphView, value)) return;

                mGraphView = value;
                // CurrentCrystal is derived from GraphView, so it is announced too.
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => CurrentCrystal));
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => GraphView));
            }
        }

        /// <summary>
        /// Reads GraphView without a null check; callers check GraphView first or run only after
        /// the constructor has created it. Yields null when the selection is not a crystal.
        /// </summary>
        private CMCrystal CurrentCrystal => GraphView.PrimarySelection as CMCrystal;

        public CMToolbar Toolbar
        {
            get => mToolbar;
            private set
            {
                if (Equals(mToolbar, value)) return;

                mToolbar = value;
                OnPropertyChanged(CMUtils.StaticReflection
                    .GetMemberName(() => Toolbar));
            }
        }

        /// <summary>
        /// Created in the constructor; Init subscribes to its property changes so a pick in the
        /// browser drives validation here.
        /// </summary>
        public VMSpacegroupBrowser SpacegroupBrowser
        {
            get => mSpacegroupBrowser;
            private set
            {
                if (Equals(mSpacegroupBrowser, value))
                    return;

                mSpacegroupBrowser = value;
                OnPropertyChanged(() => SpacegroupBrowser);

            }
        }

        /// <summary>
        /// Built with the same GraphView, so its rotation controls act on the preview.
        /// </summary>
        public VMRotator VMRotator
        {
            get => mVMRotator;
            private set
            {
                if (Equals(mVMRotator, value))
                    return;

                mVMRotator = value;
                OnPropertyChanged(() => VMRotator);

            }
        }

        /// <summary>
        /// Receives OnSetViewDirectionCommand as the callback it invokes with the chosen
        /// directions.
        /// </summary>
        public VMSymmetryExplorerViewDirection VMViewDirection
        {
            get => mVMViewDirection;
            private set
            {
                if (Equals(mVMViewDirection, value))
                    return;

                mVMViewDirection = value;
                OnPropertyChanged(() => VMViewDirection);

            }
        }
        
        public CMColor BackgroundColor
        {
            get => mBackgroundColor;
            set
            {
                if (Equals(mBackgroundColor, value))
                    return;

                mBackgroundColor = value;

                // Applied to the current crystal only when not Updating and a crystal exists; the
                // first assignment in UpdatePreview happens before any crystal is selected, so it
                // just records the white default.
                OnBackgroundColorChanged();
                OnPropertyChanged(() => BackgroundColor);

            }
        }

        public bool Close
        {
            get => mClose;
            set
            {
                if (mClose == value) return;

                mClose = value;
                OnPropertyChanged(() => Close);
            }
        }

        #endregion
        // ====================================================
        #region Constructors
          
        /// <inheritdoc />
        public VMSymmetryExplorer()
        {
            // Resolving services needs the Prism container, which is absent in the designer; a
            // throwaway DependencyObject serves only to query design mode.
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                var ea = ContainerLocator.Container.Resolve<IEventAggregator>();
                WindowLogEvent = ea.GetEvent<WindowLogEvent>();
                NavigationService = ContainerLocator.Container.Resolve<INavigationService>();
            }

            // ObservesProperty makes Prism re-query CanExecute when UseSpacegroup changes, so
            // list-editing commands are enabled only in custom-operator mode.
            AddGEPCommand = new DelegateCommand(
                OnAddGEPCommand,
                () => UseSpacegroup == false)
                .ObservesProperty(() => UseSpacegroup);

            // Removal also needs a non-empty selection, so SelectedGEPS is observed as well.
            RemoveGEPCommand = new DelegateCommand(
                OnRemoveGEPS,
                () => UseSpacegroup == false && 
                      SelectedGEPS       != null && 
                      SelectedGEPS.Count > 0)
                .ObservesProperty(() => SelectedGEPS)
                .ObservesProperty(() => UseSpacegroup);

            ApplyCommand = new DelegateCommand(OnApplyCommand);

            // Enabled only for a centred lattice type; the check follows SelectedLatticeType, the
            // field that LatticeType is derived from.
            MakePrimitiveLatticeCommand = new DelegateCommand(
                OnMakePrimitiveLatticeCommand,
                () => SelectedLatticeType != null &&
                      SelectedLatticeType.IsPrimitiveLattice == false)
                .ObservesProperty(() => SelectedLatticeType);

            PrintToLogCommand = new DelegateCommand(OnPrintLogCommand);

            AddCentreSymmetryCommand = new DelegateCommand(
                OnAddCentreSymmetryCommand,
                () => UseSpacegroup == false)
                .ObservesProperty(() => UseSpacegroup);

            DetectLatticeTypeCommand = new DelegateCommand(
                OnDetectLatticeTypeCommand,
                () => UseSpacegroup == false)
                .ObservesProperty(() => UseSpacegroup);

            GenerateAllPositionsCommand = new DelegateCommand(
                OnGenerateAllPositionsCommand,
                () => UseSpacegroup == false)
                .ObservesProperty(() => UseSpacegroup);

            ClearListCommand = new DelegateCommand(
                OnClearListCommand,
                () => UseSpacegroup == false)
                .ObservesProperty(() => UseSpacegroup);

            ResetXMotifCommand = new DelegateCommand(OnResetXMotifCommand);
            ResetYMotifCommand = new DelegateCommand(OnResetYMotifCommand);
            ResetZMotifCommand = new DelegateCommand(OnResetZMotifCommand);

            // Zoom, scale, spin and background commands have no CanExecute condition and work in
            // both modes.
            ZoomInCommand = new DelegateCommand(OnZoomInCommand);
            ZoomOutCommand = new DelegateCommand(OnZoomOutCommand);
            AutoScaleCommand = new DelegateCommand(OnAutoScaleCommand);
            SpinCommand = new DelegateCommand(OnSpinCommand);
            BackgroundCommand = new DelegateCommand(OnBackgroundCommand);

            // Initial setup of object properties
            LatticeTypes = new List<VMLatticeType>
            {
                new VMLatticeType('P'),
                new VMLatticeType('A'),
                new VMLatticeType('B'),
                new VMLatticeType('C'),
                new VMLatticeType('I'),
                new VMLatticeType('F'),
                new VMLatticeType('R')
                {
                    CellChoice = CMSpaceGroups.CellChoiceRhombohedral
                },
                new VMLatticeType('R')
                {
                    Description = "R (Hex.)",
                    CellChoice = CMSpaceGroups.CellChoiceHexagonal
                }
            };

            // Updating stays true through the defaults below, so symbol, lattice and motif
            // handlers only store values; the Show handlers return early too, because GraphView
            // and the toolbar do not exist yet.
            Updating = true;

            IsValid = true;

            // Both symbol fields start at "P 1" without validation; validation is left to Restart
            // or UpdateWithSpacegroupSymbol, after Init has created GEPS.
            EditingSpacegroupSymbol = SpacegroupSymbol = "P 1";
            OriginChoice = OriginChoice.Default;
            CellChoice = CMSpaceGroups.CellChoiceNone;
            // Selecting the first entry ('P') first makes the following LatticeType = 'P' a no-op,
            // since that setter returns when the letter already matches.
            SelectedLatticeType = LatticeTypes.First();
            LatticeType = 'P';
            UseSpacegroup = true;
            IsValidSpacegroup = true;
            YOriginShift = ZOriginShift = XOriginShift = 0.0;
            // The motif resets run while Updating is true, so they only store the default
            // fractions 0.07, 0.117 and 0.09.
            OnResetXMotifCommand();
            OnResetYMotifCommand();
            OnResetZMotifCommand();
            ShowPreview = true;
            AutoRotate = false;

            // These defaults match the captions BuildToolbar gives the View menu, for example
            // ShowGrid false with "Show Grid" and ShowAxes true with "Hide Axes", because
            // ViewItemChanged cannot run yet.
            ShowPlanes = true;
            ShowUnitCell = true;
            ShowAxes = true;
            ShowGrid = false;
            ShowLabels = false;
            ShowOriginShift = true;

            // View models for the pane
            GraphView = new VMGraphView();
            // GraphView must exist before VMRotator, which is handed it, and the browser must
            // exist before Init subscribes to it.
            SpacegroupBrowser = new VMSpacegroupBrowser();
            VMRotator = new VMRotator(GraphView);
            VMViewDirection = new VMSymmetryExplorerViewDirection(OnSetViewDirectionCommand);

            // Build up the toolbar
            BuildToolbar();

            // No preview is built here; the first UpdatePreview comes from Restart or
            // UpdateWithSpacegroupSymbol.
            Updating = false;
        }

        public void OnClose()
        {
            // This is a window model so tidy it up.
            if (GraphView != null)
            {
                // GraphView.AutoRotate is used as a toggle, here only while rotation is running,
                // so closing the pane stops it.
                if (GraphView.IsAutoRotating)
                    GraphView.AutoRotate();
            }
        }


        public void Restart()
        {
            // Init must come first so GEPS exists before validation reloads it; the stored
            // SpacegroupSymbol is then validated without writing back.
            Init();

            // Update the spacegroup controls
            ValidateSpacegroupAndUpdate(SpacegroupSymbol);
            // And the gep/lattice type controls
            SelectedGEPS = new object[0]; // empty array
            // Clears the Ok binding until UpdateWithSpacegroupSymbol installs ApplyCommand again.
            OkCommand = null;
        }

        // This is used by CMGenerateSymmetryOperatorCommand to initialise the pane
        // Since CMSymmetryExplorer is a singleton pane, this method will be called
        // everytime the pane is requested
        public void UpdateWithSpacegroupSymbol(string symbol, 
            int origin, 
            char cell, 
            IEnumerable<CMSymmetryOperator> inputGeps,
            CMVector originShift)
        {
            // Updating is set before the origin shift is copied, but only the symbol and choice
            // setters below honour it, so those do not validate one by one.
            Updating = true;
            Init();

            XOriginShift = originShift.X;
            YOriginShift = originShift.Y;
            ZOriginShift = originShift.Z;

            // Set pane up according to input SpacegroupSymbol or inputGeps
            if (!String.IsNullOrEmpty(symbol))
            {
                // Symbol, origin and cell choice are stored first and validated once with update
                // true, which writes the normalised symbol back and reloads GEPS from the table.
                SpacegroupSymbol = symbol;
                OriginChoice = EnumConverter<OriginChoice>.ToEnum(origin);
                CellChoice = cell;
                // These values must be provided because we cannot guess them without full algorithm
                ValidateSpacegroupAndUpdate(SpacegroupSymbol, true);
            }
            else if (inputGeps != null && inputGeps.Count() > 0)
            {
                // The caller's operators replace the list, and '?' clears the lattice selection so
                // detection starts from the operators alone.
                GEPS.Clear();
                GEPS.AddRange( inputGeps.Select( g => new VMSymmetryOperator(g) ) );
                LatticeType = '?';
                // OnDetectLatticeTypeCommand ends with Updating false, so setting UseSpacegroup
                // false runs its handler when the value changes; the explicit call makes the
                // switch to custom mode happen even when it was already false, clearing
                // SpacegroupSymbol and rebuilding the preview.
                OnDetectLatticeTypeCommand();
                UseSpacegroup = false;
                OnUseSpacegroupChanged();
            }
            else
            {
                // With neither a symbol nor operators, the pane falls back to "P 1" with the given
                // origin and cell choice.
                SpacegroupSymbol = "P 1";
                OriginChoice = EnumConverter<OriginChoice>.ToEnum(origin);
                CellChoice = cell;
                ValidateSpacegroupAndUpdate(SpacegroupSymbol, true);
            }

            Updating = false;

            // Installing ApplyCommand as Ok marks the pane as set up with input; Restart clears it
            // again.
            OkCommand = ApplyCommand;
        }

        /// <summary>
        /// Creates GEPS with one default operator and hooks both the collection and the browser,
        /// only while GEPS is null, so repeated calls from Restart or UpdateWithSpacegroupSymbol do
        /// not subscribe twice.
        /// </summary>
        private void Init()
        {
            // Initial installation of default GEPS(P1) when the spacegroup is Lattice P. 
            if (GEPS == null)
            {
                //This must create an ObservableList and not just a list
                // because any changes to the items must result in a listchange message
                // and call ListChanged. This will then fire a PropertyChanged event which
                // will force the system to update the preview.
                GEPS = new ObservableCollection<VMSymmetryOperator>
                {
                    new VMSymmetryOperator()
                };
                GEPS.CollectionChanged += GEPS_CollectionChanged;
                
                // SpacegroupBrowser changed property
                (SpacegroupBrowser as INotifyPropertyChanged)
                    .PropertyChanged += SpacegroupInSpacegroupBrowserChanged;
            }
        }

        // Installed in Init() above when a new VMSpacegroupBrowser is built.
        private void SpacegroupInSpacegroupBrowserChanged(object sender, PropertyChangedEventArgs e)
        {
            // Reacts only to changes of SpacegroupSelected; the name is taken from a lambda so it
            // follows a rename.
            if (e.PropertyName == StaticReflection.GetMemberName
                (SpacegroupBrowser, s => s.SpacegroupSelected))
            {
                // Any item in the SpacegroupBrowser can be chosen, for example,
                // "P2" in browser does not have origin choice but default origin 
                // choice will be None in CMSymmetryExplorer it since OriginChoice
                // is entered as None in CMGenerateSymmetryOperatorCommand
                // when "Edit Operator" menu is used in CMCrystalView or CMGraphView
                if (SpacegroupBrowser.SpacegroupSelected == null) return;
                
                // Updating brackets the three assignments so the symbol setter does not validate
                // before origin and cell choice are in place.
                Updating = true;
                SpacegroupSymbol = SpacegroupBrowser.SpacegroupString;
                OriginChoice = EnumConverter<OriginChoice>
                    .ToEnum(SpacegroupBrowser.OriginChoiceNumber);
                CellChoice = Convert.ToChar(SpacegroupBrowser.CellChoiceNumber);
                Updating = false;
                // update true writes the normalised symbol back; updateBrowser false keeps
                // validation from calling FindSpacegroup on the browser that just reported the
                // choice.
                ValidateSpacegroupAndUpdate(SpacegroupSymbol, true, false);
            }
        }


        /// <summary>
        /// Hooks the PropertyChanged of each added operator and unhooks removed ones, so editing a
        /// listed operator rebuilds the preview. Only Add and Remove actions are handled here.
        /// </summary>
        private void GEPS_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (var item in e.NewItems)
                {
                    // We need to know when an item changes so that we can update
                    (item as INotifyPropertyChanged)
                        .PropertyChanged += VMSymmetryExplorer_PropertyChanged;
                }
            }

            // Unhook from old items
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (var item in e.OldItems)
                {
                    (item as INotifyPropertyChanged)
                        .PropertyChanged -= VMSymmetryExplorer_PropertyChanged;
                }
            }

        }

        /// <summary>
        /// Any property change of any hooked operator causes a full rebuild.
        /// </summary>
        private void VMSymmetryExplorer_PropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            UpdatePreview();
        }


        #endregion
        // ====================================================
        #region Event Handler Code

        // Spacegroup Symbol field in Spacegroup Group Box
        private void OnEditingSpacegroupSymbolChanged()
        {
            // Typing validates without update, so the normalised text is not copied into
            // SpacegroupSymbol while editing, yet a valid symbol still replaces GEPS from the
            // table.
            if (!Updating) ValidateSpacegroupAndUpdate(EditingSpacegroupSymbol);
        }

        private void OnSpacegroupSymbolChanged()
        {
            if (!Updating) ValidateSpacegroupAndUpdate(SpacegroupSymbol);
        }

        private void OnUseSpacegroupChanged()
        {
            // Switching to spacegroup mode tries to identify a spacegroup from the current
            // operators. Switching to custom mode empties SpacegroupSymbol, and because Updating
            // is false that assignment validates an empty symbol, which ends invalid with "Symbol
            // not recognized" before the preview is rebuilt.
            if (!Updating)
            {
                // Update operator calculation to use spacegroup
                if (UseSpacegroup)
                {
                    // Avoid calling SpacegroupBrowser.FindSpacegroup
                    // if it is called, possible numerical error created
                    DetectSpacegroupFromGeps();
                }
                else
                {
                    // Make sure nothing of spacegroup is involved in generating geps
                    SpacegroupSymbol = "";
                    UpdatePreview();
                }
            }
        }

        private void OnSelectedLatticeTypeChanged()
        {
            // LatticeType is derived from the selection, so both the preview and the lattice
            // heading depend on it.
            if (!Updating)
            {
                UpdatePreview();
                UpdateLatticeInfoField();
            }
        }

        private void OnSelectedGEPSChanged()
        {
            ReplotAtoms();
        }

        private void OnXOriginShiftChanged()
        {
            UpdatePreview();
        }

        private void OnYOriginShiftChanged()
        {
            UpdatePreview();
        }

        private void OnZOriginShiftChanged()
        {
            UpdatePreview();
        }

        private void OnBackgroundColorChanged()
        {
            if (!Updating && CurrentCrystal != null)
            {
                CurrentCrystal.PlotSpecs.BackColor = BackgroundColor;
                GraphView.Draw();
            }
        }

        private void OnIsValidChanged()
        {
            if (!IsValid)
            {
                RemoveDuplicateGeps();
            }
        }

        // Motif measurements are all in fractional crystal units
        // ie values are always between 0 and 1
        private void OnXMotifChanged()
        {
            // Skipped while Updating, as for the motif resets in the constructor.
            if (Updating) return;

            UpdatePreview();
        }

        private void OnYMotifChanged()
        {
            if (Updating) return;

            UpdatePreview();
        }

        private void OnZMotifChanged()
        {
            if (Updating) return;

            UpdatePreview();
        }

        // Toolbar
        private void BuildToolbar()
        {
            // Builds the View menu, motif reset, orientation, auto-scale, zoom pair and background
            // items, then commits them as the default toolbar.
            Toolbar = new CMToolbar();
            // ImageRoot and ImagePrefix are assigned through the type, so they are static and
            // apply to every CMToolbarItem, not only these.
            CMToolbarItem.ImageRoot = "/AlreDor;component";
            CMToolbarItem.ImagePrefix = "CM";

            // Adding  View contextual item
            ViewToolbarItem = new CMToolbarContextualItem
            {
                Text = "View",
                ImagePath = "UnitCell",
                Alignment = HorizontalAlignment.Left
            };
            // Captions are the initial Show/Hide texts for the constructor defaults and contain
            // the names ViewItemChanged searches for; each command flips its property, whose
            // handler rewrites the caption.
            ViewToolbarItem.AddItem("Hide Unit Cell", 
                new DelegateCommand(() => ShowUnitCell = !ShowUnitCell));
            ViewToolbarItem.AddItem("Hide Cell Dividers", 
                new DelegateCommand(() => ShowPlanes = !ShowPlanes));
            ViewToolbarItem.AddSeparator();
            ViewToolbarItem.AddItem("Show Atom Labels", 
                new DelegateCommand(() => ShowLabels = !ShowLabels));
            ViewToolbarItem.AddItem("Hide Origin Shift", 
                new DelegateCommand(() => ShowOriginShift = !ShowOriginShift));
            ViewToolbarItem.AddSeparator();
            ViewToolbarItem.AddItem("Show Grid", 
                new DelegateCommand(() => ShowGrid = !ShowGrid));
            ViewToolbarItem.AddItem("Hide Axes", 
                new DelegateCommand(() => ShowAxes = !ShowAxes));
            Toolbar.AddItem(ViewToolbarItem);

            // Adding a Motif item
            Toolbar.AddItem(new CMToolbarMotifItem() { ExecuteCommand = new DelegateCommand(() => { OnResetXMotifCommand(); OnResetYMotifCommand(); OnResetZMotifCommand(); }) });

            // Adding an Orientation item
            Toolbar.AddItem(new CMToolbarOrientationItemMoleculeToCrystal(SpinCommand));

            // Adding a simple AutoScale item
            Toolbar.AddItem(
                new CMToolbarItem
                {
                    Text = "AutoScale",
                    ExecuteCommand = AutoScaleCommand
                }
            );

            // Adding Zoom scaling items
            var item = new CMToolbarTwoRepeatItem
            {
                Text = "Zoom",
                ImagePath = "ZoomOut",
                ExecuteCommand = ZoomInCommand
            };
            // The repeat item runs ZoomInCommand, which multiplies Scale by 0.99, and its second
            // button runs ZoomOutCommand, which multiplies it by 1.01.
            item.Item1 = new CMToolbarItem { Text = "Zoom In", ImagePath = "ZoomIn", ExecuteCommand = ZoomOutCommand };
            Toolbar.AddItem(item);

            // Adding an RightAligned background colour item
            Toolbar.AddItem(new CMToolbarItem
            {
                Text = "Background",
                ImagePath = "ColorPicker",
                Alignment = HorizontalAlignment.Right,
                ExecuteCommand = BackgroundCommand
            });

            // Commit the toolbar initialisation. Anything added after this point is only made
            // available while the MV is alive.
            Toolbar.CommitDefaultToolbar();
        }
        

        #endregion
        // ====================================================
        #region Private Code

        private void ValidateSpacegroupAndUpdate(string spacegroupSymbol, 
            bool update = false, 
            bool updateBrowser = true)
        {
            // Runs with Updating set so the property writes below do not re-enter validation; it
            // always ends by publishing information and validity, refreshing the lattice heading,
            // rebuilding the preview and clearing Updating.
            Updating = true;

            string spacegroupInformation = "Symbol not recognized";
            
            var isValid = false;
            var newIndex = 0;

            // An empty symbol skips all lookups and keeps the defaults: invalid and "Symbol not
            // recognized".
            if (spacegroupSymbol.Length > 0)
            {
                var originShift = new double[3];
                int originChoice = (int)OriginChoice;

                // The symbol goes to ConvertSpacegroupSymbol as UTF-8, and that call may rewrite
                // both the symbol and the origin choice through its ref arguments.
                var newSpacegroupSymbol = StringUtils.ToUTF8(spacegroupSymbol);
                isValid = CMSpaceGroups
                    .ConvertSpacegroupSymbol(ref newSpacegroupSymbol, ref originChoice);
                
                if (isValid)
                {
                    OriginChoice = EnumConverter<OriginChoice>.ToEnum(originChoice);
                    // The lattice letter is the first character of the normalised symbol; only R
                    // keeps its cell choice, every other letter resets it to none before the table
                    // lookup.
                    LatticeType = newSpacegroupSymbol[0];
                    if (LatticeType != 'R')
                        CellChoice = CMSpaceGroups.CellChoiceNone;

                    isValid = CMSpaceGroups
                        .GetSpacegroupIndex(newSpacegroupSymbol, (int)OriginChoice, CellChoice,
                            ref newIndex);
                    
                    if (isValid)
                    {
                        // The table entry's cell choice overrides the input, and the lattice entry
                        // is picked by letter and that cell choice; for R with hexagonal cell
                        // choice that is the "R (Hex.)" entry. If none matches, the selection is
                        // cleared.
                        CellChoice = CMSpaceGroups.Spacegroups[newIndex].cellChoice;

                        var lt = LatticeTypes.FirstOrDefault(l =>
                            l.LatticeType == LatticeType && l.CellChoice == CellChoice);

                        if (SelectedLatticeType != lt) SelectedLatticeType = lt;

                        // Starts the text as the crystal-system name followed by " (No. n)" with
                        // the table number; origin-choice and cell-choice text are appended below
                        // when they apply.
                        spacegroupInformation = string.Format(
                            CultureInfo.InvariantCulture,
                            "{0} (No. {1})",
                            CMSpaceGroups.CrystalSystemNameWithIndex(
                                CMSpaceGroups.GetCrystalSystem(newIndex)),
                            CMSpaceGroups.Spacegroups[newIndex].num);

                        // Print out origin choice separtately
                        if (CMSpaceGroups.IsDualOriginSpacegroup(newSpacegroupSymbol,
                                ref originShift))
                        {
                            // Only for spacegroups with two origins; an internal origin choice of
                            // 0 is printed as 1, other values as they are.
                            int origChoice = (int)OriginChoice;
                            if (origChoice == 0)
                                origChoice = 1;
                            spacegroupInformation += string.Format(
                                CultureInfo.InvariantCulture, " origin choice {0}", origChoice);
                        }
                        
                        var cellChoiceDescription = "";
                        if (CMSpaceGroups.GetCellChoiceDescription(
                            CMSpaceGroups.Spacegroups[newIndex].cellChoice,
                            ref cellChoiceDescription))
                        {
                            spacegroupInformation += ": " + cellChoiceDescription;
                        }

                        // With update set the normalised symbol replaces SpacegroupSymbol;
                        // Updating is true, so this does not validate again.
                        if (update)
                        {
                            SpacegroupSymbol = 
                                StringUtils.FromUTF8(newSpacegroupSymbol);
                        }

                        // The ops  -------------------
                        List<string> ops = null;
                        // GetGepsForSpacegroupIndex returns the table's operators as UTF-8 strings
                        // together with its own lattice letter, which is applied before GEPS is
                        // replaced.
                        char newLatticeType = 'P';
                        if (CMSpaceGroups.GetGepsForSpacegroupIndex(newIndex, ref newLatticeType,
                            ref ops))
                        {
                            List<CMSymmetryOperator> newGeps = new List<CMSymmetryOperator>();
                            for (int i = 0; i < ops.Count; i++)
                            {
                                CMSymmetryOperator op = new CMSymmetryOperator(
                                        StringUtils.FromUTF8(ops[i]));
                                newGeps.Add(op);
                            }

                            // Set lattice type
                            SetLatticeType(newLatticeType);

                            // Replace the GEPS. Must do it this way.
                            GEPS.Clear();
                            // Clear followed by AddRange keeps the same ObservableCollection
                            // instance, so its subscriptions and the view binding stay attached.
                            GEPS.AddRange(newGeps.Select(g => new VMSymmetryOperator(g)));
                        }

                        // The browser is searched with the symbol as passed in, not the normalised
                        // one.
                        if (updateBrowser)
                            SpacegroupBrowser.FindSpacegroup(spacegroupSymbol,
                            (int)OriginChoice, CellChoice);
                    }
                }
            }

            // These run for empty and invalid symbols too, so the fields, the heading and the
            // preview always reflect the last attempt.
            SpacegroupInformation = spacegroupInformation;
            IsValidSpacegroup = isValid;
            UpdateLatticeInfoField();
            UpdatePreview();
            Updating = false;
        }

        /// <summary>
        /// Same letter-then-cell-choice search as the LatticeType setter, but without its early
        /// return, so the entry is reselected even when the letter is unchanged.
        /// </summary>
        private void SetLatticeType(char newLatticeType)
        {
            Logger.Instance.WarnFormat(
                "Selecting LatticeType {0} CellChoice {1}", 
                newLatticeType, 
                CellChoice);

            char cellChoice = CellChoice;

            var t = LatticeTypes.FirstOrDefault(l =>
                l.LatticeType == newLatticeType &&
                l.CellChoice == CellChoice);

            if (t == null)
            {
                Logger.Instance.WarnFormat(
                    "LatticeType {0} CellChoice {1} combination not valid",
                    newLatticeType, 
                    cellChoice);

                // Fallback takes the first entry with the letter in list order; for 'R' with cell
                // choice none this is the rhombohedral entry.
                t = LatticeTypes.FirstOrDefault(l => 
                    l.LatticeType == newLatticeType);

                Logger.Instance.WarnFormat("SelectLatticeType {0} : {1}",
                    t.LatticeType, t.Description);
            }

            SelectedLatticeType = t;

            Logger.Instance.WarnFormat("Set SelectLatticeType {0} : {1}",
                SelectedLatticeType.LatticeType, 
                SelectedLatticeType.Description);
        }

        private void UpdateLatticeInfoField()
        {
            string latticeInfo = null;

            char latticeType = LatticeType;

            // A rhombohedral R cell is primitive, so it is counted like P, with no centring
            // translations.
            if (LatticeType == 'R' && CellChoice == CMSpaceGroups.CellChoiceRhombohedral)
            {
                latticeType = 'P';
            }

            if (latticeType == 'P')
            {
                // The singular wording is used only for exactly one operator; zero still gets the
                // plural form.
                if (GEPS.Count == 1)
                    latticeInfo = string.Format(
                    CultureInfo.InvariantCulture,
                    "Total of {0} general equivalent position:",
                    GEPS.Count);
                else
                    latticeInfo = string.Format(
                    CultureInfo.InvariantCulture,
                    "Total of {0} general equivalent positions:",
                    GEPS.Count);
            }
            else
            {
                // Bravais fills up to four rows of fractional centring translations and returns
                // their count. With bravaisCount 2 and 4 operators the heading reads "Total of 8
                // general equivalent positions:" followed by two "(a,b,c)+" entries.
                var lat = new double[4, 3];
                int bravaisCount = 0;

                CMSpaceGroups.Bravais(latticeType, ref bravaisCount, lat);

                latticeInfo = string.Format(
                    CultureInfo.InvariantCulture,
                    "Total of {0} general equivalent positions:\n",
                    (bravaisCount * GEPS.Count));
                for (int n = 0; n < bravaisCount; n++)
                {
                    var n1 = CMSpaceGroups.StringForFraction(lat[n, 0]);
                    var n2 = CMSpaceGroups.StringForFraction(lat[n, 1]);
                    var n3 = CMSpaceGroups.StringForFraction(lat[n, 2]);
                    latticeInfo += string.Format(
                        CultureInfo.InvariantCulture,
                        "({0},{1},{2})+   ",
                        n1, n2, n3);
                }
            }

            LatticeTypeInformation = latticeInfo;
        }

        private void UpdatePreview()
        {
            // Returns while the graph view does not exist, which is the case for every property
            // handler during construction.
            if (GraphView == null) return;

            // Prototype "Preview" crystal using existing View
            var atomLabelColor = new CMColor(1.0, 0.0, 0.0, 1.0);

            CMCrystal newCrystal;

            // Use existing crystal for orientation but remove it.
            var oldCrystal = GraphView.PrimarySelection as CMCrystal;
            // An existing preview is cloned as the base for the new one and removed from the graph
            // before the replacement is added.
            if (oldCrystal != null)
            {
                newCrystal = (CMCrystal)oldCrystal.Clone();
                GraphView.RemoveStructure(oldCrystal);
            }
            else // build a new crystal
            {
                // First build: a fresh crystal with a plot range of -0.2 to 1.2 on each fractional
                // axis, depth fading between 0.2 and 1.0, and cell faces filled at opacity 0.15.
                newCrystal = FactoryService.NewCrystal();
                newCrystal.AtomLabelType = CMAtomLabelType.kAtomLabelTypeSite;
                newCrystal.MinBSSphereRadius = 0.01;
                newCrystal.RangeMin = new CMVector(-0.2, -0.2, -0.2);
                newCrystal.RangeMax = new CMVector(1.2, 1.2, 1.2);
                newCrystal.ViewDn = new CMVector(0, 0, 1);
                newCrystal.Visible = true;
                newCrystal.PlotSpecs.UseDepthFading = true;
                newCrystal.PlotSpecs.DepthOpacityUpper = 1.0;
                newCrystal.PlotSpecs.DepthBaseUpper = 1.0;
                newCrystal.PlotSpecs.DepthPlateauUpper = 1.0;
                newCrystal.PlotSpecs.DepthPlateauLower = 0.8;
                newCrystal.PlotSpecs.DepthBaseLower = 0.2;
                newCrystal.PlotSpecs.DepthOpacityLower = 0.2;
                // Assigning BackgroundColor runs its handler, but no crystal is selected yet, so
                // it only records white for the colour window.
                BackgroundColor = newCrystal.PlotSpecs.BackColor = new CMColor(1.0, 1.0, 1.0, 1.0);
                newCrystal.CellFrame.EmphasizeFrontEdges = true;
                newCrystal.CellFrame.FillFaces = true;
                newCrystal.CellFrame.FaceOpacity = 0.15;
                newCrystal.CellFrame.Single = false;
                newCrystal.AtomLabelPosition = CMAtomLabelPosition.kAtomLabelPositionBottom;
            }

            // Now set preview crystal visual search  
            newCrystal.CellFrame.Show = ShowUnitCell;
            // Display flags are applied on every rebuild so the new crystal follows the current
            // menu state.
            newCrystal.PlotSpecs.ShowGrid = ShowGrid;
            newCrystal.Axes.Show = ShowAxes;

            // Setting up symmetry operators, origin shift, spacegroup and lattice type
            if (UseSpacegroup && IsValidSpacegroup &&
                !string.IsNullOrEmpty(SpacegroupSymbol))
            {
                // Spacegroup mode: the crystal receives the symbol and origin choice, and the GEPS
                // list is not passed in this branch.
                newCrystal.SpaceGroupSymbol = SpacegroupSymbol;
                // setting this will cause updates to be triggered
                newCrystal.OriginChoice = (int)OriginChoice;

                // If the SpaceGroupSymbol is empty make sure we clear the lattice symbol
                // too so we ensure the prototype as an empty GEPS list.
                if (!string.IsNullOrEmpty(newCrystal.SpaceGroupSymbol))
                {
                    newCrystal.LatticeType = newCrystal.SpaceGroupSymbol[0];
                }
                else
                {
                    newCrystal.LatticeType = 'P';
                    newCrystal.SpaceGroupSymbol = "";
                }

                // These short-circuit the Crystal GEPS calculation
                // ZalsaTor calculates GEP's in Spacegroup.cpp.
                // Disable them temporarily.
                if (ConstrainCellParameters)
                {
                    // An unequal starting cell lets GetCellConstraints impose the equalities of
                    // the spacegroup; for R the start is made rhombohedral (a=b=c=10, all angles
                    // 110) or hexagonal (a=b=9, alpha=beta=90, gamma=120).
                    double[] newCell = new double[] {8, 9, 10, 93, 97, 100};
                    
                    // constrain a-type parameters
                    if (newCrystal.LatticeType == 'R')
                    {
                        if (CellChoice == CMSpaceGroups.CellChoiceRhombohedral)
                        {
                            newCell[0] = newCell[1] = newCell[2];
                            newCell[3] = newCell[4] = newCell[5] = 
                                         110;
                        }
                        else
                        {
                            newCell[0] = newCell[1];
                            newCell[3] = newCell[4] = 90;
                            newCell[5] = 120;
                        }   
                    }

                    bool[] cellConstraints = new bool[6];
                    var ssname = 
                        StringUtils.ToUTF8(newCrystal.SpaceGroupSymbol);
                    CMSpaceGroups.GetCellConstraints(ssname,
                        ref newCell[0], ref newCell[1], ref newCell[2], 
                        ref newCell[3], ref newCell[4], ref newCell[5], 
                        cellConstraints);

                    newCrystal.A = newCell[0];
                    newCrystal.B = newCell[1];
                    newCrystal.C = newCell[2];
                    newCrystal.Alpha = newCell[3];
                    newCrystal.Beta = newCell[4];
                    newCrystal.Gamma = newCell[5];
                }
                else
                {
                    // Without constraints a 10 x 10 x 10 cell with right angles is used for every
                    // spacegroup.
                    newCrystal.C = newCrystal.B = newCrystal.A = 10.0;
                    newCrystal.Gamma = newCrystal.Beta = newCrystal.Alpha = 90.0;
                }
            }
            else
            {
                // Custom mode: no symbol, the lattice letter comes from the selection, and the
                // cell is rhombohedral (10, 110 degrees) or hexagonal (10, 10, 8, gamma 120) for R
                // and cubic 10 otherwise.
                newCrystal.SpaceGroupSymbol = "";

                // cell choice inside.
                newCrystal.LatticeType = LatticeType;
                if (newCrystal.LatticeType == 'R')
                {
                    if (CellChoice == CMSpaceGroups.CellChoiceRhombohedral)
                    {
                        newCrystal.C = newCrystal.B = newCrystal.A = 10.0;
                        newCrystal.Gamma = newCrystal.Beta = newCrystal.Alpha = 110.0;
                    }
                    else
                    {
                        newCrystal.A = newCrystal.B = 10.0;
                        newCrystal.C = 8.0;
                        newCrystal.Gamma = 120.0;
                        newCrystal.Beta = newCrystal.Alpha = 90.0;
                    }
                }
                else
                {
                    newCrystal.C = newCrystal.B = newCrystal.A = 10.0;
                    newCrystal.Gamma = newCrystal.Beta = newCrystal.Alpha = 90.0;
                }

                List<CMSymmetryOperator> newGeps;
                // For a centred letter the centring copies are appended here, so the crystal gets
                // the full list rather than the representative operators shown in the list box.
                if (LatticeType == 'P')
                {
                    newGeps = GEPS
                        .Select(g => g.SymmetryOperator)
                        .ToList();
                }
                else
                {
                    newGeps = ArrayByAppendingLatticeCentringGepsToArray(GEPS
                        .Select(g => g.SymmetryOperator))
                        .ToList();
                }
                newCrystal.Geps = newGeps.Clone().ToList();
                // Origin choice 0 is used because no spacegroup is involved in this branch.
                newCrystal.OriginChoice = 0;
            }

            // The origin shift is applied in both modes.
            CMVector newOriginShift = new CMVector(XOriginShift, YOriginShift, ZOriginShift);
            newCrystal.OriginShift = newOriginShift;

            CMSiteOccupant occupant;
            occupant = new CMSiteOccupant("Si", 1.0);
            // The motif is a single red Si site of radius 0.3 labelled "GEP" at the motif
            // fractions; Generate then builds the crystal's atoms from the site list.
            var motif = new CMSite(XMotif, YMotif, ZMotif, "GEP",
                new List<CMSiteOccupant> { occupant }, 0)
            {
                Radius = 0.3,
                Color = atomLabelColor,
                ShowLabel = ShowLabels,
                Visible = true
            };

            newCrystal.SetSites(new List<CMSite> { motif });

            newCrystal.Generate();

            // Scale is carried over from the previous preview, so a rebuild does not reset the
            // zoom.
            if (oldCrystal != null)
                newCrystal.PlotSpecs.Scale = oldCrystal.PlotSpecs.Scale;
            // UpdateScale only in crystalview, not here

            // Now add in the origin shift
            if (ShowOriginShift && !newOriginShift.IsEmpty())
            {
                // Origin markers: a hollow black site at minus the shift, placed at each cell
                // corner plus each centring translation. The loops make 2*2*2*bravaisCount atoms;
                // with shift (0.25,0,0) and P, x is -0.25 or 0.75 and only 0.75 lies inside the
                // default range -0.2 to 1.2, so four of the eight are visible.
                occupant = new CMSiteOccupant("Si", 1.0);
                var motif2 = new CMSite(-XOriginShift, -YOriginShift, -ZOriginShift, 
                    "Origin",
                    new List<CMSiteOccupant> { occupant }, 0)
                {
                    Radius = 0.3,
                    Color = new CMColor(0.0, 0.0, 0.0, 1.0),
                    ShowLabel = false,
                    SphereStyle = CMSphereStyle.kSphereStyleHollow,
                    Visible = true
                };
                newCrystal.SetSites(new List<CMSite> { motif, motif2 });

                // The marker atoms are built here by hand from fractional coordinates and
                // converted with the orientation matrix, not produced by Generate.
                CMMatrix ori = newCrystal.OriMat;
                var newAtoms = newCrystal.Atoms.ToList();

                var rangeMin = newCrystal.RangeMin;
                var rangeMax = newCrystal.RangeMax;

                // bravais is already initialised by CGBravaisMake on first use.
                var bravaisCount = 0;
                var lat = new double[4, 3];
                char latticeType = LatticeType;
                // Rhombohedral R again counts as primitive, matching UpdateLatticeInfoField.
                if (LatticeType == 'R' && CellChoice == CMSpaceGroups.CellChoiceRhombohedral)
                    latticeType = 'P';
                CMSpaceGroups.Bravais(latticeType, ref bravaisCount, lat);

                for (int m = 0; m < 2; m++)
                {
                    for (int n = 0; n < 2; n++)
                    {
                        for (int p = 0; p < 2; p++)
                        {
                            for (int q = 0; q < bravaisCount; q++)
                            {
                                var newCoord = newOriginShift
                                    .CopyWithScale(-1);

                                newCoord.X += m;
                                newCoord.Y += n;
                                newCoord.Z += p;

                                newCoord.X += lat[q, 0];
                                newCoord.Y += lat[q, 1];
                                newCoord.Z += lat[q, 2];

                                CMAtom newAtom = CMAtom.CreateEmtpy();
                                newAtom.FracCoordinates = newCoord;
                                newAtom.OrthoCoordinates = CMMatrixMath
                                    .MultiplyVector(ori, newAtom.FracCoordinates);
                                newAtom.Site = motif2;
                                newAtom.Color = motif2.Color;
                                newAtom.Radius = motif2.Radius;
                                newAtom.PlotRadius = motif2.PlotRadius;
                                newAtom.Visible = CMVectorMath.InRange(newCoord, rangeMin,
                                    rangeMax);

                                newAtoms.Add(newAtom);
                            }
                        }
                    }
                }

                newCrystal.SetAtoms(newAtoms);
            }


            // Handling of IsValidSpacegroup
            if (UseSpacegroup)
            {
                // In spacegroup mode an unrecognised symbol hides the motif and every atom
                // generated from it; custom mode always shows it.
                if (IsValidSpacegroup)
                    motif.Visible = true;
                else
                    motif.Visible = false;
            }
            else
            { 
                // No constraint without using spacegroup
                motif.Visible = true;
            }

            if (motif.Visible == false)
            {
                foreach (var atom in newCrystal.Atoms)
                {
                    if (atom.Site == motif)
                    {
                        atom.Visible = motif.Visible;
                    }
                }
            }



            // Finally we adjust the orientation so we always see the way we are looking..
            var viewDn = new CMVector(0.0, 0.0, -1.0);
            // Default view looks down -z with +y up; an existing preview passes on its view and
            // vertical directions so rebuilds keep the orientation.
            var vertDn = new CMVector(0.0, 1.0, 0.0);

            if (oldCrystal != null)
            {
                viewDn = oldCrystal.ViewDn;
                vertDn = oldCrystal.VerticalDirectionAsLatticeVector();
            }

            CMMatrix met = newCrystal.DirectMetricTensor;
            // The orientation is recomputed with the new crystal's metric tensor, because the cell
            // shape can change between rebuilds.
            CMMatrix rot = CMMatrixMath.OrientationMatrixWithVertical(met, viewDn, vertDn);

            newCrystal.ApplyOrientationMatrix(rot);

            // Lattice planes - always get made
            double op = 0.25;
            var latticePlanes = new List<CMLatticePlane>();

            // Three planes with indices (2,0,0), (0,2,0) and (0,0,2), each at opacity 0.25 and
            // bounded between (0,0,0) and (1,1,1), serve as the cell dividers toggled by
            // ShowPlanes.
            CMVector[] lp =
            {
                new CMVector(2.0, 0.0, 0.0),
                new CMVector(0.0, 2.0, 0.0),
                new CMVector(0.0, 0.0, 2.0)
            };

            for (int n = 0; n < 3; n++)
            {
                var plane = new CMLatticePlane();
                plane.Indices = lp[n];
                plane.Opacity = op;
                
                CMVector origin = new CMVector(0, 0, 0);
                CMVector positive = new CMVector(1, 1, 1);
                plane.ApplyNewIndicesWithMetricTensor(
                    newCrystal.DirectMetricTensor, 
                    newCrystal.ReciprocalMetricTensor, 
                    newCrystal.OriMat, 
                    origin, 
                    positive);
                plane.HasMoved = false;
                latticePlanes.Add(plane);
                plane.Show = ShowPlanes;
            }
            newCrystal.LatticePlanes = latticePlanes;


            // Added to drawing code
            GraphView.AddStructure(newCrystal);

            // Ugly code required to work around the fact that the PrimarySelection 
            // object is private. We should follow the xplorer code and create a 
            // LockView command instead which drives this setting (and also sets the xplorer).
            // Note that the view panel sets the preview model's primary selection when it
            // detects that the preview model has deselected it's primary object since the
            // Preview model is passive.
            PrimarySelection = GraphView.PrimarySelection = newCrystal;

            // This suppresses the Hiliting which makes changes to the PlotSpecs
            // which shouldn't happen on the preview object. Without this it is
            // possible to see orientation matrix changes while the pane is open.
            newCrystal.CellFrame.LineColor = GraphView.HiliteColor.Clone();

            // ReplotAtoms then applies colours, radii, labels and plane visibility to the new
            // atoms.
            ReplotAtoms();
        }

        /// <summary>
        /// Restyles the atoms of the current preview crystal without regenerating it, and expects
        /// UpdatePreview to have placed a crystal as the graph's primary selection.
        /// </summary>
        private void ReplotAtoms()
        {
            if (GraphView == null) return;

            var motifColor = new CMColor(0.5, 0.5, 0.5, 1.0);
            var selectedMotifColor = new CMColor(0.0, 0.0, 1.0, 1.0);
            var color = new CMColor(0.455, 0.816, 0.957, 1.0);
            var blackAndWhiteColor = new CMColor(0.7, 0.7, 0.7, 1.0);
            const double r = 0.6;

            var crystal = GraphView.PrimarySelection as CMCrystal;

            var useStereo = crystal.PlotSpecs.UseStereo;

            // NB- GEPS-selected does not update atom label when ShowLabels is off
            var inputGeps = SelectedGEPS != null
                ? SelectedGEPS
                    .Cast<VMSymmetryOperator>()
                    .Select(g => g.SymmetryOperator)
                    .ToList()
                : new List<CMSymmetryOperator>();

            List<CMSymmetryOperator> newGeps = null;
            // Selected operators are expanded with the lattice centring, so selecting one
            // representative also highlights its centred copies.
            if (inputGeps.Count > 0)
            {
                newGeps = ArrayByAppendingLatticeCentringGepsToArray(inputGeps).ToList();
            }
            else
            {
                newGeps = newGeps.Empty();
            }

            var reflectivity = new CMReflectivity(0.75, 0.25, 0.25, 2);
            crystal.AtomReflectivity = reflectivity;

            // The motif is the first site; origin markers belong to the second site and are never
            // matched or labelled.
            var motif = crystal.Sites.First();

            foreach (var atom in crystal.Atoms)
            {
                atom.Reflectivity = reflectivity.Clone();
                CMSymmetryOperator op = null;
                // The operator that generated an atom is looked up only when labels are on or
                // something is selected.
                if (ShowLabels || newGeps.Count > 0) // Make this happen only when needed
                {
                    if (atom.Site == motif)
                    {
                        op = crystal.SymmetryOperatorForAtom(atom);
                    }
                }

                var shouldSelectMotif = false;
                // An atom is highlighted when both the rotation and the translation of its
                // operator equal those of one selected operator.
                if (op != null)
                {
                    foreach (var newGep in newGeps)
                    {
                        // NB need to check both rotation and translation to avoid false positives
                        if (newGep.HasSameRotation(op) && newGep.HasSameTranslation(op))
                        {
                            shouldSelectMotif = true;
                            break;
                        }
                    }
                }

                // Stereo display uses a uniform grey for atoms and planes; otherwise selected
                // motif atoms turn blue and the rest keep their site colour.
                if (useStereo)
                    atom.Color = motifColor.Clone();
                else
                {
                    if (shouldSelectMotif)
                    {
                        atom.Color = selectedMotifColor.Clone();
                    }
                    else
                    {
                        atom.Color = atom.Site.Color.Clone();
                    }
                }


                // Selected motif positions are drawn enlarged
                if (shouldSelectMotif)
                {
                    // Highlighted atoms get radius 0.6, twice the 0.3 of the motif site.
                    atom.Radius = r;
                }
                else
                {
                    atom.Radius = atom.Site.Radius;

                }
                atom.SphereStyle = atom.Site.SphereStyle;

                if (ShowLabels && op != null)
                {
                    // The label is the operator's three coordinate expressions joined by commas.
                    atom.Label =
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "{0},{1},{2}",
                            op.FormattedXString(),
                            op.FormattedYString(),
                            op.FormattedZString());
                    atom.ShowLabel = true;
                }
                else
                {
                    atom.ShowLabel = false;
                }
            }

            foreach (var plane in crystal.LatticePlanes)
            {
                plane.Show = ShowPlanes;

                if (useStereo)
                    plane.Color = blackAndWhiteColor.Clone();
                else
                    plane.Color = color.Clone();
            }

            // Well we have moved stuff around and we need to repaint without recalculating
            GraphView.Draw();
        }

    #endregion
    // ====================================================
    #region See CMGEPs.cpp CMGEPs::ArrayByAppendingLatticeCentringGepsToArray

        // NB- This is obtained from the Bravais table (CMSpaceGroup.cpp), for A,B,C,I,F
        private IEnumerable<CMSymmetryOperator> ArrayByAppendingLatticeCentringGepsToArray(
            IEnumerable<CMSymmetryOperator> inputGeps)
        {
            /* This method generates additional GEP's required to construct the complete set of GEP's, given
		    * that the unique GEP's are defined. This procures a (3x3) matrix, and translation vector given
		    * any GEP row. A new GEP row is write made and appended to the table when the translation vector
		    * for the corresponding lattice is present in the trlat table.
		    *
		    * The translation vectors describing lattice points are written as enums for convenient comparison.
		    * Translation vectors are in the format: trlat = [ 0 0 0; 0 1/2 1/2; 1/2 0 1/2; 1/2 1/2 0; 1/2 1/2 1/2
		    * 				 1/3 2/3 2/3; 2/3 1/3 1/3] 
		    * NB: some of the translation vectors may be slightly inaccurate to allow an allowance
		    * for roundoff errors in the calculation.
		    */

            char latticeType = LatticeType;

            // A rhombohedral R cell is primitive, so no centring copies are added for it.
            if (LatticeType == 'R' && CellChoice == CMSpaceGroups.CellChoiceRhombohedral)
            {
                latticeType = 'P';
            }

            var lat = new double[4, 3];
            var bravaisCount = 0;
            // Row 0 of lat is skipped in the loop below. Example: 3 operators with bravaisCount 2
            // give 3 + 3 = 6 before duplicates are removed, or 3 + 9 = 12 with bravaisCount 4.
            CMSpaceGroups.Bravais(latticeType, ref bravaisCount, lat);

            if (bravaisCount > 1)
            {
                var newGeps = inputGeps.ToList();
                var count = newGeps.Count;

                // We walk through the list getting the count beforehand because
                // we are going to be adding things into the GEP list as we go...
                for (int i = 0; i < count; i++)
                {
                    var op = newGeps[i];
                    // j counts the lattice types; = 1 for 'P'
                    for (int j = 1; j < bravaisCount; j++)
                    {
                        // Each centring copy comes from Clone followed by AddTranslation with row
                        // j of lat.
                        var clone = (CMSymmetryOperator) op.Clone();
                        var shift = new CMVector(lat[j, 0], lat[j, 1], lat[j, 2]);
                        clone.AddTranslation(shift);
                        newGeps.Add(clone);
                    }
                }
                return ArrayByRemovingDuplicateGepsFromArray(newGeps);
            }
            else
            {
                // With a primitive lattice the input is returned as a new list without changes.
                return inputGeps.ToList();
            }
        }

        /// <summary>
        /// Keeps the first occurrence of each operator, in input order; each operator is compared
        /// with every kept one, so cost grows with the square of the count. Example: [A, B, A']
        /// where A' matches A in rotation and translation yields [A, B].
        /// </summary>
        private IEnumerable<CMSymmetryOperator> ArrayByRemovingDuplicateGepsFromArray(
            IEnumerable<CMSymmetryOperator> inputGeps)
        {
            var newGeps = new List<CMSymmetryOperator>();

            foreach (var gep in inputGeps)
            {
                bool foundMatch = false;

                foreach (var newGep in newGeps)
                {
                    // NB need to check both rotation and translation to avoid false positives
                    if (gep.HasSameRotation(newGep) && gep.HasSameTranslation(newGep))
                    {
                        foundMatch = true;
                        break;
                    }
                }

                if (!foundMatch)
                {
                    newGeps.Add(gep);
                }
            }

            return newGeps;
        }

        /// <summary>
        /// Brings the list to the full centred, duplicate-free set, asks CMSpaceGroups to name a
        /// spacegroup for it, then squashes the list back to representatives and validates the
        /// resulting symbol.
        /// </summary>
        private void DetectSpacegroupFromGeps()
        {
            Updating = true;

            RemoveDuplicateGeps();
            AppendLatticeCentringGeps();

            // Operators are written as strings into a fixed array of MaxGEPs slots, with the real
            // count passed separately.
            var stringGeps = new string[CMSpaceGroups.MaxGEPs];
            string newSpacegroupSymbol = string.Empty;
            var newOriginChoice = (int) OriginChoice;
            var geps = GEPS.Count;
            var gepCount = 0;
            var newLatticeType = LatticeType;

            foreach (var item in GEPS)
            {
                stringGeps[gepCount++] = item.SymmetryOperator.ConvertToString(false);
            }

            var isOK = CMSpaceGroups.GetSpacegroupFromGEPs(stringGeps, geps,
                ref newLatticeType, ref newSpacegroupSymbol, ref newOriginChoice);

            // Symbol, origin and lattice letter change only on a match; Updating is true, so the
            // symbol setter does not validate yet.
            if (isOK)
            {
                SpacegroupSymbol = newSpacegroupSymbol;
                OriginChoice = EnumConverter<OriginChoice>.ToEnum(newOriginChoice);
                LatticeType = newLatticeType;
            }

            // UniqueGeps uses the possibly new lattice letter to drop the centring copies appended
            // above.
            var newGeps = UniqueGeps(GEPS, LatticeType);
            GEPS.Clear();
            GEPS.AddRange(newGeps);

            // Validation without update: on a match it reloads GEPS from the table for that
            // symbol, otherwise the previous SpacegroupSymbol is validated again, and an empty one
            // ends invalid.
            ValidateSpacegroupAndUpdate(SpacegroupSymbol);

            Updating = false;
        }

        /// <summary>
        /// Replaces GEPS with the list plus its centring copies for the current lattice letter,
        /// keeping the same collection instance.
        /// </summary>
        private void AppendLatticeCentringGeps()
        {
            var newGEPS = ArrayByAppendingLatticeCentringGepsToArray(
                    GEPS.Select(s => s.SymmetryOperator))
                .Select(g => new VMSymmetryOperator(g));

            GEPS.Clear();
            GEPS.AddRange(newGEPS);
        }

        private void RemoveDuplicateGeps()
        {
            var newGEPS = ArrayByRemovingDuplicateGepsFromArray(
                    GEPS.Select(s => s.SymmetryOperator))
                .Select(g => new VMSymmetryOperator(g));

            GEPS.Clear();
            GEPS.AddRange(newGEPS);
        }

        // Returns the unique (ie Bravais type) GEPs
        // This also accounts for translations from the Bravais type
        // The lenght of inputGeps should be unchanged.
        private IEnumerable<VMSymmetryOperator> UniqueGeps(IEnumerable<VMSymmetryOperator> inputGeps, char latticeType)
        {
            // An empty list becomes a single default operator, so the result is never empty.
            if (inputGeps.Count() == 0)
            {
                return new List<VMSymmetryOperator> {new VMSymmetryOperator()};
            }
            else
            {
                var lat = new double[4, 3];
                var bravaisCount = 0;
                CMSpaceGroups.Bravais(latticeType, ref bravaisCount, lat);
                // For centred lattices an operator is dropped when IsRelatedTo reports it related
                // to an already kept one through any centring vector, row 0 included; the first of
                // each related group is kept, in input order.
                if (bravaisCount > 1)
                {
                    // bravais is already initialised by CGBravaisMake
                    var squash = new List<VMSymmetryOperator>();
                    var bravais = new CMVector[4];

                    for (int m = 0; m < bravaisCount; m++)
                    {
                        bravais[m] = new CMVector(lat[m, 0], lat[m, 1], lat[m, 2]);
                    }

                    foreach (var newGep in inputGeps)
                    {
                        bool foundMatch = false;

                        foreach (var gep in squash)
                        {
                            for (int m = 0; m < bravaisCount; m++)
                            {
                                if (newGep.SymmetryOperator.IsRelatedTo(gep.SymmetryOperator, bravais[m]))
                                {
                                    foundMatch = true;
                                    break;
                                }
                            }

                            if (foundMatch)
                            {
                                break;
                            }
                        }

                        if (!foundMatch)
                        {
                            squash.Add(newGep);
                        }
                    }
                    return squash;
                }
                else
                {
                    // Primitive lattices return the input as a new list.
                    return inputGeps.ToList();
                }
            }
        }

        #endregion
        // ====================================================
        #region Toolbar Commands

        private void OnResetXMotifCommand()
        {
            // The resets use the default fractions from the constants; each change rebuilds the
            // preview unless Updating is set.
            XMotif = CMSymmetryControllerXMotif;
        }
        private void OnResetYMotifCommand()
        {
            YMotif = CMSymmetryControllerYMotif;
        }
        private void OnResetZMotifCommand()
        {
            ZMotif = CMSymmetryControllerZMotif;
        }

        private void OnZoomInCommand()
        {
            var specs = GraphView.PlotSpecs;
            if (specs != null)
            {
                // Each call scales by 1 percent, for example 1.0 becomes 0.99; without plot specs
                // nothing happens.
                specs.Scale *= 0.99f;
                GraphView.Draw();
            }
        }

        private void OnZoomOutCommand()
        {
            var specs = GraphView.PlotSpecs;
            if (specs != null)
            {
                // The opposite step, for example 1.0 becomes 1.01.
                specs.Scale *= 1.01f;
                GraphView.Draw();
            }
        }

        private void OnSpinCommand()
        {
            // The flag is toggled together with GraphView.AutoRotate, the same toggle OnClose uses
            // to stop a running rotation.
            AutoRotate = !AutoRotate;
            GraphView.AutoRotate();
        }

        private void OnAutoScaleCommand()
        {
            GraphView.ResetScaleToFitContent();
            GraphView.Draw();
        }

        private void OnSetViewDirectionCommand(CMVector viewDn, CMVector vertDn, bool normalPlane)
        {
            // This sets the orientation of the entire crystal to align with the ViewDown and VertDown vectors specified.
            if (normalPlane)
            {
                // A plane normal given as h,k,l is turned into a lattice direction with the metric
                // tensor before use.
                SetViewDirectionWithPlaneNormal(viewDn, vertDn);
            }
            else
            {
                SetViewDirectionWithLatticeVector(viewDn, vertDn); 
            }

            // The direction popup is closed once the orientation has been applied.
            WindowsUtil.CloseLastOpenPopup(true);
        }

        private void SetViewDirectionWithPlaneNormal(CMVector normDn, CMVector vertDn)
        {
            CMMatrix met = CurrentCrystal.DirectMetricTensor;
            CMVector viewDn = CMVectorMath.LatticeVectorFromHKL(normDn.H, normDn.K, normDn.L, met);
            SetViewDirectionWithLatticeVector(viewDn, vertDn);
        }
        private void SetViewDirectionWithLatticeVector(CMVector viewDn, CMVector vertDn)
        {
            CurrentCrystal.SetViewDirectionWithLatticeVector(viewDn, vertDn);
            GraphView.Draw();
        }

        private void OnBackgroundCommand()
        {
            // Passes this view model to the background colour window.
            NavigationService.ShowBackgroundColorWindow(this);
        }
        #endregion 
        // ====================================================
        #region Command Implementations

        private void OnAddGEPCommand()
        {
            // A new default operator is appended and selected; Add raises CollectionChanged, so
            // later edits to it rebuild the preview, and EditMode is true from then on.
            var newGEP = new VMSymmetryOperator();
            EditMode = false;
            GEPS.Add(newGEP);
            SelectedGEPS = new object[] { newGEP };
            EditMode = true;
            UpdatePreview();
        }

        private void OnRemoveGEPS()
        {
            var toRemove = new List<VMSymmetryOperator>();
            // The selection is copied first, so the removal loop does not enumerate SelectedGEPS
            // while GEPS changes.
            foreach (var sGEP in SelectedGEPS)
            {
                toRemove.Add(sGEP as VMSymmetryOperator);
            }

            foreach (var rem in toRemove)
            {
                GEPS.Remove(rem);
            }
            UpdatePreview();
        }

        private void OnMakePrimitiveLatticeCommand()
        {
            // Writes the centring copies out explicitly and relabels the lattice as P, so the same
            // positions are described by a longer primitive list; for example 4 operators under a
            // 2-point centring become up to 8 under P. Updating suppresses the preview rebuild
            // from the selection change, and only the heading is refreshed.
            Updating = true;

            AppendLatticeCentringGeps();
            LatticeType = 'P';
            UpdateLatticeInfoField();

            Updating = false;
        }
        // ====================================================
        private void OnPrintLogCommand()
        {
            // Nothing is logged for an empty list.
            if (GEPS.Count == 0) return;

            var newText = string.Empty;

            char latticeType = LatticeType;

            if (LatticeType == 'R' && CellChoice == CMSpaceGroups.CellChoiceRhombohedral)
            {
                latticeType = 'P';
            }

            // For centred lattices the reported total is count times bravaisCount, followed by the
            // centring translations; for example 4 operators in a 4-point lattice report 16.
            if (latticeType != 'P')
            {
                var lat = new double[4, 3];
                var bravaisCount = 0;
                CMSpaceGroups.Bravais(latticeType, ref bravaisCount, lat);
                if (!String.IsNullOrEmpty(SpacegroupSymbol))
                    newText += string.Format(
                        CultureInfo.InvariantCulture,
                        "\nSpacegroup \" {0}\" has {1} general equivalent positions at:-\n",
                            SpacegroupSymbol, (bravaisCount * GEPS.Count));
                else 
                    newText += string.Format(
                        CultureInfo.InvariantCulture,
                        "\n{0} general equivalent positions at:-\n",
                        (bravaisCount * GEPS.Count));
                newText += "          ";
                for (int n = 0; n < bravaisCount; n++)
                {
                    newText += string.Format(
                        CultureInfo.InvariantCulture,
                        "({0},{1},{2})+   ",
                        CMSpaceGroups.StringForFraction(lat[n, 0]),
                        CMSpaceGroups.StringForFraction(lat[n, 1]),
                        CMSpaceGroups.StringForFraction(lat[n, 2]));
                }
                newText += "\n";
            } 
            else
            {
                if (!String.IsNullOrEmpty(SpacegroupSymbol))
                {
                    newText += string.Format(
                    CultureInfo.InvariantCulture,
                    "Spacegroup \" {0}\" has {1} general equivalent positions at:-\n",
                        SpacegroupSymbol, GEPS.Count);
                }
                else
                {
                    newText += string.Format(
                        CultureInfo.InvariantCulture,
                        "\n{0} general equivalent positions at:-\n",
                        GEPS.Count);
                }
            }

            var count = 0;
            foreach (var gep in GEPS.Select(g => g.SymmetryOperator))
            {
                // Each line is numbered right-aligned to width 2, for example " 1.   " followed by
                // the operator text.
                newText += string.Format(
                    CultureInfo.InvariantCulture,
                    "{0,2}.   {1}\n",
                    ++count, 
                    gep.ConvertToString(false));
            }

            // Published through the event aggregator; WindowLogEvent is null in design mode.
            WindowLogEvent.Publish(newText);
        }

        // ====================================================
        private void OnClearListCommand()
        {
            // The list is reset to a single default operator rather than left empty.
            GEPS.Clear();
            GEPS.Add(new VMSymmetryOperator());
            UpdatePreview();
        }

        private void OnAddCentreSymmetryCommand()
        {
            // Assume that all element GEPs are listed
            // Append inverse operators generated from 
            // all existing elementary GEPs
            var combinedGeps = new List<VMSymmetryOperator>(GEPS);
            // The inverse of each operator is appended after the originals, then duplicates are
            // removed; for example 2 operators give 4, or fewer when an inverse is already listed.
            foreach (var s in GEPS)
            {
                var newItem = s.SymmetryOperator.Inverse();
                combinedGeps.Add(new VMSymmetryOperator(newItem));
            }

            GEPS.Clear();
            GEPS.AddRange(combinedGeps);

            RemoveDuplicateGeps();
            UpdateLatticeInfoField();
            UpdatePreview();

        }

        private void OnGenerateAllPositionsCommand()
        {
            var inputOps = GEPS.Select(g => g.SymmetryOperator).ToList();
            // CMCrystal.GenerateAllGeps derives the full set from the current operators, which
            // then replaces the list before the heading and preview are refreshed.
            var outputOps = CMCrystal.GenerateAllGeps(inputOps);
            var outputGeps = new List<VMSymmetryOperator>();

            foreach (var item in outputOps)
            {
                outputGeps.Add(new VMSymmetryOperator(item));
            }

            GEPS.Clear();
            GEPS.AddRange(outputGeps);

            UpdateLatticeInfoField();
            UpdatePreview();
        }

        private void OnDetectLatticeTypeCommand()
        {
            Updating = true;

            // Must call this to make sure the UI and the GEPS are consistent
            var gepstrings = new string[CMSpaceGroups.MaxGEPs];
            // Centring copies for the current letter are added first so the detector sees the full
            // set.
            AppendLatticeCentringGeps();

            var gepCount = 0;
            foreach (var item in GEPS.Select(g => g.SymmetryOperator))
            {
                gepstrings[gepCount++] = StringUtils.ToUTF8(item.ConvertToString(false));
            }

            var geps = GEPS.Count;
            // LatticeTypeFromGEPs gets UTF-8 operator strings and the count; the new letter is
            // then used to squash the list back to representatives.
            var newLatticeType = CMSpaceGroups.LatticeTypeFromGEPs(gepstrings, geps);
            if (newLatticeType != LatticeType)
            {
                LatticeType = newLatticeType;
            }

            var newGeps = UniqueGeps(GEPS, LatticeType);
            GEPS.Clear();
            GEPS.AddRange(newGeps);

            UpdateLatticeInfoField();

            // Updating is cleared here, so callers that had set it earlier, such as
            // UpdateWithSpacegroupSymbol, continue with it off.
            Updating = false;
        }

        private void OnApplyCommand()
        {
            if (UseSpacegroup)
            {
                // In spacegroup mode the symbol is validated with update, writing back the
                // normalised form and reloading GEPS.
                ValidateSpacegroupAndUpdate(SpacegroupSymbol, true);
            }

            IEnumerable<CMSymmetryOperator> finalGeps = null;

            // For a valid symbol the operator list is left to the spacegroup.
            if (!String.IsNullOrEmpty(SpacegroupSymbol) && IsValidSpacegroup)
            {
                // The GEPs will get regenerated.
                finalGeps = null;
            }
            else
            {
                // Need to generate primitive first for below (bug fix)
                if (LatticeType != 'P')
                    AppendLatticeCentringGeps();

                // Custom mode: for a centred letter the list is expanded, captured as cloned
                // operators, then squashed back to representatives.
                finalGeps = GEPS
                    .Select(s => s.SymmetryOperator)
                    .ToList()
                    .Clone();

                // Remove Duplicates, and make sure final Geps is primitive (bug fix)
                if (LatticeType != 'P')
                {
                    var newGEPS = UniqueGeps(GEPS, LatticeType);
                    GEPS.Clear();
                    GEPS.AddRange(newGEPS);
                }
            }
        }

        #endregion
        // ====================================================
        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void OnPropertyChanged<T>(Expression<Func<T>> property)
        {
            // The lambda body must be a member access such as () => Close; any other expression
            // fails the cast.
            OnPropertyChanged(((MemberExpression)property.Body).Member.Name);
        }

        #endregion
        // ====================================================
    }
}
