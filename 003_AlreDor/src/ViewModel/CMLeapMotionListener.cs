/*
 * Turns Leap Motion tracking frames into rotation and scaling of a VMGraphView, then redraws it on
 * the WPF dispatcher. Each OnFrame call first applies circle gestures as rotation about z, then
 * uses hand motion against the previous frame to either rotate or scale, and finally redraws if
 * anything changed. LastManipulationTime is kept across frames and limits redraws to one per
 * GraphView.DrawTime milliseconds. The connection callbacks only log, except OnConnect, which also
 * enables circle gestures so that OnFrame receives them.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Leap;
using AlreDor.Utils;

namespace AlreDor.ViewModel
{
    class CMLeapMotionListener : Listener
    {
        VMGraphView GraphView;
        /// <summary>
        /// Time the last redraw finished; it is set at construction, so the first redraw waits one
        /// DrawTime after the listener is created.
        /// </summary>
        DateTime LastManipulationTime;

        public CMLeapMotionListener(VMGraphView graphView)
        {
            GraphView = graphView;
            LastManipulationTime = DateTime.Now;
        }

        public override void OnInit(Controller controller)
        {
            Logger.Instance.Info("LeapMotion Initialized");
        }

        public override void OnConnect(Controller controller)
        {
            Logger.Instance.Info("LeapMotion Connected");
            controller.EnableGesture(Gesture.GestureType.TYPE_CIRCLE);
        }

        public override void OnDisconnect(Controller controller)
        {
            Logger.Instance.Info("LeapMotion Disconnected");
        }

        public override void OnExit(Controller controller)
        {
            Logger.Instance.Info("LeapMotion Exited");
        }

        public override void OnFrame(Controller controller)
        {
            bool needsUpdate = false;

            // Frames are ignored while the device is disconnected or the application lacks focus,
            // so the view neither changes nor redraws then.
            if (!controller.IsConnected || !controller.HasFocus) return;

            Frame frame = controller.Frame();
            // Frame(1) is the frame just before the current one; the circle progress, rotation and
            // scale are all measured relative to it.
            Frame prevFrame = controller.Frame(1);

            GestureList gestures = frame.Gestures();
            for (int i = 0; i < gestures.Count; i++)
            {
                Gesture gesture = gestures[i];
                switch (gesture.Type)
                {
                    case Gesture.GestureType.TYPE_CIRCLE:
                        CircleGesture circle = new CircleGesture(gesture);
                        bool clockwise = false;
                        // A finger direction within 90 degrees of the circle normal counts as
                        // clockwise, which rotates about the view's z axis with a negative sign.
                        if (circle.Pointable.Direction.AngleTo(circle.Normal) <= Math.PI / 2)
                        {
                            clockwise = true;
                        }

                        float angle = 0.0f;
                        // A gesture's first frame has no earlier progress to compare against, so
                        // it contributes no rotation.
                        if (circle.State != Gesture.GestureState.STATE_START)
                        {
                            CircleGesture pre = new CircleGesture(controller.Frame(1).Gesture(circle.Id));
                            // Progress counts turns, so the change since the previous frame times
                            // 2π is in radians before RadToDeg; for example, 0.05 turns gives 0.1π
                            // times RadToDeg, and the view is turned by a tenth of that.
                            angle = (circle.Progress - pre.Progress) * 2.0f * (float)Math.PI * (float)CMUtils.CMMath.RadToDeg;
                        }

                        float rotation = angle / 10;

                        if (clockwise)
                        {
                            GraphView.Rotate(0, 0, -rotation, false);
                        }
                        else
                        {
                            GraphView.Rotate(0, 0, rotation, false);
                        }

                         needsUpdate = true;

                        break;
                }
            }

            if (!frame.Hands.IsEmpty)
            {
                // This counts hands showing more than one finger, not fingers: one such hand
                // always rotates, and two or more choose between rotating and scaling by
                // probability.
                int numFingers = 0;
                foreach (Hand hand in frame.Hands)
                {
                    if (hand.Fingers.Count > 1) numFingers++;
                }

                // With no such hand and no circle change, the frame ends here and skips the redraw
                // check.
                if (numFingers == 0 && !needsUpdate)
                {
                    return;
                }
                else if (numFingers == 1)
                {
                    needsUpdate |= Rotate(frame, 0.0f, 0f, prevFrame);
                }
                else if (numFingers > 1)
                {
                    // A tie between the two probabilities goes to rotation.
                    if (frame.RotationProbability(prevFrame) >= frame.ScaleProbability(prevFrame))
                    {
                        needsUpdate |= Rotate(frame, 0.0f, 0f, prevFrame);
                    }
                    else
                    {
                        needsUpdate |= Scale(frame, 0.0f, 0f, prevFrame);
                    }
                }
            }

            // Render every XXms    
            if (needsUpdate)
            {
                if (DateTime.Now.Subtract(LastManipulationTime).TotalMilliseconds >= GraphView.DrawTime)
                {
                    // Drawing is marshalled to the UI thread, and Wait blocks this listener thread
                    // until Draw returns, so the timestamp below marks the end of the draw.
                    DispatcherOperation queued = Application.Current.Dispatcher.InvokeAsync(() => GraphView.Draw(false), DispatcherPriority.Normal);
                    queued.Wait();
                    LastManipulationTime = DateTime.Now;
                }
            }
        }

        private bool Rotate(Frame rotatable, float certainty, float radians, Frame previous)
        {
            float pct = rotatable.RotationProbability(previous);
            // Both callers pass a certainty of 0, so this check fails only for a negative
            // probability.
            if (pct < certainty) return false;

            // The negated axes flip the sign of each measured angle before it reaches the view.
            Leap.Vector xAxis = new Leap.Vector(-1.0f, 0.0f, 0.0f);
            Leap.Vector yAxis = new Leap.Vector(0.0f, -1.0f, 0.0f);
            Leap.Vector zAxis = new Leap.Vector(0.0f, 0.0f, -1.0f);

            // Each angle is multiplied by RadToDeg and then by 1.5, which amplifies the hand's
            // motion.
            float xRadians = rotatable.RotationAngle(previous, xAxis) * (float)CMUtils.CMMath.RadToDeg * 1.5f;
            float yRadians = rotatable.RotationAngle(previous, yAxis) * (float)CMUtils.CMMath.RadToDeg * 1.5f;
            float zRadians = rotatable.RotationAngle(previous, zAxis) * (float)CMUtils.CMMath.RadToDeg * 1.5f;

            GraphView.Rotate(xRadians, yRadians, zRadians, false);
            return true;
        }

        private bool Scale(Frame scaleable, float certainty, float amount, Frame previous)
        {
            var specs = GraphView.PlotSpecs;

            // Without PlotSpecs no scaling is applied, and returning false keeps this call from
            // marking the frame for redraw.
            if (specs != null)
            {
                float pct = scaleable.ScaleProbability(previous);
                if (pct < certainty) return false;

                // ScaleFactor is relative to the previous frame, so a value above 1 means the
                // hands moved apart since then.
                GraphView.Scale(scaleable.ScaleFactor(previous), false);
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
