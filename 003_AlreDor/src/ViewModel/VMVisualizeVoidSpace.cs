/*
 * Surface settings preset for void space: all atoms, periodic, and voids shown. The surface is
 * space-filling, so the probe radius is hidden.
 */
using AlreDor.Model;

namespace AlreDor.ViewModel
{
    public class VMVisualizeVoidSpace : VMVisualizeFilledSpace
    {
        public VMVisualizeVoidSpace() : base()
        {
            SelectedAtomsOnly = false;
            TreatHiddenAtomsAsVoids = true;
            MakePeriodic = true;
            ProbeRadius = CMStructure.kWaterVanDerWaalsRadius;
            SurfaceType = CMSurfaceType.kSurfaceTypeSpaceFilling;
            HasSelection = false;
            ShowVoids = true;
        }
    }
}
