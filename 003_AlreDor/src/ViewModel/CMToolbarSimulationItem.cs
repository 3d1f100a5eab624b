/*
 * Builds the Simulation toolbar group and its three sub-items, Add H, Relax and Vibrate, each
 * wired to a command the caller passes in.
 */
using MelteVan;
using System;

namespace AlreDor.ViewModel
{
	public class CMToolbarSimulationItem : CMToolbarItem
	{
		#region properties

		/// <summary>
		/// Sub-item setters are private: each is set in the constructor and raises a change
		/// notification only when the value actually changes.
		/// </summary>
		private CMToolbarItem _addHydrogen;
		public CMToolbarItem AddHydrogen
		{
			get
			{
				return _addHydrogen;
			}

			private set
			{
				if (Object.Equals(_addHydrogen, value))
					return;
				_addHydrogen = value;
				OnPropertyChanged("AddHydrogen");
			}
		}

		private CMToolbarItem _relax;
		public CMToolbarItem Relax
		{
			get
			{
				return _relax;
			}

			private set
			{
				if (Object.Equals(_relax, value))
					return;
				_relax = value;
				OnPropertyChanged("Relax");
			}
		}

		private CMToolbarItem _vibrations;
		public CMToolbarItem Vibrations
		{
			get
			{
				return _vibrations;
			}

			private set
			{
				if (Object.Equals(_vibrations, value))
					return;
				_vibrations = value;
				OnPropertyChanged("Vibrations");
			}
		}

		#endregion
		public CMToolbarSimulationItem(
			System.Windows.Input.ICommand addHydrogenCommand,
			System.Windows.Input.ICommand relaxCommand,
			System.Windows.Input.ICommand vibrationCommand)
		{

			Text = "Simulation";
			// The group itself shows the Relax image.
			ImagePath = "Relax";
			AddHydrogen = new CMToolbarItem()
				{
					Text = "Add H",
					ImagePath = "AddHydrogens",
				ExecuteCommand = addHydrogenCommand,
			};
			// Relax is a two-state item: when checked it shows the Stop image with the same Relax
			// text.
			Relax = new CMToolbarTwoStatesItem()
			{
				Text = "Relax",
				CheckedText = "Relax",
				CheckedImagePath = "Stop",
				ExecuteCommand = relaxCommand,
				Tooltip = "Relaxes the current structure"
			};

			Vibrations = new CMToolbarItem()
			{
				Text = "Vibrate",
				ImagePath = "Spectrum",
				ExecuteCommand = vibrationCommand,
				Tooltip = "Simulate vibrational modes and IR spectrum."
			};
		}
	}
}
