/*
 * Declares the contract for a rendering engine, along with the GLContextVersion enum. It covers
 * viewport and image sizes, read-only export scale, section sizes and flags, a busy lock, and
 * scene drawing from plot specs and structures. It also declares offscreen methods that each
 * return a Bitmap of a requested size. InitialiseWithGraphView takes a plain object, so the view's
 * type is not checked at compile time.
 */
namespace AlreDor.CMGraphics
{
	using System;
	using System.Collections.Generic;
    using System.Drawing;

    using CMUtils;

	using AlreDor.Model;
    using AlreDor.Files;

    /// <summary>
    /// None is 0, so an unset field of this type reads as None; Default is 1 and Compatibility is
    /// 2.
    /// </summary>
    public enum GLContextVersion
    {
        None = 0,
        Default,
        Compatibility
    }

    public interface CMIGraphicsEngine
	{
		Int32 ViewportWidth { get; set; }
		Int32 ViewportHeight { get; set; }

		Double ImageWidth { get; set; }
		Double ImageHeight { get; set; }

		Double ExportScale { get; }

		Int32 ExportSectionWidth { get; }
		Int32 ExportSectionHeight { get; }

		Boolean IsExportingGraphics { get; }

		Boolean UseFastRotationMode { get; set; }
		Boolean TurnOffDepthFadingOnFastRotation { get; set; }

		Boolean DrawWatermark { get; set; }

		void GetBusyLock();
		void ReleaseBusyLock();

		#region Scene

		CMPlotSpecs ActivePlotSpecs { get; }

        void InitialiseWithGraphView(object gv);

		void DrawWithPlotSpecs(CMPlotSpecs plotSpecs, IEnumerable<CMStructure> structures, Boolean isAnimating, Boolean onlyRedraw);
		void DrawAnnotations(CMStructure primarySelection, IEnumerable<CMStructure> structures);

		void ClearScreen();
		void ClearHighlights();
		void ClearPolyHighlights();

		#endregion

        #region Offscreen Rendering

        Bitmap ImageForBackground(CMPlotSpecs plotSpecs, Size size);
		Bitmap ImageForAtom(CMAtomDescriptor atom, CMReflectivity reflectivity, Size size);
        /// <summary>
        /// This overload adds two lists and an ambient intensity to the shorter overload's atom,
        /// reflectivity and size.
        /// </summary>
        Bitmap ImageForAtom(CMAtomDescriptor atom, CMReflectivity reflectivity, List<CMVector> spotlightVectors, List<Double> spotlightIntensities, Double ambientIntensity, Size size);
		Bitmap ImageForBond(CMBondStyle style, CMColor color1, CMColor color2, CMReflectivity reflectivity, Size size);
		Bitmap ImageForPolyhedron(CMAtomDescriptor atom, CMReflectivity reflectivity, Size size, Boolean useEllipsoid, CMPolyFrameStyle frameStyle);
		Bitmap ImageForEllipsoid(CMEllipsoidStyle style, Boolean plotSphere, CMColor color, CMReflectivity reflectivity, Size size);

        /// <summary>
        /// If omitted, scale is 1 and useTransparency is false. Optional-parameter defaults are
        /// compiled into each call site.
        /// </summary>
        Bitmap ImageForExport(IEnumerable<CMStructure> allStructures, AlreDor.Model.CMPlotSpecs plotSpecs, Double scale = 1, Boolean useTransparency = false);
        Bitmap ImageForStructures(List<CMStructure> structure, AlreDor.Model.CMPlotSpecs plotSpecs, Size screenSize);

        #endregion
    }
}
