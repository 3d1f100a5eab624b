/*
 * Backs a personalization view where a user enters a name, an address and a licence key typed into
 * five KeyTextCollection sets of four boxes. Each edit of the name, the address or a key box ends
 * in VerifyFields, which makes the OK command re-check whether it may run: it needs a non-empty
 * name and all twenty boxes filled. Running OK joins the boxes into one licence string and
 * authenticates it. If that succeeds and the agreement is accepted, it saves the licence to the
 * preferences, opens registration and restarts the program. The delete command wipes the saved
 * licence data after confirmation.
 */
using CMUtils;
using Prism.Commands;
using Prism.Ioc;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using AlreDor.Services;
using Prism.Regions;

namespace AlreDor.ViewModel {

    public class VMPersonalize : INotifyPropertyChanged {

        private string _userName;
        private string _userAddress;
        private ICommand _deleteLicenceCommand;
        private ICommand _okCommand;
        /// <summary>
        /// Passed to Authenticate; loaded from the preferences in the constructor.
        /// </summary>
        private IEnumerable<int> _blacklist;

        private INavigationService NavigationService;
        private Services.IDisplayMessage DisplayMessage;
        /// <summary>
        /// Loaded once in the constructor, read for the stored name, address and blacklist, and
        /// written by both commands.
        /// </summary>
        Preferences<AlreDor.Model.CMPreferences> Preferences;

        /// <summary>
        /// Sent to Authenticate as the version the licence is checked against.
        /// </summary>
        public int MajorVersion => AppData.MajorVersion;
        public string Version => AppData.Version;

        public string UserName {
			get { return _userName; }
			set {
				if (string.Equals(_userName, value, StringComparison.Ordinal))
					return;
				_userName = value;
				OnUserNameChanged();
				RaisePropertyChanged(nameof(UserName));
			}
		}

		public string UserAddress {
			get { return _userAddress; }
			set {
				if (string.Equals(_userAddress, value, StringComparison.Ordinal))
					return;
				_userAddress = value;
				OnUserAddressChanged();
				RaisePropertyChanged(nameof(UserAddress));
			}
		}

		/// <summary>
		/// Each set holds four boxes; LicenceStringFromKeys reads the sets in order 1 to 5, so this
		/// order is the order of the key.
		/// </summary>
		public KeyTextCollection LicenseKeys1 { get; set; }
		public KeyTextCollection LicenseKeys2 { get; set; }
		public KeyTextCollection LicenseKeys3 { get; set; }
		public KeyTextCollection LicenseKeys4 { get; set; }
		public KeyTextCollection LicenseKeys5 { get; set; }

		public ICommand DeleteLicenceCommand {
			get { return _deleteLicenceCommand; }
			private set {
				if (object.Equals(_deleteLicenceCommand, value))
					return;
				_deleteLicenceCommand = value;
				RaisePropertyChanged(nameof(DeleteLicenceCommand));
			}
		}

		public ICommand OkCommand {
			get { return _okCommand; }
			private set {
				if (object.Equals(_okCommand, value))
					return;
				_okCommand = value;
				RaisePropertyChanged(nameof(OkCommand));
			}
		}

		public IEnumerable<int> BlackList {
			get { return _blacklist; }
			set {
				// Compares through the getter, so assigning the same instance raises nothing.
				if (object.Equals(BlackList, value))
					return;
				_blacklist = value;
				RaisePropertyChanged(nameof(BlackList));
			}
		}

        public VMPersonalize()
        {
            NavigationService = ContainerLocator.Container.Resolve<INavigationService>();
            DisplayMessage = ContainerLocator.Container.Resolve<IDisplayMessage>();
            Preferences = Preferences<AlreDor.Model.CMPreferences>.Load(false);
            // Both commands must exist before ClearFields runs, because setting UserName calls
            // VerifyFields, which casts OkCommand to DelegateCommand.
            DeleteLicenceCommand = new DelegateCommand(OnDeleteLicenceCommand);
			// OK can run only with a name and a full key; the address is not required.
			OkCommand = new DelegateCommand(OnOkCommand, () => {
				return !string.IsNullOrEmpty(UserName) && !string.IsNullOrEmpty(LicenceStringFromKeys());
			});

			LicenseKeys1 = new KeyTextCollection();
			LicenseKeys2 = new KeyTextCollection();
			LicenseKeys3 = new KeyTextCollection();
			LicenseKeys4 = new KeyTextCollection();
			LicenseKeys5 = new KeyTextCollection();
			// Runs before the key sets are subscribed; Reset assigns empty text to boxes that are
			// already empty, so they raise nothing anyway.
			ClearFields();

			LicenseKeys1.PropertyChanged += (s, e) => VerifyFields();
			LicenseKeys2.PropertyChanged += (s, e) => VerifyFields();
			LicenseKeys3.PropertyChanged += (s, e) => VerifyFields();
			LicenseKeys4.PropertyChanged += (s, e) => VerifyFields();
			LicenseKeys5.PropertyChanged += (s, e) => VerifyFields();

            // Setting these after the subscriptions fills the view with stored data and
            // re-evaluates OkCommand.
            UserName = Preferences.LicenceName;
            UserAddress = Preferences.LicenceAddress;
			BlackList = Preferences.BlackList;

		}
		private void ClearFields()
		{
			UserName = "";
			UserAddress = "";
			LicenseKeys1.Reset();
			LicenseKeys2.Reset();
			LicenseKeys3.Reset();
			LicenseKeys4.Reset();
			LicenseKeys5.Reset();
		}

		private void OnUserNameChanged() {
			VerifyFields();
		}

		private void OnUserAddressChanged() {
			VerifyFields();
		}

		// Add license via the keys entered, then try to authenticate
		private void OnOkCommand() {
			var licenceString = LicenceStringFromKeys();
			var license = new CMUtils.CMLicense(licenceString);

			// The result says whether the licence is valid or blacklisted and carries the error
			// texts shown below when it fails.
			var authRslt = license.Authenticate(ProductCode.ZalsaTor, PlatformType.MacWindows, MajorVersion, BlackList);
            if (authRslt.Valid)
            {
                var navResult = NavigationService.ShowLicenceAgreement();
                // Only an explicit true continues; any other answer clears the fields and leaves
                // the licence unsaved.
                if (navResult == true)
                {
                    // Saving comes before ClearFields, which empties UserName and UserAddress.
                    Preferences.SaveLicenceData(UserName, UserAddress, license, Version, license.IsLicenceBundle);
                    ClearFields();
                    NavigationParameters parametersRegistration = new NavigationParameters();
                    parametersRegistration.Add("SerialNumber", license.SerialNumber);
                    parametersRegistration.Add("Version", Version);
                    NavigationService.ShowRegistration(parametersRegistration);
                    DisplayMessage.ShowAlert("Thank you for using licensed software!", "This program needs to be restarted to run in full-feature mode.");
                    // Other processes of this program are killed and the current one
                    // is kept. A new instance is then started from the resource assembly and this
                    // one shuts down, as the alert above says a restart is needed.
                    var currentProcess = Process.GetCurrentProcess();
                    // Matching uses Contains, so any process whose name includes this one's name
                    // is also matched.
                    var processList = from p in Process.GetProcesses()
                                      where p.ProcessName.Contains(currentProcess.ProcessName)
                                      select p;
                    if (processList != null)
                    {
                        foreach (Process process in processList)
                        {
                            if (process.Id != currentProcess.Id)
                            {
                                process.Kill();
                            }
                        }
                    }
                    Process.Start(Application.ResourceAssembly.Location);
                    Application.Current.Shutdown();
                }
                else
                {
                    ClearFields();
                }
            }
            else
            {
                // A blacklisted serial is reported through AppData before the error alert is
                // shown.
                if (authRslt.IsBlacklisted)
                {
                    AppData.NotifyInvalidLicence(license.SerialNumber);
                }
                DisplayMessage.ShowAlert(authRslt.Error, authRslt.DetailError);

            }
        }

		private void OnDeleteLicenceCommand()
		{
            if (DisplayMessage.Show(
                "Delete licence",
                "Your licensing data will be deleted." + Environment.NewLine + Environment.NewLine + "Are you sure?"))
            {
                // Nulls clear the stored name, address, licence and bundle flag, while the version
                // is still passed.
                Preferences.SaveLicenceData(null, null, null, Version, null);
                ClearFields();
            }
		}
		/// <summary>
		/// Called after every edit so bound controls enable or disable OK; each re-query runs
		/// LicenceStringFromKeys again through the canExecute lambda.
		/// </summary>
		private void VerifyFields()
		{
			(OkCommand as DelegateCommand).RaiseCanExecuteChanged();
		}

		private void ShowThanks()
		{
			DisplayMessage.ShowAlert("Thank you for using licensed software!", "This program is now running in full-feature mode.");
		}
		/// <summary>
		/// Concatenates the twenty box texts set by set. For example, boxes A, B, C, D in set one
		/// followed by the other full sets give a key starting "ABCD". If any box is empty or does
		/// not start with an upper-case letter, the whole result is empty, which keeps OkCommand
		/// disabled.
		/// </summary>
		private string LicenceStringFromKeys()
		{
			string key = string.Empty;
			var keys = new KeyTextCollection[] { LicenseKeys1, LicenseKeys2, LicenseKeys3, LicenseKeys4, LicenseKeys5 };
			foreach (var kc in keys)
				foreach (var k in kc)
					if (!string.IsNullOrEmpty(k.Text) && char.IsUpper(k.Text, 0))
						key += k.Text;
					else
						return string.Empty;
			return key;
		}

		#region NotifyPropertyChanged boilerplate
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Raised when a property on this object has a new value.
		/// </summary>
		protected void RaisePropertyChanged(PropertyChangedEventArgs eventArgs)
		{
			var handler = PropertyChanged;
			if (handler != null)
				handler(this, eventArgs);
		}

		protected void RaisePropertyChanged(string propertyName)
		{
			RaisePropertyChanged(new PropertyChangedEventArgs(propertyName));
		}

		#endregion // NotifyPropertyChanged boilerplate
	}
}
