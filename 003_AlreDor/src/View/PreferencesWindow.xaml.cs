using System.ComponentModel;
using System.Windows;
using AlreDor.ViewModel;

namespace AlreDor.View
{
    /// <summary>
    /// Window that shows the VMPreferences its XAML creates; closing it saves what changed.
    /// </summary>
    public partial class PreferencesWindow : Window
    {
        public PreferencesWindow()
        {
            InitializeComponent();
        }

        public void ShowElements()
        {
            tabs.SelectedItem = elementsTab;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            (DataContext as VMPreferences)?.ClosingCommand.Execute(null);
        }
    }
}
