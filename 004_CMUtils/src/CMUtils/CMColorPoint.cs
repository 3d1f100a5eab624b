using System;

namespace CMUtils
{
    /// <summary>
    /// A coloured point of a surface, with the surface's normal there.
    /// </summary>
    [Serializable()]
    public class CMColorPoint
    {
        public CMVector Point { get; set; }
        /// <summary>
        /// The unit normal of the surface at the point.
        /// </summary>
        public CMVector Normal { get; set; }
        public CMColor ColorRec { get; set; }
    }
}
