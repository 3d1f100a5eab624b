/*
 * Settings for the porosity voxel view, adding ShowVoids and TreatHiddenAtomsAsVoids to
 * VMVisualizeVoxels. Unlike the other voxel views here, it does not treat hidden atoms as voids by
 * default.
 */
using AlreDor.Model;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace AlreDor.ViewModel
{
    public class VMVisualizePorosity : VMVisualizeVoxels
    {
        bool _ShowVoids;
        public bool ShowVoids
        {
            get { return _ShowVoids; }
            set
            {
                if (_ShowVoids != value) {
                    _ShowVoids  = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(ShowVoids)));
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

        public VMVisualizePorosity() : base("Porosity")
        {
            // Only ShowVoids differs from the false field default, so assigning
            // TreatHiddenAtomsAsVoids false raises no notification.
            ShowVoids = true;
            TreatHiddenAtomsAsVoids = false;
        }
    }

}
