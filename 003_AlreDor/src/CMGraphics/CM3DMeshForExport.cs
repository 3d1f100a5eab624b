/*
 * Bundles flat mesh lists and a primitive kind for export.
 */
using System.Collections.Generic;
using CMUtils;

namespace AlreDor.CMGraphics
{
    public class CM3DMeshForExport
    {
        public enum PrimitiveType
        {
            Triangles,
            Polygons,
            Lines
        }

        /// <summary>
        /// No constructor assigns these lists, so each is null until set.
        /// </summary>
        public List<float> Vertices { get; set; }
        public List<float> Normals { get; set; }
        public List<int> Indices { get; set; }
        public List<CMColor> Colors { get; set; }
        /// <summary>
        /// Defaults to Triangles if never set.
        /// </summary>
        public PrimitiveType Primitive { get; set; }

    }
}
