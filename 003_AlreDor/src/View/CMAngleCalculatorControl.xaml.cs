/*
 * Code-behind for a user control whose constructor only builds its XAML-defined content; the class
 * keeps no state and defines no event handlers.
 */
using System.Windows;
using System.Windows.Controls;
using MelteVan;
using AlreDor.ViewModel;
using Xceed.Wpf.Toolkit;

namespace AlreDor.View
{
    /// <summary>
    /// Interaction logic for CMAngleCalculatorControl.xaml
    /// </summary>
    public partial class CMAngleCalculatorControl : UserControl
    {
        public CMAngleCalculatorControl()
        {
            InitializeComponent();
        }
    }
}
