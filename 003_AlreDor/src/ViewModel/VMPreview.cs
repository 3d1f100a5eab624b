/*
 * Inspector panel holding a 200×200 image that the graph view's graphics engine renders from the
 * selected structure's plot specs, refreshed on each selection change.
 */
using System.Drawing;
using Prism.Events;

namespace AlreDor.ViewModel
{
    public class VMPreview : VMInspectorPanelBase    {
        private VMGraphView GraphView;
        public Image Preview { get; set;     }

        public VMPreview(VMGraphView g) : base("Preview") {
            GraphView = g;
        }

        protected override void OnActiveSelectionEventHandler()
        {
            Preview = GraphView.GraphicsEngine.ImageForBackground(Structure.PlotSpecs, new Size(200, 200));
        }
    }
}
