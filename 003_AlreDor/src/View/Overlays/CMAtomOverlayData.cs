/*
 * A data holder pairing a screen point with a scale value.
 */
using System.Windows;

namespace AlreDor.View.Overlays
{
    public class CMAtomOverlayData
    {
        public Point Location { get; set; }

        public double Scale { get; set; }
    }
}
