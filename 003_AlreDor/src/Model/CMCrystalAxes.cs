/*
 * Holds display settings for crystal axis arrows: visibility, colours, size factors, label font
 * and placement. The constructor sets defaults, OffsetPosition turns placement into a direction
 * vector, and Clone copies the object through AutoMapper.
 */
using System;
using AutoMapper;
using CMUtils;
using VelriRia;
using GlmNet;

namespace AlreDor.Model;

public class CMCrystalAxes : CMIClone<CMCrystalAxes>
{
	public bool Show { get; set; }

	public bool ShowCones { get; set; }

	public bool ShowLabels { get; set; }
	
	public bool FitSnugly { get; set; }

	public double InsetAmount { get; set; }

	public CMAxialVectorType Type { get; set; }

	public CMAxialVectorPosition Position { get; set; }

	public CMUtils.CMColor XColor { get; set; }

	public CMUtils.CMColor YColor { get; set; }

	public CMUtils.CMColor ZColor { get; set; }

	public CMUtils.CMReflectivity Reflectivity { get; set; }

	public double ShaftLengthFactor { get; set; }

	public double WidthFactor { get; set; }

	public string FontName { get; set; }

	public double FontSize { get; set; }

	public CMFontStyle FontStyle { get; set; }

	/// <summary>
	/// Defaults: opaque red, green and blue for X, Y and Z, shown bottom left with cones and
	/// labels, unit size factors.
	/// </summary>
	public CMCrystalAxes()
	{
		XColor = new CMUtils.CMColor(1.0, 0.0, 0.0, 1.0);
		YColor = new CMUtils.CMColor(0.0, 1.0, 0.0, 1.0);
		ZColor = new CMUtils.CMColor(0.0, 0.0, 1.0, 1.0);
		Position = CMAxialVectorPosition.kAxialVectorPositionBottomLeft;
		Type = CMAxialVectorType.kAxialVectorTypeXYZ;
		Show = true;
		ShowCones = true;
		ShowLabels = true;
		FitSnugly = false;
		InsetAmount = 0.0;
		ShaftLengthFactor = 1.0;
		WidthFactor = 1.0;
		FontName = "Verdana";
		FontSize = 14.0;
		FontStyle = CMFontStyle.Default();
		Reflectivity = new CMReflectivity(0.75, 0.75, 0.0, 1);
	}

	public vec3 OffsetPosition()
	{
		// Each component is -1, 0 or 1 with z always 0, so BottomLeft gives (-1, -1, 0); any
		// unlisted position falls back to the centre, (0, 0, 0).
		return Position switch
		{
			CMAxialVectorPosition.kAxialVectorPositionCentre => new vec3(0f, 0f, 0f),
			CMAxialVectorPosition.kAxialVectorPositionBottomLeft => new vec3(-1f, -1f, 0f),
			CMAxialVectorPosition.kAxialVectorPositionTopLeft => new vec3(-1f, 1f, 0f),
			CMAxialVectorPosition.kAxialVectorPositionBottomRight => new vec3(1f, -1f, 0f),
			CMAxialVectorPosition.kAxialVectorPositionTopRight => new vec3(1f, 1f, 0f),
			_ => new vec3(0f, 0f, 0f),
		};
	}

	/// <summary>
	/// Depends on the static AutoMapper Mapper having a map configured for this type.
	/// </summary>
	public CMCrystalAxes Clone()
	{
		return Mapper.Map<CMCrystalAxes>(this);
	}
}
