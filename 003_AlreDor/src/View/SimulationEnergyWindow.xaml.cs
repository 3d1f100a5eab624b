using System.Windows;

namespace AlreDor.View
{
    /// <summary>
    /// Window that shows VMSimulationEnergy, set as its DataContext by the navigation service.
    /// </summary>
    public partial class SimulationEnergyWindow : Window
    {
        public SimulationEnergyWindow()
        {
            InitializeComponent();
        }
    }
}
