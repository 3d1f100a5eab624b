/*
 * Holds the X, Y and Z coordinates for the Move Origin menu, all starting at zero.
 */
using PropertyChanged;

namespace AlreDor.ViewModel
{
    [AddINotifyPropertyChangedInterface]
    public class VMMoveOrigin : VMMenuBase
    {
        public double X { get; set; }

        public double Y { get; set; }

        public double Z { get; set; }

        public VMMoveOrigin(): base("Move Origin")
        {
            X = Y = Z = 0.0;
        }
    }
}
