/*
 * Wraps a CMSite for editing. X, Y and Z read and write the site's fractional coordinates
 * directly, and the U properties expose its thermal ellipsoid. Choosing SiteType creates, keeps or
 * removes the site's ellipsoid and mirrors it into ThermalEllipsoid, which the U getters read.
 * Each setter skips unchanged values, then raises notifications for itself and for the properties
 * computed from it.
 */
using System;
using System.Diagnostics;
using AlreDor.Model;
using CMUtils;
using CMUtils.Internal;
using Prism.Mvvm;
using PropertyNames = WinCM.PropertyNames;

namespace AlreDor.ViewModel;

public class VMSite : BindableBase {
	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private CMSite sourceSite;
	public CMSite SourceSite { get => sourceSite; set { if (Equals(sourceSite, value)) return; sourceSite = value; OnPropertyChanged(PropertyNames.SourceSite); } }

	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private CMSite site;
	/// <summary>
	/// Replacing Site announces every property read through it: the coordinates, U1 to U6,
	/// HasAnisotropicEllipsoid and UIsoEditable. SiteType and ThermalEllipsoid stay as they were.
	/// </summary>
	public CMSite Site { get => site; set { if (Equals(site, value)) return; site = value; OnPropertyChanged(PropertyNames.HasAnisotropicEllipsoid); OnPropertyChanged(PropertyNames.U1); OnPropertyChanged(PropertyNames.U2); OnPropertyChanged(PropertyNames.U3); OnPropertyChanged(PropertyNames.U4); OnPropertyChanged(PropertyNames.U5); OnPropertyChanged(PropertyNames.U6); OnPropertyChanged(PropertyNames.X); OnPropertyChanged(PropertyNames.Y); OnPropertyChanged(PropertyNames.Z); OnPropertyChanged(PropertyNames.UIsoEditable); OnSiteChanged(); OnPropertyChanged(PropertyNames.Site); } }

	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private SiteType siteType;
	public SiteType SiteType { get => siteType; set { if (siteType == value) return; siteType = value; OnSiteTypeChanged(); OnPropertyChanged(PropertyNames.SiteType); } }
	/// <summary>
	/// False when the site has no ellipsoid, because the property pattern does not match null.
	/// </summary>
	public bool HasAnisotropicEllipsoid => Site.ThermalEllipsoid is { IsAnisotropic: true };

	/// <summary>
	/// Any coordinate edit sets CoordinationChanged. The setter is private, and within this class
	/// only the constructor sets it to false.
	/// </summary>
	public double X { get => Site.FracCoordinates.X; set { if (X == value) return; Site.FracCoordinates.X = value; CoordinationChanged = true; OnPropertyChanged(PropertyNames.X); } }
	public double Y { get => Site.FracCoordinates.Y; set { if (Y == value) return; Site.FracCoordinates.Y = value; CoordinationChanged = true; OnPropertyChanged(PropertyNames.Y); } }
	public double Z { get => Site.FracCoordinates.Z; set { if (Z == value) return; Site.FracCoordinates.Z = value; CoordinationChanged = true; OnPropertyChanged(PropertyNames.Z); } }

	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private CMThermalEllipsoid thermalEllipsoid;
	/// <summary>
	/// OnSiteTypeChanged keeps this equal to Site.ThermalEllipsoid. Setting it announces U1 to U6
	/// and UIso, whose getters read it.
	/// </summary>
	public CMThermalEllipsoid ThermalEllipsoid {
		get => thermalEllipsoid;
		set {
			if (Equals(thermalEllipsoid, value)) return;
			thermalEllipsoid = value;
			OnPropertyChanged(PropertyNames.U1); OnPropertyChanged(PropertyNames.U2); OnPropertyChanged(PropertyNames.U3); OnPropertyChanged(PropertyNames.U4); OnPropertyChanged(PropertyNames.U5); OnPropertyChanged(PropertyNames.U6); OnPropertyChanged(PropertyNames.UIso); OnPropertyChanged(PropertyNames.ThermalEllipsoid);
		}
	}

	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool coordinationChanged;
	public bool CoordinationChanged {
		get => coordinationChanged;
		private set {
			if (coordinationChanged == value) return;
			coordinationChanged = value;
			OnPropertyChanged(PropertyNames.CoordinationChanged);
		}
	}
	/// <summary>
	/// Anisotropy is tested on Site.ThermalEllipsoid, but the values come from ThermalEllipsoid, so
	/// both must refer to the same CMThermalEllipsoidUij. A null value is not written yet still
	/// notified: with U1 at 0.02, setting null leaves 0.02 in place.
	/// </summary>
	public double? U1 { get => HasAnisotropicEllipsoid ? (ThermalEllipsoid as CMThermalEllipsoidUij).U1 : null; set { if (U1 == value) return; if (HasAnisotropicEllipsoid && value.HasValue) (ThermalEllipsoid as CMThermalEllipsoidUij).U1 = value.Value; OnPropertyChanged(PropertyNames.U1); } }
	public double? U2 { get => HasAnisotropicEllipsoid ? (ThermalEllipsoid as CMThermalEllipsoidUij).U2 : null; set { if (U2 == value) return; if (HasAnisotropicEllipsoid && value.HasValue) (ThermalEllipsoid as CMThermalEllipsoidUij).U2 = value.Value; OnPropertyChanged(PropertyNames.U2); } }
	public double? U3 { get => HasAnisotropicEllipsoid ? (ThermalEllipsoid as CMThermalEllipsoidUij).U3 : null; set { if (U3 == value) return; if (HasAnisotropicEllipsoid && value.HasValue) (ThermalEllipsoid as CMThermalEllipsoidUij).U3 = value.Value; OnPropertyChanged(PropertyNames.U3); } }
	public double? U4 { get => HasAnisotropicEllipsoid ? (ThermalEllipsoid as CMThermalEllipsoidUij).U4 : null; set { if (U4 == value) return; if (HasAnisotropicEllipsoid && value.HasValue) (ThermalEllipsoid as CMThermalEllipsoidUij).U4 = value.Value; OnPropertyChanged(PropertyNames.U4); } }
	public double? U5 { get => HasAnisotropicEllipsoid ? (ThermalEllipsoid as CMThermalEllipsoidUij).U5 : null; set { if (U5 == value) return; if (HasAnisotropicEllipsoid && value.HasValue) (ThermalEllipsoid as CMThermalEllipsoidUij).U5 = value.Value; OnPropertyChanged(PropertyNames.U5); } }
	public double? U6 { get => HasAnisotropicEllipsoid ? (ThermalEllipsoid as CMThermalEllipsoidUij).U6 : null; set { if (U6 == value) return; if (HasAnisotropicEllipsoid && value.HasValue) (ThermalEllipsoid as CMThermalEllipsoidUij).U6 = value.Value; OnPropertyChanged(PropertyNames.U6); } }

	/// <summary>
	/// Covers isotropic and anisotropic ellipsoids alike and returns null when there is none. A
	/// null value is never written.
	/// </summary>
	public double? UIso { get => ThermalEllipsoid?.UIso; set { if (UIso == value) return; if (ThermalEllipsoid != null && value.HasValue) ThermalEllipsoid.UIso = value.Value; OnPropertyChanged(PropertyNames.UIso); } }

	/// <summary>
	/// True only for an existing isotropic ellipsoid, so it is false both with no ellipsoid and
	/// with an anisotropic one.
	/// </summary>
	public bool UIsoEditable => Site.ThermalEllipsoid is { IsAnisotropic: false };

	/// <summary>
	/// OnSiteTypeChanged does nothing while Site is null, so Site is assigned before SiteType.
	/// </summary>
	public VMSite() {
		Site = new CMSite();
		SiteType = SiteType.None;
		CoordinationChanged = false;
		SourceSite = null;
	}

	private void OnSiteChanged() { }

	/// <summary>
	/// An existing ellipsoid of the requested kind is kept. Otherwise it is replaced by an
	/// isotropic one with UIso 0.1 or an empty Uij one, so switching from Uij to Uiso drops the U
	/// values. UIsoEditable depends on the result and is announced last. Any other SiteType value
	/// throws.
	/// </summary>
	private void OnSiteTypeChanged() {
		if (Site == null) return;
		CMThermalEllipsoid thermalEllipsoid;
		switch (SiteType) {
			case SiteType.None:
				Site.ThermalEllipsoid = null;
				ThermalEllipsoid = null;
				break;
			case SiteType.Uiso:
				if (Site.ThermalEllipsoid is not { IsAnisotropic: false }) {
					Site.ThermalEllipsoid = thermalEllipsoid = CMThermalEllipsoid.CreateUIso(0.1);
					ThermalEllipsoid = thermalEllipsoid;
				} else
					ThermalEllipsoid = Site.ThermalEllipsoid;
				break;
			case SiteType.Uij:
				if (Site.ThermalEllipsoid is not { IsAnisotropic: true }) {
					Site.ThermalEllipsoid = thermalEllipsoid = new CMThermalEllipsoidUij();
					ThermalEllipsoid = thermalEllipsoid;
				} else
					ThermalEllipsoid = Site.ThermalEllipsoid;
				break;
			default:
				throw new Exception("This cannot happen");
		}
		RaisePropertyChanged(StaticReflection.GetMemberName<VMSite>(this, s => s.UIsoEditable));
	}
}
