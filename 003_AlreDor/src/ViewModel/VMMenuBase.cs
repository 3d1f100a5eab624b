/*
 * Provides a base view model for menus that raises property-change notifications and exposes an OK
 * command built on Prism's DelegateCommand. The constructor wires the command to the virtual
 * OnOkCommand and CanExecuteOkCommand hooks and sets the default captions. Subclasses override
 * those hooks and call RefreshCommands when their state changes whether OK may run.
 */
using System.ComponentModel;
using System.Windows.Input;
using Prism.Commands;

namespace AlreDor.ViewModel
{
    public class VMMenuBase : INotifyPropertyChanged
    {
        public VMMenuBase(string title)
             { 
            OkCommand = new DelegateCommand(OnOkCommand, CanExecuteOkCommand);
            OkText = "OK";
            CancelText = "Cancel";
            Title = title;
            AltCommand = false;
            ShowHelp = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }

        public ICommand OkCommand { get; private set; }
        public string OkText { get; protected set; }
        public string CancelText { get; protected set; }
        public string Title { get; protected set; }
        public bool AltCommand { get; set; }
        public bool ShowHelp { get; set; }

        /// <summary>
        /// Raising CanExecuteChanged makes bound controls query CanExecuteOkCommand again, so
        /// buttons pick up a new enabled state.
        /// </summary>
        protected virtual void RefreshCommands()
        {
            (OkCommand as DelegateCommandBase).RaiseCanExecuteChanged();
        }

        protected virtual void OnOkCommand()
        { 
        }
        /// <summary>
        /// By default OK is always enabled; override to validate input first.
        /// </summary>
        protected virtual bool CanExecuteOkCommand()
        {
            return true;
        }
        private void OnAltCommandChanged()
        {
            OnAltCommand();
        }

        protected virtual void OnAltCommand()
        { 
        }
    }
}
