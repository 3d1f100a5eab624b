/*
 * Holds one light's settings (on/off, intensity, label, thumbnail and direction) as a bindable
 * object that raises PropertyChanged only when a value really changes. Direction is the only
 * stored orientation. Bearing and Elevation are computed from it through CMVectorMath on each
 * read, and writing either one rebuilds Direction from the new value plus the other's current
 * value.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Media.Imaging;
using CMUtils;

namespace AlreDor.ViewModel
{
    public class VMLight : INotifyPropertyChanged
    {
        #region Public properties

        public CMVector Direction
        {
            get
            {
                return _direction;
            }
            set
            {
                // An equal vector returns with no events. A real change also announces Bearing and
                // Elevation, because both are computed from this field and have no storage of
                // their own.
                if (Equals(_direction, value)) return;
                _direction = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Bearing)));
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Elevation)));
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Direction)));
            }
        }

        public double Intensity 
        { 
            get 
            {
                return _intensity;
            }
            set
            {
                // Exact double comparison: any difference, however small, counts as a change.
                if (_intensity == value) return;
                _intensity = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Intensity)));
            } 
        }

        public bool UseLight 
        { 
            get 
            {
                return _useLight;
            }
            set
            {
                if (_useLight == value) return;
                _useLight = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(UseLight)));
            }
        }

        public string Label 
        { 
            get
            {
                return _label;
            }
            set
            {
                // Ordinal comparison, so a change in case alone counts as a change; two nulls
                // compare equal and raise nothing.
                if (string.Equals(_label, value, StringComparison.Ordinal)) return;
                _label = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Label)));
            }
        }

        public BitmapSource Thumbnail
        {
            get
            {
                return _thumbnail;
            }
            set
            {
                if (Equals(_thumbnail, value)) return;
                _thumbnail = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Thumbnail)));
            }
        }

        public double Bearing 
        { 
            get
            {
                // Convert back from XY vectors, which can readily be multiplied by a transformation matrix, to bearing and elevation...
                return CMVectorMath.Bearing(Direction);
            }
            set
            {
                // The new Direction keeps the current Elevation and takes the requested bearing.
                // Direction's setter already announces Bearing, so listeners get a second Bearing
                // notification from the line after it.
                if (Bearing == value) return;
                Direction = CMVectorMath.CMVectorFromElevationAndBearing(Elevation, value);
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Bearing)));
            }
        }

        public double Elevation
        {
            get
            {
                return CMVectorMath.Elevation(Direction);
            }
            set
            {
                if (Elevation == value) return;
                Direction = CMVectorMath.CMVectorFromElevationAndBearing(value, Bearing);
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Elevation)));
            }
        }
        #endregion

        #region Private properties

        /// <summary>
        /// Backing fields are hidden from debugger variable windows so only the public properties
        /// show.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private CMVector _direction;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double _intensity;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _useLight;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _label;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private BitmapSource _thumbnail;
        #endregion

        #region Constructor

        /// <summary>
        /// Values go through the property setters, but no handler can be attached yet, so none of
        /// these events reach anyone. Direction starts as a default CMVector.
        /// </summary>
        public VMLight(double intensity, string label)
        {
            Intensity = intensity;
            Label = label;
            Direction = new CMVector();
        }
        #endregion

        #region Events

        /// <summary>
        /// Keeps the event's backing delegate field out of serialization, so subscribers are not
        /// serialized with the light.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Event invocators

        /// <summary>
        /// Does nothing when there are no subscribers; the debugger steps over it.
        /// </summary>
        [DebuggerNonUserCode]
        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs) => PropertyChanged?.Invoke(this, eventArgs);
        #endregion
    }

}
