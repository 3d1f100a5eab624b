/*
 * Edits an x, y and z coordinate triple against a VMEditCoordinates view model. IsMoveControl can
 * switch the fields to offset editing. The number format's unit suffix is recomputed whenever the
 * data context or the screenCoordinates check box changes. A Loaded trigger built in code runs a
 * FocusAction on the grid.
 */
using System.Windows;
using System.Windows.Controls;
using VelriRia.Behaviors;
using AlreDor.ViewModel;
using Xceed.Wpf.Toolkit;
using Microsoft.Xaml.Behaviors;


namespace AlreDor.View
{
    /// <summary>
    /// Interaction logic for CMEditCoordinatesControl.xaml
    /// </summary>
    public partial class CMEditCoordinatesControl : UserControl
    {
        /// <summary>
        /// Null when the DataContext is missing or of another type, which makes
        /// CheckScreenCoordinates do nothing.
        /// </summary>
        public VMEditCoordinates ViewModel => DataContext as VMEditCoordinates;

        /// <summary>
        /// Write-only. True relabels the fields as Δ values, shows the offset button, and rebinds
        /// the three DecimalUpDown values to DeltaX, DeltaY and DeltaZ on the data context. False
        /// only collapses the button and leaves the labels and bindings unchanged.
        /// </summary>
        public bool IsMoveControl
        {
            set
            {
                if (value)
                {
                    xLabel.Content = "Δx:";
                    yLabel.Content = "Δy:";
                    zLabel.Content = "Δz:";

                    offsetButton.Visibility = Visibility.Visible;

                    xValue.SetBinding(DecimalUpDown.ValueProperty, "DeltaX");
                    yValue.SetBinding(DecimalUpDown.ValueProperty, "DeltaY");
                    zValue.SetBinding(DecimalUpDown.ValueProperty, "DeltaZ");
                }
                else
                {
                    offsetButton.Visibility = Visibility.Collapsed;
                }
            }
        }

        public CMEditCoordinatesControl()
        {
            InitializeComponent();

            // The format depends on ViewModel.IsMolecule, so it must be recomputed once a view
            // model arrives.
            DataContextChanged += (s, e) => CheckScreenCoordinates();
            AddEventTrigger();
        }

        void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            CheckScreenCoordinates();
        }

        void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckScreenCoordinates();
        }

        private void CheckScreenCoordinates()
        {
            if (ViewModel != null)
            {
                // IsChecked is a nullable bool, so an indeterminate (null) box counts as
                // unchecked. Either a checked box or a molecule adds the unit.
                if (screenCoordinates.IsChecked == true || ViewModel.IsMolecule)
                {
                    // "0.0#####" keeps at least one decimal and at most six. For example, 2 shows
                    // as "2.0 Å" and 1.23456789 shows as "1.234568 Å".
                    xValue.FormatString = "{0:0.0#####} Å";
                    yValue.FormatString = "{0:0.0#####} Å";
                    zValue.FormatString = "{0:0.0#####} Å";
                }
                else
                {
                    xValue.FormatString = "{0:0.0#####}";
                    yValue.FormatString = "{0:0.0#####}";
                    zValue.FormatString = "{0:0.0#####}";
                }
            }
        }

        private void AddEventTrigger()
        {
            // Builds a trigger on the grid's Loaded event that runs FocusAction with TargetName
            // "xValue" and Delayed set to true. It is added to the grid's Interaction triggers
            // collection.
            FocusAction focusAction = new FocusAction() { TargetName = "xValue", Delayed = true };
            var eventTrigger = new Microsoft.Xaml.Behaviors.EventTrigger() { EventName = "Loaded" };
            eventTrigger.Actions.Add(focusAction);
            Microsoft.Xaml.Behaviors.TriggerCollection triggerCollection = Interaction.GetTriggers(grid);
            triggerCollection.Add(eventTrigger);
        }
    }
}
