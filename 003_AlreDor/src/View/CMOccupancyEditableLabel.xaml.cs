/*
 * A user control holding a two-way bindable list of occupants and swapping a name between a
 * read-only TextBlock and an editable TextBox. The handlers assume both sit in one Grid, with the
 * TextBlock as its first child and the TextBox as its second. A left double-click shows and
 * focuses the box, losing focus restores the block, and Return calls FocusHelper.MoveFocusToParent
 * on the box.
 */
using CMUtils;
using VelriRia;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AlreDor.View
{
	/// <summary>
	/// Interaction logic for CMOccupancyEditableLabel.xaml
	/// </summary>
	public partial class CMOccupancyEditableLabel : UserControl
	{
        /// <summary>
        /// The default is null, so Occupants stays null until a list is set or bound.
        /// </summary>
        public static readonly DependencyProperty OccupantsProperty =
           DependencyProperty.Register(nameof(Occupants), typeof(List<CMSiteOccupant>), typeof(CMOccupancyEditableLabel),
               new FrameworkPropertyMetadata(default(List<CMSiteOccupant>), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public List<CMSiteOccupant> Occupants
        {
            get { return (List<CMSiteOccupant>)GetValue(OccupantsProperty); }
            set { SetValue(OccupantsProperty, value); }
        }

        public CMOccupancyEditableLabel()
		{
			InitializeComponent();
		}

		#region Events

		private void textBlockName_MouseDown( object sender, MouseButtonEventArgs e )
		{
			// A single click, or a double-click with another button, leaves the label unchanged.
			if( e.ClickCount == 2 && e.ChangedButton == MouseButton.Left )
			{
                // The cast throws if the TextBox is not the Grid's second child.
                TextBox txtBox = ( TextBox )( ( Grid )( ( TextBlock )sender ).Parent ).Children[ 1 ];
				txtBox.Visibility = Visibility.Visible;
				( ( TextBlock )sender ).Visibility = Visibility.Collapsed;
				// Focus and selection are queued on the dispatcher so they run after the
				// visibility change is applied, because a collapsed element cannot take keyboard
				// focus.
				this.Dispatcher.BeginInvoke( ( Action )( ( ) => { Keyboard.Focus( txtBox ); txtBox.SelectAll(); } ) );
			}
		}

		private void textBoxName_LostFocus( object sender, RoutedEventArgs e )
		{
			TextBox txtBox = ( TextBox )sender;
            // The cast throws if the TextBlock is not the Grid's first child.
            TextBlock txtBlock = ( TextBlock )( ( Grid )( ( TextBox )sender ).Parent ).Children[ 0 ];
			txtBlock.Visibility = Visibility.Visible;
			( ( TextBox )sender ).Visibility = Visibility.Collapsed;
		}

		private void textBoxName_KeyDown( object sender, KeyEventArgs e )
		{
			TextBox textbox = ( TextBox )sender;
			if( e.Key == Key.Return )
			{
				FocusHelper.MoveFocusToParent( textbox );
			}
		}

		#endregion // Events
	}
}
