/*
 * Enumerates plot, marker and line styles; plot types carry Description attributes holding display
 * text and start at 1.
 */
using System.ComponentModel;

namespace MelteVan
{
    public enum CMPlotType
    {
        [Description("Stacked Column")]
        kPlotTypeStackedHistogram=1,
        [Description("Column")]
        kPlotTypeHistogram=2,
        [Description("Stacked Area")]
        kPlotTypeStackedArea=3,
        [Description("Area")]
        kPlotTypeArea=4
    }

    /// <summary>
    /// Members are numbered implicitly from 0, so the default value is the None style; the same
    /// holds for CMLineStyle.
    /// </summary>
    public enum CMMarkerStyle
    {
        kMarkerStyleNone,
        kMarkerStylePlus,
        kMarkerStyleX,
        kMarkerStyleDeltaOutline,
        kMarkerStyleNablaOutline,
        kMarkerStyleDiamondOutline,
        kMarkerStyleSquareOutline,
        kMarkerStyleCircleOutline,
        kMarkerStyleDeltaSolid,
        kMarkerStyleNablaSolid,
        kMarkerStyleDiamondSolid,
        kMarkerStyleSquareSolid,
        kMarkerStyleCircleSolid
    };

    public enum CMLineStyle
    {
        kLineStyleNone,
        kLineStyleSolid,
        kLineStyleDashed,
        kLineStyleDotted,
        kLineStyleDotDash
    };
}
