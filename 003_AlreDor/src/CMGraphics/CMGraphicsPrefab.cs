/*
 * Holds unsigned integer handles for a shape prefab's vertex array, vertex buffer and element
 * buffer, plus its element count; the ellipsoid subclass adds two more handles.
 */
namespace AlreDor.CMGraphics
{
    /// <summary>
    /// General purpose object for containing shape prefabs
    /// </summary>
    public class CMGraphicsPrefab
    {
        public uint VertexArray { get; set; }
        public uint VertexBuffer { get; set; }
        public uint ElementBuffer { get; set; }
        public int NumberOfElements { get; set; }
    }

    public class CMGraphicsEllipsoidPrefab : CMGraphicsPrefab
    {
        public uint CutoutTriangles { get; set; }
        public uint BodyTriangles { get; set; }
    }
}
