/*
 * Adapts a toolbar strip, held by a VMToolStrip view model, to the dockable adorner base class.
 * The constructor wraps a ToolStrip control sharing the same data context and hands that control's
 * thumb to the base class. It then follows the view model: any property change redraws the
 * adorner, and a DockChoice change re-orients the strip and updates the adorner layer. Dock
 * positions at the left or right sides make the strip vertical, the top and bottom centres
 * horizontal.
 */
using System.Windows;
using System.Windows.Documents;
using AlreDor.Model;
using AlreDor.ViewModel;

namespace AlreDor.View
{
	class ToolStripAdorner : DockableAdorner
	{
		private VMToolStrip Toolstrip;

		protected override double MaxDeltaCen => CMToolstripMaxDeltaCen;

		protected override CMDockChoice DockChoice { get => Toolstrip.DockChoice; set => Toolstrip.DockChoice = value; }
		protected override Thickness Inset => new Thickness(0);

		/// <summary>
		/// Field initialisers run before the base constructor, so MaxDeltaCen already returns 60
		/// during construction.
		/// </summary>
		private double CMToolstripMaxDeltaCen = 60;

		public ToolStripAdorner (FrameworkElement adornedElement, object dataContext) : base (adornedElement)
		{
			// dataContext must be a VMToolStrip: SetOrientation and the DockChoice property read
			// Toolstrip without a null check.
			Toolstrip = dataContext as VMToolStrip;
			SetOrientation ();
			Child = new ToolStrip () { DataContext = dataContext };
			Thumb = ((ToolStrip) Child).ToolstripThumb;
                        (dataContext as System.ComponentModel.INotifyPropertyChanged).PropertyChanged +=
                                (s, e) => this.InvalidateVisual ();
                       (dataContext as System.ComponentModel.INotifyPropertyChanged).PropertyChanged +=
                               (s, e) => {
                                       // Compared against the name returned for DockChoice, so
                                       // only that property triggers re-orientation and a layer
                                       // update; every other change only redraws.
                                       if (e.PropertyName
                                               == CMUtils.StaticReflection.GetMemberName (dataContext as VMToolStrip, l => l.DockChoice)) {
                                               OnDockChoiceChanged ();
                                               AdornerLayer.GetAdornerLayer (this).Update ();
                                       }
                               };
                       // Init runs last, after the child, thumb and handlers are in place.
                       Init();
               }

		/// <summary>
		/// Writes through to VMToolStrip, whose PropertyChanged handler re-orients the strip.
		/// </summary>
		protected override void DockChoiceChange (CMDockChoice dockChoice)
		{
			DockChoice = dockChoice;
		}

		protected override void OnDockChoiceChanged ()
		{
			SetOrientation ();
			this.UpdateLayout ();
		}

		private void SetOrientation ()
		{
			// Any value not listed leaves IsVerticalOrientation as it was.
			switch (Toolstrip.DockChoice) {
				case CMDockChoice.kLegendDockChoiceTopLeft:
				case CMDockChoice.kLegendDockChoiceTopRight:
				case CMDockChoice.kLegendDockChoiceMiddleLeft:
				case CMDockChoice.kLegendDockChoiceMiddleRight:
				case CMDockChoice.kLegendDockChoiceBottomLeft:
				case CMDockChoice.kLegendDockChoiceBottomRight:
					Toolstrip.IsVerticalOrientation = true;
					break;
				case CMDockChoice.kLegendDockChoiceTopCentre:
				case CMDockChoice.kLegendDockChoiceBottomCentre:
					Toolstrip.IsVerticalOrientation = false;
					break;
			}
		}
	}
}
