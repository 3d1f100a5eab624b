/*
 * Shows the spacing of the (h k l) planes of the structure passed to the constructor when that
 * structure is a CMCrystal, and can publish the result as a line to a window log event. The
 * constructor sets the indices to 1 and then calls OnActiveSelectionEventHandler. That handler
 * sets CurrentCrystal and Title, computes once, and subscribes a PropertyChanged handler, so every
 * later property change triggers a recalculation. CalculateDSpacing raises Updating around its own
 * writes so that the DSpacingString notification does not re-enter it. The print command is
 * enabled only while CurrentCrystal is non-null.
 */
#region Using Directives

using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using AlreDor.Model;
using AlreDor.View;
using Prism.Commands;
using Prism.Ioc;

#endregion //Using Directives

namespace AlreDor.ViewModel
{
    public partial class VMDSpacingCalculator : VMInspectorPanelBase
    {
        private double m_IndexH;
        public double IndexH
        {
            get
            {
                return m_IndexH;
            }
            set
            {
                if (m_IndexH == value)
                    return;
                m_IndexH = value;
                OnPropertyChanged(nameof(IndexH));
            }
        }

        private double m_IndexK;
        public double IndexK
        {
            get
            {
                return m_IndexK;
            }
            set
            {
                if (m_IndexK == value)
                    return;
                m_IndexK = value;
                OnPropertyChanged(nameof(IndexK));
            }
        }

        private double m_IndexL;
        public double IndexL
        {
            get
            {
                return m_IndexL;
            }
            set
            {
                if (m_IndexL == value)
                    return;
                m_IndexL = value;
                OnPropertyChanged(nameof(IndexL));
            }
        }

        private string m_DSpacingString;
        public string DSpacingString
        {
            get
            {
                return m_DSpacingString;
            }
            set
            {
                if (string.Equals(m_DSpacingString, value, StringComparison.Ordinal))
                    return;
                m_DSpacingString = value;
                OnPropertyChanged(nameof(DSpacingString));
            }
        }

        private ICommand m_PrintToLogCommand;
        public ICommand PrintToLogCommand
        {
            get
            {
                return m_PrintToLogCommand;
            }
            set
            {
                if (Equals(m_PrintToLogCommand, value))
                    return;
                m_PrintToLogCommand = value;
                OnPropertyChanged(nameof(PrintToLogCommand));
            }
        }

        private CMCrystal m_CurrentCrystal;
        public CMCrystal CurrentCrystal
        {
            get
            {
                return m_CurrentCrystal;
            }
            set
            {
                if (Equals(m_CurrentCrystal, value))
                    return;
                m_CurrentCrystal = value;
                OnPropertyChanged(nameof(CurrentCrystal));
            }
        }

        /// <summary>
        /// Last value computed by CalculateDSpacing and reported by OnPrintDSpacing; the "---"
        /// branch leaves it unchanged.
        /// </summary>
        private double DSpacing = 0;

        /// <summary>
        /// Stays null in the designer, because it is only resolved outside design mode.
        /// </summary>
        private WindowLogEvent WindowLogEvent;

        /// <summary>
        /// Re-entrancy guard: true only while CalculateDSpacing is writing DSpacingString.
        /// </summary>
        private bool Updating = false;

        public VMDSpacingCalculator(CMStructure structure)
            : base("d-Spacing Calculator")
        {

            // In the XAML designer, EventAggregator and WindowLogEvent are left unset.
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                EventAggregator = Prism.Ioc.ContainerLocator.Container.Resolve<Prism.Events.IEventAggregator>();
                WindowLogEvent = EventAggregator.GetEvent<WindowLogEvent>();
            }
            // The chained assignment sets L, then K, then H; the recalculation handler is not yet
            // subscribed, so these setters trigger no computation.
            IndexH = IndexK = IndexL = 1;
            DSpacing = 0;
            // ObservesProperty makes the command re-query its CanExecute lambda whenever
            // CurrentCrystal raises a change, so the print button enables as soon as a crystal is
            // set.
            PrintToLogCommand = new DelegateCommand(OnPrintDSpacing, () => CurrentCrystal != null);
            (PrintToLogCommand as DelegateCommand).ObservesProperty(() => CurrentCrystal);
            Structure = structure;
            OnActiveSelectionEventHandler();
        }

        protected override void OnActiveSelectionEventHandler()
        {
            // Detaching first keeps the CurrentCrystal and Title changes below from each
            // triggering a calculation, and pairing -= with the += at the end leaves exactly one
            // subscription however often this runs.
            PropertyChanged -= VMAngleCalculator_PropertyChanged;
            // For a structure that is not a CMCrystal, the "as" cast yields null, which selects
            // the generic title and the "---" result.
            CurrentCrystal = Structure as CMCrystal;
            if (CurrentCrystal != null)
            {
                Title = string.Format("d-Spacing for {0}", Structure.Name);
            }
            else
            {
                Title = "d-Spacing Calculator";
            }
            CalculateDSpacing();
            PropertyChanged += VMAngleCalculator_PropertyChanged;
        }

        void VMAngleCalculator_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Ignores the DSpacingString change raised from inside CalculateDSpacing itself.
            if (Updating)
                return;
            CalculateDSpacing();
        }

        /// <summary>
        /// Computes the spacing of the (h k l) planes of the current crystal; without a crystal, or
        /// for (0 0 0), the display shows "---".
        /// </summary>
        private void CalculateDSpacing()
        {
            Updating = true;
            // All three indices zero selects "---" even with a crystal. Example: a result of 2.0
            // is shown as "2.00000 Å", using invariant culture so the decimal point does not
            // depend on locale.
            if (CurrentCrystal != null && (IndexH != 0 || IndexK != 0 || IndexL != 0))
            {
                DSpacing = CurrentCrystal.DSpacing(IndexH, IndexK, IndexL);
                DSpacingString = string.Format(CultureInfo.InvariantCulture, "{0:F5} Å", DSpacing);
            }
            else
            {
                DSpacingString = "---";
            }
            Updating = false;
        }

        private void OnPrintDSpacing()
        {
            if (CurrentCrystal == null)
                return;

            // Example: indices 1, 1, 0 with DSpacing 2.5 give a new line "d (1 1 0) = 2.50000 Å";
            // G6 prints integral indices without decimals.
            string message = string.Format(CultureInfo.InvariantCulture, "\nd ({0:G6} {1:G6} {2:G6}) = {3:F5} Å", IndexH, IndexK, IndexL, DSpacing);
            WindowLogEvent.Publish(message);
        }
    }
}
