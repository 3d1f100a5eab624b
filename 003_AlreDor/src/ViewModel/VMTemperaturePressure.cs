/*
 * Extends the temperature model with an ensemble type and a pressure in bars or megapascals.
 * Pressure counts as enabled only in the constant-pressure ensemble. A switch to constant volume
 * resets the pressure to 1 bar, written in the selected unit. The conversions use 10 bar per MPa.
 */
using System.Windows.Markup;
using CMUtils;

namespace AlreDor.ViewModel
{
	public class VMTemperaturePressure : VMTemperature
	{
		public CMEnsembleType EnsembleType { get; set; }
		/// <summary>
		/// Pressure is entered on the sheet, in the constant-pressure ensemble.
		/// </summary>
		public double Pressure { get; set; }
		public CMPressureUnits PressureUnits { get; set; }

		[DependsOn("EnsembleType")]
		public bool IsPressureEnabled
		{
			get
			{
				return EnsembleType == CMEnsembleType.kEnsembleTypeConstantPressure;
			}
		}

		//-------------------------------------------------------

		public VMTemperaturePressure()
		{
			// Set Some Defaults
			EnsembleType = CMEnsembleType.kEnsembleTypeConstantVolume;
			// Repeats the 1000 K defaults already set by the base constructor.
			Temperature = 1000;
            TemperatureUnits = CMTemperatureUnits.kTemperatureUnitsKelvin;
			Pressure = 1.0;
			PressureUnits = CMPressureUnits.kPressureUnitsBars;
		}

		//-------------------------------------------------------

		void OnEnsembleTypeChanged()
		{
			// Only a switch to constant volume resets the pressure; moving to constant pressure
			// keeps the entered value.
			if (EnsembleType == CMEnsembleType.kEnsembleTypeConstantVolume)
			{
                // 0.1 MPa and 1.0 bar are the same pressure, so the reset matches the selected
                // unit.
                Pressure = PressureUnits == CMPressureUnits.kPressureUnitsMegaPascals ? 0.1 : 1.0;
			}
		}

		//-------------------------------------------------------

		/// <summary>
		/// A property, as the temperature-and-pressure sheet hands it back by name.
		/// </summary>
		public double PressureBars
		{
			get
			{
				switch (PressureUnits)
				{
					case CMPressureUnits.kPressureUnitsBars:
						return Pressure;
					case CMPressureUnits.kPressureUnitsMegaPascals:
						// e.g. 0.5 MPa gives 5 bar.
						return 10.0 * Pressure;
				}
				// Any other unit yields 0, as in PressureMegaPascals.
				return 0.0;
			}
		}

		//-------------------------------------------------------

		double PressureMegaPascals()
		{
			switch (PressureUnits)
			{
				case CMPressureUnits.kPressureUnitsBars:
					// e.g. 20 bar gives 2 MPa.
					return 0.1 * Pressure;
				case CMPressureUnits.kPressureUnitsMegaPascals:
					return Pressure;
			}
			return 0.0;
		}
	}
}
