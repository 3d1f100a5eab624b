/*
 * Settings for the distance voxel view. The radius choice is stored once as UseVanderWaalsRadii
 * and exposed again as its inverse, UseCurrentRadii, so two bound options can never both be on.
 * TreatHiddenAtomsAsVoids and van der Waals radii both start true.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace AlreDor.ViewModel
{
    public class VMVisualizeDistance : VMVisualizeVoxels
    {
        bool _TreatHiddenAtomsAsVoids;
        public bool TreatHiddenAtomsAsVoids
        {
            get { return _TreatHiddenAtomsAsVoids; }
            set
            {
                if (_TreatHiddenAtomsAsVoids != value) {
                    _TreatHiddenAtomsAsVoids  = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(TreatHiddenAtomsAsVoids)));
                }
            }
        }

        bool _UseVanderWaalsRadii;
        public bool UseVanderWaalsRadii
        {
            get { return _UseVanderWaalsRadii; }
            set
            {
                if (_UseVanderWaalsRadii != value) {
                    _UseVanderWaalsRadii  = value;
                    // UseCurrentRadii has no field of its own, so its notification is raised here
                    // whenever the stored flag changes.
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(UseCurrentRadii)));
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(UseVanderWaalsRadii)));
                }
            }
        }

        public bool UseCurrentRadii
        {
            get { return !UseVanderWaalsRadii;  }
            set
            {
                UseVanderWaalsRadii = !value;
                // Raised even when nothing changed, and a second time after the inner setter has
                // already raised it.
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(UseCurrentRadii)));
            }
        }

        public VMVisualizeDistance() : base("Distance")
        {
            UseVanderWaalsRadii     = true;
            TreatHiddenAtomsAsVoids = true;
        }
    }
}
