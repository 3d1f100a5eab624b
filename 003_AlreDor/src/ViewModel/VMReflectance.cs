/*
 * Edits surface reflectance (ambient, diffuse, specular, focus) for six kinds of plotted elements,
 * each held in its own VMReflectivity working copy, and pushes edits into the structure before
 * replotting. One element is active at a time: SelectedReflectance or the six boolean flags choose
 * it, and CurrentReflectivity points at its copy. Choosing a preset copies the preset's values
 * into the active copy and applies them. Editing a value directly renames the copy Custom, mirrors
 * it into the last preset and applies it. The shared Updating flag marks programmatic copies so
 * they are not mistaken for user edits.
 */
using Prism.Commands;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using AlreDor.View;
using CMUtils;
using AutoMapper;

namespace AlreDor.ViewModel
{
    public class VMReflectance: VMInspectorPanelBase
    {
        #region Private Fields ----------------------------------------

        private VMReflectivity selectedReflectivity;
        private ICommand selectPresetReflectanceCommand;
        private List<VMReflectivity> reflectancePresets;
        private bool atomReflectivity;
        private bool bondReflectivity;
        private bool polyReflectivity;
        private bool surfReflectivity;
        private bool planeReflectivity;
        private bool axesReflectivity;
        private VMReflectivity currentReflectivity;
        private ICommand selectReflectanceCommand;
        private string selectedReflectance;

        #endregion Private Fields -------------------------------------

        #region Public Properties -------------------------------------

        /// <summary>
        /// Holds one of the ReflectancePresets entries; since VMReflectivity does not override
        /// Equals, the guard compares references, so re-assigning the same preset does nothing.
        /// </summary>
        public VMReflectivity SelectedReflectivity
        {
            get => selectedReflectivity;
            set
            {
                if (Equals(selectedReflectivity, value)) return;
                selectedReflectivity = value;
                OnSelectedReflectivityChanged();
                OnPropertyChanged();
            }
        }

        public ICommand SelectPresetReflectanceCommand
        {
            get => selectPresetReflectanceCommand;
            private set
            {
                if (Equals(selectPresetReflectanceCommand, value)) return;
                selectPresetReflectanceCommand = value;
                OnPropertyChanged();
            }
        }

        public List<VMReflectivity> ReflectancePresets
        {
            get => reflectancePresets;
            private set
            {
                if (Equals(ReflectancePresets, value)) return;
                reflectancePresets = value;
                OnPropertyChanged();
            }
        }

        public bool AtomReflectivity
        {
            get => atomReflectivity;
            set
            {
                if (atomReflectivity == value) return;
                atomReflectivity = value;
                OnAtomReflectivityChanged();
                OnPropertyChanged();
            }
        }

        public bool BondReflectivity
        {
            get => bondReflectivity;
            set
            {
                if (bondReflectivity == value) return;
                bondReflectivity = value;
                OnBondReflectivityChanged();
                OnPropertyChanged();
            }
        }

        public bool PolyReflectivity
        {
            get => polyReflectivity;
            set
            {
                if (polyReflectivity == value) return;
                polyReflectivity = value;
                OnPolyReflectivityChanged();
                OnPropertyChanged();
            }
        }

        public bool SurfReflectivity
        {
            get => surfReflectivity;
            set
            {
                if (surfReflectivity == value) return;
                surfReflectivity = value;
                OnSurfReflectivityChanged();
                OnPropertyChanged();
            }
        }

        public bool PlaneReflectivity
        {
            get => planeReflectivity;
            set
            {
                if (planeReflectivity == value) return;
                planeReflectivity = value;
                OnPlaneReflectivityChanged();
                OnPropertyChanged();
            }
        }

        public bool AxesReflectivity
        {
            get => axesReflectivity;
            set
            {
                if (axesReflectivity == value) return;

                axesReflectivity = value;
                OnAxesflectivityChanged();
                OnPropertyChanged();
            }
        }
    

        public VMReflectivity CurrentReflectivity
        {
            get => currentReflectivity;
            set
            {
                if (Equals(currentReflectivity, value)) return;
                currentReflectivity = value;
                OnCurrentReflectivityChanged();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// One working copy per element kind; CurrentReflectivity is only ever assigned one of
        /// these, never a preset, so edits through it change the presets only via the explicit
        /// copies into Custom.
        /// </summary>
        private VMReflectivity AtomReflectivityValue;
        private VMReflectivity BondReflectivityValue;
        private VMReflectivity PolyReflectivityValue;
        private VMReflectivity SurfReflectivityValue;
        private VMReflectivity PlaneReflectivityValue;
        private VMReflectivity AxesReflectivityValue;



        public ICommand SelectReflectanceCommand
        {
            get => selectReflectanceCommand;
            private set
            {
                if (Equals(selectReflectanceCommand, value)) return;
                selectReflectanceCommand = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// No equality check, so choosing the same element again re-runs the selection logic.
        /// </summary>
        public string SelectedReflectance
        {
            get => selectedReflectance;
            set
            {
                selectedReflectance = value;
                OnSelectedReflectanceChanged();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A new list on every read; the order fixes the index that OnSelectedReflectanceChanged
        /// maps to an element, with Surfaces before Polyhedra.
        /// </summary>
        public List<string> Reflectances
        {
            get
            {
                return new List<string>{
                    "Atoms", "Bonds", "Surfaces", "Polyhedra","Planes","Axes"
                };
            }

        }

        #endregion Public Properties ------------------------------------

        #region Constructor ----------------------------------------

        public VMReflectance() : base("Reflectance")
        {

            PreferencesRegion = "Reflectance";
            ImagePath = "GroupReflectance";
            // Ten presets; Custom must stay last, because the constructor,
            // VMReflectance_PropertyChanged and OnCurrentReflectivityChanged all reach it with
            // Last().
            ReflectancePresets = new List<VMReflectivity>
            {

                    new VMReflectivity
                    {

                        Ambient = 1.0,
                        Diffuse = 0.0,
                        Specular = 0.0,
                        Focus = 1,
                        Name = "Flat"
                    },
                    new VMReflectivity
                    {
                        Ambient = 0.25,
                        Diffuse = 0.75,
                        Specular = 0.0,
                        Focus = 1,
                        Name = "Chalk"

                    },
                    new VMReflectivity
                    {

                        Ambient = 0.75,
                        Diffuse = 0.75,
                        Specular = 0.0,
                        Focus = 1,
                        Name = "Rubber"
                    },
                    new VMReflectivity
                    {

                        Ambient = 0.2,
                        Diffuse = 1.0,
                        Specular = 0.5,
                        Focus = 10,
                        Name = "Wax"
                    },
                    new VMReflectivity
                    {

                        Ambient = 0.75,
                        Diffuse = 0.75,
                        Specular = 1.0,
                        Focus = 9,
                        Name = "Plastic"
                    },
                    new VMReflectivity
                    {

                        Ambient = 0.25,
                        Diffuse = 0.75,
                        Specular = 1.0,
                        Focus = 30,
                        Name = "China"
                    },
                 new VMReflectivity
                    {

                        Ambient = 0.5,
                        Diffuse = 0.0,
                        Specular = 1.0,
                        Focus = 20,
                        Name = "Glass"
                    },
                    new VMReflectivity
                    {

                        Ambient = 0.75,
                        Diffuse = 0.0,
                        Specular = 0.5,
                        Focus = 1,
                        Name = "Satin"
                    },
                new VMReflectivity
                    {

                        Ambient = 0.3,
                        Diffuse = 0.0,
                        Specular = 0.9,
                        Focus = 1,
                        Name = "Metal"
                    },
                 new VMReflectivity
                    {

                        Ambient = 0.0,
                        Diffuse = 0.0,
                        Specular = 0.0,
                        Focus = 0,
                        Name = "Custom"
                    }

            };
            // Each working copy starts as a clone of the all-zero Custom preset. The preset has no
            // listeners yet and cloning precedes subscription, so each copy ends up with only the
            // handler attached below.
            AtomReflectivityValue = (VMReflectivity)ReflectancePresets.Last().Clone();
            BondReflectivityValue = (VMReflectivity)ReflectancePresets.Last().Clone();
            PolyReflectivityValue = (VMReflectivity)ReflectancePresets.Last().Clone();
            SurfReflectivityValue = (VMReflectivity)ReflectancePresets.Last().Clone();
            PlaneReflectivityValue = (VMReflectivity)ReflectancePresets.Last().Clone();
            AxesReflectivityValue = (VMReflectivity)ReflectancePresets.Last().Clone();

            (AtomReflectivityValue as INotifyPropertyChanged).PropertyChanged += VMReflectance_PropertyChanged;
            (BondReflectivityValue as INotifyPropertyChanged).PropertyChanged += VMReflectance_PropertyChanged;
            (PolyReflectivityValue as INotifyPropertyChanged).PropertyChanged += VMReflectance_PropertyChanged;
            (SurfReflectivityValue as INotifyPropertyChanged).PropertyChanged += VMReflectance_PropertyChanged;
            (PlaneReflectivityValue as INotifyPropertyChanged).PropertyChanged += VMReflectance_PropertyChanged;
            (AxesReflectivityValue as INotifyPropertyChanged).PropertyChanged += VMReflectance_PropertyChanged;

            // DelegateCommand<string> passes the command parameter, a preset name or an element
            // name, to the handler.
            SelectPresetReflectanceCommand = new DelegateCommand<string>(OnSelectPresetReflectanceCommand);
            SelectReflectanceCommand = new DelegateCommand<string>(OnSelectReflectanceCommand);
        }

        #endregion Constructor -------------------------------------

        /// <summary>
        /// True while values are copied programmatically into the working copies, so
        /// VMReflectance_PropertyChanged skips them instead of renaming them Custom and applying
        /// them again.
        /// </summary>
        bool Updating = false;
        #region EventHandlers -----------------------------------------

        /// <summary>
        /// Loads the structure's six reflectivities into the working copies. AutoMapper's
        /// Map(source, destination) fills the existing objects, so CurrentReflectivity and its
        /// bindings stay on the same instances. The preset selection is left as it was.
        /// </summary>
        protected override void OnActiveSelectionEventHandler()
        {
            Updating = true;

            Mapper.Map(Structure.AtomReflectivity, AtomReflectivityValue);
            Mapper.Map(Structure.BondReflectivity, BondReflectivityValue);
            Mapper.Map(Structure.PolyReflectivity, PolyReflectivityValue);
            Mapper.Map(Structure.SurfaceReflectivity, SurfReflectivityValue);
            Mapper.Map(Structure.PlaneReflectivity, PlaneReflectivityValue);
            Mapper.Map(Structure.Axes.Reflectivity, AxesReflectivityValue);

            Updating = false;
        }

        /// <summary>
        /// Runs on every property change of any working copy. Outside Updating, a change counts as
        /// a user edit: the copy is renamed Custom, the active copy's values are copied into the
        /// Custom preset, that preset is selected, and the active element is pushed to the
        /// structure. It copies CurrentReflectivity, not the sender.
        /// </summary>
        private void VMReflectance_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var v = sender as VMReflectivity;
            if (!Updating && v != null)
            {
                v.Name = "Custom";
                var n = ReflectancePresets.Last();
                Mapper.Map(CurrentReflectivity, n);
                // If the Custom preset is already selected the setter returns early, which is why
                // the structure update below is called explicitly.
                SelectedReflectivity = n;
                UpdateStructureReflectivy();
            }

        }

        private void OnSelectReflectanceCommand(string reflectance)
        {
            SelectedReflectance = reflectance;
        }

        /// <summary>
        /// Example: "Polyhedra" gives index 3, which sets PolyReflectivity and points
        /// CurrentReflectivity at PolyReflectivityValue. A name not in the list gives -1, leaving
        /// all six flags false and CurrentReflectivity unchanged, so UpdateStructureReflectivy
        /// would then apply no element.
        /// </summary>
        private void OnSelectedReflectanceChanged()
        {
            var i = Reflectances.ToList().IndexOf(SelectedReflectance);
            // Clearing every flag first keeps at most one true; each clear calls its On...Changed
            // handler, which does nothing for false.
            AtomReflectivity = false;
            BondReflectivity = false;
            PolyReflectivity = false;
            SurfReflectivity = false;
            PlaneReflectivity = false;
            AxesReflectivity = false;
            if (i == 0)
            {
                // Setting the flag already moves CurrentReflectivity through
                // OnAtomReflectivityChanged, so the assignment after it finds the same reference
                // and returns early.
                AtomReflectivity = true;
                CurrentReflectivity = AtomReflectivityValue;
            }
            else if (i == 1)
            {
                BondReflectivity = true;
                CurrentReflectivity = BondReflectivityValue;
            }
            else if (i == 2)
            {
                SurfReflectivity = true;
                CurrentReflectivity = SurfReflectivityValue;
            }
            else if (i == 3)
            {
                PolyReflectivity = true;
                CurrentReflectivity = PolyReflectivityValue;
            }
            else if (i == 4)
            {
                PlaneReflectivity = true;
                CurrentReflectivity = PlaneReflectivityValue;
            }
            else if (i == 5)
            {
                AxesReflectivity = true;
                CurrentReflectivity = AxesReflectivityValue;
            }

        }

        /// <summary>
        /// The six flag handlers react only to true; setting a flag false leaves
        /// CurrentReflectivity pointing at the old copy.
        /// </summary>
        private void OnAtomReflectivityChanged()
        {
            if (AtomReflectivity)
                CurrentReflectivity = AtomReflectivityValue;
        }

        private void OnBondReflectivityChanged()

        {
            if (BondReflectivity)
                CurrentReflectivity = BondReflectivityValue;
        }

        private void OnPolyReflectivityChanged()

        {
            if (PolyReflectivity)
                CurrentReflectivity = PolyReflectivityValue;
        }

        private void OnSurfReflectivityChanged()
        {
            if (SurfReflectivity)
                CurrentReflectivity = SurfReflectivityValue;
        }

        private void OnPlaneReflectivityChanged()
        {

            if (PlaneReflectivity)
                CurrentReflectivity = PlaneReflectivityValue;

        }

        private void OnAxesflectivityChanged()
        {

            if (AxesReflectivity)
                CurrentReflectivity = AxesReflectivityValue;

        }


        /// <summary>
        /// Switching to a copy named Custom mirrors its values into the Custom preset and selects
        /// it, which through OnSelectedReflectivityChanged copies the same values back and
        /// re-applies them to the structure. A copy with any other name leaves the preset selection
        /// unchanged.
        /// </summary>
        private void OnCurrentReflectivityChanged()
        {
            if (CurrentReflectivity.Name == "Custom")
            {
                var n = ReflectancePresets.Last();
                Mapper.Map(CurrentReflectivity, n);
                SelectedReflectivity = n;
            }
        }

        /// <summary>
        /// Pushes only the active element's working copy, checking flags in the order shown. The
        /// atom branch replaces Structure.AtomReflectivity with a newly mapped CMReflectivity,
        /// while the others copy into the existing objects. Does nothing without a structure; with
        /// no flag set it still replots.
        /// </summary>
        private void UpdateStructureReflectivy()
        {
            if (Structure != null)
            {
                if (this.AtomReflectivity)
                {
                    Structure.AtomReflectivity = Mapper.Map<VMReflectivity, CMUtils.CMReflectivity>(AtomReflectivityValue);
                    Structure.UpdateAtomReflectivity();
                }
                else if (this.BondReflectivity)
                {
                    Mapper.Map(BondReflectivityValue, Structure.BondReflectivity);
                    Structure.UpdateBondReflectivity();
                }
                else if (this.PolyReflectivity)
                {
                    Mapper.Map(PolyReflectivityValue, Structure.PolyReflectivity);
                    Structure.UpdatePolyhedraReflectivity();
                }
                else if (this.SurfReflectivity)
                {
                    Mapper.Map(SurfReflectivityValue, Structure.SurfaceReflectivity);
                    Structure.UpdateSurfaceReflectivity();
                }
                else if (this.PlaneReflectivity)
                {

                    Mapper.Map(PlaneReflectivityValue, Structure.PlaneReflectivity);
                    Structure.UpdatePlaneReflectivity();

                }
                else if (this.AxesReflectivity)
                {

                    Mapper.Map(AxesReflectivityValue, Structure.Axes.Reflectivity);
                    Structure.UpdateAxesReflectivity();
                }
                ReplotAndUpdatePreview();
            }
       }
        /// <summary>
        /// Applies the selected preset to the active element. The copy into CurrentReflectivity is
        /// made under Updating, so the change events it raises are not taken as user edits; the
        /// structure update also runs inside that window.
        /// </summary>
        private void OnSelectedReflectivityChanged()
        {
            Updating = true;
            Mapper.Map(SelectedReflectivity, CurrentReflectivity);
            UpdateStructureReflectivy();
            Updating = false;

        }

        /// <summary>
        /// Unknown names do nothing. Re-choosing the preset already selected would be swallowed by
        /// the setter, so the apply step is called directly; for example, choosing Wax again after
        /// a new selection reloaded the working copies applies Wax to the new structure.
        /// </summary>
        private void OnSelectPresetReflectanceCommand(string preset)
        {
            var match = ReflectancePresets.FirstOrDefault(p => p.Name == preset);
            if (match != null)
            {
                if (Equals(SelectedReflectivity, match))
                    OnSelectedReflectivityChanged();
                else
                    SelectedReflectivity = match;
            }

        }

        #endregion EventHandlers
    }
}
