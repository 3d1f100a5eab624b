/*
 * A serializable occupant that pairs a site name with its occupancy share and raises change
 * notifications.
 */
using PropertyChanged;
using System;

namespace MelteVan
{
    [AddINotifyPropertyChangedInterface]
    [Serializable]
    public class VMOccupant : IVMOccupant
    {
        public string Site { get; set; }

        public double Occupancy { get; set; }

        public VMOccupant()
        {

        }
    }
}
