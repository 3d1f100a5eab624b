/*
 * Surface settings preset for a molecular surface: selected atoms only, non-periodic,
 * solvent-excluded with the water probe radius, voids hidden and HasSelection false.
 */
using AlreDor.Model;

namespace AlreDor.ViewModel
{
    public class VMVisualizeMolecularSurface : VMVisualizeFilledSpace
    {
        public VMVisualizeMolecularSurface() : base()
        {
            SelectedAtomsOnly = true;
            TreatHiddenAtomsAsVoids = true;
            MakePeriodic = false;
            ProbeRadius = CMStructure.kWaterVanDerWaalsRadius;
            SurfaceType = CMSurfaceType.kSurfaceTypeSolventExcluded;
            HasSelection = false;
            ShowVoids = false;
        }
    }
}
