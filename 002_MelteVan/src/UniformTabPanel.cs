/*
 * Lays out visible children in one row of equal-width slots. Measure keeps the tallest child
 * height, less margins, in _rowHeight and requests the widest child's width times the count.
 * Arrange splits the given width evenly and widens the slot whenever a child wants more. Collapsed
 * and hidden children get no slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelteVan
{
	// Tabs are arranged uniformly based on the maximum width and height
	public class UniformTabPanel : Panel
	{
		/// <summary>
		/// Written by MeasureOverride and read by ArrangeOverride, so arrange depends on a measure
		/// pass having run.
		/// </summary>
		private double _rowHeight;

		static UniformTabPanel()
		{
			// Tab moves focus into the panel once, and arrow keys wrap from the last child to the
			// first.
			KeyboardNavigation.TabNavigationProperty.OverrideMetadata( typeof( UniformTabPanel ), new FrameworkPropertyMetadata( KeyboardNavigationMode.Once ) );
			KeyboardNavigation.DirectionalNavigationProperty.OverrideMetadata( typeof( UniformTabPanel ), new FrameworkPropertyMetadata( KeyboardNavigationMode.Cycle ) );
		}

		// Get the items that will be rendered
		private List<UIElement> VisibleChildren
		{
			get
			{
				UIElement[] allChildren = new UIElement[ Children.Count ] ;
				Children.CopyTo( allChildren, 0 ) ;
				List<UIElement> visibleChildren = allChildren.Where( child => child.Visibility == Visibility.Visible ).ToList() ;
				return visibleChildren ;
			}
		}

		protected override Size MeasureOverride( Size availableSize )
		{
			double totalWidth = 0 ;
			this._rowHeight = 0 ;
			double itemWidth = 0 ;

			foreach( UIElement child in VisibleChildren )
			{
				child.Measure( availableSize ) ;

				Size desiredSize = GetDesiredSizeLessMargin( child ) ;
				this._rowHeight = Math.Max( this._rowHeight, desiredSize.Height ) ;
				totalWidth += desiredSize.Width ;
				itemWidth = Math.Max( itemWidth, desiredSize.Width ) ;
			}

			// Replaces the summed width: widths 40, 70 and 50 give 70 × 3 = 210.
			totalWidth = itemWidth * VisibleChildren.Count ;
			return new Size( totalWidth, this._rowHeight ) ;
		}

		protected override Size ArrangeOverride( Size arrangeSize )
		{
			Point currentLocation = new Point( ) ;

			double itemWidth = VisibleChildren.Count > 0 ? arrangeSize.Width / VisibleChildren.Count : 0 ;

			foreach( UIElement child in VisibleChildren )
			{
				// A wider slot stays for later children: width 150 over three children gives 50,
				// then desired widths 40, 70, 50 get slots 50, 70, 70, and the panel reports 70 ×
				// 3 = 210.
				if( child.DesiredSize.Width >= itemWidth )
				{
					itemWidth = child.DesiredSize.Width ;
				}

				child.Arrange( new Rect( currentLocation, new Size( itemWidth, this._rowHeight ) ) );
				currentLocation.X += itemWidth ;
			}

			arrangeSize.Width = itemWidth * VisibleChildren.Count ;
			arrangeSize.Height = this._rowHeight ;

			return arrangeSize;
		}

		private Size GetDesiredSizeLessMargin( UIElement element )
		{
			Thickness margins = (Thickness)element.GetValue( FrameworkElement.MarginProperty );
			return new Size(System.Math.Max(0, element.DesiredSize.Width - (margins.Left + margins.Right)), System.Math.Max(0, element.DesiredSize.Height - (margins.Top + margins.Bottom)));
		}
	}
}
