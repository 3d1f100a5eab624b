/*
 * Holds the divisors for collapsing a supercell along X, Y and Z, kept in step with a preset
 * choice. Choosing a fixed preset writes all three axes while the Updating flag is set, so their
 * change handlers do not switch the preset back. Editing any axis by hand turns the preset into
 * Custom, and Custom leaves the axes as they are. MergeSites and MergeDistance are separate
 * options, except that the 1x1x1 preset turns MergeSites on.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AlreDor.ViewModel
{
    public class VMSubcell : VMMenuBase
    {
        int _X;
        public int X
        {
            get { return _X; }
            set
            {
                if (_X != value) {
                    _X = value;
                    OnXChanged();
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(X)));
                }
            }
        }

        int _Y;
        public int Y
        {
            get { return _Y; }
            set
            {
                if (_Y != value) {
                    _Y = value;
                    OnYChanged();
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(Y)));
                }
            }
        }

        int _Z;
        public int Z
        {
            get { return _Z; }
            set
            {
                if (_Z != value) {
                    _Z = value;
                    OnZChanged();
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(Z)));
                }
            }
        }

        SubcellPreset _SubcellPreset;
        public SubcellPreset SubcellPreset
        {
            get { return _SubcellPreset; }
            set
            {
                if (_SubcellPreset != value) {
                    _SubcellPreset = value;
                    // Runs before this property's own notification, so bound axis values update
                    // before the preset does.
                    OnSubcellPresetChanged();
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SubcellPreset)));
                }
            }
        }

        bool _MergeSites;
        public bool MergeSites
        {
            get { return _MergeSites; }
            set
            {
                if (_MergeSites != value) {
                    _MergeSites = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(MergeSites)));
                }
            }
        }

        double _MergeDistance;
        public double MergeDistance
        {
            get { return _MergeDistance; }
            set
            {
                if (_MergeDistance != value) {
                    _MergeDistance = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(MergeDistance)));
                }
            }
        }

        public VMSubcell() : base("Collapse Supercell")
        {
            OkText = "Collapse Supercell";
            // The axes start at 0, so this preset sets them to 2 while Updating keeps them from
            // switching the preset to Custom.
            SubcellPreset = SubcellPreset.Subcell2x2x2;
            MergeSites    = false;
            MergeDistance = 1;
        }

        /// <summary>
        /// True only while OnSubcellPresetChanged is writing axis values.
        /// </summary>
        bool Updating = false;

        void OnXChanged()
        {
            if (Updating) return;
            // Example: with preset 2x2x2, setting X to 3 makes the preset Custom; Custom writes no
            // axes, so the result is 3, 2, 2.
            SubcellPreset = SubcellPreset.Custom;
        }

        void OnYChanged()
        {
            if (Updating) return;
            SubcellPreset = SubcellPreset.Custom;
        }

        void OnZChanged()
        {
            if (Updating) return;
            SubcellPreset = SubcellPreset.Custom;
        }

        void OnSubcellPresetChanged()
        {
            Updating = true;
            if (SubcellPreset == SubcellPreset.Subcell1x1x1) {
                // The chained assignment goes through each setter, so only axes whose value
                // actually changes raise notifications.
                X = Y = Z = 1;
                // Other presets never set MergeSites back to false, so it stays on after leaving
                // 1x1x1.
                MergeSites = true;
            } else if (SubcellPreset == SubcellPreset.Subcell2x2x2) {
                X = Y = Z = 2;
            } else if (SubcellPreset == SubcellPreset.Subcell3x3x3) {
                X = Y = Z = 3;
            }
            Updating = false;
        }
    }
}
