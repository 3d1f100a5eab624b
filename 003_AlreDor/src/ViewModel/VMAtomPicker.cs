/*
 * Keeps a row of element presets for an atom picker, plus a menu for choosing an element. Each
 * preset-set command builds a fresh list and passes it to SetCurrentPresets, which swaps
 * CurrentPresets and moves the change handlers from the old presets to the new ones. When a
 * preset's Label changes, or when a structure arrives through ActiveSelectionEvent,
 * UpdatePresetColors recolours the presets and greys out the menu entries already in the row.
 * SelectedElement is matched against preset labels by trimmed symbol.
 */
using AlreDor.Model;
using Prism.Events;
using Prism.Ioc;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace AlreDor.ViewModel
{
    /// <summary>
    /// The constructor wires the commands and starts on the organic set with its first label
    /// selected.
    /// </summary>
    public class VMAtomPicker : INotifyPropertyChanged
    {
        /// <summary>
        /// A copy of the most recently built preset list, replaced as a whole on every set switch,
        /// so references to the old list go stale.
        /// </summary>
        public List<VMAtomPickerPreset> CurrentPresets { get; private set; }

        public ICommand SelectAtomCommand { get; private set; }

        public ICommand DefaultPresetsCommand { get; private set; }

        public ICommand OrganicPresetsCommand { get; private set; }

        public ICommand SilicatePresetsCommand { get; private set; }

        public ICommand CarbonatePresetsCommand { get; private set; }

        public ICommand HalidePresetsCommand { get; private set; }

        /// <summary>
        /// Compared with preset labels in OnSelectedElementChanged, and follows a selected preset
        /// when its label changes.
        /// </summary>
        public string SelectedElement { get; private set; }

        // Menu
        private readonly List<VMElementMenu> ElementsMenu = new List<VMElementMenu>()
        {
            new VMElementMenu("Ac"),
            new VMElementMenu("Ag"),
            new VMElementMenu("Al") { IsMainElement = true },
            new VMElementMenu("Am"),
            new VMElementMenu("Ar"),
            new VMElementMenu("As"),
            new VMElementMenu("At"),
            new VMElementMenu("Au"),
            null,
            new VMElementMenu("B ") { IsMainElement = true },
            new VMElementMenu("Ba") { IsMainElement = true },
            new VMElementMenu("Be"),
            new VMElementMenu("Bi"),
            new VMElementMenu("Br") { IsMainElement = true },
            null,
            new VMElementMenu("C ") { IsMainElement = true },
            new VMElementMenu("Ca") { IsMainElement = true },
            new VMElementMenu("Cd"),
            new VMElementMenu("Ce"),
            new VMElementMenu("Cf"),
            new VMElementMenu("Cl") { IsMainElement = true },
            new VMElementMenu("Cm"),
            new VMElementMenu("Co"),
            new VMElementMenu("Cr") { IsMainElement = true },
            new VMElementMenu("Cs"),
            new VMElementMenu("Cu") { IsMainElement = true },
            null,
            new VMElementMenu("D "),
            new VMElementMenu("Dy"),
            null,
            new VMElementMenu("Er"),
            new VMElementMenu("Es"),
            new VMElementMenu("Eu"),
            null,
            new VMElementMenu("F ") { IsMainElement = true },
            new VMElementMenu("Fe") { IsMainElement = true },
            new VMElementMenu("Fr"),
            null,
            new VMElementMenu("Ga"),
            new VMElementMenu("Gd"),
            new VMElementMenu("Ge"),
            null,
            new VMElementMenu("H ") { IsMainElement = true },
            new VMElementMenu("He"),
            new VMElementMenu("Hf"),
            new VMElementMenu("Hg"),
            new VMElementMenu("Ho"),
            null,
            new VMElementMenu("I ") { IsMainElement = true },
            new VMElementMenu("In"),
            new VMElementMenu("Ir"),
            null,
            new VMElementMenu("K ") { IsMainElement = true },
            new VMElementMenu("Kr"),
            null,
            new VMElementMenu("La"),
            new VMElementMenu("Li") { IsMainElement = true },
            new VMElementMenu("Lu"),
            null,
            new VMElementMenu("Mg") { IsMainElement = true },
            new VMElementMenu("Mn") { IsMainElement = true },
            new VMElementMenu("Mo"),
            null,
            new VMElementMenu("N ") { IsMainElement = true },
            new VMElementMenu("Na") { IsMainElement = true },
            new VMElementMenu("Nb"),
            new VMElementMenu("Nd"),
            new VMElementMenu("Ne"),
            new VMElementMenu("Ni") { IsMainElement = true },
            new VMElementMenu("Np"),
            null,
            new VMElementMenu("O ") { IsMainElement = true },
            new VMElementMenu("OH") { IsMainElement = true },
            new VMElementMenu("Os"),
            null,
            new VMElementMenu("P ") { IsMainElement = true },
            new VMElementMenu("Pa"),
            new VMElementMenu("Pb") { IsMainElement = true },
            new VMElementMenu("Pd"),
            new VMElementMenu("Pm"),
            new VMElementMenu("Po"),
            new VMElementMenu("Pr"),
            new VMElementMenu("Pt"),
            new VMElementMenu("Pu"),
            null,
            new VMElementMenu("Ra"),
            new VMElementMenu("Rb"),
            new VMElementMenu("Rh"),
            new VMElementMenu("Rn"),
            new VMElementMenu("Ru"),
            null,
            new VMElementMenu("S ") { IsMainElement = true },
            new VMElementMenu("Sb"),
            new VMElementMenu("Sc"),
            new VMElementMenu("Se"),
            new VMElementMenu("Si") { IsMainElement = true },
            new VMElementMenu("Sm"),
            new VMElementMenu("Sn"),
            null,
            new VMElementMenu("Ta"),
            new VMElementMenu("Tb"),
            new VMElementMenu("Tc"),
            new VMElementMenu("Te"),
            new VMElementMenu("Th"),
            new VMElementMenu("Ti") { IsMainElement = true },
            new VMElementMenu("Tl"),
            new VMElementMenu("Tm"),
            null,
            new VMElementMenu("U "),
            null,
            new VMElementMenu("V "),
            null,
            new VMElementMenu("W "),
            null,
            new VMElementMenu("Xe "),
            null,
            new VMElementMenu("Y "),
            new VMElementMenu("Yb"),
            null,
            new VMElementMenu("Zn") { IsMainElement = true },
            new VMElementMenu("Zr"),
        };

        /// <summary>
        /// Built again on every get, so callers get a new list and new "Blank" and "More" items
        /// each time, while the element items are the shared ElementsMenu objects whose IsEnabled
        /// UpdatePresetColors sets.
        /// </summary>
        public List<VMElementMenu> FullElementsMenu
        {
            get
            {
                // Keeps ElementsMenu order, so the short menu begins "Al", "B ", "Ba", "Br", "C ".
                List<VMElementMenu> List = ElementsMenu.Where(e => e != null && e.IsMainElement).ToList();
                // "Blank" matches the text that VMAtomPickerPreset.OnChangePresetCommand turns
                // into a null label, which clears a preset.
                List.Insert(0, new VMElementMenu("Blank"));
                // Null entries are the same kind of gap that divides the letter groups in
                // ElementsMenu.
                List.Insert(1, null);
                List.Add(null);
                // The submenu is a copy of the whole list, gaps included, so every element can
                // still be reached.
                List.Add(new VMElementMenu("More") { Subitems = ElementsMenu.ToList() });
                return List;
            }
        }

        // Presets
        private List<VMAtomPickerPreset> DefaultPresets;
        /// <summary>
        /// Each set field is overwritten whenever its command runs, so earlier preset objects from
        /// that set are not reused.
        /// </summary>
        private List<VMAtomPickerPreset> OrganicPresets;
        private List<VMAtomPickerPreset> SilicatePresets;
        private List<VMAtomPickerPreset> CarbonatePresets;
        private List<VMAtomPickerPreset> HalidePresets;

        IEventAggregator EventAggregator;
        /// <summary>
        /// Set only by ActiveSelectionEventHandler; while null, colours fall back to CMElements.
        /// </summary>
        VMStructure Structure; // For accessing atom colors

        public VMAtomPicker()
        {
            // The check skips container lookup in the designer, where ContainerLocator may have no
            // container.
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                // Get event aggregator
                EventAggregator = ContainerLocator.Container.Resolve<IEventAggregator>();
                EventAggregator.GetEvent<ActiveSelectionEvent>().Subscribe(ActiveSelectionEventHandler);
            }

            SelectAtomCommand = new Prism.Commands.DelegateCommand<object>(OnSelectAtomCommand);

            DefaultPresetsCommand = new Prism.Commands.DelegateCommand(OnDefaultPresetsCommand);
            OrganicPresetsCommand = new Prism.Commands.DelegateCommand(OnOrganicPresetsCommand);
            SilicatePresetsCommand = new Prism.Commands.DelegateCommand(OnSilicatePresetsCommand);
            CarbonatePresetsCommand = new Prism.Commands.DelegateCommand(OnCarbonatePresetsCommand);
            HalidePresetsCommand = new Prism.Commands.DelegateCommand(OnHalidePresetsCommand);

            // Must run before the next line, because OrganicPresets is null until this command
            // builds it.
            OnOrganicPresetsCommand();
            // The first organic preset is "C", so the picker starts with "C" selected.
            SelectedElement = OrganicPresets.First().Label;
        }

        /// <summary>
        /// Marks the first preset whose label equals SelectedElement as selected and clears the
        /// rest. If none matches, FirstPreset is null, excluding it removes nothing, and every
        /// non-null preset is cleared. When SelectedElement is null, the flags are left as they
        /// were.
        /// </summary>
        private void OnSelectedElementChanged()
        {
            if (SelectedElement != null)
            {
                var FirstPreset = CurrentPresets.FirstOrDefault(p => p != null && p.Label == SelectedElement);
                if (FirstPreset != null)
                    FirstPreset.Selected = true;
                // Except compares preset references here, and the presets are distinct objects, so
                // only FirstPreset is skipped.
                foreach (var p in CurrentPresets.Except(new List<VMAtomPickerPreset>() { FirstPreset }))
                {
                    if (p != null)
                        p.Selected = false;
                }
            }
        }

        /// <summary>
        /// The view supplies an element label as the parameter. Anything that is not a string is
        /// ignored and the popup is left open.
        /// </summary>
        private void OnSelectAtomCommand(object parameter)
        {
            string Element = parameter as string;
            if (Element != null)
            {
                SelectedElement = Element;
                VelriRia.WindowsUtil.CloseLastOpenPopup(false);
            }
        }

        /// <summary>
        /// Each set command builds new presets, so any labels a user changed in that set, and its
        /// colours and selection, return to the listed defaults. A null label makes an empty slot,
        /// and each set has ten slots.
        /// </summary>
        private void OnDefaultPresetsCommand()
        {
            DefaultPresets = new List<VMAtomPickerPreset>()
            {
                new VMAtomPickerPreset("C"),
                new VMAtomPickerPreset("H"),
                new VMAtomPickerPreset("O"),
                new VMAtomPickerPreset("P"),
                new VMAtomPickerPreset("S"),
                new VMAtomPickerPreset("N"),
                new VMAtomPickerPreset("Fe"),
                new VMAtomPickerPreset("Na"),
                new VMAtomPickerPreset("Mg"),
                new VMAtomPickerPreset(null),
            };

            SetCurrentPresets(DefaultPresets);
        }

        private void OnOrganicPresetsCommand()
        {
            OrganicPresets = new List<VMAtomPickerPreset>()
            {
                new VMAtomPickerPreset("C"),
                new VMAtomPickerPreset("H"),
                new VMAtomPickerPreset("O"),
                new VMAtomPickerPreset("P"),
                new VMAtomPickerPreset("S"),
                new VMAtomPickerPreset("N"),
                new VMAtomPickerPreset(null),
                new VMAtomPickerPreset(null),
                new VMAtomPickerPreset(null),
                new VMAtomPickerPreset(null),
            };

            SetCurrentPresets(OrganicPresets);
        }

        private void OnSilicatePresetsCommand()
        {
            SilicatePresets = new List<VMAtomPickerPreset>()
            {
                new VMAtomPickerPreset("Al"),
                new VMAtomPickerPreset("Si"),
                new VMAtomPickerPreset("O"),
                new VMAtomPickerPreset("Na"),
                new VMAtomPickerPreset("K"),
                new VMAtomPickerPreset("Ca"),
                new VMAtomPickerPreset("Fe"),
                new VMAtomPickerPreset("Mg"),
                new VMAtomPickerPreset(null),
                new VMAtomPickerPreset(null),
            };

            SetCurrentPresets(SilicatePresets);
        }

        private void OnCarbonatePresetsCommand()
        {
            CarbonatePresets = new List<VMAtomPickerPreset>()
            {
                new VMAtomPickerPreset("C"),
                new VMAtomPickerPreset("O"),
                new VMAtomPickerPreset("Ca"),
                new VMAtomPickerPreset("Mg"),
                new VMAtomPickerPreset("Fe"),
                new VMAtomPickerPreset("Sr"),
                new VMAtomPickerPreset(null),
                new VMAtomPickerPreset(null),
                new VMAtomPickerPreset(null),
                new VMAtomPickerPreset(null),
            };

            SetCurrentPresets(CarbonatePresets);
        }

        private void OnHalidePresetsCommand()
        {
            HalidePresets = new List<VMAtomPickerPreset>()
            {
                new VMAtomPickerPreset("Fe"),
                new VMAtomPickerPreset("Ca"),
                new VMAtomPickerPreset("Na"),
                new VMAtomPickerPreset("K"),
                new VMAtomPickerPreset("Mg"),
                new VMAtomPickerPreset("F"),
                new VMAtomPickerPreset("Cl"),
                new VMAtomPickerPreset("Br"),
                new VMAtomPickerPreset("I"),
                new VMAtomPickerPreset(null),
            };

            SetCurrentPresets(HalidePresets);
        }

        /// <summary>
        /// Both steps depend on CurrentPresets; it is skipped in design mode, as the constructor's
        /// container lookup is.
        /// </summary>
        private void OnCurrentPresetsChanged()
        {
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                UpdatePresetColors();
                OnSelectedElementChanged();
            }
        }

        /// <summary>
        /// A new structure can carry its own atom colours, so the row is recoloured, which lets
        /// structure colours replace the defaults.
        /// </summary>
        private void ActiveSelectionEventHandler(VMStructure structure)
        {
            Structure = structure;
            UpdatePresetColors();
        }

        /// <summary>
        /// Colours each non-null preset, then enables every menu item and disables those whose
        /// label, after trimming trailing spaces, equals a current preset's label. For example,
        /// preset "C" disables menu item "C ", so an element is not offered twice. The enable pass
        /// comes first so that elements dropped from the row become available again.
        /// </summary>
        private void UpdatePresetColors()
        {
            foreach (var p in CurrentPresets.Where(p => p != null))
            {
                UpdateColorForPreset(p);
            }

            // This query is lazy and runs again for each menu item it is checked against. Empty
            // slots add null labels, which match no menu label.
            var currentSymbols = this.CurrentPresets.Select(p => p.Label);

            foreach (var item in ElementsMenu.Where(e => e != null))
            {
                item.IsEnabled = true;
            }
            foreach (var item in ElementsMenu.Where(e => e != null && currentSymbols.Contains(e.Label.TrimEnd())))
            {
                item.IsEnabled = false;
            }
        }

        /// <summary>
        /// Takes the structure's colour for the element if there is one, otherwise the CMElements
        /// colour. Blank labels get a null colour.
        /// </summary>
        private void UpdateColorForPreset(VMAtomPickerPreset preset)
        {
            // Menu labels are padded to two characters, as in "B ", so the trim makes "B " and "B"
            // give the same symbol.
            String symbol = preset?.Label?.TrimEnd();
            if (!String.IsNullOrEmpty(symbol))
            {
                CMUtils.CMColor color = null;
                if (Structure != null)
                {
                    color = Structure.AtomColorForElement(symbol);
                }
                if (color == null)
                {
                    color = CMElements.ColorForElement(symbol);
                }
                preset.Color = color;
            }
            else
            {
                preset.Color = null;
            }
        }

        /// <summary>
        /// Detaches the handler from the outgoing presets before attaching it to the new ones, so
        /// label changes on presets no longer in the row do not recolour or reselect anything. The
        /// list is copied, but the preset objects are shared with the set field passed in.
        /// </summary>
        private void SetCurrentPresets(List<VMAtomPickerPreset> newPresets)
        {
            // Update
            if (CurrentPresets != null)
            {
                foreach (var p in CurrentPresets)
                {
                    (p as INotifyPropertyChanged).PropertyChanged -= VMAtomPickerPreset_PropertyChanged;
                }
            }

            CurrentPresets = newPresets.ToList();

            foreach (var p in CurrentPresets)
            {
                (p as INotifyPropertyChanged).PropertyChanged += VMAtomPickerPreset_PropertyChanged;
            }
        }

        /// <summary>
        /// Reacts only to changes of Label, comparing the event name with the member name got for
        /// Label. The row is recoloured, and if the changed preset is selected, SelectedElement
        /// takes its new label so that the selection follows the slot.
        /// </summary>
        private void VMAtomPickerPreset_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var Preset = sender as VMAtomPickerPreset;
            if (e.PropertyName == CMUtils.StaticReflection.GetMemberName<VMAtomPickerPreset>(Preset, v => v.Label))
            {
                UpdatePresetColors();
                if (Preset.Selected)
                {
                    SelectedElement = Preset.Label;
                }
            }
        }

        // INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
