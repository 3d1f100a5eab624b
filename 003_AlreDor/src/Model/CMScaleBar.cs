using CMUtils;
using VelriRia;

namespace AlreDor.Model
{
    /// <summary>
    /// The scale bar drawn over a viewer window: its look and where it docks. The window state
    /// keeps one, the document saves it and VMScaleBar edits it.
    /// </summary>
    public class CMScaleBar
    {
        public bool IsSelected { get; set; }
        public CMColor Color { get; set; }
        public CMFont Font { get; set; }
        public CMDockChoice DockChoice { get; set; }
        public double GuideLength { get; set; }
        public double InsetAmount { get; set; }
        public double Thickness { get; set; }
        public bool UseShadow { get; set; }
        public bool UseOutline { get; set; }

        public CMScaleBar()
        {
            LoadScalebarFactory(this);
        }

        /// <summary>
        /// Puts the factory values (the same as the preferences' defaults) into the given scale bar.
        /// </summary>
        public void LoadScalebarFactory(CMScaleBar scaleBar)
        {
            scaleBar.IsSelected = false;
            scaleBar.DockChoice = CMDockChoice.kLegendDockChoiceBottomRight;
            scaleBar.Thickness = 10;
            scaleBar.InsetAmount = 20;
            scaleBar.GuideLength = 150;
            scaleBar.Font = new CMFont("Verdana") { Size = 15 };
            scaleBar.Color = new CMColor(1.0, 1.0, 1.0, 0.95);
            scaleBar.UseOutline = true;
            scaleBar.UseShadow = true;
        }
    }
}
