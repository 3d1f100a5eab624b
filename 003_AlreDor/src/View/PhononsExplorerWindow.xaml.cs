/*
 * Builds the window and disposes its VMPhononsExplorer data context when the window starts
 * closing.
 */
using System;
using System.Windows;
using AlreDor.ViewModel;

namespace AlreDor.View
	{
	/// <summary>
	/// Interaction logic for PhononsExplorerWindow.xaml
	/// </summary>
	public partial class PhononsExplorerWindow : Window
		{
		public PhononsExplorerWindow()
			{
			// Any exception raised here is swallowed.
			try
				{
				InitializeComponent();
				this.Closing += (s, e) =>
				{
					(this.DataContext as VMPhononsExplorer).Dispose();
				};
				}

			catch (Exception)
				{

				}
			}
		}
	}
