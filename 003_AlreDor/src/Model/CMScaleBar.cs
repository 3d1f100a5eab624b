using System;
using CMUtils;
using VelriRia;

namespace AlreDor.Model
{
    /// <summary>
    /// The scale bar's settings as a document stores them (SCBR block) and VMScaleBar shows them.
    /// A new scale bar starts with the factory values, the same as CMPreferences' built-in ones.
    /// </summary>
    [Serializable]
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
        /// Resets scaleBar to the factory values; the selection is left as it is.
        /// </summary>
        public void LoadScalebarFactory(CMScaleBar scaleBar)
        {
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
