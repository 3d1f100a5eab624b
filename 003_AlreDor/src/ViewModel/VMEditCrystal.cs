/*
 * Edits a crystal's symmetry, unit cell and site list as bindable view-model state, working on
 * cloned sites so the source crystal is not edited directly. The constructor loads a CMCrystal or
 * builds a default cell with one site. It then snapshots the symmetry settings and runs one
 * validation pass. Edits to the space group symbol, origin choice or cell parameters go through
 * ValidateSpacegroupAndUpdate and ConstrainCellParametersWithSpacegroupChars. The shared Updating
 * flag silences those change handlers during batch assignments. The space group browser and the
 * symmetry explorer dialog both write their results back into the same properties.
 * HasSymmetryChanged compares the current symmetry with the snapshot taken at construction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using AlreDor.Model;
using CMUtils;
using AlreDor.Services;
using Prism.Ioc;

namespace AlreDor.ViewModel
{
    /// <summary>
    /// Dialog view model built on VMMenuBase. The OK command is enabled through
    /// CanExecuteOkCommand, and the alternate command switches the OK button to a rebuild action.
    /// </summary>
    public class VMEditCrystal : VMMenuBase
    {
        /// <summary>
        /// Holds the symbol as typed. Outside Updating, each change validates it with update false,
        /// so SpacegroupInformation, IsValidSpacegroup and the cell constraints follow the typed
        /// text while SpacegroupSymbol stays as it was. The handler runs before PropertyChanged is
        /// raised.
        /// </summary>
        public string EditingSpacegroupSymbol
        {
            get => _editingSpacegroupSymbol;
            set
            {
                if (string.Equals(_editingSpacegroupSymbol, value, StringComparison.Ordinal))
                    return;
                _editingSpacegroupSymbol = value;
                OnEditingSpacegroupSymbolChanged();
                OnPropertyChanged(nameof(EditingSpacegroupSymbol));
            }
        }
        private string _editingSpacegroupSymbol;

        /// <summary>
        /// Holds the committed symbol. The cell-parameter handlers constrain against it, the
        /// symmetry explorer receives it, and HasSymmetryChanged compares it with the saved one.
        /// Outside Updating, a change revalidates it with update false, so a nested validation
        /// cannot write the symbol again.
        /// </summary>
        public string SpacegroupSymbol
        {
            get => _spacegroupSymbol;
            set
            {
                if (string.Equals(_spacegroupSymbol, value, StringComparison.Ordinal))
                    return;
                _spacegroupSymbol = value;
                OnSpacegroupSymbolChanged();
                OnPropertyChanged(nameof(SpacegroupSymbol));
            }
        }
        private string _spacegroupSymbol;

        /// <summary>
        /// Holds the summary text built by ValidateSpacegroupAndUpdate. It reads "Symbol not
        /// recognized" when no branch succeeds.
        /// </summary>
        public string SpacegroupInformation
        {
            get => _spacegroupInformation;
            private set
            {
                if (string.Equals(_spacegroupInformation, value, StringComparison.Ordinal))
                    return;
                _spacegroupInformation = value;
                OnPropertyChanged(nameof(SpacegroupInformation));
            }
        }
        private string _spacegroupInformation;

        /// <summary>
        /// Holds the final ok result of each validation and is one of the conditions in
        /// CanExecuteOkCommand.
        /// </summary>
        public bool IsValidSpacegroup
        {
            get => _isValidSpacegroup;
            private set
            {
                if (_isValidSpacegroup == value)
                    return;
                _isValidSpacegroup = value;
                OnPropertyChanged(nameof(IsValidSpacegroup));
            }
        }
        private bool _isValidSpacegroup;

        public bool IsDualOriginSpacegroup
        {
            get => _isDualOriginSpacegroup;
            private set
            {
                if (_isDualOriginSpacegroup == value)
                    return;
                _isDualOriginSpacegroup = value;
                OnPropertyChanged(nameof(IsDualOriginSpacegroup));
            }
        }
        private bool _isDualOriginSpacegroup;

        /// <summary>
        /// Each cell length and angle setter compares doubles exactly. Outside Updating, its
        /// handler reapplies the space group constraints, and those write back through these same
        /// setters. The nested calls stop once a setter receives a value equal to the one it holds.
        /// </summary>
        public double A
        {
            get => _a;
            set
            {
                if (_a == value)
                    return;
                _a = value;
                OnAChanged();
                OnPropertyChanged(nameof(A));
            }
        }
        private double _a;

        public double B
        {
            get => _b;
            set
            {
                if (_b == value)
                    return;
                _b = value;
                OnBChanged();
                OnPropertyChanged(nameof(B));
            }
        }
        private double _b;

        public double C
        {
            get => _c;
            set
            {
                if (_c == value)
                    return;
                _c = value;
                OnCChanged();
                OnPropertyChanged(nameof(C));
            }
        }
        private double _c;

        /// <summary>
        /// The three angle handlers also check the angle sum and show an alert when it is out of
        /// range.
        /// </summary>
        public double Alpha
        {
            get => _alpha;
            set
            {
                if (_alpha == value)
                    return;
                _alpha = value;
                OnAlphaChanged();
                OnPropertyChanged(nameof(Alpha));
            }
        }
        private double _alpha;

        public double Beta
        {
            get => _beta;
            set
            {
                if (_beta == value)
                    return;
                _beta = value;
                OnBetaChanged();
                OnPropertyChanged(nameof(Beta));
            }
        }
        private double _beta;

        public double Gamma
        {
            get => _gamma;
            set
            {
                if (_gamma == value)
                    return;
                _gamma = value;
                OnGammaChanged();
                OnPropertyChanged(nameof(Gamma));
            }
        }
        private double _gamma;

        /// <summary>
        /// Reset to CMSpaceGroups.CellChoiceNone on each successful symbol conversion. For symbols
        /// starting with 'R' it is then set from the crystal system reported by CheckSymmetry. The
        /// constraint routine reads it to choose its starting angles. It has no change handler.
        /// </summary>
        public char CellChoice
        {
            get => _cellChoice;
            set
            {
                if (_cellChoice == value)
                    return;
                _cellChoice = value;
                OnPropertyChanged(nameof(CellChoice));
            }
        }
        private char _cellChoice;

        /// <summary>
        /// Outside Updating, a new origin choice zeroes OriginShift and revalidates with update
        /// true, so the normalized symbol is written back.
        /// </summary>
        public OriginChoice OriginChoice
        {
            get => _originChoice;
            set
            {
                if (_originChoice == value)
                    return;
                _originChoice = value;
                OnOriginChoiceChanged();
                OnPropertyChanged(nameof(OriginChoice));
            }
        }
        private OriginChoice _originChoice;

        /// <summary>
        /// Added to SpacegroupInformation when any component's magnitude exceeds 0.00001. It is
        /// replaced with a zero vector when the origin choice changes.
        /// </summary>
        public CMVector OriginShift
        {
            get => _originShift;
            set
            {
                if (Equals(_originShift, value))
                    return;
                _originShift = value;
                OnPropertyChanged(nameof(OriginShift));
            }
        }
        private CMVector _originShift;

        /// <summary>
        /// Wraps each site for editing. It is assigned only in the constructor, and later changes
        /// are adds and removes on the same collection.
        /// </summary>
        public ObservableCollection<VMSite> Sites
        {
            get => _sites;
            private set
            {
                if (Equals(Sites, value))
                    return;
                _sites = value;
                OnPropertyChanged(nameof(Sites));
            }
        }
        private ObservableCollection<VMSite> _sites;

        /// <summary>
        /// Holds the view's current selection as a non-generic list. Setting it rebuilds
        /// SelectedStatus and refreshes commands, because the add and remove commands decide
        /// availability from its count.
        /// </summary>
        public IList SelectedSites
        {
            get => _selectedSites;
            set
            {
                if (Equals(_selectedSites, value))
                    return;
                _selectedSites = value;
                OnSelectedSitesChanged();
                OnPropertyChanged(nameof(SelectedSites));
            }
        }
        private IList _selectedSites;

        /// <summary>
        /// Holds general equivalent positions that describe symmetry when there is no symbol. An
        /// empty symbol validates only if this list is non-empty.
        /// </summary>
        public IList<CMSymmetryOperator> GEPS
        {
            get => _geps;
            set
            {
                if (Equals(GEPS, value))
                    return;
                _geps = value;
                OnPropertyChanged(nameof(GEPS));
            }
        }
        private IList<CMSymmetryOperator> _geps;

        /// <summary>
        /// Holds text such as "2 of 5 sites selected" built in OnSelectedSitesChanged.
        /// </summary>
        public string SelectedStatus
        {
            get => _selectedStatus;
            private set
            {
                if (string.Equals(_selectedStatus, value, StringComparison.Ordinal))
                    return;
                _selectedStatus = value;
                OnPropertyChanged(nameof(SelectedStatus));
            }
        }
        private string _selectedStatus;

        /// <summary>
        /// Set false then true around selecting a new site, so bindings see a change even when it
        /// was already true.
        /// </summary>
        public bool EditMode
        {
            get => _editMode;
            private set
            {
                if (_editMode == value)
                    return;
                _editMode = value;
                OnPropertyChanged(nameof(EditMode));
            }
        }
        private bool _editMode;

        /// <summary>
        /// The public setter lets the view report input validity. Each change refreshes commands so
        /// the OK button re-evaluates.
        /// </summary>
        public bool IsValid
        {
            get => _isValid;
            set
            {
                if (_isValid == value)
                    return;
                _isValid = value;
                OnIsValidChanged();
                OnPropertyChanged(nameof(IsValid));
            }
        }
        private bool _isValid;

        /// <summary>
        /// Runs the same handler as AddSiteCommand but can execute only when nothing is selected.
        /// ObservesProperty re-queries this condition whenever SelectedSites raises a change.
        /// </summary>
        public ICommand AddSiteByDoubleClickCommand
        {
            get => _addSiteByDoubleClickCommand;
            private set
            {
                if (Equals(_addSiteByDoubleClickCommand, value))
                    return;
                _addSiteByDoubleClickCommand = value;
                OnPropertyChanged(nameof(AddSiteByDoubleClickCommand));
            }
        }
        private ICommand _addSiteByDoubleClickCommand;

        public ICommand AddSiteCommand
        {
            get => _addSiteCommand;
            private set
            {
                if (Equals(_addSiteCommand, value))
                    return;
                _addSiteCommand = value;
                OnPropertyChanged(nameof(AddSiteCommand));
            }
        }
        private ICommand _addSiteCommand;

        /// <summary>
        /// Can execute only with a non-empty selection. It does not observe SelectedSites, so
        /// RefreshCommands raises its CanExecuteChanged by hand.
        /// </summary>
        public ICommand RemoveSiteCommand
        {
            get => _removeSiteCommand;
            private set
            {
                if (Equals(_removeSiteCommand, value))
                    return;
                _removeSiteCommand = value;
                OnPropertyChanged(nameof(RemoveSiteCommand));
            }
        }
        private ICommand _removeSiteCommand;

        public ICommand ExploreSymmetryCommand
        {
            get => _exploreSymmetryCommand;
            private set
            {
                if (Equals(_exploreSymmetryCommand, value))
                    return;
                _exploreSymmetryCommand = value;
                OnPropertyChanged(nameof(ExploreSymmetryCommand));
            }
        }
        private ICommand _exploreSymmetryCommand;

        /// <summary>
        /// Rebuilds the full list of SiteType values on each read, for selection in the view.
        /// </summary>
        public IEnumerable<SiteType> SiteTypes
        {
            get { return Enum.GetValues(typeof(SiteType)).Cast<SiteType>(); }
        }

        /// <summary>
        /// Created in the constructor. Its PropertyChanged is handled only after construction has
        /// positioned it.
        /// </summary>
        public VMSpacegroupBrowser SpacegroupBrowser
        {
            get => _spacegroupBrowser;
            private set
            {
                if (Equals(_spacegroupBrowser, value))
                    return;
                _spacegroupBrowser = value;
                OnPropertyChanged(nameof(SpacegroupBrowser));
            }
        }
        private VMSpacegroupBrowser _spacegroupBrowser;

        /// <summary>
        /// Set true in the constructor. While it is true, each validation of a non-empty symbol
        /// applies the cell constraints.
        /// </summary>
        public bool ConstrainCellParameters
        {
            get => _constrainCellParameters;
            private set
            {
                if (_constrainCellParameters == value)
                    return;
                _constrainCellParameters = value;
                OnPropertyChanged(nameof(ConstrainCellParameters));
            }
        }
        private bool _constrainCellParameters;

        /// <summary>
        /// Each HasUnique flag is false when GetCellConstraints cleared the matching entry of its
        /// flag array (a, b, c, alpha, beta, gamma).
        /// </summary>
        public bool HasUniqueAParameter
        {
            get => _hasUniqueAParameter;
            private set
            {
                if (_hasUniqueAParameter == value)
                    return;
                _hasUniqueAParameter = value;
                OnPropertyChanged(nameof(HasUniqueAParameter));
            }
        }
        private bool _hasUniqueAParameter;

        public bool HasUniqueBParameter
        {
            get => _hasUniqueBParameter;
            private set
            {
                if (_hasUniqueBParameter == value)
                    return;
                _hasUniqueBParameter = value;
                OnPropertyChanged(nameof(HasUniqueBParameter));
            }
        }
        private bool _hasUniqueBParameter;

        public bool HasUniqueCParameter
        {
            get => _hasUniqueCParameter;
            private set
            {
                if (_hasUniqueCParameter == value)
                    return;
                _hasUniqueCParameter = value;
                OnPropertyChanged(nameof(HasUniqueCParameter));
            }
        }
        private bool _hasUniqueCParameter;

        public bool HasUniqueAlphaParameter
        {
            get => _hasUniqueAlphaParameter;
            private set
            {
                if (_hasUniqueAlphaParameter == value)
                    return;
                _hasUniqueAlphaParameter = value;
                OnPropertyChanged(nameof(HasUniqueAlphaParameter));
            }
        }
        private bool _hasUniqueAlphaParameter;

        public bool HasUniqueBetaParameter
        {
            get => _hasUniqueBetaParameter;
            private set
            {
                if (_hasUniqueBetaParameter == value)
                    return;
                _hasUniqueBetaParameter = value;
                OnPropertyChanged(nameof(HasUniqueBetaParameter));
            }
        }
        private bool _hasUniqueBetaParameter;

        public bool HasUniqueGammaParameter
        {
            get => _hasUniqueGammaParameter;
            private set
            {
                if (_hasUniqueGammaParameter == value)
                    return;
                _hasUniqueGammaParameter = value;
                OnPropertyChanged(nameof(HasUniqueGammaParameter));
            }
        }
        private bool _hasUniqueGammaParameter;

        /// <summary>
        /// Mirrors AltCommand. When it is true, the OK button reads "Rebuild".
        /// </summary>
        public bool RebuildAll
        {
            get => _rebuildAll;
            private set
            {
                if (_rebuildAll == value)
                    return;
                _rebuildAll = value;
                OnPropertyChanged(nameof(RebuildAll));
            }
        }
        private bool _rebuildAll;

        /// <summary>
        /// While this is true, the handlers for the symbol, origin choice and the six cell
        /// parameters do nothing. It wraps every batch of assignments so intermediate values do not
        /// trigger validation or constraints.
        /// </summary>
        bool Updating;
        private INavigationService NavigationService;
        private IDisplayMessage DisplayMessage;
        /// <summary>
        /// Symmetry snapshot taken at the end of the constructor and used only by
        /// HasSymmetryChanged.
        /// </summary>
        string SaveSpacegroupSymbol;
        OriginChoice SaveOriginChoice;
        CMVector SaveOriginShift;
        List<CMSymmetryOperator> SaveGEPs;

        /// <summary>
        /// Resolves services from the Prism container, creates the commands, and fills the state
        /// from the crystal or from defaults with Updating set. It then snapshots the symmetry,
        /// validates once, subscribes to the browser and clears the selection.
        /// </summary>
        public VMEditCrystal(CMCrystal crystal)
            : base("Crystal Editor")
        {
            NavigationService = ContainerLocator.Container.Resolve<INavigationService>();
            DisplayMessage = ContainerLocator.Container.Resolve<IDisplayMessage>();

            AddSiteByDoubleClickCommand = new DelegateCommand(
                OnAddSiteCommand,
                () => SelectedSites == null || SelectedSites.Count == 0)
                .ObservesProperty(() => SelectedSites);
            AddSiteCommand = new DelegateCommand(OnAddSiteCommand);
            RemoveSiteCommand = new DelegateCommand(OnRemoveSitesCommand, () => SelectedSites != null && SelectedSites.Count > 0);
            ExploreSymmetryCommand = new DelegateCommand(OnExploreSymmetryCommand);

            ShowHelp = true;

            // Suppresses the change handlers so that, for example, setting A before the symbol is
            // loaded does not run constraints against a null symbol.
            Updating = true;
            IsValid = true;
            ConstrainCellParameters = true;
            GEPS = null;
            SpacegroupBrowser = new VMSpacegroupBrowser();

            // A missing crystal gives P 1 with a = b = c = 10 and all angles 90, plus one blank
            // site. Sites must exist before OnAddSiteCommand, because that method sets
            // SelectedSites and its handler reads Sites.Count.
            if (crystal == null)
            {
                SpacegroupSymbol = "P 1";
                OriginChoice = OriginChoice.Default;
                OriginShift = new CMVector(0, 0, 0);
                IsDualOriginSpacegroup = false;
                IsValidSpacegroup = true;

                A = 10;
                B = 10;
                C = 10;
                Alpha = 90;
                Beta = 90;
                Gamma = 90;

                Sites = new ObservableCollection<VMSite>();
                OnAddSiteCommand();
            }
            else
            {
                // A non-empty symbol takes priority. The crystal's GEPS are copied only when it
                // has no symbol.
                if (!String.IsNullOrEmpty(crystal.SpaceGroupSymbol))
                {
                    SpacegroupSymbol = crystal.SpaceGroupSymbol;
                }
                else
                {
                    if (crystal.Geps != null)
                        GEPS = crystal.Geps.Clone().ToList();
                }

                OriginChoice = EnumConverter<OriginChoice>.ToEnum(crystal.OriginChoice);
                OriginShift = crystal.OriginShift;

                A = crystal.A;
                B = crystal.B;
                C = crystal.C;
                Alpha = crystal.Alpha;
                Beta = crystal.Beta;
                Gamma = crystal.Gamma;

                Sites = new ObservableCollection<VMSite>();
                // Each site is cloned, so edits go to Site while SourceSite keeps a reference to
                // the crystal's own object. The thermal ellipsoid type of the clone decides
                // SiteType.
                foreach (CMSite site in crystal.Sites)
                {
                    CMSite s = (CMSite)site.Clone();
                    CMThermalEllipsoid e = s.ThermalEllipsoid;

                    if (e == null)
                    {
                        Sites.Add(new VMSite()
                        {
                            SourceSite = site,
                            Site = s,
                            SiteType = SiteType.None,
                        });
                    }
                    else if (e is CMAnisotropicThermalEllipsoid)
                    {
                        // An anisotropic ellipsoid is converted to Uij form using the crystal's
                        // reciprocal lengths and stored on the clone. The source site keeps its
                        // own ellipsoid.
                        CMMatrix m = (e as CMAnisotropicThermalEllipsoid).Uij(crystal.AStar, crystal.BStar, crystal.CStar);
                        s.ThermalEllipsoid = new CMThermalEllipsoidUij(m);
                        Sites.Add(new VMSite()
                        {
                            SourceSite = site,
                            Site = s,
                            SiteType = SiteType.Uij,
                            ThermalEllipsoid = s.ThermalEllipsoid,
                        });
                    }
                    else
                    {
                        // Any other non-null ellipsoid type is treated as an isotropic Uiso site.
                        Sites.Add(new VMSite()
                        {
                            SourceSite = site,
                            Site = s,
                            SiteType = SiteType.Uiso,
                            ThermalEllipsoid = s.ThermalEllipsoid,
                        });
                    }
                }
            }

            // The browser expects the cell as a, b, c, alpha, beta, gamma in that order.
            double[] abc = { A, B, C, Alpha, Beta, Gamma };
            // Positions the browser before the PropertyChanged subscription, so this lookup and
            // the one inside the first validation do not reach SpacegroupInBrowserChanged.
            SpacegroupBrowser.FindSpacegroup(SpacegroupSymbol, (int)OriginChoice, CellChoice, abc);
            // Set while Updating is still true, so this assignment triggers no validation.
            EditingSpacegroupSymbol = SpacegroupSymbol;
            SaveSpacegroupSymbol = SpacegroupSymbol;
            SaveOriginChoice = OriginChoice;
            // Cloned, so the saved shift is kept apart from the live OriginShift object.
            SaveOriginShift = OriginShift != null ? OriginShift.Clone() : null;
            if (GEPS != null)
                SaveGEPs = GEPS.Clone().ToList();
            // Clears Updating and runs a single full validation with update false. That validation
            // fills the information text and the constraint flags.
            Updating = false;

            ValidateSpacegroupAndUpdate(SpacegroupSymbol, false);

            (SpacegroupBrowser as INotifyPropertyChanged).PropertyChanged += SpacegroupInSpacegroupBrowserChanged;

            // Set last with an empty array. For a new crystal this clears the selection that
            // OnAddSiteCommand made.
            SelectedSites = new object[0];
        }

        /// <summary>
        /// Reacts only to a non-null SpacegroupSelected. It copies the symbol, origin choice and
        /// cell choice from the browser. Crystal system 6 sets all three angles to 90, system 5
        /// sets 90, 90 and 120, and any other system leaves the angles alone. Validation then runs
        /// with update true and updateBrowser false, so the result is not pushed back into the
        /// browser that sent it.
        /// </summary>
        void SpacegroupInSpacegroupBrowserChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == StaticReflection.GetMemberName<VMSpacegroupBrowser>(SpacegroupBrowser, s => s.SpacegroupSelected))
            {
                if (SpacegroupBrowser.SpacegroupSelected == null)
                    return;

                Updating = true;
                SpacegroupSymbol = SpacegroupBrowser.SpacegroupString;
                OriginChoice = EnumConverter<OriginChoice>.ToEnum(SpacegroupBrowser.OriginChoiceNumber);
                CellChoice = Convert.ToChar(SpacegroupBrowser.CellChoiceNumber);
                switch (SpacegroupBrowser.CrystalSystemNumber)
                {
                    case 6:
                        Alpha = 90;
                        Beta = 90;
                        Gamma = 90;
                        break;
                    case 5:
                        Alpha = 90;
                        Beta = 90;
                        Gamma = 120;
                        break;
                }
                Updating = false;
                ValidateSpacegroupAndUpdate(SpacegroupSymbol, true, false);
            }
        }

        /// <summary>
        /// The dialog can close only when the view reports valid input, at least one site exists,
        /// the space group validated, and the angle sum is inside range. The angle check is silent
        /// here.
        /// </summary>
        protected override bool CanExecuteOkCommand()
        {
            return IsValid && Sites.Count > 0 && IsValidSpacegroup && ValidateAngles();
        }

        /// <summary>
        /// The double-click command observes its property itself, so only the remove command needs
        /// a manual refresh.
        /// </summary>
        protected override void RefreshCommands()
        {
            base.RefreshCommands();
            (RemoveSiteCommand as DelegateCommandBase).RaiseCanExecuteChanged();
        }

        protected override void OnAltCommand()
        {
            OkText = AltCommand ? "Rebuild" : "OK";
            RebuildAll = AltCommand;
        }

        /// <summary>
        /// Outside Updating, a typed symbol only validates and updates the display and constraints.
        /// It never commits to SpacegroupSymbol.
        /// </summary>
        void OnEditingSpacegroupSymbolChanged()
        {
            if (!Updating)
                ValidateSpacegroupAndUpdate(EditingSpacegroupSymbol, false);
        }

        void OnSpacegroupSymbolChanged()
        {
            if (!Updating)
                ValidateSpacegroupAndUpdate(SpacegroupSymbol, false);
        }

        /// <summary>
        /// The shift is zeroed before validation, so the new information text carries no shift from
        /// the previous origin.
        /// </summary>
        void OnOriginChoiceChanged()
        {
            if (!Updating)
            {
                OriginShift = new CMVector(0f, 0f, 0f);
                ValidateSpacegroupAndUpdate(SpacegroupSymbol, true);
            }
        }

        /// <summary>
        /// Length changes only reapply the constraints. Their sum is not checked.
        /// </summary>
        void OnAChanged()
        {
            if (Updating)
                return;
            ConstrainCellParametersWithSpacegroupChars(SpacegroupSymbol);
        }

        void OnBChanged()
        {
            if (Updating)
                return;
            ConstrainCellParametersWithSpacegroupChars(SpacegroupSymbol);
        }

        void OnCChanged()
        {
            if (Updating)
                return;
            ConstrainCellParametersWithSpacegroupChars(SpacegroupSymbol);
        }

        /// <summary>
        /// Besides reapplying the constraints, an angle change checks the sum and shows an alert
        /// when it fails.
        /// </summary>
        void OnAlphaChanged()
        {
            if (Updating)
                return;
            ConstrainCellParametersWithSpacegroupChars(SpacegroupSymbol);
            ValidateAngles(true);
        }

        void OnBetaChanged()
        {
            if (Updating)
                return;
            ConstrainCellParametersWithSpacegroupChars(SpacegroupSymbol);
            ValidateAngles(true);
        }

        void OnGammaChanged()
        {
            if (Updating)
                return;
            ConstrainCellParametersWithSpacegroupChars(SpacegroupSymbol);
            ValidateAngles(true);
        }

        void OnIsValidChanged()
        {
            RefreshCommands();
        }

        /// <summary>
        /// Passes when Alpha + Beta + Gamma lies strictly between 0.001 and 359.999, despite the
        /// variable name. Examples: 90 + 90 + 90 = 270 passes; 120 + 120 + 120 = 360 fails; all
        /// zero fails.
        /// </summary>
        bool ValidateAngles(bool showError = false)
        {
            double tol = Alpha + Beta + Gamma;
            if (tol < 0.001 || tol > 359.999)
            {
                if (showError)
                    DisplayMessage.ShowAlert("Invalid angles detected!", "Angles should add up to more than zero and less than 360°");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds SpacegroupInformation and IsValidSpacegroup from a symbol, or from GEPS when the
        /// symbol is empty. When update is true it commits the normalized symbol. It syncs the
        /// browser unless updateBrowser is false and applies cell constraints. It ends by
        /// refreshing commands.
        /// </summary>
        void ValidateSpacegroupAndUpdate(string spacegroupSymbol, bool update, bool updateBrowser = true)
        {
            string spgInfo = "Symbol not recognized";

            bool ok = false;
            int crystalSystem = 0;

            if (!string.IsNullOrEmpty(spacegroupSymbol))
            {
                // Works on copies, because ConvertSpacegroupSymbol may rewrite both the symbol and
                // the origin choice by ref.
                string spg = spacegroupSymbol;
                int originChoice = (int)OriginChoice;
                double[] originShifts = new double[3];

                ok = CMSpaceGroups.ConvertSpacegroupSymbol(ref spg, ref originChoice);
                if (ok)
                {
                    CellChoice = CMSpaceGroups.CellChoiceNone;
                    // Outside Updating, an origin choice that differs from the current one fires
                    // OnOriginChoiceChanged here. That zeroes the shift and runs a nested
                    // validation with update true before this call continues.
                    OriginChoice = EnumConverter<OriginChoice>.ToEnum(originChoice);
                    // CheckSymmetry uses the current angles and reports a crystal system. For 'R'
                    // symbols, system 6 selects the rhombohedral cell choice and system 5 the
                    // hexagonal one.
                    if (CMSpaceGroups.CheckSymmetry(ref spg, originChoice, Alpha, Beta, Gamma, ref crystalSystem))
                    {
                        if (spg[0] == 'R')
                        {
                            if (crystalSystem == 6)
                            {
                                CellChoice = CMSpaceGroups.CellChoiceRhombohedral;
                            }
                            else if (crystalSystem == 5)
                            {
                                CellChoice = CMSpaceGroups.CellChoiceHexagonal;
                            }
                        }

                        int spgIndex = 0;
                        // The summary is built only when the symbol, origin choice and cell choice
                        // map to a table index. Otherwise the text stays "Symbol not recognized",
                        // although ok is already true.
                        if (CMSpaceGroups.GetSpacegroupIndex(spg, originChoice, CellChoice, ref spgIndex))
                        {
                            spgInfo = string.Format("{0} space group (No. {1}): ", CMSpaceGroups.CrystalSystemNameWithIndex(crystalSystem), CMSpaceGroups.Spacegroups[spgIndex].num);

                            if (CMSpaceGroups.IsDualOriginSpacegroup(spg, ref originShifts))
                            {
                                // Origin choice 0 is shown as 1 in the text.
                                int oc = (int)OriginChoice;
                                if (oc == 0)
                                    oc = 1;
                                spgInfo += string.Format(CultureInfo.InvariantCulture, "Origin Choice {0}; ", oc);
                            }

                            string cellChoiceStr = string.Empty;
                            if (CMSpaceGroups.GetCellChoiceDescription(CMSpaceGroups.Spacegroups[spgIndex].cellChoice, ref cellChoiceStr))
                            {
                                spgInfo += cellChoiceStr;
                                spgInfo += "; ";
                            }

                            int mult = CMSpaceGroups.MultiplicityForSpacegroupIndex(spgIndex);
                            spgInfo += string.Format(CultureInfo.InvariantCulture, $"Multiplicity: {mult}.");

                            // Committing goes through the SpacegroupSymbol setter. If the
                            // normalized symbol differs, that setter runs a nested validation with
                            // update false.
                            if (update)
                            {
                                SpacegroupSymbol = spg;
                            }
                        }
                    }
                    // The browser is synced whenever conversion succeeds, even if the symmetry
                    // check failed.
                    if (updateBrowser)
                        SpacegroupBrowser.FindSpacegroup(spg, (int)OriginChoice, CellChoice);
                }

                // Constraints are applied for any non-empty symbol, using the converted text when
                // conversion succeeded.
                if (ConstrainCellParameters)
                {
                    ConstrainCellParametersWithSpacegroupChars(spg);
                }
            }
            else
            {
                // An empty symbol is valid only when GEPS is non-empty. The text then reports how
                // many positions there are.
                if (GEPS != null && GEPS.Count > 0)
                {
                    spgInfo = string.Format(CultureInfo.InvariantCulture, $"{GEPS.Count} general equivalent positions");
                    ok = true;
                    SpacegroupSymbol = spacegroupSymbol;
                }
            }

            // The shift is appended after either branch, so a recognized group with a nonzero
            // shift shows both.
            if (HasOriginShift())
            {
                spgInfo += string.Format("; Origin Shift: {{{0:F3}, {1:F3}, {2:F3}}}", CMSpaceGroups.StringForFraction(OriginShift.X), CMSpaceGroups.StringForFraction(OriginShift.Y), CMSpaceGroups.StringForFraction(OriginShift.Z));
            }

            SpacegroupInformation = spgInfo;
            IsValidSpacegroup = ok;
            RefreshCommands();
        }

        /// <summary>
        /// Treats each component whose magnitude is at most 0.00001 as zero. Reading the components
        /// requires OriginShift to be set.
        /// </summary>
        bool HasOriginShift()
        {
            return Math.Abs(OriginShift.X) > 0.00001 || Math.Abs(OriginShift.Y) > 0.00001 || Math.Abs(OriginShift.Z) > 0.00001;
        }

        /// <summary>
        /// Seeds the six values from the cell choice: a hexagonal cell starts from 90, 90, 120, and
        /// a rhombohedral cell copies Alpha into all three angles. It lets GetCellConstraints
        /// adjust them by ref and writes them back through the setters. All six flags are set true
        /// first, and only those cleared in bs are lowered after the writes. A nested call from a
        /// setter therefore leaves the flags of the last constraint pass.
        /// </summary>
        void ConstrainCellParametersWithSpacegroupChars(string spgr)
        {
            bool[] bs = { true, true, true, true, true, true };
            double a = A;
            double b = B;
            double c = C;
            double alpha;
            double beta;
            double gamma;
            if (CellChoice == CMSpaceGroups.CellChoiceHexagonal)
            {
                alpha = 90;
                beta = 90;
                gamma = 120;
            }
            else if (CellChoice == CMSpaceGroups.CellChoiceRhombohedral)
            {
                alpha = Alpha;
                beta = alpha;
                gamma = alpha;
            }
            else
            {
                alpha = Alpha;
                beta = Beta;
                gamma = Gamma;
            }
            HasUniqueAParameter = true;
            HasUniqueBParameter = true;
            HasUniqueCParameter = true;
            HasUniqueAlphaParameter = true;
            HasUniqueBetaParameter = true;
            HasUniqueGammaParameter = true;
            CMSpaceGroups.GetCellConstraints(spgr, ref a, ref b, ref c, ref alpha, ref beta, ref gamma, bs);
            A = a;
            B = b;
            C = c;
            Alpha = alpha;
            Beta = beta;
            Gamma = gamma;
            if (!bs[0]) HasUniqueAParameter = false;
            if (!bs[1]) HasUniqueBParameter = false;
            if (!bs[2]) HasUniqueCParameter = false;
            if (!bs[3]) HasUniqueAlphaParameter = false;
            if (!bs[4]) HasUniqueBetaParameter = false;
            if (!bs[5]) HasUniqueGammaParameter = false;
        }

        /// <summary>
        /// Counts the selection against the total, for example "1 of 3 sites", treating a null
        /// selection as 0.
        /// </summary>
        void OnSelectedSitesChanged()
        {
            SelectedStatus = string.Format("{0} of {1} sites selected", SelectedSites != null ? SelectedSites.Count : 0, Sites.Count);
            RefreshCommands();
        }

        /// <summary>
        /// Adds a labelled site and selects it alone. EditMode is toggled so the view reacts even
        /// if it was already in edit mode.
        /// </summary>
        void OnAddSiteCommand()
        {
            VMSite site = AddNewSite();
            EditMode = false;
            SelectedSites = new[] { site };
            EditMode = true;
        }

        /// <summary>
        /// Asks for confirmation first. The selection is copied before removal so the loop does not
        /// enumerate SelectedSites while Sites changes. Commands refresh even if the user declines.
        /// </summary>
        void OnRemoveSitesCommand()
        {
            if (DisplayMessage.Show("Delete", string.Format("Do you really want to delete the {0} selected sites(s)?", SelectedSites.Count)))
            {
                List<VMSite> xx = new List<VMSite>();
                foreach (VMSite u in SelectedSites)
                {
                    xx.Add(u);
                }
                foreach (VMSite u in xx)
                {
                    Sites.Remove(u);
                }
            }
            RefreshCommands();
        }

        /// <summary>
        /// Picks the first free label "SiteN" starting at N = count + 1. Each clash bumps N and
        /// rescans every site. Example: three sites labelled Site1, Site2 and Site4 give Site4,
        /// then a clash, then Site5. Labels compare ordinally and case-sensitively.
        /// </summary>
        VMSite AddNewSite()
        {
            int n = Sites.Count;
            string s = string.Format(CultureInfo.InvariantCulture, "Site{0}", ++n);
            bool ok;
            do
            {
                ok = true;
                foreach (VMSite site in Sites)
                {
                    CMSite sv = site.Site;
                    if (s.Equals(sv.Label))
                    {
                        ok = false;
                        s = string.Format(CultureInfo.InvariantCulture, "Site{0}", ++n);
                        break;
                    }
                }
            } while (!ok);
            VMSite vmSite = new VMSite()
            {
                Site = new CMSite()
                {
                    Label = s,
                },
                SiteType = SiteType.None,
            };
            Sites.Add(vmSite);
            return vmSite;
        }

        /// <summary>
        /// Opens the symmetry explorer with the current symbol, origin, cell choice, GEPS and
        /// shift. On a true result it applies the returned values with Updating set. With a
        /// returned symbol, GEPS are left unchanged. Without a symbol and without GEPS it returns
        /// with nothing applied.
        /// </summary>
        void OnExploreSymmetryCommand()
        {
            NavigationParameters results = new NavigationParameters();
            NavigationParameters parameters = new NavigationParameters();
            parameters.Add("Spacegroup", SpacegroupSymbol);
            parameters.Add("OriginChoice", OriginChoice);
            parameters.Add("CellChoice", CellChoice);
            parameters.Add("Geps", GEPS);
            parameters.Add("OriginShift", OriginShift);

            bool? result = NavigationService.ShowSymmetryExplorer(true, parameters, results);

            if (result == true)
            {
                Updating = true;

                string spacegroupSymbol = results["Spacegroup"] as string;
                int originChoice = Convert.ToInt32(results["OriginChoice"]);
                char cellChoice = Convert.ToChar(results["CellChoice"]);
                IEnumerable<CMSymmetryOperator> geps = results["Geps"] as IEnumerable<CMSymmetryOperator>;
                CMVector originShift = results["OriginShift"] as CMVector;

                if (!String.IsNullOrEmpty(spacegroupSymbol))
                {
                    SpacegroupSymbol = spacegroupSymbol;
                    OriginChoice = EnumConverter<OriginChoice>.ToEnum(originChoice);
                }
                else
                {
                    if (geps == null)
                    {
                        Updating = false;
                        return;
                    }
                    GEPS = new List<CMSymmetryOperator>(geps);
                }

                // The shift is taken as returned; a missing shift is treated as zero.
                OriginShift = originShift ?? new CMVector(0, 0, 0);
                // Validation runs while Updating is still true, so nested writes to the symbol,
                // origin choice and cell parameters do not fire their handlers. The constraints
                // are still applied once through the direct call inside.
                ValidateSpacegroupAndUpdate(spacegroupSymbol, true);
                Updating = false;
            }
        }

        /// <summary>
        /// Reports a change when the symbol became empty or non-empty. When both are set, a change
        /// is reported if the symbol text, the origin choice or the origin shift differs. When both
        /// are empty, the GEPS lists decide.
        /// </summary>
        public bool HasSymmetryChanged()
        {
            bool ok = false;
            if (!string.IsNullOrEmpty(SpacegroupSymbol))
            {
                if (!string.IsNullOrEmpty(SaveSpacegroupSymbol))
                {
                    if (!SpacegroupSymbol.Equals(SaveSpacegroupSymbol))
                        ok = true;
                    else if (OriginChoice != SaveOriginChoice)
                        ok = true;
                    else if (!CMVectorMath.AreEqual(OriginShift, SaveOriginShift))
                        ok = true;
                }
                else
                {
                    ok = true;
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(SaveSpacegroupSymbol))
                {
                    ok = true;
                }
                else
                {
                    if (!GepsInArray(GEPS, SaveGEPs))
                    {
                        ok = true;
                    }
                }
            }
            return ok;
        }

        /// <summary>
        /// Returns true when both lists are null, or when they have equal counts and each operator
        /// in geps1 has an IsEqualTo match in geps2. Exactly one null gives false. The check is
        /// one-directional, so with equal counts [x, x] matches [x, y].
        /// </summary>
        bool GepsInArray(IList<CMSymmetryOperator> geps1, IList<CMSymmetryOperator> geps2)
        {
            bool ok = true;
            if (geps1 != null)
            {
                if (geps2 != null)
                {
                    if (geps1.Count != geps2.Count)
                    {
                        ok = false;
                    }
                    else
                    {
                        foreach (CMSymmetryOperator a in geps1)
                        {
                            bool match = false;
                            foreach (CMSymmetryOperator b in geps2)
                            {
                                if (a.IsEqualTo(b))
                                {
                                    match = true;
                                    break;
                                }
                            }
                            if (!match)
                            {
                                ok = false;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    ok = false;
                }
            }
            else
            {
                if (geps2 != null)
                {
                    ok = false;
                }
            }
            return ok;
        }
    }
}
