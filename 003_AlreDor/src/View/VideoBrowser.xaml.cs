/*
 * Hosts a web browser. The constructor first stores a per-user browser emulation value for this
 * executable, chosen from the browser control's major version. Closing the window navigates the
 * browser to about:blank.
 */
using Microsoft.Win32;
using System;
using System.Windows;

namespace AlreDor.View
	{
	/// <summary>
	/// Interaction logic for VideoBrowser.xaml
	/// </summary>
	public partial class VideoBrowser : Window
		{
		public VideoBrowser()
			{
			// Called directly with a null event argument, before InitializeComponent creates the
			// browser control.
			VideoBrowser_Loaded(this, null);

			InitializeComponent();

			Closed += VideoBrowser_Closed;
			}

		private void VideoBrowser_Closed(object sender, EventArgs e)
			{
			webBrowser.Navigate(new Uri("about:blank"));
			}


		private void VideoBrowser_Loaded(object sender, RoutedEventArgs e)
			{
			int ver = 0;
			int BrowserVer;

			using (RegistryKey versionKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Internet Explorer\", RegistryKeyPermissionCheck.ReadSubTree))
				{
				string regVersion = versionKey.GetValue("Version").ToString();
				Version version = new Version(regVersion);
				ver = version.Major;
				}

			using (System.Windows.Forms.WebBrowser wb = new System.Windows.Forms.WebBrowser())
				{
				// Overwrites the version read from the registry, so only the WinForms WebBrowser's
				// major version decides the value.
				ver = wb.Version.Major;
				}

			// Example: major version 12 gives 11001, 10 gives 10001, and 7 gives 7000.
			if (ver >= 11)
				BrowserVer = 11001;
			else
				if (ver == 10)
					BrowserVer = 10001;
				else
					if (ver == 9)
						BrowserVer = 9999;
					else
						if (ver == 8)
							BrowserVer = 8888;
						else
							BrowserVer = 7000;

			using (RegistryKey Key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION", RegistryKeyPermissionCheck.ReadWriteSubTree))
				{
				if (Key.GetValue(System.Diagnostics.Process.GetCurrentProcess().ProcessName+ ".exe") == null || ((int?)Key.GetValue(System.Diagnostics.Process.GetCurrentProcess().ProcessName+ ".exe") != BrowserVer))
					{
					// Written as a DWORD only when the value is missing or differs, keyed by the
					// process name plus ".exe".
					Key.SetValue(System.Diagnostics.Process.GetCurrentProcess().ProcessName+ ".exe", BrowserVer, RegistryValueKind.DWord);
					}
				}
			}    }
	}
