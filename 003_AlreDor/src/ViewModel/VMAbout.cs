/*
 * View model for an About screen that shows the edition title, a fixed demonstration user name and
 * address, and commands for the licence, the website, the log file and graphics information. The
 * constructor does all the setup. It resolves the navigation service from the Prism container and
 * builds the licence and website commands. It takes the log-file and graphics commands from
 * AppData and picks Title from the AppData edition flags. Serial number changes go through a
 * setter that rebuilds the formatted serial text.
 */
using System;
using System.ComponentModel;
using System.Windows.Media.Media3D;

using AlreDor.Model;
using AlreDor.Utils;
using AlreDor.Services;

using CMUtils;

using Microsoft.Win32;

using Prism.Commands;
using Prism.Events;

using DryIoc;

using Prism.Ioc;
using System.Windows.Input;

namespace AlreDor.ViewModel {
    public class VMAbout: INotifyPropertyChanged {


        /// <summary>
        /// Resolved once in the constructor; the licence command calls through this field, so it is
        /// set before any command can run.
        /// </summary>
        INavigationService NavigationService;

        /// <summary>
        /// Has no backing field, so each read returns the current AppData.Version.
        /// </summary>
        public string Version { 
            get { return AppData.Version; }
        }

        public String UserName { get; set; }

        public String UserAddress { get; set;}

        private String serialNumber;
        public String SerialNumber {
            get => serialNumber;
            // An ordinal match returns early and skips the rebuild. Setting "ABC" gives
            // FormatSerialNumber "Serial number: ABC". Assigning null while the field is still
            // null returns early, so FormatSerialNumber stays null.
            set {
                if (string.Equals(serialNumber, value, StringComparison.Ordinal)) return;
                serialNumber = value;
                OnSerialNumberChanged();
            }
        }

        private String formatSerialNumber;
        /// <summary>
        /// Written only by OnSerialNumberChanged, so it changes only when SerialNumber actually
        /// changes.
        /// </summary>
        public String FormatSerialNumber {
            get => formatSerialNumber;
            private set {
                if (string.Equals(formatSerialNumber, value, StringComparison.Ordinal))
                    return;
                formatSerialNumber = value;
            }
        }




        public String LicenceType { get; set; }

        public String LicenceDescription { get; set; }

        private ICommand licenceCommand;
        public ICommand LicenceCommand {
            get => licenceCommand;
            private set {
                if (Equals(licenceCommand, value)) return;
                licenceCommand = value;
            }
        }

        private ICommand websiteCommand;
        public ICommand WebsiteCommand {
            get => websiteCommand;
            private set {
                if (Equals(websiteCommand, value)) return;
                websiteCommand = value;
            }
        }

        public String Title { get; set; }

        private ICommand logFileCommand;
        public ICommand LogFileCommand {
            get => logFileCommand;
            private set {
                if (Equals(logFileCommand, value)) return;
                logFileCommand = value;
            }
        }

        private ICommand graphicsInformationCommand;
        public ICommand GraphicsInformationCommand {
            get => graphicsInformationCommand;
            private set {
                if (Equals(graphicsInformationCommand, value)) return;
                graphicsInformationCommand = value;
            }
        }


        /// <summary>
        /// Needs ContainerLocator.Container to be set up and to hold an INavigationService before
        /// this view model is created.
        /// </summary>
        public VMAbout() {

            NavigationService = ContainerLocator.Container.Resolve<INavigationService>();

            // These two texts are set for every edition, not only the demo.
            UserName = "Demonstration Version";
            UserAddress ="Please purchase the full-feature version";

            LicenceCommand = new DelegateCommand(() => NavigationService.ShowLicenceAgreement());

            // Any exception from opening the web page is logged with invariant-culture formatting
            // and not rethrown, so a failure stays inside the command.
            WebsiteCommand = new DelegateCommand(() => {
                try {
                    CMHelpUtils.OpenWebMain();
                } catch (Exception e) {
                    Logger.Instance.ErrorFormat(System.Globalization.CultureInfo.InvariantCulture, "WebMain exception: {0}", e);
                }
            });

            // These reuse the AppData command instances rather than creating new ones, so this
            // view shares their behaviour and state.
            LogFileCommand = AppData.LogFileCommand;
            GraphicsInformationCommand = AppData.GraphicsCardCommand;
            // The demo takes precedence over every edition flag. Education is checked before
            // Student, so Education wins when both are set.
            if (AppData.IsDemoVersion) {
                Title = "Demonstration Version";
            } else {
                if (AppData.IsEducationVersion) {
                    Title = "Education Edition";
                } else if (AppData.IsStudentVersion) {
                    Title = "Student Edition";
                } else {
                    Title = "Standard Edition";
                }
            }

        }

        /// <summary>
        /// Called only from the SerialNumber setter, after the new value is stored.
        /// </summary>
        private void OnSerialNumberChanged() {
            FormatSerialNumber = "Serial number: " + SerialNumber;
        }



        public event PropertyChangedEventHandler PropertyChanged;
    }
}
