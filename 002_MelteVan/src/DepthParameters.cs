using System;
using System.Windows;
using Prism.Commands;
using PropertyChanged;
using System.Linq;
namespace MelteVan
{
  /// <summary>
  /// Describes a range of values overlay onto a view that allows for visualization of a region
  /// </summary>
  [AddINotifyPropertyChangedInterface]
  public class DepthParameters
  {
    #region Public Properties

    /// <summary>
    /// This is the opacity for the bottom left on the trapezoid
    /// </summary>
    public double DepthOpacityLower { get; set; }

    /// <summary>
    /// This is the opacity for the top right on the trapezoid
    /// </summary>
    public double DepthOpacityUpper { get; set; }

    /// <summary>
    /// (for left side) This is the x position from 0..1 representing the bottom of the trapezoid
    /// </summary>
    public double DepthBaseLower { get; set; }

    /// <summary>
    /// (for right side) This is the x position from 0..1 representing the bottom of the trapezoid
    /// </summary>
    public double DepthBaseUpper { get; set; }

    /// <summary>
    /// (for left side) This is the x position from 0..1 representing the top of the trapezoid
    /// </summary>
    public double DepthPlateauLower { get; set; }

    /// <summary>
    /// (for right side) This is the x position from 0..1 representing the top of the trapezoid
    /// </summary>
    public double DepthPlateauUpper { get; set; }

    /// <summary>
    /// Set to "Custom" whenever the depth plot rebuilds these parameters from dragged or scrolled
    /// points. The plot places positions at X = 1 - value, so a profile runs left to right only
    /// when BaseUpper ≥ PlateauUpper ≥ PlateauLower ≥ BaseLower.
    /// </summary>
    public String Name { get; set; }

    #endregion
  }
}
