/*
 * Shared settings for the surface views, used directly under the title "Surface". It is also the
 * base of VMVisualizeMolecularSurface and VMVisualizeVoidSpace, which override the defaults after
 * this constructor runs. Besides voxel size, it holds a probe radius, a surface type, and flags
 * for hidden atoms, periodicity, selection and voids. ProbeRadiusVisible is derived from
 * SurfaceType rather than stored, so the SurfaceType setter raises its notification too. Each
 * stored setter notifies only when the value really changes.
 */
using AlreDor.Model;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace AlreDor.ViewModel
{
    public class VMVisualizeFilledSpace : VMVisualizeVoxels
    {
        double _ProbeRadius;
        public double ProbeRadius
        {
            get { return _ProbeRadius; }
            set
            {
                if (_ProbeRadius != value) {
                    _ProbeRadius  = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(ProbeRadius)));
                }
            }
        }

        CMSurfaceType _SurfaceType;
        public CMSurfaceType SurfaceType
        {
            get { return _SurfaceType; }
            set
            {
                if (_SurfaceType != value) {
                    _SurfaceType  = value;
                    // ProbeRadiusVisible depends only on SurfaceType, so it is announced before
                    // the type itself on every change.
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(ProbeRadiusVisible)));
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SurfaceType)));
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

        bool _MakePeriodic;
        public bool MakePeriodic
        {
            get { return _MakePeriodic; }
            set
            {
                if (_MakePeriodic != value) {
                    _MakePeriodic  = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(MakePeriodic)));
                }
            }
        }

        /// <summary>
        /// Stored apart from SelectedAtomsOnly; nothing in this class links the two, so the caller
        /// sets it.
        /// </summary>
        bool _HasSelection;
        public bool HasSelection
        {
            get { return _HasSelection; }
            set
            {
                if (_HasSelection != value) {
                    _HasSelection  = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(HasSelection)));
                }
            }
        }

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

        bool _SelectedAtomsOnly;
        public bool SelectedAtomsOnly
        {
            get { return _SelectedAtomsOnly; }
            set
            {
                if (_SelectedAtomsOnly != value) {
                    _SelectedAtomsOnly  = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SelectedAtomsOnly)));
                }
            }
        }

        /// <summary>
        /// True only for the solvent-excluded type; for example, the space-filling type used by
        /// VMVisualizeVoidSpace gives false.
        /// </summary>
        public bool ProbeRadiusVisible
        {
            get { return SurfaceType == CMSurfaceType.kSurfaceTypeSolventExcluded; }
        }

        /// <summary>
        /// Defaults are the water van der Waals radius as probe, a solvent-excluded surface, hidden
        /// atoms treated as voids, periodic, all atoms, no selection and voids hidden.
        /// </summary>
        public VMVisualizeFilledSpace() : base("Surface")
        {
            ProbeRadius = CMStructure.kWaterVanDerWaalsRadius;
            SurfaceType = CMSurfaceType.kSurfaceTypeSolventExcluded;
            TreatHiddenAtomsAsVoids = true;
            MakePeriodic = true;
            SelectedAtomsOnly = false;
            HasSelection = false;
            ShowVoids = false;
        }
    }
}
