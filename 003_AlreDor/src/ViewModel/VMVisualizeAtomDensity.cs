/*
 * Settings for the atom density voxel view: the voxel size handling of VMVisualizeVoxels plus one
 * TreatHiddenAtomsAsVoids flag, which starts true.
 */
using AlreDor.Model;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace AlreDor.ViewModel
{
    public class VMVisualizeAtomDensity : VMVisualizeVoxels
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

        /// <summary>
        /// The base constructor runs first and sets the title and a 0.05 voxel size.
        /// </summary>
        public VMVisualizeAtomDensity() : base("Atom Density")
        {
            TreatHiddenAtomsAsVoids = true;
        }
    }

}
