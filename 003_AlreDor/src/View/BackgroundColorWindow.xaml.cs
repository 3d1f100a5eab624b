/*
 * Code-behind for a window whose constructor loads its XAML layout inside a try block; any
 * exception raised while loading is caught and ignored, so construction still returns.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MelteVan;

namespace AlreDor.View
{
    /// <summary>
    /// Interaction logic for BackgroundColorWindow.xaml
    /// </summary>
    public partial class BackgroundColorWindow : Window
    {
        public BackgroundColorWindow()
        {
            try
            {
                InitializeComponent();
            }
            catch( Exception )
            {
            }
        }
    }
}
