/*
 * Holds one set of reflectance values (ambient, diffuse, specular, focus and a name) and raises
 * PropertyChanged for each property whose value actually changes. Clone gives the reflectance
 * panel separate working copies of a preset, which its listeners can then watch.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace AlreDor.ViewModel
{
    /// <summary>
    /// Equals is not overridden, so Equals calls and list lookups on these objects compare
    /// references, not values.
    /// </summary>
    public class VMReflectivity : ICloneable, INotifyPropertyChanged
    {
        #region Private Fields ------------------------------------------

        private double ambient;
        private double diffuse;
        private double specular;
        private int focus;
        private string name;

        #endregion Private Fields ---------------------------------------

        #region Public Properties ---------------------------------------

        public double Ambient
        {
            get => ambient;
            set
            {
                // Exact comparison: assigning the same double raises no event, so listeners only
                // hear real changes; the other numeric setters follow the same rule.
                if (ambient == value) return;
                ambient = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Ambient)));
            }
        }

        public double Diffuse
        {
            get => diffuse;
            set
            {
                if (diffuse == value) return;
                diffuse = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Diffuse)));
            }
        }

        public double Specular
        {
            get => specular;
            set
            {
                if (specular == value) return;
                specular = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Specular)));
            }
        }

        public int Focus
        {
            get => focus;
            set
            {
                if (focus == value) return;
                focus = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Focus)));
            }
        }

        public string Name
        {
            get => name;
            set
            {
                // Ordinal comparison, so names that differ only in case count as a change.
                if (string.Equals(name, value, StringComparison.Ordinal)) return;
                name = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Name)));
            }
        }

        /// <summary>
        /// Creates a new <see cref="VMReflectivity"/> object that is a copy of the current
        /// instance.
        /// </summary>
        /// <returns>A new  <see cref="VMReflectivity"/> object that is a copy of this
        /// instance.</returns>
        /// <filterpriority>2</filterpriority>
        public virtual object Clone()
        {
            // MemberwiseClone copies every field, including the backing delegate of
            // PropertyChanged, so a clone starts with whatever handlers the source had at that
            // moment; numbers and strings need no deeper copy.
            var clone = (VMReflectivity) MemberwiseClone();
            return clone;
        }

        #endregion Public Properties ------------------------------------

        #region Property Changed ----------------------------------------

        /// <summary>
        /// Keeps the handler list out of binary serialization of the object.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            // Null-conditional invoke, so with no subscribers nothing is raised.
            PropertyChanged?.Invoke(this, eventArgs);
        }

        #endregion Property Changed -------------------------------------
    }
}
