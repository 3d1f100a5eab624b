using AlreDor.Model;
using System;


namespace AlreDor.ViewModel
{
    /// <summary>
    /// Creation of molecular surfaces.
    /// </summary>
    public class VMVisualizeSurface : VMVisualizeVoxels
    {
        #region Variables

        private double probeRadius;
        private CMSurfaceType surfaceType;
        private bool treatHiddenAtomsAsVoids;
        private bool makePeriodic;

        /// <summary>
        /// Probe radius for solvent-excluded surface.
        /// </summary>
        public double ProbeRadius
        {
            get => probeRadius;
            set
            {
                // Exact equality is enough here because the check only suppresses redundant change
                // notifications; it does not validate the radius.
                if (probeRadius == value) return;

                probeRadius = value;
                OnPropertyChanged(nameof(ProbeRadius));
            }
        }

        /// <summary>
        /// Type of surface to calculate.
        /// </summary>
        public CMSurfaceType SurfaceType
        {
            get => surfaceType;
            set
            {
                if (surfaceType == value) return;

                surfaceType = value;
                // ProbeRadiusVisible has no setter and is derived from SurfaceType, so it must be
                // raised here or the probe radius field stays shown or hidden for the old surface
                // type.
                OnPropertyChanged(nameof(ProbeRadiusVisible));
                OnPropertyChanged(nameof(SurfaceType));
            }
        }

        /// <summary>
        /// Whether to consider invisible atoms as voids.
        /// </summary>
        public bool TreatHiddenAtomsAsVoids
        {
            get => treatHiddenAtomsAsVoids;
            set
            {
                if (treatHiddenAtomsAsVoids == value) return;

                treatHiddenAtomsAsVoids = value;
                OnPropertyChanged(nameof(TreatHiddenAtomsAsVoids));
            }
        }

        /// <summary>
        /// Whether to make surface periodic or not.
        /// </summary>
        public bool MakePeriodic
        {
            get => makePeriodic;
            set
            {
                if (makePeriodic == value) return;

                makePeriodic = value;
                OnPropertyChanged(nameof(MakePeriodic));
            }
        }

        /// <summary>
        /// Whether probe radius is visible or not (depends on the surface type).
        /// </summary>
        public bool ProbeRadiusVisible
        {
            get
            {
                // Every other surface type hides the probe radius, though its value is kept.
                return SurfaceType == CMSurfaceType.kSurfaceTypeSolventExcluded;
            }
        }

        #endregion // Variables

        #region Constructor

        /// <summary>
        /// Defaults are assigned through the properties, so each one raises a change notification
        /// during construction.
        /// </summary>
        public VMVisualizeSurface() : base("Surface")
        {
            // The radius is set before the surface type, and only solvent-excluded surfaces show
            // it.
            ProbeRadius = CMStructure.kWaterVanDerWaalsRadius;
            SurfaceType = CMSurfaceType.kSurfaceTypeSolventExcluded;

            // by default hidden atoms are voids for efficiency & speed
            TreatHiddenAtomsAsVoids = true;
            MakePeriodic = true;
        }

        #endregion // Constructor
    }
}
