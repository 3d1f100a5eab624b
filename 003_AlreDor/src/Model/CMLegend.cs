using VelriRia;

namespace AlreDor.Model
{
    /// <summary>
    /// The legend of a viewer window: its font, frame, background and where it docks. The window
    /// state keeps one, the document saves it and VMLegend draws it.
    /// </summary>
    public class CMLegend
    {
        public bool IsSelected { get; set; }
        public CMFont Font { get; set; }
        public CMDockChoice LegendDockChoice { get; set; }
        public bool ShowLegendFrame { get; set; }
        public bool ShowLegendBackground { get; set; }

        /// <summary>
        /// Starts with the factory values, the same as the preferences' defaults.
        /// </summary>
        public CMLegend()
        {
            IsSelected = false;
            Font = new CMFont("Verdana") { Size = 10 };
            LegendDockChoice = CMDockChoice.kLegendDockChoiceTopRight;
            ShowLegendFrame = false;
            ShowLegendBackground = false;
        }
    }
}
