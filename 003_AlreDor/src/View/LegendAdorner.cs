/*
 * Docks a CMLegend over an element, keeping the dock position in the VMLegend's DockChoice. A
 * handler on the view model's PropertyChanged reacts to DockChoice changes from a drag or from
 * elsewhere: it sets the legend's orientation and refreshes the adorner layer. The constructor
 * assigns Child, then Thumb, then calls Init, the order the base class needs.
 */
using System.ComponentModel;
using System.Windows.Documents;
using System.Windows;
using AlreDor.ViewModel;
using CMUtils;
using AlreDor.Model;
using System.Windows.Controls;

namespace AlreDor.View {
    class LegendAdorner: DockableAdorner {

        protected override Thickness Inset { get { return new Thickness(0); } }
        protected override double MaxDeltaCen { get { return CMLegendMaxDeltaCen;  } }
        protected override CMDockChoice DockChoice { get { return Legend.DockChoice; } set { Legend.DockChoice = value; } }

        /// <summary>
        /// A legend whose centre is within 60 of the horizontal middle snaps to a centre position.
        /// </summary>
        double CMLegendMaxDeltaCen = 60;
        VMLegend Legend;
        public LegendAdorner(FrameworkElement adornedElement, object dataContext): base(adornedElement) {
            Legend = dataContext as VMLegend;
            Child = new CMLegend() {  DataContext = dataContext };
            Thumb = (Child as CMLegend).LegendThumb;
            (dataContext as INotifyPropertyChanged).PropertyChanged += (s, e) => {
                if (e.PropertyName == StaticReflection.GetMemberName<VMLegend>(dataContext as VMLegend, l => l.DockChoice)) {
                    OnDockChoiceChanged();
                    AdornerLayer.GetAdornerLayer(this).Update();
                }
            };
            Init();
        }

        protected override void OnDockChoiceChanged() {
            // Side positions stack the legend vertically; the two centre positions lay it out
            // horizontally.
            switch (Legend.DockChoice) {
                case
                    CMDockChoice.kLegendDockChoiceTopLeft:
                case CMDockChoice.kLegendDockChoiceTopRight:
                case CMDockChoice.kLegendDockChoiceMiddleLeft:
                case CMDockChoice.kLegendDockChoiceMiddleRight:
                case CMDockChoice.kLegendDockChoiceBottomLeft:
                case CMDockChoice.kLegendDockChoiceBottomRight:
                Legend.IsVerticalOrientation = true;
                break;
                case CMDockChoice.kLegendDockChoiceTopCentre:
                case CMDockChoice.kLegendDockChoiceBottomCentre:
                Legend.IsVerticalOrientation = false;
                break;
                default:
                break;
            }
            UpdateLayout();
        }

        protected override void DockChoiceChange(CMDockChoice dockChoice) {
            // This writes Legend.DockChoice; the constructor's PropertyChanged handler matches
            // that property name to update orientation and layout.
            DockChoice = dockChoice;
        }
    }
}
