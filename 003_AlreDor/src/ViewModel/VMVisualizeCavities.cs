/*
 * Settings for the cavities voxel view. On top of the voxel size handling inherited from
 * VMVisualizeVoxels, it adds a minimum cavity radius, a Visualize flag and
 * TreatHiddenAtomsAsVoids. These start at 2, true and true.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace AlreDor.ViewModel
{
    public class VMVisualizeCavities : VMVisualizeVoxels
    {
        double _MinCavityRadius;
        public double MinCavityRadius
        {
            get { return _MinCavityRadius; }
            set
            {
                // Uses exact double comparison, so any different value, however close, counts as a
                // change and raises a notification.
                if (_MinCavityRadius != value) {
                    _MinCavityRadius  = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(MinCavityRadius)));
                }
            }
        }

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

        bool _Visualize;
        public bool Visualize
        {
            get { return _Visualize; }
            set
            {
                if (_Visualize != value) {
                    _Visualize  = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(Visualize)));
                }
            }
        }

        /// <summary>
        /// MinCavityRadius is not checked against any range in this class.
        /// </summary>
        public VMVisualizeCavities() : base("Cavities")
        {
            MinCavityRadius = 2;
            Visualize = true;
            TreatHiddenAtomsAsVoids = true;
        }
    }
}
