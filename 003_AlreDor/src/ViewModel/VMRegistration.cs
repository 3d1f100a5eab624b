/*
 * Holds the data for a registration prompt and two commands that end it. The caller fills in
 * Version and SerialNumber. Both commands finish by setting Close to true, and a bound view can
 * use that change notification to dismiss itself. The online command first passes the running
 * assembly's name, Version and SerialNumber to CMHelpUtils.OpenRegister.
 */
using CMUtils;
using Prism.Commands;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace AlreDor.ViewModel
{
    public class VMRegistration : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        string _Version;
        public string Version
        {
            get { return _Version; }
            set
            {
                if (string.Equals(_Version, value, System.StringComparison.Ordinal)) return;
                _Version  = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Version)));
            }
        }

        int _SerialNumber;
        public int SerialNumber
        {
            get { return _SerialNumber; }
            set
            {
                if (_SerialNumber != value) {
                    _SerialNumber  = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SerialNumber)));
                }
            }
        }

        ICommand _RegisterLaterCommand;
        public ICommand RegisterLaterCommand
        {
            get { return _RegisterLaterCommand; }
            private set
            {
                if (Equals(_RegisterLaterCommand, value)) return;
                _RegisterLaterCommand = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(RegisterLaterCommand)));
            }
        }

        ICommand _RegisterOnlineCommand;
        public ICommand RegisterOnlineCommand
        {
            get { return _RegisterOnlineCommand; }
            private set
            {
                if (Equals(_RegisterOnlineCommand, value)) return;
                _RegisterOnlineCommand = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(RegisterOnlineCommand)));
            }
        }

        /// <summary>
        /// Notifies only on a real change, so once Close is true, setting it true again raises
        /// nothing.
        /// </summary>
        bool _Close;
        public bool Close
        {
            get { return _Close; }
            set
            {
                if (_Close != value) {
                    _Close  = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(Close)));
                }
            }
        }

        public VMRegistration() : base()
        {
            // The commands are built once here, and their setters are private, so bindings never
            // see them replaced.
            RegisterLaterCommand  = new DelegateCommand(() => Close = true);
            RegisterOnlineCommand = new DelegateCommand(() =>
            {
                // Version and SerialNumber are read when the command runs, not when it is built,
                // so values assigned after construction are the ones sent.
                CMHelpUtils.OpenRegister(
                    VMUtils.GetExecutingAssembly().GetName().Name,
                    Version,
                    SerialNumber);
                Close = true;
            });
        }

        /// <summary>
        /// With no subscribers the event is null and the call does nothing.
        /// </summary>
        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }
    }
}
