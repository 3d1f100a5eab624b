/*
 * Declares what a graph view must supply: DPI and GL size as WPF sizes, context activation,
 * updates, clearing of tools and highlights, annotation drawing and export overlays.
 */
namespace AlreDor.CMGraphics
{
	using System;

	using System.Collections.Generic;
	using System.Drawing;
	using AlreDor.Model;
    using System.Windows;

    public interface CMIGraphView
	{
		System.Windows.Size DPI { get; }
		System.Windows.Size GLSize { get; }

		void MakeCurrent();

		void Update();
		void UpdateMeasurements();

		void ClearScreenTools();
		void ClearHighlights();
		void ClearPolyHighlight();

		void DrawAnnotations(IEnumerable<CMAnnotation> annotations);
		Bitmap DrawOverlaysForExport(Bitmap image, out Rectangle outputRegion, Double scale);
		void ClearAnnotations();
	}
}
