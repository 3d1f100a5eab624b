using System;

namespace AlreDor.ViewModel
{
    /// <summary>
    /// Backs the synchronize dialog: whether atoms and bonding are matched to the primary
    /// selection, and the distance within which atoms count as the same, which only crystals show.
    /// The defaults are the main window's own.
    /// </summary>
    public class VMSynchronize : VMMenuBase
    {
        private bool showDistanceField;
        private bool synchronizeAtoms;
        private bool synchronizeBonding;
        private double syncDistance;

        public bool ShowDistanceField
        {
            get { return this.showDistanceField; }
            set { if (this.showDistanceField == value) return; this.showDistanceField = value; OnPropertyChanged(nameof(this.ShowDistanceField)); }
        }

        public bool SynchronizeAtoms
        {
            get { return this.synchronizeAtoms; }
            set { if (this.synchronizeAtoms == value) return; this.synchronizeAtoms = value; OnPropertyChanged(nameof(this.SynchronizeAtoms)); }
        }

        public bool SynchronizeBonding
        {
            get { return this.synchronizeBonding; }
            set { if (this.synchronizeBonding == value) return; this.synchronizeBonding = value; OnPropertyChanged(nameof(this.SynchronizeBonding)); }
        }

        public double SyncDistance
        {
            get { return this.syncDistance; }
            set { if (this.syncDistance == value) return; this.syncDistance = value; OnPropertyChanged(nameof(this.SyncDistance)); }
        }

        public VMSynchronize() : base("Synchronize")
        {
            this.SynchronizeAtoms = true;
            this.SynchronizeBonding = true;
            this.SyncDistance = 0.5;
        }
    }
}
