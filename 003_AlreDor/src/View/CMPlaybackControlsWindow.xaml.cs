/*
 * Forwards slider movement to the main window view model. While the user drags the slider thumb,
 * each change in the slider's whole-number value runs SelectIndexStructureCommand with that index
 * through the application dispatcher. The drag flag set by the thumb events gates this, so value
 * changes made any other way are ignored.
 */
using AlreDor.ViewModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace AlreDor.View
{
	/// <summary>
	/// Interaction logic for CMPlaybackControlsWindow.xaml
	/// </summary>
	public partial class CMPlaybackControlsWindow : Window
		{
		VMMainWindow ViewModel => this.DataContext as VMMainWindow;

		private bool SliderThumbDragging = false;

		public CMPlaybackControlsWindow()
			{
			InitializeComponent();
			}

		private void Slider_DragCompleted(object sender, RoutedEventArgs e)
			{
			SliderThumbDragging = false;
			}

		private void Slider_DragStarted(object sender, RoutedEventArgs e)
			{
			SliderThumbDragging = true;
			}


		private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
			{
			// Only the truncated value counts: a move from 3.2 to 3.7 runs nothing, while a move
			// from 3.7 to 4.1 runs the command with 4.
			if (SliderThumbDragging)
				if (ViewModel != null)
					if ((int)e.NewValue != (int)e.OldValue)
						{
						Application.Current.Dispatcher.Invoke(() => ViewModel.SelectIndexStructureCommand.Execute((int) e.NewValue));
						}
			}

		private void CloseButton_Click(object sender, RoutedEventArgs e)
			{
			this.Close();
			e.Handled = true;
			}

		protected override void OnMouseDown(MouseButtonEventArgs e)
			{
			base.OnMouseDown(e);
			// A left-button press anywhere on the window that reaches here starts moving the window.
			if (e.ChangedButton == MouseButton.Left)
				this.DragMove();
			e.Handled=true;
			}

		}
	}
