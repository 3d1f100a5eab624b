/*
 * Holds the X, Y and Z offsets for the Duplicate Selection menu, starting with a shift of 1.0
 * along X only.
 */
using PropertyChanged;

namespace AlreDor.ViewModel
{
    [AddINotifyPropertyChangedInterface]
    public class VMDuplicateSelection : VMMenuBase
    {
        public double DeltaX { get; set; }
        
        public double DeltaY { get; set; }

        public double DeltaZ { get; set; }

        public VMDuplicateSelection(): base("Duplicate Selection")
        {
            DeltaX = 1.0;
            DeltaY = DeltaZ = 0.0;
        }
    }
}
