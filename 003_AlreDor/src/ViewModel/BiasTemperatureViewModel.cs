/*
 * Lists the temperature and pressure unit choices, with each member's unit symbol held in a
 * Description attribute for display. Numbering starts at 1, so the default zero value of either
 * enum matches no named member.
 */
# pragma warning disable CS8602, CS8604, CS8509

namespace AlreDor.ViewModel
{
    public enum CMTemperatureUnits
    {
        [System.ComponentModel.Description("ºC")]
        kTemperatureUnitsCelsius = 1,
        [System.ComponentModel.Description("ºF")]
        kTemperatureUnitsFahrenheit = 2,
        [System.ComponentModel.Description("K")]
        kTemperatureUnitsKelvin = 3,
        [System.ComponentModel.Description("eV")]
        kTemperatureUnitsEV = 4,
    }
    public enum CMPressureUnits
    {
        [System.ComponentModel.Description("bars")]
        kPressureUnitsBars = 1,
        [System.ComponentModel.Description("MPa")]
        kPressureUnitsMegaPascals = 2,
    }
}
