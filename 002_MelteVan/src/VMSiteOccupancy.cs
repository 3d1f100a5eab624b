using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Prism.Commands;

namespace MelteVan
{
    public partial class VMSiteOccupancy<T> : INotifyPropertyChanged
        where T : IVMOccupant
    {
        /// <summary>
        /// Keeps the event's backing delegate, and with it every subscriber, out of serialization.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        /// <summary>
        /// Hold each site and its proportion of the occupancy. Occupancy ranges from 0 - 1
        /// </summary>
        private ObservableCollection<T> occupancy;
        public ObservableCollection<T> Occupancy
        {
            get { return occupancy; }
            set
            {
                // Compares by reference, so assigning the same collection again raises nothing and
                // attaches no second handler.
                if (Object.Equals(Occupancy, value)) return;

                occupancy = value;
                OnPropertyChanged("TotalOccupancy");
                OnOccupancyChanged();
                OnPropertyChanged("Occupancy");
            }
        }


        private T selectedOccupancy;
        public T SelectedOccupancy
        {
            get { return selectedOccupancy; }
            set
            {
                if (Object.Equals(selectedOccupancy, value)) return;

                selectedOccupancy = value;
                OnSelectedOccupancyChanged();
                OnPropertyChanged("SelectedOccupancy");
            }
        }

        /// <summary>
        /// Get the total occupancy for this site
        /// </summary>
        public double TotalOccupancy { get { return Occupancy.Sum(o => o.Occupancy); } }

        private bool lockOccupancyTotal;
        public bool LockOccupancyTotal
        {
            get { return lockOccupancyTotal; }
            set
            {
                if (lockOccupancyTotal == value) return;

                lockOccupancyTotal = value;
                OnPropertyChanged("LockOccupancyTotal");
            }
        }

        private ICommand equalizeOccupanciesCommand;
        public ICommand EqualizeOccupanciesCommand
        {
            get { return equalizeOccupanciesCommand; }
            private set
            {
                if (Object.Equals(equalizeOccupanciesCommand, value)) return;

                equalizeOccupanciesCommand = value;
                OnPropertyChanged("EqualizeOccupanciesCommand");
            }
        }

        private ICommand zeroOccupanciesCommand;
        public ICommand ZeroOccupanciesCommand
        {
            get { return zeroOccupanciesCommand; }
            private set
            {
                if (Object.Equals(zeroOccupanciesCommand, value)) return;

                zeroOccupanciesCommand = value;
                OnPropertyChanged("ZeroOccupanciesCommand");
            }
        }

        private ICommand addNewOccupantCommand;
        public ICommand AddNewOccupantCommand
        {
            get { return addNewOccupantCommand; }
            private set
            {
                if (Object.Equals(addNewOccupantCommand, value)) return;

                addNewOccupantCommand = value;
                OnPropertyChanged("AddNewOccupantCommand");
            }
        }

        private ICommand deleteOccupantCommand;
        public ICommand DeleteOccupantCommand
        {
            get { return deleteOccupantCommand; }
            private set
            {
                if (Object.Equals(deleteOccupantCommand, value)) return;

                deleteOccupantCommand = value;
                OnPropertyChanged("DeleteOccupantCommand");
            }
        }

        /// <summary>
        /// Total to share out when equalizing; if null, the current total occupancy is used
        /// </summary>
        private double? MaxOccupancy;
        /// <summary>
        /// On add, pass in a function that creates this occupant type
        /// </summary>
        private Func<T> AddOccupantBlock;

        /// <summary>
        /// Set while the occupancies are being changed here, so the changes are not redistributed
        /// </summary>
        private bool IgnoreOccupancyChanges;

        /// <summary>
        /// Pass in the collection of occupants. Calls OnOccupancyChanged to set up the observables, so if the occupancy changes, the view is updated
        /// </summary>
        /// <param name="occupancy">Is the driving force for the location: sites and occupancies are determined by occupancy list</param>
        public VMSiteOccupancy(IList<T> occupancy, double? maxOccupancy = null, Func<T> addOccupant = null)
        {
            // Goes through the setter so every occupant in the copied list gets the rebalancing
            // handler.
            Occupancy = new ObservableCollection<T>(occupancy);
            // The total is held at 1 by default. ZeroOccupancies, and deleting down to one
            // occupant, release it.
            LockOccupancyTotal = true;

            EqualizeOccupanciesCommand = new DelegateCommand(EqualizeOccupancies, () => Occupancy.Count() > 1).ObservesProperty(() => Occupancy);
            ZeroOccupanciesCommand = new DelegateCommand(ZeroOccupancies, () => Occupancy.Count() > 1).ObservesProperty(() => Occupancy);
            AddNewOccupantCommand = new DelegateCommand(AddNewOccupant);
            // Needs a selection and at least two occupants, so this command never removes the last
            // one.
            DeleteOccupantCommand = new DelegateCommand(DeleteOccupant, () => SelectedOccupancy != null && Occupancy.Count() > 1).ObservesProperty(() => Occupancy);
            MaxOccupancy = maxOccupancy;
            AddOccupantBlock = addOccupant;
        }

        /// <summary>
        /// Add a new occupant to the list. Can be called outside of the ViewModel. If the list is empty, the occupancy is set to 1, else it's 0.
        /// </summary>
        /// <param name="newOccupant"></param>
        public void AddOccupant(T newOccupant)
        {
            // Assigned before the handler is attached, so this does not trigger rebalancing. The
            // first occupant takes the whole 1 and later ones add nothing. Equalizing then shares
            // the existing total: 0.6 and 0.4 plus a new 0 become 1/3 each.
            newOccupant.Occupancy = Occupancy.Count() == 0 ? 1 : 0;
            (newOccupant as INotifyPropertyChanged).PropertyChanged += SiteOccupancy_PropertyChanged;
            Occupancy.Add(newOccupant);

            EqualizeOccupancies();
        }

        /// <summary>
        /// Creates a new occupant with AddOccupantBlock, gives it the site name and adds it to the list
        /// </summary>
        /// <param name="name"></param>
        public void AddOccupant(string name)
        {
            // Without a factory, nothing is added.
            if (AddOccupantBlock != null)
            {
                T newItem = AddOccupantBlock();
                newItem.Site = name;
                newItem.Occupancy = Occupancy.Count() == 0 ? 1 : 0;
                (newItem as INotifyPropertyChanged).PropertyChanged += SiteOccupancy_PropertyChanged;
                Occupancy.Add(newItem);
                EqualizeOccupancies();
            }
        }

        public void DeleteOccupant(T occupant)
        {
            // Matched by reference. If the occupant is not in the list, the selection becomes the
            // default value. The selection changes as a side effect.
            SelectedOccupancy = Occupancy.Where(o => (object)o == (object)occupant).FirstOrDefault();
            DeleteOccupant();
        }

        public void Equalize()
        {
            EqualizeOccupancies();
        }

        public void Zero()
        {
            ZeroOccupancies();
        }

        /// <summary>
        /// Whenever the Occupancy changes, make sure all changes on the occupants raise PropertyChanged
        /// </summary>
        private void OnOccupancyChanged()
        {
            foreach (T o in Occupancy)
            {
                (o as INotifyPropertyChanged).PropertyChanged += SiteOccupancy_PropertyChanged;
            }
            Occupancy.CollectionChanged += Occupancy_CollectionChanged;
        }

        private void Occupancy_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ((DelegateCommandBase)EqualizeOccupanciesCommand).RaiseCanExecuteChanged();
            ((DelegateCommandBase)ZeroOccupanciesCommand).RaiseCanExecuteChanged();
            ((DelegateCommandBase)DeleteOccupantCommand).RaiseCanExecuteChanged();
        }

        private void SiteOccupancy_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The flag stops re-entry, because rebalancing sets the other occupants' Occupancy,
            // which raises this handler again.
            if (!IgnoreOccupancyChanges && e.PropertyName.Equals("Occupancy"))
            {
                IgnoreOccupancyChanges = true;
                //Get the occupant that changed
                T changedOccupant = (T)sender;
                //What is left for the other occupants together
                double maxOccupancy = 1 - changedOccupant.Occupancy;
                //Get all occupants besides this one
                IEnumerable<T> otherOccupants = Occupancy.Where(o => (object)o != (object)changedOccupant);
                //Subtract what is left for the others from the sum of the other occupants
                double remaining = otherOccupants.Sum(o => o.Occupancy) - maxOccupancy;
                // For example, with 0.5, 0.3 and 0.2, setting the first to 0.7 leaves 0.3 for the
                // others, so remaining is 0.2. When unlocked, the others are adjusted only when
                // they exceed what is left, so lowering one occupant can leave the total below 1.
                if (LockOccupancyTotal || remaining > 0)
                {
                    DistributeOccupancy(remaining, otherOccupants);
                }
                OnPropertyChanged("TotalOccupancy");
                IgnoreOccupancyChanges = false;
            }
            else if (e.PropertyName.Equals("Site"))
            {
                OnPropertyChanged("Occupants");
            }
        }

        /// <summary>
        /// Takes remaining from the other occupants (gives it to them when negative) in proportion
        /// to what each holds, so together they hold what the changed occupant left. Occupants that
        /// hold nothing share it equally, and none drops below 0.
        /// </summary>
        private void DistributeOccupancy(double remaining, IEnumerable<T> otherOccupants)
        {
            List<T> others = otherOccupants.ToList();
            if (others.Count == 0) return;
            double sum = others.Sum(o => o.Occupancy);
            double target = Math.Max(0.0, sum - remaining);
            foreach (T o in others)
            {
                o.Occupancy = sum > 0 ? o.Occupancy * target / sum : target / others.Count;
            }
        }

        /// <summary>
        /// Resets the percentages so that everyone has teh same percent
        /// </summary>
        private void EqualizeOccupancies()
        {
            // Set first so the assignments below are not rebalanced one at a time.
            IgnoreOccupancyChanges = true;
            //Use the MaxOccupancy if it's available
            double tempOccupancy = (MaxOccupancy != null ? MaxOccupancy.Value : TotalOccupancy) / Occupancy.Count();
            foreach (T o in Occupancy)
            {
                o.Occupancy = tempOccupancy;
            }

            OnPropertyChanged("TotalOccupancy");
            IgnoreOccupancyChanges = false;
        }

        /// <summary>
        /// Resets the percents so that everyone has 0 percent
        /// </summary>
        private void ZeroOccupancies()
        {
            IgnoreOccupancyChanges = true;
            // Unlocked so the first edit afterwards leaves the zeroed occupants alone, since
            // remaining is then negative.
            LockOccupancyTotal = false;
            foreach (T o in Occupancy)
            {
                o.Occupancy = 0;
            }
            OnPropertyChanged("TotalOccupancy");
            IgnoreOccupancyChanges = false;
        }

        /// <summary>
        /// Adds a new occupant created by AddOccupantBlock to the collection
        /// </summary>
        private void AddNewOccupant()
        {

            // Unlike AddOccupant, this keeps the Occupancy the factory gave, and it counts toward
            // the total being shared.
            if (AddOccupantBlock != null)
            {
                T newItem = AddOccupantBlock();
                (newItem as INotifyPropertyChanged).PropertyChanged += SiteOccupancy_PropertyChanged;
                Occupancy.Add(newItem);
                EqualizeOccupancies();
            }
        }

        /// <summary>
        /// Delete's CanExecute reads SelectedOccupancy, which ObservesProperty does not track, so
        /// it is raised here. The cast requires a Prism command.
        /// </summary>
        private void OnSelectedOccupancyChanged()
        {
            ((DelegateCommandBase)DeleteOccupantCommand).RaiseCanExecuteChanged();
        }

        private void DeleteOccupant()
        {
            if (Occupancy.Count() > 1 && SelectedOccupancy != null)
            {
                (SelectedOccupancy as INotifyPropertyChanged).PropertyChanged -= SiteOccupancy_PropertyChanged;
                Occupancy.Remove(SelectedOccupancy);
                // With MaxOccupancy null, the removed share is not handed back: deleting the 0.5
                // from 0.5, 0.3 and 0.2 leaves 0.25 each.
                EqualizeOccupancies();
            }
            // A lone occupant has no others to rebalance against, so the total is unlocked.
            if (Occupancy.Count() == 1)
            {
                LockOccupancyTotal = false;
            }
        }
    }
}
