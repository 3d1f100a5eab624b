/*
 * Drives the spin settings of a graph view from an inspector panel and a toolbar item. VMSpin
 * mirrors the view's three rotation angles, oscillation mode and period, and one-revolution flag,
 * while its lock and restore flags read and write the view directly. Panel edits flow through
 * PropertyChanged into ChangeSpin, which writes every value to the view and resets its
 * auto-rotation. Angle changes raised by the view flow back through Graphics_PropertyChanged. The
 * shared Updating flag stops either path from echoing into the other.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Ioc;
using Prism.Events;
using MelteVan;
using CMUtils;
using VelriRia;
using AlreDor.View;
using AlreDor.Model;
using System.Windows.Ink;

namespace AlreDor.ViewModel
{
    public class VMSpin : VMInspectorPanelBase
    {
        /// <summary>
        /// Must be non-null, because the lock and restore properties and most methods read it
        /// without a check.
        /// </summary>
        private VMGraphView Graphics;
        /// <summary>
        /// Set while values are copied in either direction. ChangeSpin and Graphics_PropertyChanged
        /// both return while it is true, so a write in one direction does not come straight back.
        /// </summary>
        private bool Updating;

        #region PROPERTIES

        #region RotationAngleX
        public double RotationAngleX
        {
            get => _rotationAngleX;
            set
            {
                // Equal values raise nothing, so setting the same angle again neither calls
                // ChangeSpin nor resets the rotation.
                if (_rotationAngleX == value) return;
                _rotationAngleX = value;
                OnPropertyChanged(nameof(RotationAngleX));
            }
        }
        double _rotationAngleX;
        #endregion

        #region RotationAngleY
        public double RotationAngleY
        {
            get => _rotationAngleY;
            set
            {
                if (_rotationAngleY == value) return;
                _rotationAngleY = value;
                OnPropertyChanged(nameof(RotationAngleY));
            }
        }
        double _rotationAngleY;
        #endregion

        #region RotationAngleZ
        public double RotationAngleZ
        {
            get => _rotationAngleZ;
            set
            {
                if (_rotationAngleZ == value) return;
                _rotationAngleZ = value;
                OnPropertyChanged(nameof(RotationAngleZ));
            }
        }
        double _rotationAngleZ;
        #endregion

        public double OscillationPeriod
        {
            get => _oscillationPeriod;
            set
            {
                if (_oscillationPeriod == value) return;
                _oscillationPeriod = value;
                OnPropertyChanged(nameof(OscillationPeriod));
            }
        }
        double _oscillationPeriod;

        public bool OscillationMode
        {
            get => _oscillationMode;
            set
            {
                if (_oscillationMode == value) return;
                _oscillationMode = value;
                OnPropertyChanged(nameof(OscillationMode));
            }
        }
        bool _oscillationMode;

        public bool SpinOneRevolution
        {
            get => _spinOneRevolution;
            set
            {
                if (_spinOneRevolution == value) return;
                _spinOneRevolution = value;
                OnPropertyChanged(nameof(SpinOneRevolution));
            }
        }
        bool _spinOneRevolution;

        /// <summary>
        /// Has no backing field because the value lives on Graphics. A change made on the view
        /// itself reaches bindings only when Update raises this name.
        /// </summary>
        public bool SpinLockRotationAxis
        {
            get
            {
                return Graphics.SpinLockRotationAxis;
            }
            set
            {
                if (SpinLockRotationAxis == value) return;
                Graphics.SpinLockRotationAxis = value;
                OnPropertyChanged(nameof(SpinLockRotationAxis));
            }
        }

        public bool SpinRestoreOrientation
        {
            get
            {
                return Graphics.SpinRestoreOrientation;
            }
            set
            {
                if (SpinRestoreOrientation == value) return;
                Graphics.SpinRestoreOrientation = value;
                OnPropertyChanged(nameof(SpinRestoreOrientation));
            }
        }

        public ICommand SetAnglesForStructureMostVerticalAxisCommand
        {
            get => _setAnglesForStructureMostVerticalAxisCommand;
            private set
            {
                // The stored command is null at first, so the first assignment always stores.
                // Later assignments of an equal command are ignored.
                if (_setAnglesForStructureMostVerticalAxisCommand != null && _setAnglesForStructureMostVerticalAxisCommand.Equals(value)) return;
                _setAnglesForStructureMostVerticalAxisCommand = value;
                OnPropertyChanged(nameof(SetAnglesForStructureMostVerticalAxisCommand));
            }
        }
        ICommand _setAnglesForStructureMostVerticalAxisCommand;

        public ICommand SetAnglesForXAxisRotationCommand
        {
            get => _setAnglesForXAxisRotationCommand;
            private set
            {
                if (_setAnglesForXAxisRotationCommand != null && _setAnglesForXAxisRotationCommand.Equals(value)) return;
                _setAnglesForXAxisRotationCommand = value;
                OnPropertyChanged(nameof(SetAnglesForXAxisRotationCommand));
            }
        }
        ICommand _setAnglesForXAxisRotationCommand;

        public ICommand SetAnglesForYAxisRotationCommand
        {
            get => _setAnglesForYAxisRotationCommand;
            private set
            {
                if (_setAnglesForYAxisRotationCommand != null && _setAnglesForYAxisRotationCommand.Equals(value)) return;
                _setAnglesForYAxisRotationCommand = value;
                OnPropertyChanged(nameof(SetAnglesForYAxisRotationCommand));
            }
        }
        ICommand _setAnglesForYAxisRotationCommand;

        public ICommand SetAnglesForZAxisRotationCommand
        {
            get => _setAnglesForZAxisRotationCommand;
            private set
            {
                if (_setAnglesForZAxisRotationCommand != null && _setAnglesForZAxisRotationCommand.Equals(value)) return;
                _setAnglesForZAxisRotationCommand = value;
                OnPropertyChanged(nameof(SetAnglesForZAxisRotationCommand));
            }
        }
        ICommand _setAnglesForZAxisRotationCommand;

        public ICommand SpinCommand
        {
            get => _spinCommand;
            private set
            {
                if (_spinCommand != null && _spinCommand.Equals(value)) return;
                _spinCommand = value;
                OnPropertyChanged(nameof(SpinCommand));
            }
        }
        ICommand _spinCommand;

        public string SpinCommandHeader
        {
            get => _spinCommandHeader;
            private set
            {
                // Uses an ordinal comparison, so only an exact text change notifies the header
                // binding.
                if (string.Equals(_spinCommandHeader, value, StringComparison.Ordinal)) return;
                _spinCommandHeader = value;
                OnPropertyChanged(nameof(SpinCommandHeader));
            }
        }
        string _spinCommandHeader;
        #endregion

        #region CONSTRUCTORS
        /// <summary>
        /// Update reads the view's state before either handler is attached. Because subscribing
        /// comes last, none of the constructor's own property changes reach ChangeSpin or write to
        /// the view.
        /// </summary>
        public VMSpin(VMGraphView graphics) : base("Spin")
        {
            Graphics = graphics;
            Updating = false;
            SetAnglesForStructureMostVerticalAxisCommand = new DelegateCommand(OnSetAnglesForStructureMostVerticalAxisCommand);
            SetAnglesForXAxisRotationCommand = new DelegateCommand(OnSetAnglesForXAxisRotationCommand);
            SetAnglesForYAxisRotationCommand = new DelegateCommand(OnSetAnglesForYAxisRotationCommand);
            SetAnglesForZAxisRotationCommand = new DelegateCommand(OnSetAnglesForZAxisRotationCommand);
            SpinCommand = new DelegateCommand(OnSpinCommand);
            // These starting angles of (1, 1, 1) are local only. Graphics.SpinAngles is not
            // written here, and Update below replaces them with the angles Graphics holds.
            RotationAngleY = RotationAngleZ = 1;
            RotationAngleX = 1;

            UpdateSpinCommandHeader();
            Update();


            graphics.PropertyChanged += Graphics_PropertyChanged;
            PropertyChanged += VMSpin_PropertyChanged;

        }
        #endregion

        #region METHODS

        /// <summary>
        /// Copies all three of the view's angles into the panel whenever the view reports any one
        /// of them, so three separate notifications copy the same values three times. Updating
        /// makes the resulting panel notifications return inside ChangeSpin, so nothing is written
        /// back.
        /// </summary>
        private void Graphics_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // While ChangeSpin or another copy is running, view notifications come from this
            // panel's own writes and are ignored.
            if (Updating)
                return;

            if (nameof(Graphics.SpinAngleX) == e.PropertyName
                || nameof(Graphics.SpinAngleY) == e.PropertyName
                || nameof(Graphics.SpinAngleZ) == e.PropertyName)
            {
                 
                Updating = true;
                RotationAngleX = Graphics.SpinAngleX;
                RotationAngleY = Graphics.SpinAngleY;
                RotationAngleZ = Graphics.SpinAngleZ;
                Updating = false;
            }

        }

        /// <summary>
        /// Any other name leads to ChangeSpin, including command and SpinCommandHeader assignments.
        /// </summary>
        private void VMSpin_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // These two setters write straight to Graphics, so no further push is needed.
            if (nameof(SpinLockRotationAxis) == e.PropertyName) return;
            if (nameof(SpinRestoreOrientation) == e.PropertyName) return;
            ChangeSpin();
        }

        /// <summary>
        /// Pushes the panel's angles, oscillation mode, period and one-revolution flag to the view.
        /// Updating is held for the whole body, so the period assignments below and any
        /// notifications the view raises while being written cannot re-enter.
        /// </summary>
        private void ChangeSpin()
        {
            if (Updating)
                return;

            Updating = true; // don't update angles etc while we're updating.

            if (OscillationMode)
            {
                // In oscillation mode the period is first raised to at least 0.001; for example, 0
                // becomes 0.001.
                const double minOscillationPeriod = 0.001;
                if (OscillationPeriod < minOscillationPeriod)
                {
                    OscillationPeriod = minOscillationPeriod;
                }

                // RotationStep reads the view's angles before they are replaced below, so this is
                // the length of the previous angle vector. If it exceeds the view's current
                // period, the panel period becomes twice that length: a length of 3 against a view
                // period of 2 gives 6.
                double rotationStep = RotationStep();
                double surfaceSpeed = rotationStep;
                if (surfaceSpeed > Graphics.SpinOscillationPeriod)
                {
                    OscillationPeriod = 2.0 * surfaceSpeed;
                }
            }
            // The length of this vector is what RotationStep returns on later calls.
            CMVector angles = new CMVector(RotationAngleX, RotationAngleY, RotationAngleZ);

            Graphics.SpinAngles = angles;
            Graphics.SpinOneRevolution = SpinOneRevolution;
            Graphics.SpinOscillationMode = OscillationMode;
            Graphics.SpinOscillationPeriod = OscillationPeriod;
            // The reset comes after all four assignments, so the view restarts its rotation with
            // every new value in place.
            Graphics.ResetAutoRotate();

            Updating = false;
        }

        /// <summary>
        /// Points the spin along the selected structure's most vertical lattice axis while keeping
        /// the current rotation step, and does nothing without a primary selection. It stops
        /// rotation, takes the length of the current angle vector, turns the axis into world-space
        /// components of that length, applies them, and then clears the axis lock.
        /// </summary>
        private void OnSetAnglesForStructureMostVerticalAxisCommand()
        {
            CMStructure structure = Graphics.PrimarySelection;
            if (structure != null)
            {
                StopAutoRotating();

                CMVector result = structure.MostVerticalAxis();

                double deltaTheta = RotationStep();

                var newAngles = CalculateAnglesForRotationAboutLatticeVector(result, deltaTheta, structure);
                SetSpinAngles(newAngles);

                SpinLockRotationAxis = false;    // as usual if finding starting orientation ...

            }
        }

        /// <summary>
        /// A unit vector along X replaces the angles, so the step length becomes 1 whatever it was
        /// before. The lock is set through the view-backed property, which VMSpin_PropertyChanged
        /// ignores.
        /// </summary>
        private void OnSetAnglesForXAxisRotationCommand()
        {
            SetSpinAngles(new CMVector(1, 0, 0));
            SpinLockRotationAxis = true;    // as usual if finding starting orientation ...
        }

        private void OnSetAnglesForYAxisRotationCommand()
        {
            SetSpinAngles(new CMVector(0, 1, 0));
            SpinLockRotationAxis = true;    // as usual if finding starting orientation ...
        }

        private void OnSetAnglesForZAxisRotationCommand()
        {
            SetSpinAngles(new CMVector(0, 0, 1));
            SpinLockRotationAxis = true;    // as usual if finding starting orientation ...
        }

        /// <summary>
        /// Stops rotation and puts the new angles on the panel without triggering ChangeSpin.
        /// ChangeSpin is then called once, so all three angles reach the view together rather than
        /// one at a time.
        /// </summary>
        private void SetSpinAngles(CMVector newSpinAngles)
        {
            //
            // Set new spin angles, rebuilds the auto rotation graph
            //
            StopAutoRotating();

            CMVector existingRotationAngles = Graphics.SpinAngles;
            if (CMVectorMath.VectorsAreWithinTolerance(existingRotationAngles, newSpinAngles))
            {
                // this makes sure it doesn't remain stopped if reached the target angle
                CMVectorMath.Invert(newSpinAngles);
            }

            ApplySpinAngles(newSpinAngles);
            ChangeSpin();
        }

        /// <summary>
        /// Returns the Euclidean length of the view's current angle vector; for example, (1, 1, 1)
        /// gives about 1.732. Callers keep it as the step length when they choose a new direction.
        /// </summary>
        private double RotationStep()
        {
            var angles = Graphics.SpinAngles;
            return angles.Magnitude();
        }

        /// <summary>
        /// Updating suppresses ChangeSpin for each of the three assignments. Callers that want the
        /// view changed call ChangeSpin afterwards.
        /// </summary>
        private void ApplySpinAngles(CMVector vec)
        {
            Updating = true;
            RotationAngleX = vec.X;
            RotationAngleY = vec.Y;
            RotationAngleZ = vec.Z;
            Updating = false;
        }

        /// <summary>
        /// Scales the direction of a lattice axis to length deltaTheta in world coordinates. The
        /// structure's orientation matrix first turns the axis; each output component is then
        /// deltaTheta times the cosine of that axis's angle with world X, Y or Z. Example: an axis
        /// that maps to (0, 0, 2) makes angles 90, 90 and 0 with the axes, so deltaTheta 1.732
        /// gives (0, 0, 1.732). Only the direction of the axis matters, not its length.
        /// </summary>
        private CMVector CalculateAnglesForRotationAboutLatticeVector(CMVector rotationAxis, 
            double deltaTheta,
            CMStructure curStructure)
        {
            // Transform the lattice axis to world space
            var matrix = curStructure.OriMat;
            var transformedLatticeAxis = CMMatrixMath.MultiplyVector(matrix, rotationAxis);

            CMVector xAxis = new CMVector(1, 0, 0);
            CMVector yAxis = new CMVector(0, 1, 0);
            CMVector zAxis = new CMVector(0, 0, 1);
            var angleXAxis = CMVectorMath.VectorsIncludedAngle(transformedLatticeAxis, xAxis);
            var angleYAxis = CMVectorMath.VectorsIncludedAngle(transformedLatticeAxis, yAxis);
            var angleZAxis = CMVectorMath.VectorsIncludedAngle(transformedLatticeAxis, zAxis);
            var xRot = deltaTheta * MathExtension.Cosd(angleXAxis);
            var yRot = deltaTheta * MathExtension.Cosd(angleYAxis);
            var zRot = deltaTheta * MathExtension.Cosd(angleZAxis);
            return new CMVector(xRot, yRot, zRot);
        }

        /// <summary>
        /// Stops the view only if it is rotating, but refreshes the header either way, so it reads
        /// "Start Spinning" once rotation has stopped.
        /// </summary>
        private void StopAutoRotating()
        {
            if (Graphics.IsAutoRotating)
                Graphics.StopAutoRotation();
            UpdateSpinCommandHeader();
        }

        /// <summary>
        /// Copies only the oscillation mode to the view before AutoRotate. The header is refreshed
        /// afterwards to show whether the view is rotating after the call.
        /// </summary>
        private void OnSpinCommand()
        {
            Graphics.SpinOscillationMode = OscillationMode;
            Graphics.AutoRotate(null);
            UpdateSpinCommandHeader();
        }
        /// <summary>
        /// Copies the spin settings that Graphics holds into the panel without writing them back.
        /// </summary>
        public void Update()
        {
            // Updating makes each setter's notification return inside ChangeSpin, so these copies
            // are not pushed back to the view.
            Updating = true;
            RotationAngleX = Graphics.SpinAngleX;
            RotationAngleY = Graphics.SpinAngleY;
            RotationAngleZ = Graphics.SpinAngleZ;
            OscillationPeriod = Graphics.SpinOscillationPeriod;
            OscillationMode = Graphics.SpinOscillationMode;
            SpinOneRevolution = Graphics.SpinOneRevolution;
            // The two view-backed flags have no field to compare against, so their names are
            // raised explicitly for bindings to re-read.
            OnPropertyChanged(nameof(SpinLockRotationAxis));
            OnPropertyChanged(nameof(SpinRestoreOrientation));
            Updating = false;
            UpdateSpinCommandHeader();
        }

        private void UpdateSpinCommandHeader()
        {
            // A null Graphics gives a result that is not true, so the header reads "Start
            // Spinning".
            SpinCommandHeader = Graphics?.IsAutoRotating == true ? "Stop Spinning" : "Start Spinning";
        }
        #endregion
    }


    /// <summary>
    /// Toolbar entry for spin that starts grouped, with fixed text and tooltip.
    /// </summary>
    public class CMToolbarSpinItem : CMToolbarItem
    {
        #region PROPERTIES

        #region IsGrouped
        public bool IsGrouped
        {
            get => _isGrouped;
            set
            {
                if (_isGrouped == value) return;
                _isGrouped = value;
                OnPropertyChanged(nameof(IsGrouped));
            }
        }
        bool _isGrouped;
        #endregion

        #endregion

        #region CONSTRUCTORS

        public CMToolbarSpinItem() : base()
        {
            Text = "Spin";
            IsGrouped = true;
            Tooltip = "Click to auto-rotate. Click-and-hold to display options.";
        }

        #endregion
    }

}
