/*
 * Holds a temperature with its unit and converts it to Kelvin, Celsius and electron-volts for
 * display. The Kelvin getter is the central conversion. The eV figure is derived from it unless
 * the value is already in eV. ConversionString shows two other forms alongside the entered one,
 * and unknown units fall through to 0.
 */
using System.Windows.Markup;
using CMUtils;

namespace AlreDor.ViewModel
{
	//-------------------------------------------------------

	public class VMTemperature : VMMenuBase
	{
		public double Temperature { get; set; }
		public CMTemperatureUnits TemperatureUnits { get; set; }
		/// <summary>
		/// Offset between the Celsius and Kelvin scales, used in both directions.
		/// </summary>
		protected const double kZeroCelsiusInKelvin = 273.15;

		[DependsOn("TemperatureUnits")]
		public string ConversionString
		{
			get
			{
				// In Kelvin the text gives Celsius and eV; in every other unit it gives Kelvin and
				// eV, so a Celsius entry is shown as Kelvin rather than repeated.
				if (TemperatureUnits == CMTemperatureUnits.kTemperatureUnitsKelvin)
					return string.Format("Equivalent to {0:F1}°C ({1:F3} eV)", TemperatureCelsius(), TemperatureEV());

				return string.Format("Equivalent to {0:F1} K ({1:F3} eV)", TemperatureKelvin, TemperatureEV());
			}
		}

		//-------------------------------------------------------

		public VMTemperature() : base("Temperature")
		{
			Temperature = 1000;
            TemperatureUnits = CMTemperatureUnits.kTemperatureUnitsKelvin;
		}

        //-------------------------------------------------------

        void OnTemperatureUnitsChanged()
        {
        }

        //-------------------------------------------------------

        /// <summary>
        /// Return the temperature in Kelvin
        /// </summary>
        /// <value>The temperature kelvin.</value>
        public double TemperatureKelvin
		{
			get
			{
				switch (TemperatureUnits)
				{
					case CMTemperatureUnits.kTemperatureUnitsCelsius:
						return Temperature + kZeroCelsiusInKelvin;
					case CMTemperatureUnits.kTemperatureUnitsFahrenheit:
						// e.g. 212 °F: (212 - 32) * 5 / 9 = 100, plus 273.15 gives 373.15 K.
						return ((Temperature - 32) * 5) / 9 + kZeroCelsiusInKelvin;
					case CMTemperatureUnits.kTemperatureUnitsKelvin:
						return Temperature;
                    case CMTemperatureUnits.kTemperatureUnitsEV:
                        // Dividing by the Kelvin-to-eV factor undoes the multiplication in
                        // TemperatureEV.
                        return Temperature / CMMath.kTemperatureKelvinToEV;
				}
				// Reached only for a unit outside the four cases above, which then reads as 0 K.
				return 0.0;
			}
		}

		//-------------------------------------------------------

		/// <summary>
		/// Return the temperature in Celsius
		/// </summary>
		double TemperatureCelsius()
		{
			switch (TemperatureUnits)
			{
				case CMTemperatureUnits.kTemperatureUnitsCelsius:
					return Temperature;
				case CMTemperatureUnits.kTemperatureUnitsFahrenheit:
					// Same formula as the Kelvin getter, without the 273.15 offset.
					return ((Temperature - 32) * 5) / 9;
				case CMTemperatureUnits.kTemperatureUnitsKelvin:
					return Temperature - kZeroCelsiusInKelvin;
                case CMTemperatureUnits.kTemperatureUnitsEV:
                    // Converts eV to Kelvin first, then removes the Celsius offset.
                    return Temperature / CMMath.kTemperatureKelvinToEV - kZeroCelsiusInKelvin;
            }
			return 0.0;
		}

		//-------------------------------------------------------

		/// <summary>
		/// Return the temperature in EV
		/// </summary>
		double TemperatureEV()
		{
            // An eV value is returned as is, avoiding a round trip through Kelvin.
            if (TemperatureUnits == CMTemperatureUnits.kTemperatureUnitsEV)
                return Temperature;

            return TemperatureKelvin * CMMath.kTemperatureKelvinToEV;
        }
	}
}
