/*
 * Arranges toolbar children in three groups along a horizontal bar: left-aligned items packed from
 * the left edge, right-aligned items ending at the right edge, and centered or stretched items
 * packed as one block in the middle. A first pass sums each group's desired widths to fix where
 * the center and right groups start. A second pass places each child after the previous one of its
 * group, in collection order.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace MelteVan
{
	public class CMToolBarPanel: ToolBarPanel
	{
		protected override Size ArrangeOverride( Size arrangeSize )
		{
			System.Windows.Controls.UIElementCollection children = InternalChildren ;
			bool horizontal = ( Orientation == System.Windows.Controls.Orientation.Horizontal ) ;

			// rects to arrange each group
			Rect left = new Rect( arrangeSize ) ;
			Rect center = new Rect( arrangeSize ) ;
			Rect right = new Rect( arrangeSize ) ;

			// Each running offset holds the width of the last child placed in its group, so the
			// next child in that group starts right after it.
			double leftCur = 0d ;
			double centerCur = 0d ;
			double rightCur = 0d ;

			// Total desired width of each group, summed in the first pass.
			double leftMarging = 0d ;
			double centerMarging = 0d ;
			double rightMarging = 0d ;

			// compute margings depending on alignment
			int lcnt = children.Count ;
			for ( int i = 0;i < lcnt;i++ )
			{
				FrameworkElement child = children[ i ] as FrameworkElement ;

				// A bound CMIToolbarItem's Alignment overrides the element's own
				// HorizontalAlignment.
				HorizontalAlignment alignment = child.HorizontalAlignment ;
				CMIToolbarItem item = child.DataContext as CMIToolbarItem ;
				if( item != null )
					alignment = item.Alignment ;

				if( alignment == HorizontalAlignment.Center || alignment == HorizontalAlignment.Stretch )
				{
					centerMarging += child.DesiredSize.Width ;
				}
				else if( alignment == HorizontalAlignment.Left )
				{
					leftMarging += child.DesiredSize.Width ;
				}
				else if( alignment == HorizontalAlignment.Right )
				{
					rightMarging += child.DesiredSize.Width ;
				}
			}

			// Centers the center group in the gap between the left and right groups, clamped so it
			// never starts over the left group; e.g. width 500, left 100, right 60, center 80
			// gives 100 + 170 - 40 = 230.
			center.X = leftMarging + ( arrangeSize.Width - rightMarging - leftMarging ) * 0.5 - centerMarging * 0.5 ;
			if( center.X < leftMarging )
				center.X = leftMarging ;

			// The right group starts where its last child will end exactly at the right edge.
			right.X = arrangeSize.Width - rightMarging ;

			// arrange objects
			for ( int i = 0;i < lcnt;i++ )
			{
				FrameworkElement child = children[ i ] as FrameworkElement ;

				HorizontalAlignment alignment = child.HorizontalAlignment ;
				CMIToolbarItem item = child.DataContext as CMIToolbarItem ;
				if( item != null )
					alignment = item.Alignment ;

				// Children are placed only in horizontal orientation, and each rectangle is at
				// least as tall as the panel.
				if( horizontal )
				{
					if( alignment == HorizontalAlignment.Center || alignment == HorizontalAlignment.Stretch )
					{
						center.X += centerCur ;
						centerCur = child.DesiredSize.Width ;
						center.Width = centerCur ;
						center.Height = Math.Max( arrangeSize.Height, child.DesiredSize.Height ) ;
						child.Arrange( center ) ;
					}
					else if( alignment == HorizontalAlignment.Left )
					{
						left.X += leftCur ;
						leftCur = child.DesiredSize.Width ;
						left.Width = leftCur ;
						left.Height = Math.Max( arrangeSize.Height, child.DesiredSize.Height ) ;
						child.Arrange( left ) ;
					}
					else if( alignment == HorizontalAlignment.Right )
					{
						right.X += rightCur ;
						rightCur = child.DesiredSize.Width ;
						right.Width = rightCur ;
						right.Height = Math.Max( arrangeSize.Height, child.DesiredSize.Height ) ;
						child.Arrange( right ) ;
					}
				}
			}

			// The full arranged size is returned whatever the groups' total width.
			return arrangeSize;
		}
	}
}
