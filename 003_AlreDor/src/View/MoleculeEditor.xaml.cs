/*
 * A user control that only loads its XAML through InitializeComponent.
 */
using System.Windows.Controls;
using MelteVan;
using AlreDor.ViewModel;

namespace AlreDor.View
{
    /// <summary>
    /// Interaction logic for MoleculeEditor.xaml
    /// </summary>
    public partial class MoleculeEditor : UserControl
    {
        public MoleculeEditor()
        {
            InitializeComponent();
        }
    }
}
