/*
 * Code-behind for a legend control that sets IsSelected on its VMLegend view model for any
 * left-button press inside it, caught in the preview phase so child elements cannot handle it
 * first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AlreDor.ViewModel;

namespace AlreDor.View
{
    /// <summary>
    /// Interaction logic for CMLegend.xaml
    /// </summary>
    public partial class CMLegend : UserControl
    {
        private VMLegend ViewModel => DataContext as VMLegend;

        public CMLegend()
        {
            InitializeComponent();
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            Console.WriteLine("Legend selected");
            ViewModel.IsSelected = true;
        }
    }
}
