// Stand-in for the Leap Motion SDK (a hand-tracking device), which no registry here serves: only
// the members this program calls. No device is ever found: the controller is never connected,
// its frames are empty, and listeners are never called.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Leap
{
    /// <summary>Receives the device's callbacks. With no device none of them is ever called.</summary>
    public class Listener
    {
        public virtual void OnInit(Controller controller) { }

        public virtual void OnConnect(Controller controller) { }

        public virtual void OnDisconnect(Controller controller) { }

        public virtual void OnExit(Controller controller) { }

        public virtual void OnFrame(Controller controller) { }
    }

    /// <summary>The connection to the device: there is none.</summary>
    public class Controller : IDisposable
    {
        private readonly List<Listener> listeners = new List<Listener>();

        public bool IsConnected => false;

        public bool HasFocus => false;

        public bool AddListener(Listener listener)
        {
            listeners.Add(listener);
            return true;
        }

        public bool RemoveListener(Listener listener)
        {
            return listeners.Remove(listener);
        }

        public void EnableGesture(Gesture.GestureType type) { }

        /// <summary>The latest frame: with no device, an empty one.</summary>
        public Frame Frame() => Leap.Frame.Invalid;

        /// <summary>The frame that many frames back: with no device, an empty one.</summary>
        public Frame Frame(int history) => Leap.Frame.Invalid;

        public void Dispose()
        {
            listeners.Clear();
        }
    }

    /// <summary>One sample of tracking data. Frames here are always empty: no hands, no gestures.</summary>
    public class Frame
    {
        public static readonly Frame Invalid = new Frame();

        public HandList Hands { get; } = new HandList();

        public GestureList Gestures() => new GestureList();

        public Gesture Gesture(int id) => Leap.Gesture.Invalid;

        // With no hands in either frame there is no motion between them.
        public float RotationProbability(Frame sinceFrame) => 0f;

        public float ScaleProbability(Frame sinceFrame) => 0f;

        public float RotationAngle(Frame sinceFrame, Vector axis) => 0f;

        public float ScaleFactor(Frame sinceFrame) => 1f;
    }

    public class Vector
    {
        public Vector(float x, float y, float z)
        {
            x_ = x;
            y_ = y;
            z_ = z;
        }

        private readonly float x_, y_, z_;

        /// <summary>The angle between this vector and other, in radians; 0 if either is zero.</summary>
        public float AngleTo(Vector other)
        {
            double lengths = Math.Sqrt((x_ * x_ + y_ * y_ + z_ * z_) * (other.x_ * other.x_ + other.y_ * other.y_ + other.z_ * other.z_));
            if (lengths <= 0)
                return 0f;
            double cos = (x_ * other.x_ + y_ * other.y_ + z_ * other.z_) / lengths;
            return (float)Math.Acos(Math.Max(-1.0, Math.Min(1.0, cos)));
        }
    }

    public class Gesture
    {
        public enum GestureType { TYPE_INVALID, TYPE_SWIPE, TYPE_CIRCLE, TYPE_SCREEN_TAP, TYPE_KEY_TAP }

        public enum GestureState { STATE_INVALID, STATE_START, STATE_UPDATE, STATE_STOP }

        public static readonly Gesture Invalid = new Gesture();

        protected Gesture() { }

        public Gesture(Gesture gesture)
        {
            Type = gesture.Type;
            State = gesture.State;
            Id = gesture.Id;
        }

        public GestureType Type { get; } = GestureType.TYPE_INVALID;

        public GestureState State { get; } = GestureState.STATE_INVALID;

        public int Id { get; }
    }

    public class CircleGesture : Gesture
    {
        public CircleGesture(Gesture gesture) : base(gesture) { }

        public Pointable Pointable { get; } = new Pointable();

        public Vector Normal { get; } = new Vector(0, 0, 0);

        public float Progress => 0f;
    }

    public class Pointable
    {
        public Vector Direction { get; } = new Vector(0, 0, 0);
    }

    public class Hand
    {
        public FingerList Fingers { get; } = new FingerList();
    }

    public class Finger
    {
    }

    /// <summary>An always-empty list, as device frames here hold nothing.</summary>
    public class EmptyList<T> : IEnumerable<T>
    {
        public int Count => 0;

        public bool IsEmpty => true;

        public T this[int index] => throw new ArgumentOutOfRangeException(nameof(index));

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)new T[0]).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class HandList : EmptyList<Hand> { }

    public class FingerList : EmptyList<Finger> { }

    public class GestureList : EmptyList<Gesture> { }
}
