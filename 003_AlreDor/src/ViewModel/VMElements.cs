/*
 * Keeps the element table (symbol, radius, colour) that the user edits, plus named preset tables
 * the user can switch between. The constructor fills Elements with presets and, outside design
 * mode, puts a "Custom" collection at index 0 and selects it. Selecting a collection copies clones
 * of its elements into CurrentElements, which the view edits. Edits and adds or removes are stored
 * under Custom, and RecordDefaults writes them to user preferences and rebuilds the global element
 * maps. The UpdateCollection flag stops selecting Custom from rebuilding CurrentElements while
 * this class is changing that list itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using AlreDor.Model;
using AlreDor.Services;
using AlreDor.Utils;
using CMUtils;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using CMResources = AlreDor.Properties.Resources;

namespace AlreDor.ViewModel
{
    public class VMElements : BindableBase
    {
        /// <summary>
        /// Working list bound to the editor. It holds clones, so edits never touch the VMElement
        /// objects of the selected collection.
        /// </summary>
        ObservableCollection<VMElement> _CurrentElements;
        public ObservableCollection<VMElement> CurrentElements {
            get => _CurrentElements;
            private set {
                if (Equals(CurrentElements, value))
                    return;
                _CurrentElements = value;
                OnPropertyChanged(nameof(CurrentElements));
            }
        }

        /// <summary>
        /// A snapshot of CurrentElements. It is replaced with a new list, not changed in place, so
        /// the reference change raises PropertyChanged and the periodic table view redraws.
        /// </summary>
        IList<VMElement> _PeriodicTable;
        public IList<VMElement> PeriodicTable {
            get => _PeriodicTable;
            private set {
                if (Equals(PeriodicTable, value))
                    return;
                _PeriodicTable = value;
                OnPropertyChanged(nameof(PeriodicTable));
            }
        }

        /// <summary>
        /// Setting a different collection reloads CurrentElements from it, unless UpdateCollection
        /// is false.
        /// </summary>
        VMElementsCollection _SelectedElementsCollection;
        public VMElementsCollection SelectedElementsCollection {
            get => _SelectedElementsCollection;
            set {
                if (Equals(_SelectedElementsCollection, value))
                    return;
                _SelectedElementsCollection = value;
                OnSelectedElementsCollectionChanged();
                OnPropertyChanged(nameof(SelectedElementsCollection));
            }
        }

        /// <summary>
        /// Index 0 is Custom (added in Init), followed by the presets in CMElements order.
        /// </summary>
        List<VMElementsCollection> _Elements;
        public List<VMElementsCollection> Elements {
            get => _Elements;
            private set {
                if (Equals(Elements, value))
                    return;
                _Elements = value;
                // PresetCollections is derived from Elements, so its change is raised as well.
                OnPropertyChanged(nameof(PresetCollections));
                OnPropertyChanged(nameof(Elements));
            }
        }

        /// <summary>
        /// Skips index 0, which holds Custom outside design mode, so only presets are offered.
        /// </summary>
        public IEnumerable<VMElementsCollection> PresetCollections => Elements.Skip(1);

        /// <summary>
        /// Non-generic IList so the view's multi-selection can be assigned directly. Each change
        /// updates the status text and the remove command's enabled state.
        /// </summary>
        IList _SelectedElements;
        public IList SelectedElements {
            get => _SelectedElements;
            set {
                if (Equals(_SelectedElements, value))
                    return;
                _SelectedElements = value;
                OnSelectedElementsChanged();
                OnPropertyChanged(nameof(SelectedElements));
            }
        }

        /// <summary>
        /// OnAddElementCommand sets this to false and then to true, so that each add raises a
        /// change.
        /// </summary>
        bool _EditMode;
        public bool EditMode {
            get => _EditMode;
            private set {
                if (_EditMode == value)
                    return;
                _EditMode = value;
                OnPropertyChanged(nameof(EditMode));
            }
        }

        /// <summary>
        /// Text such as "3 of 118": the number of selected elements of the number in
        /// CurrentElements.
        /// </summary>
        string _SelectedStatus;
        public string SelectedStatus {
            get => _SelectedStatus;
            private set {
                if (String.Equals(_SelectedStatus, value, StringComparison.Ordinal))
                    return;
                _SelectedStatus = value;
                OnPropertyChanged(nameof(SelectedStatus));
            }
        }

        #region ICommand Elements {
        ICommand _AddElementCommand;
        public ICommand AddElementCommand {
            get { return _AddElementCommand; }
            private set
            {
                if (object.Equals(_AddElementCommand, value))
                    return;
                _AddElementCommand = value;
                OnPropertyChanged(nameof(AddElementCommand));
            }
        }

        ICommand _RemoveElementCommand;
        public ICommand RemoveElementCommand {
            get { return _RemoveElementCommand; }
            private set
            {
                if (object.Equals(_RemoveElementCommand, value))
                    return;
                _RemoveElementCommand = value;
                OnPropertyChanged(nameof(RemoveElementCommand));
            }
        }

        ICommand _SelectPresetCommand;
        public ICommand SelectPresetCommand
        {
            get { return _SelectPresetCommand; }
            private set
            {
                if (object.Equals(_SelectPresetCommand, value))
                    return;
                _SelectPresetCommand = value;
                OnPropertyChanged(nameof(SelectPresetCommand));
            }
        }

        ICommand _ExportDataCommand;
        public ICommand ExportDataCommand {
            get { return _ExportDataCommand; }
            private set
            {
                if (object.Equals(_ExportDataCommand, value))
                    return;
                _ExportDataCommand = value;
                OnPropertyChanged(nameof(ExportDataCommand));
            }
        }

        ICommand _ImportDataCommand;
        public ICommand ImportDataCommand {
            get { return _ImportDataCommand; }
            private set
            {
                if (object.Equals(_ImportDataCommand, value))
                    return;
                _ImportDataCommand = value;
                OnPropertyChanged(nameof(ImportDataCommand));
            }
        }

        ICommand _FactoryResetCommand;
        public ICommand FactoryResetCommand {
            get { return _FactoryResetCommand; }
            private set
            {
                if (object.Equals(_FactoryResetCommand, value))
                    return;
                _FactoryResetCommand = value;
                OnPropertyChanged(nameof(FactoryResetCommand));
            }
        }

        ICommand _PreviousCollectionCommand;
        public ICommand PreviousCollectionCommand {
            get => _PreviousCollectionCommand;
            private set
            {
                if (object.Equals(_PreviousCollectionCommand, value))
                    return;
                _PreviousCollectionCommand = value;
                OnPropertyChanged(nameof(PreviousCollectionCommand));
            }
        }

        ICommand _NextCollectionCommand;
        public ICommand NextCollectionCommand {
            get => _NextCollectionCommand;
            private set
            {
                if (object.Equals(_NextCollectionCommand, value))
                    return;
                _NextCollectionCommand = value;
                OnPropertyChanged(nameof(NextCollectionCommand));
            }
        }
        #endregion

        /// <summary>
        /// When false, OnSelectedElementsCollectionChanged does nothing. This lets code that edits
        /// CurrentElements switch the selection to Custom without the list being cleared and
        /// recloned.
        /// </summary>
        bool UpdateCollection = true;

        /// <summary>
        /// These stay null in design mode, because Init resolves them only at run time.
        /// </summary>
        IDisplayMessage DisplayMessage;
        IEventAggregator EventAggregator;
        ReplotStructureEvent ReplotStructureEvent;
        AtomChangeEvent AtomChangeEvent;
        CMPreferences UserPreferences;

        /// <summary>
        /// LoadPresets must run first, because Init inserts Custom into the Elements list it
        /// creates.
        /// </summary>
        public VMElements()
        {
            LoadPresets();
            Init();
        }

        private void Init()
        {
            // Get the Services from the Service Locator.
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                // Resolved from the Prism container. DisplayMessage is used later by the remove,
                // export and import commands.
                DisplayMessage = ContainerLocator.Container.Resolve<IDisplayMessage>();
                EventAggregator = ContainerLocator.Container.Resolve<IEventAggregator>();
                ReplotStructureEvent = EventAggregator.GetEvent<ReplotStructureEvent>();
                AtomChangeEvent      = EventAggregator.GetEvent<AtomChangeEvent>();

                // Load user settings
                UserPreferences = Preferences<CMPreferences>.Load(false).UserPreferences;

                // Create a new collection named "custom" from defaults and push to front of list, select it.
                var customCollection = new VMElementsCollection();
                customCollection.Name = "Custom";
                if (UserPreferences.Elements != null)
                {
                    // Select is deferred, so each enumeration builds new VMElement objects from
                    // the saved preferences.
                    customCollection.Elements = UserPreferences.Elements.Select(e => new VMElement(e));
                    customCollection.Note = UserPreferences.ElemensNote;
                }
                else
                {
                    // No customizations installed yet use Default for Custom
                    customCollection.Elements = CMElements.kDefaultElements.Select(e => new VMElement(e));
                    customCollection.Note = CMElements.kDefaultNote;
                }

                // Custom goes first so that PresetCollections can skip it and Previous/Next treat
                // it as the start of the cycle.
                Elements.Insert(0, customCollection);
                // UpdateCollection is still true here, so this fills CurrentElements,
                // PeriodicTable and the status, and records defaults.
                SelectedElementsCollection = customCollection;
            }

            // Instantiate the ICommands
            AddElementCommand = new DelegateCommand(OnAddElementCommand);
            // Remove is enabled only while at least one element is selected.
            // OnSelectedElementsChanged re-queries this.
            RemoveElementCommand = new DelegateCommand(OnRemoveElementCommand, () => SelectedElements != null && SelectedElements.Count > 0);
            SelectPresetCommand = new DelegateCommand<string>(OnSelectPresetCommand);
            ExportDataCommand = new DelegateCommand(OnExportDataCommand);
            ImportDataCommand = new DelegateCommand(OnImportDataCommand);
            PreviousCollectionCommand = new DelegateCommand(OnPreviousCollectionCommand);
            NextCollectionCommand = new DelegateCommand(OnNextCollectionCommand);
        }

        /// <summary>
        /// Wraps each preset from CMElements in a VMElementsCollection. Each one keeps a deferred
        /// Select over the preset's elements, so each read gives new VMElements.
        /// </summary>
        void LoadPresets()
        {
            Elements = new List<VMElementsCollection>();
            foreach (var collection in CMElements.PresetCollections)
            {
                var c = new VMElementsCollection();
                c.Elements = collection.Elements.Select(e => new VMElement(e));
                c.Name     = collection.Name;
                c.Note     = collection.Note;
                Elements.Add(c);
            }
        }
        // Record Custom State as Defaults (user chosen colors)
        void RecordDefaults()
        {
            // Create list of custom elements
            UserPreferences.Elements = CurrentElements.Select(e =>
            new CMElement
            {
                 Color  = e.Color,
                 Radius = e.Radius,
                 Symbol = e.Symbol,
            }).ToList();

            // Only Color, Radius and Symbol are saved per element. The atomic number comes from
            // the symbol again when the element is loaded.
            UserPreferences.ElemensNote = SelectedElementsCollection.Note;

            // Rebuild all maps so that prefs are immediately usable.
            CMElements.CurrentElements = UserPreferences.Elements.ToList();
            // The global element list is replaced and its lookup maps rebuilt, so the rest of the
            // program sees the edited values at once.
            CMElements.RebuildElementMapTables();

        }

        void UpdateStatus()
        {
            // A null selection counts as 0, so the text reads "0 of N" before anything is
            // selected.
            SelectedStatus = $"{SelectedElements?.Count ?? 0} of {CurrentElements.Count}";
        }

        void OnSelectedElementsChanged()
        {
            // The status and the enabled state of the remove command both depend on the selection
            // count.
            UpdateStatus();
            ((DelegateCommand)RemoveElementCommand).RaiseCanExecuteChanged();
        }

        void OnSelectedElementsCollectionChanged()
        {
            // Cleared by add, remove and import, so that moving the selection to Custom keeps the
            // list they just edited.
            if (UpdateCollection)
            {
                if (CurrentElements != null)
                {
                    // Handlers are detached before Clear so that clearing does not write an empty
                    // list into Custom, and old items stop calling RecordDefaults.
                    CurrentElements.CollectionChanged -= CurrentElements_CollectionChanged;
                    foreach (var i in CurrentElements)
                    {
                        (i as INotifyPropertyChanged).PropertyChanged -= Element_PropertyChanged;
                    }
                    CurrentElements.Clear();
                }
                else
                {
                    // Only reached on the first selection, when no list exists yet.
                    CurrentElements = new ObservableCollection<VMElement>();
                }

                // Patch in clones of SelectedElementsCollection
                foreach (var item in SelectedElementsCollection.Elements)
                {
                    // Cloning keeps edits from reaching the collection's own VMElement objects.
                    var e = item.Clone();
                    CurrentElements.Add(e);
                    (e as INotifyPropertyChanged).PropertyChanged += Element_PropertyChanged;
                }
                // Attached only after refilling, so that loading clones does not count as a user
                // edit.
                CurrentElements.CollectionChanged += CurrentElements_CollectionChanged;

                // A new snapshot, so the periodic table rebinds to the loaded elements.
                PeriodicTable = CurrentElements.ToList();
                UpdateStatus();

                // Record new default state
                RecordDefaults();
            }
        }

        /// <summary>
        /// Runs when the view adds or removes rows. Any such change turns the working list into
        /// Custom.
        /// </summary>
        private void CurrentElements_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Get Custom
            var custom = Elements.First(c => c.Name == "Custom");
            // A copy of the list is taken, so Custom keeps these elements even when
            // CurrentElements is later cleared for another selection.
            custom.Elements = CurrentElements.ToList();
            // If Custom is already selected the setter returns at once. Otherwise it switches to
            // Custom, and it rebuilds only when UpdateCollection is true.
            SelectedElementsCollection = custom;
            UpdateStatus();
        }

        /// <summary>
        /// Any property edit is saved to preferences. Only a Symbol change redraws the periodic
        /// table, since radius and colour do not move an element's place there.
        /// </summary>
        private void Element_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RecordDefaults();

            // The name is taken from the Symbol member expression and compared with the changed
            // property name.
            var name = StaticReflection.GetMemberName((sender as VMElement), elmt => elmt.Symbol);
            if (e.PropertyName == name)
            {
                PeriodicTable = CurrentElements.ToList();
            }
        }

        void OnAddElementCommand()
        {
            // A new element starts as symbol "??", default colour and radius 1.0.
            var element = new VMElement();
            UpdateCollection = false;
            // This raises CurrentElements_CollectionChanged, which moves the list into Custom.
            // With UpdateCollection false, the selection moves to Custom without a reload, so the
            // new element stays.
            CurrentElements.Add(element);
            (element as INotifyPropertyChanged).PropertyChanged += Element_PropertyChanged;
            PeriodicTable = CurrentElements.ToList();

            UpdateCollection = true;

            // Setting false first makes sure the following true raises a change even if edit mode
            // was already on.
            EditMode = false;
            // The new element becomes the only selection, so the view can focus it for editing.
            SelectedElements = new List<object>();
            (SelectedElements as List<object>).Add(element);
            EditMode = true;
            RecordDefaults();
        }

        void OnRemoveElementCommand()
        {
            // Nothing is removed unless the user confirms the dialog.
            if (DisplayMessage.Show("Delete selection?", $"Do you really want to delete the {SelectedElements.Count} selected atomic scattering factor(s)?"))
            {
                // Take a copy to avoid modification while enumerating issue.
                List<VMElement> elements = new List<VMElement>();
                // Every selected item must be a VMElement, or this cast throws.
                foreach (VMElement element in SelectedElements)
                {
                    elements.Add(element);
                }
                // Each Remove raises CollectionChanged, which stores the list under Custom. The
                // flag keeps that from reloading CurrentElements halfway through the loop.
                UpdateCollection = false;
                foreach (var element in elements)
                {
                    (element as INotifyPropertyChanged).PropertyChanged -= Element_PropertyChanged;
                    CurrentElements.Remove(element);
                }
                PeriodicTable = CurrentElements.ToList();
                UpdateCollection = true;

                // Record new default state
                RecordDefaults();
            }
        }

        /// <summary>
        /// Asks the user for a path, defaulting to "Elements.txt", and shows any error text from
        /// ExportDataFile.
        /// </summary>
        void OnExportDataCommand() 
        {
            var dlg = new SaveFileDialog();
            dlg.RestoreDirectory = true;
            dlg.Filter = "Export File (*.txt)|*.txt";
            dlg.FilterIndex = 1;
            dlg.FileName = "Elements";
            if (dlg.ShowDialog() == true)
            {
                string error = "";
                if (!ExportDataFile (dlg.FileName , ref error))
                {
                    DisplayMessage.ShowAlert("Error exporting data", error);
                }
            }
        }

        void OnImportDataCommand()
        {
            var dlg = new OpenFileDialog();

            dlg.Filter = "All Files (*.*)|*.*";
            dlg.Filter +="|Import File (*.dat;*.txt)|*.dat;*.txt";
            // The index is 1-based, so 2 selects the .dat/.txt filter over All Files.
            dlg.FilterIndex = 2;
            dlg.RestoreDirectory = true;
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    // The stream is only checked here. ImportDataFile opens the file again by its
                    // path.
                    using (Stream st = dlg.OpenFile())
                    {
                        if (st != null)
                        {
                            string error = "";

                            // On failure Custom and the preferences are left as they were, because
                            // ImportDataFile reports the error before touching the lists.
                            if (!ImportDataFile(dlg.FileName, ref error))
                            {
                                DisplayMessage.ShowAlert("Error importing data", error);
                            }
                            else 
                            {
                                // Write them to the prefs as defaults.
                                RecordDefaults();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    DisplayMessage.ShowAlert("Error", "Error reading data from file");
                    Logger.Instance.ErrorFormat("Error reading data from file: " + ex.ToString());
                    // After the alert and the log entry, the exception is rethrown to the caller.
                    throw;
                }
            }
        }

        /// <summary>
        /// Chooses a collection by exact name. Unknown names are ignored, and if two collections
        /// share a name the first one wins.
        /// </summary>
        void OnSelectPresetCommand(string presetCollection)
        {
            var selectedCollection = Elements.FirstOrDefault(p => p.Name == presetCollection);
            if (selectedCollection != null)
            {
                SelectedElementsCollection = selectedCollection;
            }
        }

        /// <summary>
        /// Steps back with wrap-around. With four collections, going back from Custom at index 0
        /// selects index 3.
        /// </summary>
        void OnPreviousCollectionCommand()
        {
            if (SelectedElementsCollection == Elements.First())
            {
                SelectedElementsCollection = Elements.Last();
            }
            else
            {
                var index = Elements.IndexOf(SelectedElementsCollection);
                SelectedElementsCollection = Elements[index - 1];
            }
        }

        /// <summary>
        /// Steps forward with wrap-around. With four collections, going forward from index 3
        /// returns to Custom at index 0.
        /// </summary>
        void OnNextCollectionCommand()
        {
            if (SelectedElementsCollection == Elements.Last())
            {
                SelectedElementsCollection = Elements.First();
            }
            else
            {
                var index = Elements.IndexOf(SelectedElementsCollection);
                SelectedElementsCollection = Elements[index + 1];
            }
        }

        bool ExportDataFile(string filePath, ref string error)
        {
            // An empty table gives an error instead of a file with only a header.
            if (CurrentElements.Count == 0)
            {
                error = String.Format("No data to export");
                return false;
            }

            try
            {
                // Create overwrites an existing file. The StreamWriter below disposes this stream
                // when it is disposed.
                FileStream outFile = new FileStream(filePath, FileMode.Create);
                
                // Do the actual export
                using (StreamWriter writer = new StreamWriter(outFile))
                {
                    // Lines starting with "!" are comments in this format. The ELMT card marks the
                    // start of the element rows.
                    writer.WriteLine("!-------------------------------------------------------------------------------");
                    writer.WriteLine("! Element data exported from ZalsaTor             ");
                    writer.WriteLine("! Any notes must be preceded by the NOTE card;");
                    writer.WriteLine("! Element data must be preceded by the ELMT card.");
                    writer.WriteLine("!-------------------------------------------------------------------------------");
                    writer.WriteLine("");
                    writer.WriteLine("ELMT");
                    foreach (var element in CurrentElements)
                    {
                        // Invariant culture keeps "." as the decimal mark. For example, "C", 0.77
                        // and colour 0.5,0.5,0.5 give "C      0.77         0.500     0.500
                        // 0.500": symbol padded to 2, radius to 5 with 2 decimals, and each
                        // channel to 10 with 3 decimals.
                        writer.WriteLine(String.Format(CultureInfo.InvariantCulture, "{0,-2}    {1,5:0.00}    {2,10:0.000}{3,10:0.000}{4,10:0.000}", element.Symbol, element.Radius, element.Color.Red, element.Color.Green, element.Color.Blue));
                    }
                    return true;
                }

            }
            catch (Exception ex)
            {
                // The alert shows only the path. The full exception goes to the log.
                error = String.Format("Error opening file with path: {0}",filePath);
                Logger.Instance.ErrorFormat(CultureInfo.InvariantCulture, "Error opening file with path: {0}, Error: {1}", filePath, ex.ToString());
                return false;
            }
        }

        bool ImportDataFile(string path, ref string error)
        {
            try
            {
                string note;
                // Parsing is left to CMElements. The note found in the file is returned through
                // the out parameter.
                var elements = CMElements.LoadFactorsFromFile(new StreamReader(path), path, out note);
                if (elements == null)
                {
                    error = "Error reading data from file, no elements";
                    return false;
                }

                // Detached so that Clear and each Add do not store partial lists under Custom one
                // step at a time.
                CurrentElements.CollectionChanged -= CurrentElements_CollectionChanged;

                CurrentElements.Clear();
                foreach (var e in elements)
                {
                    // Elements from the file are wrapped directly, without cloning, and take their
                    // atomic number from the parsed data.
                    var vm = new VMElement(e);
                    CurrentElements.Add(vm);
                    (vm as INotifyPropertyChanged).PropertyChanged += Element_PropertyChanged;
                }
                CurrentElements.CollectionChanged += CurrentElements_CollectionChanged;

                PeriodicTable = CurrentElements.ToList();

                // Store the imported list and note under Custom and select it without a rebuild.
                var custom = Elements.First(c => c.Name == "Custom");
                // A copy of the list is stored under Custom, together with the note read from the
                // file.
                custom.Elements = CurrentElements.ToList();
                custom.Note = note;
                // With UpdateCollection false, selecting Custom does not clear and reclone the
                // list just built, and does not call RecordDefaults. The import command calls that
                // after a successful import.
                UpdateCollection = false;
                SelectedElementsCollection = custom;
                UpdateCollection = true;
                UpdateStatus();

                return true;
            }
            catch (Exception ex)
            {
                error = "Error reading data from file";
                Logger.Instance.ErrorFormat("Error reading data from file {0}, Error: {1}", path, ex.ToString());
                return false;
            }
        }
    }

    /// <summary>
    /// Plain holder. Elements may be a deferred query, as for presets, or a fixed list, as after an
    /// edit.
    /// </summary>
    public class VMElementsCollection
    {
        public IEnumerable<VMElement> Elements { get; set; }
        public string Name { get; set; }
        public string Note { get; set; }
    }

    /// <summary>
    /// Editable element. Setters raise PropertyChanged only when the value actually changes, which
    /// VMElements uses to save preferences.
    /// </summary>
    public class VMElement : CMIClone<VMElement>, INotifyPropertyChanged
    {
        string _Symbol;
        public string Symbol {
            get => _Symbol;
            set {
                if (String.Equals(_Symbol, value, StringComparison.Ordinal))
                    return;
                _Symbol = value;
                // Runs before Symbol's own notification, so AtomicNumber is updated and raises its
                // change first.
                OnSymbolChanged();
                OnPropertyChanged(nameof(Symbol));
            }
        }

        CMColor _Color;
        public CMColor Color {
            get => _Color;
            set {
                // Compared with Equals before assigning, so setting an equal colour raises no
                // event.
                if (Equals(_Color, value))
                    return;
                _Color = value;
                OnPropertyChanged(nameof(Color));
            }
        }

        double _Radius;
        public double Radius {
            get => _Radius;
            set {
                if (_Radius == value)
                    return;
                _Radius = value;
                OnPropertyChanged(nameof(Radius));
            }
        }

        int _AtomicNumber;
        public int AtomicNumber {
            get => _AtomicNumber;
            // Private: it follows the symbol through OnSymbolChanged, or is copied by the
            // constructor and Clone.
            private set {
                if (_AtomicNumber == value)
                    return;
                _AtomicNumber = value;
                OnPropertyChanged(nameof(AtomicNumber));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public VMElement() {
            Symbol = "??";
            Color = new CMColor();
            Radius = 1.0;
        }

        /// <summary>
        /// The colour is cloned so that editing this element does not change the source CMElement.
        /// </summary>
        public VMElement(CMElement element) {
            Symbol = element.Symbol;
            Color = element.Color.Clone();
            Radius = element.Radius;
            // Set after Symbol, so the element's own atomic number replaces the one looked up from
            // the symbol.
            AtomicNumber = element.AtomicNumber;
        }

        /// <summary>
        /// Makes a separate copy with its own colour. The atomic number is copied last so that it
        /// wins over the lookup made when Symbol is set.
        /// </summary>
        public VMElement Clone() {
            var c = new VMElement();
            c.Color = Color.Clone();
            c.Symbol = Symbol;
            c.Radius = Radius;
            c.AtomicNumber = AtomicNumber;
            return c;
        }

        void OnSymbolChanged()
        {
            // A null or empty symbol leaves the previous atomic number unchanged.
            if (!String.IsNullOrEmpty(Symbol))
                AtomicNumber = CMElements.AtomicNumber(Symbol);
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
