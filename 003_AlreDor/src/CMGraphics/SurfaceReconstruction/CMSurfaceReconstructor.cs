/*
 * Defines a Neighbour record (relative position, distance, angle, index) and a three-state
 * PointType whose default is Unused.
 */
using System;

using GlmNet;

using CMUtils;
using AlreDor.Model;

namespace AlreDor.CMGraphics.SurfaceReconstruction
{
    public struct Neighbour
    {
        public vec2 relativePosition;
        public Single relativeDistance;
        public Single relativeAngle;
        public Int32 index;
    }

    public enum PointType { Unused, Edge, Finished }
}
