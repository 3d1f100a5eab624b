using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using Prism.Commands;
using CMUtils;
using Prism.Events;
using Prism.Ioc;
using AlreDor.Model;

namespace AlreDor.ViewModel
{
    public class VMAngleCalculator : VMInspectorPanelBase
    {
        /// <summary>
        /// Initializes a new instance of the VMAngleCalculator class.
        /// Struct = structure that was active when you said Tools>Angles
        /// </summary>
        /// <param name="structure"></param>
        public VMAngleCalculator(CMStructure structure) : base("Angle Calculator")
        {
            // The designer has no container, so the event aggregator is resolved only at run time.
            // In the designer WindowLogEvent stays null.
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                EventAggregator = ContainerLocator.Container.Resolve<IEventAggregator>();
                WindowLogEvent = EventAggregator.GetEvent<WindowLogEvent>();
            }

            // Set sensible defaults
            Vector1IndexH = Vector2IndexL = 1;
            Angle = 0;
            
            VectorType1 = VectorType.LatticeVector;
            VectorType2 = VectorType.LatticeVector;
            // Printing is enabled only while CurrentStructure is set. ObservesProperty re-queries
            // CanExecute whenever CurrentStructure changes.
            PrintToLogCommand = new DelegateCommand(OnPrintAngle, () => CurrentStructure != null)
                .ObservesProperty(() => CurrentStructure);
            Structure = structure;
            // This call copies Structure into CurrentStructure, sets the title, computes the first
            // angle and attaches the recalculation handler.
            OnActiveSelectionEventHandler();
        }

        /// <summary>
        /// Handles the change of active structure.
        /// </summary>
        protected override void OnActiveSelectionEventHandler()
        {
            // Disconnect from any current structure
            PropertyChanged -= VMAngleCalculator_PropertyChanged;

            // Update the structure
            CurrentStructure = Structure;

            if (Structure != null)
            {
                Title = $"Angle Calculator for {Structure.Name}";
            }
            else
            {
                Title = "Angle Calculator";
            }

            // Recalc the angle for the current structure
            CalculateAngle();

            // Connect to the new structure
            PropertyChanged += VMAngleCalculator_PropertyChanged;

        }
        /// <summary>
        /// Public property for Vector 1 Index H
        /// </summary>
        public double Vector1IndexH
        {
            get { return vector1IndexH; }
            set
            {
                if (vector1IndexH == value)
                    return;
                vector1IndexH = value;
                OnPropertyChanged(nameof(Vector1IndexH));
            }
        }

        /// <summary>
        /// Recalculates the angle whenever a property changes.
        /// </summary>
        private void VMAngleCalculator_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // CalculateAngle assigns StringAngle, which raises PropertyChanged and reaches this
            // handler again. The flag stops that from recursing.
            if (Updating)
                return;
            // Any property notification recalculates the angle, including Title, CurrentStructure
            // and the type flags. That is cheap, but it means every new notifying property also
            // triggers a recalculation.
            CalculateAngle();
        }
        
        /// <summary>
        /// Public property for Vector 1 Index K
        /// </summary>
        public double Vector1IndexK
        {
            get { return vector1IndexK; }
            set
            {
                if (vector1IndexK == value)
                    return;
                vector1IndexK = value;
                OnPropertyChanged(nameof(Vector1IndexK));
            }
        }

        /// <summary>
        /// Public property for Vector 1 Index L
        /// </summary>
        public double Vector1IndexL
        {
            get { return vector1IndexL; }
            set
            {
                if (vector1IndexL == value)
                    return;
                vector1IndexL = value;
                OnPropertyChanged(nameof(Vector1IndexL));
            }
        }

        /// <summary>
        /// Public property for true if Vector1 is lattice
        /// </summary>
        public bool Vector1IsLatticeVector
        {
            get { return VectorType1 == VectorType.LatticeVector; }
        }

        /// <summary>
        /// Public property for VectorType for vector1
        /// </summary>
        public VectorType VectorType1
        {
            get { return vectorType1; }
            set
            {
                if (vectorType1 == value)
                    return;
                vectorType1 = value;
                // The derived flag is raised first. Both notifications trigger a recalculation,
                // and both read the already updated vectorType1.
                OnPropertyChanged(nameof(Vector1IsLatticeVector));
                OnPropertyChanged(nameof(VectorType1));
            }
        }

        /// <summary>
        /// Public property for Vector 2 Index H
        /// </summary>
        public double Vector2IndexH
        {
            get { return vector2IndexH; }
            set
            {
                if (vector2IndexH == value)
                    return;
                vector2IndexH = value;
                OnPropertyChanged(nameof(Vector2IndexH));
            }
        }

        /// <summary>
        /// Public property for Vector 2 Index K
        /// </summary>
        public double Vector2IndexK
        {
            get { return vector2IndexK; }
            set
            {
                if (vector2IndexK == value)
                    return;
                vector2IndexK = value;
                OnPropertyChanged(nameof(Vector2IndexK));
            }
        }

        /// <summary>
        /// Public property for Vector 2 Index L
        /// </summary>
        public double Vector2IndexL
        {
            get { return vector2IndexL; }
            set
            {
                if (vector2IndexL == value)
                    return;
                vector2IndexL = value;
                OnPropertyChanged(nameof(Vector2IndexL));
            }
        }

        /// <summary>
        /// Public property for true if vector 2 is lattice
        /// </summary>
        public bool Vector2IsLatticeVector
        {
            get { return VectorType2 == VectorType.LatticeVector; }
        }

        /// <summary>
        /// Public property for VectorType for vector2
        /// </summary>
        public VectorType VectorType2
        {
            get { return vectorType2; }
            set
            {
                if (vectorType2 == value)
                    return;
                vectorType2 = value;
                // The derived flag is raised first. Both notifications trigger a recalculation,
                // and both read the already updated vectorType2.
                OnPropertyChanged(nameof(Vector2IsLatticeVector));
                OnPropertyChanged(nameof(VectorType2));
            }
        }

        /// <summary>
        /// Public property for StringAngle between vectors
        /// </summary>
        public string StringAngle
        {
            get { return stringAngle; }
            set
            {
                if (string.Equals(stringAngle, value, StringComparison.Ordinal))
                    return;
                stringAngle = value;
                OnPropertyChanged(nameof(StringAngle));
            }
        }

        /// <summary>
        /// <see cref="ICommand"/> for the Angle Calculator  <see cref="DelegateCommand"/>
        /// </summary>
        public ICommand PrintToLogCommand
        {
            get { return printToLogCommand; }
            set
            {
                if (Equals(printToLogCommand, value))
                    return;
                printToLogCommand = value;
                OnPropertyChanged(nameof(PrintToLogCommand));
            }
        }

        /// <summary>
        /// Public property for CurrentStructure
        /// </summary>
        public CMStructure CurrentStructure
        {
            get { return currentStructure; }
            set
            {
                if (Equals(currentStructure, value))
                    return;
                currentStructure = value;
                OnPropertyChanged(nameof(CurrentStructure));
            }
        }

        #region Members

        /// <summary>
        /// Calculates the angle between the two vectors.
        /// </summary>
        private void CalculateAngle()
        {
            if (Structure == null)
                return;

            // Updating stays set until the end of this method so the StringAngle notifications
            // below do not recurse.
            Updating = true;
            bool calculate = false;
            // If molecule.
            if (Structure.IsMolecule)
            {
                // For a molecule the plain Cartesian angle is used, and the lattice or plane type
                // is ignored.
                CMVector v1 = new CMVector(Vector1IndexH, Vector1IndexK, Vector1IndexL);
                // Vector not empty
                if (!CMVectorMath.IsEmpty(v1))
                {
                    CMVector v2 = new CMVector(Vector2IndexH, Vector2IndexK, Vector2IndexL);
                    // Vector not empty
                    if (!CMVectorMath.IsEmpty(v2))
                    {
                        // If either vector is empty, Angle is not assigned and keeps its previous
                        // value, while the display shows "---".
                        Angle = CMVectorMath.IncludedAngle(v1, v2);
                        // The format gives at least one and at most four decimals, e.g. 90 gives
                        // "90.0 °" and 35.26438968 gives "35.2644 °".
                        StringAngle = string.Format(CultureInfo.InvariantCulture, "{0:0.0###} °", Angle);
                        calculate = true;
                    }
                }
            }
            // If crystal.
            else
            {
                // Plane normals are converted to lattice vectors
                CMMatrix metricTensor = ((CMCrystal) Structure).DirectMetricTensor;
                CMVector v1 = new CMVector(Vector1IndexH, Vector1IndexK, Vector1IndexL);
                // Vector not empty
                if (!CMVectorMath.IsEmpty(v1))
                {
                    // A plane normal is converted to a lattice vector through the direct metric
                    // tensor before the angle is taken. The two kinds can then be mixed freely.
                    if (!this.Vector1IsLatticeVector)
                        v1 = CMVectorMath.LatticeVectorFromPlane(v1, metricTensor);

                    CMVector v2 = new CMVector(Vector2IndexH, Vector2IndexK, Vector2IndexL);
                    // Vector not empty
                    if (!CMVectorMath.IsEmpty(v2))
                    {
                        if (!this.Vector2IsLatticeVector)
                            v2 = CMVectorMath.LatticeVectorFromPlane(v2, metricTensor);

                        // Vectors to angle
                        Angle = CMVectorMath.LatticeVectorsIncludedAngle(
                            v1, v2, metricTensor);
                        StringAngle = string.Format(CultureInfo.InvariantCulture, "{0:0.0###} °", Angle);
                        calculate = true;
                    }
                }
            }

            // The check covers both branches: an empty first or second vector leaves calculate
            // false.
            if (!calculate)
            {
                StringAngle = "---";
            }

            // The flag is cleared only on normal exit. An exception from the math calls would
            // leave Updating true and stop later recalculations.
            Updating = false;
        }

        /// <summary>
        /// Prints the angle between the two vectors.
        /// </summary>
        private void OnPrintAngle()
        {
            if (Structure == null)
                return;

            // The indices are truncated toward zero for the label only, e.g. 1.7 prints as 1 and
            // -0.5 prints as 0. Angle was computed from the unrounded values.
            string v1Text = VMUtils.FormatHKL((int)Vector1IndexH, (int)Vector1IndexK, (int)Vector1IndexL);
            string v2Text = VMUtils.FormatHKL((int)Vector2IndexH, (int)Vector2IndexK, (int)Vector2IndexL);

            string v1;
            // Lattice vectors are written in square brackets and plane normals as N( ... ).
            if (Vector1IsLatticeVector)
            {
                v1 = $"[ {v1Text} ]";
            }
            else
            {
                v1 = $"N( {v1Text} )";
            }
            
            string v2;
            if (Vector2IsLatticeVector)
            {
                v2 = $"[ {v2Text} ]";
            }
            else
            {
                v2 = $"N( {v2Text} )";
            }

            // The leading newline separates the entry from previous log output. F4 always prints
            // four decimals, e.g. 90 gives "90.0000°".
            string result = 
                string.Format(CultureInfo.InvariantCulture, 
                        "\nAngle between {0} and {1} in \"{2}\" is: {3:F4}°", v1, v2, Structure.Name, Angle);
            // This uses Angle as last computed. If a vector is currently empty, that is the value
            // from the last valid pair.
            WindowLogEvent.Publish(result);
        }

        /// <summary>
        /// Event used to write to the log window
        /// </summary>
        private WindowLogEvent WindowLogEvent;
        /// <summary>
        /// Boolean to determine if the structure is Updating
        /// </summary>
        private bool Updating;
        /// <summary>
        /// Angle calculated
        /// </summary>
        private double Angle;
        /// <summary>
        /// Angle calculated as a string
        /// </summary>
        private string stringAngle;
        /// <summary>
        /// Vector 1 Index H
        /// </summary>
        private double vector1IndexH;
        /// <summary>
        /// Vector 1 Index K
        /// </summary>
        private double vector1IndexK;
        /// <summary>
        /// Vector 1 Index L
        /// </summary>
        private double vector1IndexL;
        /// <summary>
        /// VectorType 1
        /// </summary>
        private VectorType vectorType1;
        /// <summary>
        /// Vector 2 Index H
        /// </summary>
        private double vector2IndexH;
        /// <summary>
        /// Vector 2 Index K
        /// </summary>
        private double vector2IndexK;
        /// <summary>
        /// Vector 2 Index L
        /// </summary>
        private double vector2IndexL;
        /// <summary>
        /// VectorType 2
        /// </summary>
        private VectorType vectorType2;
        /// <summary>
        /// <see cref="ICommand"/> backing field for PrintToLogCommand
        /// </summary>
        private ICommand printToLogCommand;
        /// <summary>
        /// Current structure
        /// </summary>
        private CMStructure currentStructure;

        #endregion Members
    }
}
