/*
 * Turns a flat voxel array, stored z-fastest as x*Y*Z + y*Z + z, into a point cloud, a smoothed
 * isosurface mesh and a 3D texture for OpenGL drawing. GeneratePointCloud places one
 * intensity-weighted point per visible voxel and records the visible index bounds and plot range.
 * GenerateSurface reads those bounds to position its vertices, so it depends on GeneratePointCloud
 * having run first. It optionally oversamples the values by cubic interpolation and emits quad
 * faces where neighbouring cells differ in threshold flag, visibility or lie on the grid edge. It
 * then shares vertices through a per-corner index table, smooths them, averages normals and
 * normalises per-vertex values. The Complete... methods copy those CPU arrays into GL buffers on a
 * thread with a current OpenGL context, and the Draw... methods bind the buffers and issue the
 * draw calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using AlreDor.Model;
using CMUtils;
using GlmNet;

namespace AlreDor.CMGraphics
{
    public class CMGraphicsVolume
    {   
        /// <summary>
        /// Numeric values of the OpenGL enums used below, declared locally so they can be passed as
        /// uint to the gl wrapper calls.
        /// </summary>
        const uint GL_POINTS = 0;
        const uint GL_TRIANGLES = 4;
        const uint GL_CULL_FACE = 2884;
        const uint GL_UNSIGNED_BYTE = 5121;
        const uint GL_INT = 5124;
        const uint GL_UNSIGNED_INT = 5125;
        const uint GL_FLOAT = 5126;
        const uint GL_RGBA = 6408;
        const uint GL_TEXTURE_MAG_FILTER = 10240;
        const uint GL_TEXTURE_MIN_FILTER = 10241;
        const uint GL_TEXTURE_WRAP_S = 10242;
        const uint GL_TEXTURE_WRAP_T = 10243;
        const uint GL_TEXTURE_3D = 32879;
        const uint GL_TEXTURE_WRAP_R = 32882;
        const uint GL_TEXTURE0 = 33984;
        const uint GL_TEXTURE4 = 33988;
        const uint GL_ARRAY_BUFFER = 34962;
        const uint GL_ELEMENT_ARRAY_BUFFER = 34963;
        const uint GL_STATIC_DRAW = 35044;

        //The core Crystaldata
        private int DimensionX;
        private int DimensionY;
        private int DimensionZ;
        /// <summary>
        /// Voxel counts per axis of the original grid; the getter builds a new vector on each read,
        /// so changing a component of the returned value does not change the stored fields.
        /// </summary>
        CMIntVector Dimensions
        {
            get { return new CMIntVector(DimensionX, DimensionY, DimensionZ); }
            set { DimensionX = value.X; DimensionY = value.Y; DimensionZ = value.Z; }
        }

        /// <summary>
        /// Sample counts per axis after oversampling, derived from Dimensions by
        /// CalculateMeshWithOversampling; changing OversampleAmount alone does not update it. The
        /// corner grid used for vertices is one larger on each axis.
        /// </summary>
        CMIntVector MeshDimensions
        {
            get { return new CMIntVector(MeshDimensionX, MeshDimensionY, MeshDimensionZ); }
            set { MeshDimensionX = value.X; MeshDimensionY = value.Y; MeshDimensionZ = value.Z; }
        }
        
        //Mesh generation options
        public bool NeedsRegen { get; set; }
        float RadiusFraction { get; set; }
        /// <summary>
        /// Number of passes SmoothSurfaceVertices runs; the constructor sets it to
        /// kNumSmoothingIterations.
        /// </summary>
        int SmoothingLevel { get; set; }
        /// <summary>
        /// When set, threshold tests, point intensities and texture colours use each value's
        /// magnitude, and surface vertex flags take the sign of the raw value.
        /// </summary>
        public bool ShowAbsoluteValues { get; set; }
        /// <summary>
        /// Chooses how GeneratePointCloud and Generate3DTexture place voxels: periodic data covers
        /// the whole grid from a voxel-aligned origin, otherwise visible bounds and the raw voxel
        /// range are used.
        /// </summary>
        bool IsPeriodic { get; set; }

        //Raw mesh information; from the calculation of the isosurface from the volumetric dataset
        //Only calculated once per volume.
        
        //Dimensions
        private int MeshDimensionX;
        private int MeshDimensionY;
        private int MeshDimensionZ;

        //Volumetric mesh data, oversampled from the volume
        float[][][] MeshValues;
        
        //Oversampling rate (1 to 8) - specific to this volume and generated
        public int OversampleAmount { get; set; }

        //The isosurface volume
        CMGraphicsIsosurface Isosurface;
        /// <summary>
        /// Preview and main views each get their own GL objects, created on first use and filled
        /// from the same CPU arrays by the matching Complete... method.
        /// </summary>
        CMGraphicsIsosurface PreviewIsosurface;

        //The point clouds
        CMGraphicsPointCloud PointCloud;
        CMGraphicsPointCloud PreviewPointCloud;

        //Working volumes
        int[] _meshVolume;
        /// <summary>
        /// The array passed to the constructor, held by reference; voxel (x, y, z) sits at
        /// x*DimensionY*DimensionZ + y*DimensionZ + z.
        /// </summary>
        CMVoxelRec[] _crystalVolume;

        //The final mesh
        int numberOfVertices;
        /// <summary>
        /// Per-vertex normal accumulators, allocated by GenerateSurfaceMesh and released at the end
        /// of GenerateSurfaceNormals.
        /// </summary>
        CMSurfaceMeshVertexRec[]
        linkedVertices;
        /// <summary>
        /// vertices collects x, y, z triples as AddVertex creates vertices; values ends up holding
        /// one averaged raw data value per vertex.
        /// </summary>
        List<float> vertices, values;
        /// <summary>
        /// Zero-based vertex indices, six per quad face (two triangles).
        /// </summary>
        uint[] allFaceIndices;
        /// <summary>
        /// vertexDataOne and vertexDataTwo are the two smoothing buffers; vertexDataFront and
        /// vertexDataBack point at them and swap after each pass, while originalVertexData keeps
        /// the unsmoothed positions that displacements are measured from.
        /// </summary>
        float[] vertexDataOne, vertexDataTwo, originalVertexData, vertexDataFront, vertexDataBack;
        /// <summary>
        /// Holds the number of indices written to allFaceIndices, three per triangle, which is the
        /// count GenerateSurfaceNormals steps through and DrawElements takes.
        /// </summary>
        uint numberOfTriangles;

        /// <summary>
        /// Bounding box, in corner-grid coordinates, of corners the long AddVertex overload has
        /// given a vertex; SmoothSurfaceVertices limits its sweep to it.
        /// </summary>
        CMIntVector MeshRangeMin, MeshRangeMax;

        int[] visibleDimensions = new int[3];

        /// <summary>
        /// Builds the 3D texture on first access and caches its name; zero means not yet created,
        /// which works because glGenTextures does not hand out zero. Must be read on a thread with
        /// a current GL context.
        /// </summary>
        public uint GLTexture
        {
            get
            {
                if (TextureObject == 0)
                    TextureObject = Generate3DTexture();
                return TextureObject;
            }
        }

        /// <summary>
        /// A separate texture object for the preview, built by the same routine on its own first
        /// access.
        /// </summary>
        public uint GLPreviewTexture
        {
            get
            {
                if (PreviewTextureObject == 0)
                    PreviewTextureObject = Generate3DTexture();
                return PreviewTextureObject;
            }
        }

        uint TextureObject;
        uint PreviewTextureObject;

        /// <summary>
        /// Stores the inputs, sets the default threshold band and smoothing level, and fixes the
        /// oversampling factor and mesh size. No geometry or GL objects are built here; those come
        /// from GeneratePointCloud, GenerateSurface and the Complete... methods.
        /// </summary>
        public CMGraphicsVolume(CMVoxelRec[] volume, CMIntVector numVoxels, CMRange theDataRange, CMVector voxelSize, CMVector inputPlotRangeMin, CMVector inputPlotRangeMax, bool periodic, bool showAbsoluteValues, bool allowOversampling)
        {
            numberOfVertices = 0;
            numberOfTriangles = 0;
            SmoothingLevel = kNumSmoothingIterations;

            Dimensions = numVoxels;
            MeshDimensions = new CMIntVector(0, 0, 0);
            MeshValues = null;
            OversampleAmount = 1;

            _crystalVolume = volume;
            
            TextureObject = 0;
            PreviewTextureObject = 0;
            
            // Default threshold band; GenerateSurface replaces it, and the visibility and flag
            // helpers read these fields directly.
            thresholdMin = 0.1f; thresholdMax = 1.0f;
            DataRange = theDataRange;
            VoxelSize = voxelSize;
            RawVoxelRangeMin = inputPlotRangeMin;
            RawVoxelRangeMax = inputPlotRangeMax;

            NeedsRegen = true;
            IsPeriodic = periodic;
            ShowAbsoluteValues = showAbsoluteValues;
            
            PreviewPointCloud = null;
            PointCloud = null;

            PreviewIsosurface = null;
            Isosurface = null;

            VisibleVoxelRangeMin = new CMVector();
            VisibleVoxelRangeMax = new CMVector();
            MinIndices = new CMIntVector();
            MaxIndices = new CMIntVector();
            
            CalculateMeshWithOversampling(allowOversampling);
        }

        /// <summary>
        /// Picks an oversampling factor aiming at about 200 samples per axis on average, then
        /// derives MeshDimensions. Only grids averaging under 100 voxels with at least 4 per axis
        /// are oversampled, since the cubic interpolation needs a four-voxel window. Example:
        /// 10x12x14 averages 12, 200/12 = 16 is clamped to 8, giving MeshDimensions 73x89x105; an
        /// average of 50 gives a factor of 4.
        /// </summary>
        void CalculateMeshWithOversampling(bool allowOversampling)
        {
            OversampleAmount = 1;
            if (allowOversampling)
            {
                var averageDim = (Dimensions.X + Dimensions.Y + Dimensions.Z)/3;
                if (averageDim > 0 && averageDim < 100 && Dimensions.X >= 4 && Dimensions.Y >= 4 && Dimensions.Z >= 4)
                {
                    OversampleAmount = 200/averageDim;
                    if (OversampleAmount < 1) OversampleAmount = 1;
                    else if (OversampleAmount > 8) OversampleAmount = 8;
                }
            } 
            // Oversampling inserts OversampleAmount - 1 samples between each pair of original
            // voxels, so both ends of each axis stay on original samples. MeshValues is cleared
            // because its size no longer matches.
            MeshDimensions = new CMIntVector(1 + (Dimensions.X-1)*OversampleAmount, 1 + (Dimensions.Y-1)*OversampleAmount, 1 + (Dimensions.Z-1)*OversampleAmount);
            MeshValues = null;
        }

        /// <summary>
        /// Calculates a volume for use as offsets to mesh vertices
        /// </summary>
        public void AlignVolume()
        {
            DiscardMeshValues();
            // Sized from the original Dimensions with three slots per corner; GenerateSurface
            // allocates its own table from MeshDimensions, so this one is replaced on the next
            // surface build.
            _meshVolume = new int[(Dimensions.X + 1)*(Dimensions.Y + 1)*(Dimensions.Z + 1)*3];
        }

        /// <summary>
        /// VoxelSize is the spacing per axis; the Raw range is where the dataset's voxels sit, the
        /// Visible range spans the positions of the first and last visible voxels, and PlotRange is
        /// the range last passed to GeneratePointCloud.
        /// </summary>
        CMVector VoxelSize;
        CMVector RawVoxelRangeMin, RawVoxelRangeMax, VisibleVoxelRangeMin, VisibleVoxelRangeMax, PlotRangeMin, PlotRangeMax;
        /// <summary>
        /// Inclusive index bounds of the visible voxels, written by GeneratePointCloud and used by
        /// AddVertex to place vertices.
        /// </summary>
        CMIntVector MinIndices, MaxIndices;
        
        /// <summary>
        /// Point-cloud arrays: three floats and one intensity per point; only the first
        /// NumberOfPoints entries are filled and uploaded.
        /// </summary>
        float[] VertexData = null;
        float[] IntensityData = null;
        int NumberOfPoints;

        /// <summary>
        /// Finds which voxels are visible and where, then lays out one point per visible voxel.
        /// Besides the point arrays it sets PlotRangeMin/Max, MinIndices/MaxIndices and
        /// VisibleVoxelRangeMin/Max, which GenerateSurface and Generate3DTexture read, so running
        /// it first keeps their output consistent with this range.
        /// </summary>
        public void GeneratePointCloud(CMVector rangeMin, CMVector rangeMax)
        {
            PlotRangeMin = rangeMin;
            PlotRangeMax = rangeMax;

            var volume = _crystalVolume;

            // stepX is the distance in the flat array between neighbouring x slices and stepZ the
            // distance between neighbouring y rows, matching the z-fastest layout.
            var stepX = Dimensions.Y*Dimensions.Z;
            var stepZ = Dimensions.Z;
            var range = (float) (DataRange.Max - DataRange.Min);
            var numVisibleVoxels = (long) 0;
            var minRange = new CMVector();

            // Periodic data fills the whole grid, so the bounds are the full index range and the
            // origin is moved to the first multiple of VoxelSize at or above rangeMin. Example:
            // VoxelSize 0.5 and rangeMin -1.2 give floor(-2.4) = -3, so -1.5, which is below -1.2
            // and is raised to -1.0. The count here is the whole grid; the fill loop below still
            // skips voxels not marked visible.
            if (IsPeriodic)
            {
                numVisibleVoxels = Dimensions.X*
                                   Dimensions.Y*Dimensions.Z;
                for (var i = 0; i < 3; i++)
                {
                    MinIndices[i] = 0;
                    MaxIndices[i] = Dimensions[i] - 1;
                    minRange[i] = VoxelSize[i]*Math.Floor(rangeMin[i]/VoxelSize[i]);
                    if (minRange[i] < rangeMin[i])
                        minRange[i] += VoxelSize[i];
                }
            }
            else
            {
                //Find out how many voxels are actually visible and their indices
                for (var i = 0; i < 3; i++)
                {
                    // Bounds start inverted (minimum at the size, maximum at 0) so the first
                    // visible voxel sets both; with nothing visible they stay inverted.
                    MinIndices[i] = Dimensions[i];
                    MaxIndices[i] = 0;
                }
                // One pass counts the visible voxels and widens the bounding box of their indices.
                for (var x = 0; x < DimensionX; x++)
                    for (var y = 0; y < DimensionY; y++)
                        for (var z = 0; z < DimensionZ; z++)
                        {
                            //Retrieve value
                            var index = x*stepX + y*stepZ + z;
                            if (volume[index].Visible)
                            {
                                numVisibleVoxels++;
                                if (x < MinIndices.X) MinIndices.X = x;
                                if (y < MinIndices.Y) MinIndices.Y = y;
                                if (z < MinIndices.Z) MinIndices.Z = z;
                                if (x > MaxIndices.X) MaxIndices.X = x;
                                if (y > MaxIndices.Y) MaxIndices.Y = y;
                                if (z > MaxIndices.Z) MaxIndices.Z = z;
                            }
                        }
                // Non-periodic points start at the raw range minimum without snapping.
                minRange = RawVoxelRangeMin;
            }
            // Visible range = origin plus the first and last visible indices times the voxel size;
            // e.g. origin 2.0, VoxelSize 0.5 and MinIndices 3 give 3.5.
            for (var i = 0; i < 3; i++)
            {
                VisibleVoxelRangeMin[i] = minRange[i] + MinIndices[i]*VoxelSize[i];
                VisibleVoxelRangeMax[i] = minRange[i] + MaxIndices[i]*VoxelSize[i];
            } 

            //Build point cloud
            if (numVisibleVoxels == 0) return;
            // The arrays are sized to the whole bounding box of visible voxels, an upper bound on
            // the point count; the return on zero visible voxels above leaves the previous point
            // data in place.
            var indexRange = new CMIntVector();
            indexRange.X = MaxIndices.X - MinIndices.X + 1;
            indexRange.Y = MaxIndices.Y - MinIndices.Y + 1;
            indexRange.Z = MaxIndices.Z - MinIndices.Z + 1;
            long allIndices = indexRange.X*indexRange.Y*indexRange.Z;
            
            VertexData = new float[3*allIndices];
            IntensityData = new float[allIndices];

            // index1 counts only the voxels written, so the arrays are packed and NumberOfPoints
            // can be smaller than their length.
            int index1 = 0;
            for (var x = MinIndices.X; x <= MaxIndices.X; x++)
                for (var y = MinIndices.Y; y <= MaxIndices.Y; y++)
                    for (var z = MinIndices.Z; z <= MaxIndices.Z; z++)
                    {
                        // Same flat index as the scan; each point's position is origin plus index
                        // times VoxelSize on each axis.
                        var index = x*stepX + y*stepZ + z;
                        // Intensity maps DataRange.Min to 0 and DataRange.Max to 1; e.g. with
                        // range -2..2 a value of 1 gives 3/4 = 0.75. In absolute mode the
                        // magnitude is mapped against the same range.
                        if (volume[index].Visible)
                        {
                            //Calculate Full 3D Coordinates.
                            VertexData[index1*3] = (float)(minRange.X + x*VoxelSize.X);
                            VertexData[index1*3+1] = (float) (minRange.Y + y*VoxelSize.Y);
                            VertexData[index1*3+2] = (float)(minRange.Z + z*VoxelSize.Z);

                            //Also store the transparency value
                            if (ShowAbsoluteValues)
                                IntensityData[index1] = (float) (Math.Abs(volume[index].Value) - DataRange.Min)/range;
                            else
                                IntensityData[index1] = (float) (volume[index].Value - DataRange.Min)/range;

                            index1++;
                        }
                    }
            // The Complete...PointCloud methods upload only this many points.
            NumberOfPoints = index1;
        }

        /// <summary>
        /// Inclusive band a (possibly absolute) sample value must fall in to count as inside the
        /// surface; below it gives flag -1, above it +1.
        /// </summary>
        float thresholdMin;
        float thresholdMax;
        /// <summary>
        /// Minimum and maximum data values, used to map intensities, vertex values and texture
        /// colours to 0..1.
        /// </summary>
        CMRange DataRange;
        
        /// <summary>
        /// Rebuilds the whole isosurface for a threshold band. The steps depend on their order:
        /// face generation fills the vertex list, index list, corner table and per-vertex values;
        /// the mesh step copies vertices into the smoothing buffers; smoothing walks the corner
        /// table; normals use the smoothed positions; values are then normalised. The result stays
        /// in CPU arrays until a CompleteSurface... method uploads it.
        /// </summary>
        public void GenerateSurface(float threshMin, float threshMax)
        {
            //This will store the volumetric data
            thresholdMin = threshMin;
            thresholdMax = threshMax;
            numberOfTriangles = 0;
            numberOfVertices = 0;
            
            // MeshValues exists only when oversampling; with a factor of 1 the helpers read the
            // voxel array directly, since mesh and voxel indices then coincide.
            if (OversampleAmount > 1)
            {
                GenerateMeshValues();
            }
            else
            {
                MeshValues = null;
            }
            // One more corner than samples on each axis, three vertex slots per corner (for
            // neighbour flags -1, 0 and +1); zero means no vertex yet, so a fresh table is needed
            // for each build.
            _meshVolume = new int[(MeshDimensions.X + 1) * (MeshDimensions.Y + 1) * (MeshDimensions.Z + 1) * 3];
            vertices = new List<float>();
            values = new List<float>();
            GenerateSurfacePoints();

            GenerateSurfaceMesh();
            SmoothSurfaceVertices();

            GenerateSurfaceNormals();

            CompleteSurface();
            
            // The oversampled grid is only needed while building, so the reference is dropped to
            // free its memory.
            DiscardMeshValues();

            NeedsRegen = false;
        }

        /// <summary>
        /// One unit normal per vertex, packed in vertex order by GenerateSurfaceNormals.
        /// </summary>
        float[] vertexNormals = null;

        /// <summary>
        /// Normalised per-vertex values; null until the first GenerateSurface finishes, which the
        /// CompleteSurface... methods test before uploading.
        /// </summary>
        float[] vertexValues = null;

        /// <summary>
        /// Per-vertex integer flags (neighbour flag times sign); the array is longer than the
        /// vertex count and only numberOfVertices entries are uploaded.
        /// </summary>
        int[] vertexFlags = null;

        /* ----------- GENERATE FULL-RESOLUTION MESH OF VOXELS ------------------------*/

        const int kNumSmoothingIterations = 8;
        const float kDisplacementThreshold = 0.25F;
        
        /// <summary>
        /// 
        /// Expand the mesh to OversampleFactor
        /// For each vertex, use bicubic interpolation to work out the value at that point, and create a new mesh for that value
        /// 
        /// </summary>
        void GenerateMeshValues()
        {
            BicubicGenerateMeshValues();
        }

        /// <summary>
        /// Fills MeshValues in three separable passes, each reading only what earlier passes wrote:
        /// along x on rows where y and z are multiples of OversampleAmount, then along y on planes
        /// where z is a multiple, then along z everywhere. Each parallel iteration writes its own
        /// slice, so the passes need no locking but must run in this order.
        /// </summary>
        void BicubicGenerateMeshValues()
        {
            // With a factor of 1 MeshDimensions equals Dimensions and there is nothing to insert.
            if (OversampleAmount < 2) return;
            var oldDimensions = Dimensions;
            //Only oversample with > 1x oversampling
            MeshValues = new float[MeshDimensions.X][][];
            for (var x = 0; x < MeshDimensions.X; x++)
            {
                MeshValues[x] = new float[MeshDimensions.Y][];
                for (var y = 0; y < MeshDimensions.Y; y++)
                {
                    MeshValues[x][y] = new float[MeshDimensions.Z];
                }
            }
            // Step between inserted samples in original-voxel units; at factor 4 the inserted
            // positions are 0.25, 0.5 and 0.75 along a segment.
            var deltaFrac = 1.0F / OversampleAmount;
            
            //1. Iterate for Z
            Parallel.For(0, oldDimensions.Z, iz =>
            {
                // Original slice iz lands at mesh slice iz * OversampleAmount; ny advances by the
                // factor per original row, so it names the mesh row of original row y.
                var nz = iz * OversampleAmount;
                var ny = 0;
                //There are two main ways to do oversampling with cubic interpolation. Let's assume we're going from:
                //A B C D E to X X X X X X X X X X X X X X X
                //Approach 1: Interpolate A->E between the entire range, and treat edge cases specially
                //This works best if everything is cubic. Disadvantage if things aren't cubic; we take a long time away from where we
                //need to be. However, much less edge cases.

                //Approach 2: Interpolate A->B as between A and B, and then B->C, etc.
                //This works better if things aren't cubic; we lose information a little quicker.

                //Approach 1.
                for (var y = 0; y < Dimensions.Y; y++)
                {
                    //Position: set to -1 at the start (i.e, first point we want to interpolate, which is at oversamp - 1)
                    //Otherwise, set to 0 so we interpolate between A and E strictly for all indices without a special case
                    var nx = 0;
                    // Segment x..x+1 uses a four-voxel window starting at p1: the first segment
                    // takes voxels 0-3 with positions in (-1, 0), the last takes the final four
                    // with positions in (1, 2), and others take x-1..x+2 with positions in (0, 1).
                    // This keeps the window inside the grid, which is why at least four voxels per
                    // axis are required.
                    for (var x = 0; x < Dimensions.X - 1; x++)
                    {
                        float position;
                        int p1;
                        if (x == 0)
                        {
                            p1 = 0;
                            position = -1.0F;
                        }
                        else if (x == Dimensions.X - 2)
                        {
                            p1 = x - 2;
                            position = 1.0F;
                        }
                        else
                        {
                            p1 = x - 1;
                            position = 0.0F;
                        }
                        var xValues = new float[4];
                        for (var i = 0; i < 4; i++)
                            xValues[i] = CrystalVolume(p1 + i, y, iz).Value;
                        //Set this value to oversamp - 1 for this position (which is iZ*oversamp + oversamp - 1, but note that we have pre-multiplied iz by
                        //oversamp, so we can use that
                        MeshValues[nx][ny][nz] = CrystalVolume(x, y, iz).Value;
                        // The original voxel is copied to the segment start, then OversampleAmount
                        // - 1 interpolated values follow; e.g. at factor 2 a middle segment gets
                        // one value at position 0.5.
                        position += deltaFrac;
                        nx++;
                        for (var i = 1; i < OversampleAmount; i++)
                        {
                            MeshValues[nx][ny][nz] = BicubicInterpolate(position, xValues);
                            position += deltaFrac;
                            nx++;
                        }
                    }
                    // The loop stops one short of the last voxel, so the row's final original
                    // value is copied here; nx then equals MeshDimensions.X - 1.
                    MeshValues[nx][ny][nz] = CrystalVolume(Dimensions.X - 1, y, iz).Value;
                    ny += OversampleAmount;
                }
            });
            
            //At the end of this stage, the remaining z values are filled for one of three combinations of X and Y
            //Now we interpolate Y whenever Z is an exact multiple of oversampling

            //2. Interpolate Y whenever Z is a multiple of OversampleFactor.
            Parallel.For(0, oldDimensions.Z, iz =>
            {
                // Pass 2 runs over every mesh column ix, including those pass 1 interpolated, and
                // fills between rows that are multiples of OversampleAmount; those multiple rows
                // were written by pass 1 and are skipped, not rewritten.
                var nz = iz * OversampleAmount;
                //For each X
                for (var ix = 0; ix < MeshDimensions.X; ix++)
                {
                    //Position: set to -1 at the start (i.e, first point we want to interpolate, which is at oversamp - 1, though note
                    //that we interpolate based on iy because it's the unoversampled value)
                    //Otherwise, set to 0 so we interpolate between A and E strictly for all indices without a special case
                    var ny = 0;
                    for (var y = 0; y < Dimensions.Y - 1; y++)
                    {
                        float position;
                        int p1;
                        if (y == 0)
                        {
                            p1 = 0;
                            position = -1.0F;
                        } else if (y == Dimensions.Y - 2) {
                            // ny is the mesh row of original row y here, so p1 picks four original
                            // rows spaced OversampleAmount apart that end at the last row; e.g.
                            // factor 4 and y = Dimensions.Y - 2 give p1 = (y - 2) * 4.
                            p1 = ny - 2*OversampleAmount;
                            position = 1.0F;
                        }
                        else
                        {
                            p1 = ny - OversampleAmount;
                            position = 0.0F;
                        }
                        var xValues = new float[4];
                        for (var i = 0; i < 4; i++)
                            xValues[i] = MeshValues[ix][p1 + i*OversampleAmount][nz];
                        position += deltaFrac;
                        ny++;
                        for (var i = 1; i < OversampleAmount; i++)
                        {
                            MeshValues[ix][ny][nz] = BicubicInterpolate(position, xValues);
                            position += deltaFrac;
                            ny++;
                        }
                    }
                }
            });

            //3. Interpolate X whenever both Z and Y are multiples of oversample
            Parallel.For(0, MeshDimensions.X, iix =>
            {
                // Pass 3 covers every mesh column and row, now filled at z multiples of
                // OversampleAmount, and fills the gaps along z; each parallel iteration owns one x
                // plane.
                for (var iiy = 0; iiy < MeshDimensions.Y; iiy++)
                {
                    //Position: set to -1 at the start (i.e, first point we want to interpolate, which is at oversamp - 1, though note
                    //that we interpolate based on iy because it's the unoversampled value)
                    //Otherwise, set to 0 so we interpolate between A and E strictly for all indices without a special case
                    var iiz = 0;
                    for (var z = 0; z < Dimensions.Z - 1; z++)
                    {
                        float position;
                        int p1;
                        if (z == 0)
                        {
                            p1 = 0;
                            position = -1.0F;
                        }
                        else if (z == Dimensions.Z - 2)
                        {
                            p1 = iiz - 2*OversampleAmount;
                            position = 1.0F;
                        }
                        else
                        {
                            p1 = iiz - OversampleAmount;
                            position = 0.0F;
                        }
                        var xValues = new float[4];
                        for (var i = 0; i < 4; i++)
                            xValues[i] = MeshValues[iix][iiy][p1 + i*OversampleAmount];
                        position += deltaFrac;
                        iiz++;
                        for (var i = 1; i < OversampleAmount; i++)
                        {
                            MeshValues[iix][iiy][iiz] = BicubicInterpolate(position, xValues);
                            position += deltaFrac;
                            iiz++;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// BicubicInterpolate
        ///
        /// Given a specific position, performs a bicubic interpolation of values and returns a value at that point.
        /// </summary>
        /// <param name="frac"></param>
        /// <param name="values"></param>
        float BicubicInterpolate(float frac, float[] values)
        {
            float c3;
            float c2;
            float c1;
            float c0;
            // frac below 0 selects the segment values[0]..values[1], above 1 the segment
            // values[2]..values[3], otherwise values[1]..values[2], and frac is shifted into 0..1
            // for that segment. c1 and c0 are the segment's end values, c3 and c2 its start and
            // end slopes: half the neighbour difference where both neighbours exist, a one-sided
            // difference at the window's ends.
            if (frac < 0.0)
            {
                c3 = values[1] - values[0];
                c2 = 0.5F * (values[2] - values[0]);
                c1 = values[0];
                c0 = values[1];
                frac += 1.0F;
            }
            else if (frac > 1.0)
            {
                c3 = 0.5F*(values[3] - values[1]);
                c2 = values[3] - values[2];
                c1 = values[2];
                c0 = values[3];
                frac -= 1.0F;
            }
            else
            {
                c3 = 0.5F * (values[2] - values[0]);
                c2 = 0.5F * (values[3] - values[1]);
                c1 = values[1];
                c0 = values[2];
            }
            // Cubic Hermite basis: w0 and w2 weight the end values, w1 and w3 the slopes, so frac
            // 0 returns c1 and frac 1 returns c0. Example: values 0, 1, 2, 3 at frac 0.5 give
            // weights 0.5, 0.125, 0.5, -0.125 and 0.5 + 0.125 + 1 - 0.125 = 1.5, so linear data is
            // reproduced.
            var w0 = (1 + 2 * frac) * (1 - frac) * (1 - frac);
            var w1 = frac * (1 - frac) * (1 - frac);
            var w2 = frac * frac * (3 - 2 * frac);
            var w3 = frac * frac * (frac - 1);
            return w0 * c1 + w1 * c3 + w2 * c0 + w3 * c2;
        }

        void DiscardMeshValues()
        {
            if (MeshValues != null)
            {
                MeshValues = null;
            }
        }

        //Used to get neighbouring voxel coordinates from a given voxel coordinate set
        int[][] NeighbouringVoxels(int ix, int iy, int iz)
        {
            // Six face neighbours in the order -x, +x, -y, +y, -z, +z; coordinates may fall
            // outside the grid, which the callers' range checks handle.
            var nslices = new int[][]
            {
                new int[]{ix - 1, iy, iz},
                new int[]{ix + 1, iy, iz},
                new int[]{ix, iy - 1, iz},
                new int[]{ix, iy + 1, iz},
                new int[]{ix, iy, iz - 1},
                new int[]{ix, iy, iz + 1},
            };
            return nslices;
        }

        void GenerateSurfacePoints()
        {
            // Count of corners in the (MeshDimensions + 1)^3 grid; the per-vertex accumulators
            // below are sized from it.
            Int64 numberOfMeshDataBytes = (uint) ((MeshDimensions.X + 1)*(MeshDimensions.Y + 1)*(MeshDimensions.Z + 1));
            // One record list per mesh x plane, so each parallel iteration writes only its own
            // slot.
            var meshData = new CMMeshDataPlane[MeshDimensions.X];
            //It's safe to assume that in a plane, there are 6 potential mesh faces for each voxel.
            var numMeshDataInPlaneBytes = MeshDimensions.Y*MeshDimensions.Z*6;
            
            var crystalVolume = _crystalVolume;
            var meshValues = MeshValues;
            
            // Phase one, in parallel per x plane: for each cell whose original voxel is visible,
            // examine its six neighbours and record a face wherever a boundary belongs. Nothing
            // shared is written here; vertices are created afterwards in a sequential loop.
            Parallel.For(0, MeshDimensions.X, indexX =>
            {
                var indexXTemp = indexX;
                var plane = new CMMeshDataPlane();
                // A cell has at most six faces, so Y * Z * 6 records always fit; the array is
                // trimmed below.
                var tempPlane = new CMMeshDataRec[numMeshDataInPlaneBytes];
                var iIndex = 0;
                for (var indexYTemp = 0; indexYTemp < MeshDimensionY; indexYTemp++)
                {
                    for (var indexZTemp = 0; indexZTemp < MeshDimensionZ; indexZTemp++)
                    {
                        // Cells whose original voxel is not visible emit no faces themselves,
                        // though they can border faces emitted from a visible neighbour.
                        if (!CanShowVoxelAt(indexXTemp, indexYTemp, indexZTemp, ref crystalVolume))
                        {
                            continue;
                        }
                        var curVoxelFlag = FlagForVoxelAt(indexXTemp, indexYTemp, indexZTemp, ref crystalVolume, ref meshValues);
                        //Now, run check to see if any neighbouring face is not visible and create faces as necessary
                        var neighbours = NeighbouringVoxels(indexXTemp, indexYTemp, indexZTemp);
                        for (var faceIndex = 0; faceIndex < 6; faceIndex++)
                        {
                            var newpt2 = neighbours[faceIndex];
                            var n2x = newpt2[0];
                            var n2y = newpt2[1];
                            var n2z = newpt2[2];
                            if (IsVoxelVisibleAt(n2x, n2y, n2z, ref crystalVolume, ref meshValues))
                                //Face not added; both voxels visible
                                //We are only interested in the surfaces of the mesh. Not a mesh for each value - we are only
                                //overlaying a complex mesh over the structure!
                                continue;


                            // CanShowVoxelAt treats out-of-range neighbours as showable and
                            // FlagForVoxelAt gives them 0, so a neighbour beyond the grid edge
                            // goes through the else branch below.
                            var n2CanBeShown = CanShowVoxelAt(n2x, n2y, n2z, ref crystalVolume);
                            var n2Flag = FlagForVoxelAt(n2x, n2y, n2z, ref crystalVolume, ref meshValues);
                            //The next statement checks to see if we actually want to display a face between the values.
                            //A. If the current voxel is out of bounds and the neighbour isn't then we don't want to show the face.
                            //B. If the current voxel is out of bounds and the neighbour also is, then we always want to display a face,
                            //as they are either joined or not joined, so there is a face between them!
                            //The exception to this is on the extremes of the cube; we don't want to cap off the cube to view inside it
                            //This means we need to check both values.

                            var showFace = false;
                            //If both voxels are out of bounds, 'display' the face between them.
                            if (!n2CanBeShown && curVoxelFlag == 0)
                            {
                                showFace = true;
                            }
                            else //Otherwise, test to see if either value is out of bounds on the outer bounds of the mesh.
                            {
                                // Worked cases: an in-band cell next to an out-of-range neighbour
                                // gets a face only at the grid edge, which caps the surface there;
                                // an in-band cell next to a visible out-of-band cell fails this
                                // test but passes the flag test below. An out-of-band cell gets no
                                // face toward the outside of the grid.
                                if (curVoxelFlag == 0)
                                {
                                    if (n2x < indexXTemp) showFace = indexXTemp == 0;
                                    else if (n2x > indexXTemp) showFace = indexXTemp == MeshDimensionX - 1;
                                    else if (n2y < indexYTemp) showFace = indexYTemp == 0;
                                    else if (n2y > indexYTemp) showFace = indexYTemp == MeshDimensionY - 1;
                                    else if (newpt2[2] < indexZTemp) showFace = indexZTemp == 0;
                                    else if (newpt2[2] > indexZTemp) showFace = indexZTemp == MeshDimensionZ - 1;
                                }

                                //One voxel is valid and another is not, so create a face
                                if (!showFace && n2Flag != curVoxelFlag)
                                {
                                    // Flags differ, e.g. 0 against -1 or -1 against +1. The index
                                    // test only fails when the neighbour lies outside the grid, so
                                    // out-of-band cells never cap the grid's outer sides.
                                    if (n2x < indexXTemp) showFace = indexXTemp != 0;
                                    else if (n2x > indexXTemp) showFace = indexXTemp < MeshDimensionX - 1;
                                    else if (n2y < indexYTemp) showFace = indexYTemp != 0;
                                    else if (n2y > indexYTemp) showFace = indexYTemp < MeshDimensionY - 1;
                                    else if (n2z < indexZTemp) showFace = indexZTemp != 0;
                                    else if (n2z > indexZTemp) showFace = indexZTemp < MeshDimensionZ - 1;
                                }
                            }

                            if (showFace)
                            {
                                //Add a surface
                                var meshDataRec = new CMMeshDataRec();
                                // Only the two cell coordinates and the neighbour's flag are kept;
                                // the quad's corners are derived later from which axis and side
                                // the neighbour is on.
                                meshDataRec.curVoxel = new[] { indexXTemp, indexYTemp, indexZTemp };
                                meshDataRec.neighbourVoxel = newpt2;
                                meshDataRec.neighbourFlag = n2Flag;
                                tempPlane[iIndex++] = meshDataRec;
                            }
                        }
                    }
                }
                plane.numRecs = iIndex;
                if (iIndex > 0)
                {
                    Array.Resize(ref tempPlane, iIndex);
                    plane.plane = tempPlane;
                }
                else
                {
                    // plane stays null when the x plane has no faces, which the face loop checks
                    // before reading records.
                    plane.plane = null;
                }
                meshData[indexXTemp] = plane;
            });

            // Corner bounds start inverted so the first AddVertex call sets them.
            MeshRangeMin = new CMIntVector();
            MeshRangeMax = new CMIntVector();
            for (var i = 0; i < 3; i++)
            {
                MeshRangeMin[i] = Int32.MaxValue;
                MeshRangeMax[i] = Int32.MinValue;
            }

            // Per-vertex accumulators indexed by zero-based vertex number: number of faces, summed
            // cell value and the last flag written.
            var faceFlags = new int[numberOfMeshDataBytes*2];
            var nproxs = new float[numberOfMeshDataBytes*2];
            var countArray = new int[numberOfMeshDataBytes*2];
            //Create faces
            var numFaces = 0;
            for (var i = 0; i < MeshDimensions.X; i++)
            {
                numFaces += meshData[i].numRecs;
            }
            // Each face is a quad drawn as two triangles, six indices.
            numFaces *= 6;
            allFaceIndices = new uint[numFaces];
            var index = 0;
            // Phase two runs sequentially because AddVertex assigns vertex numbers and writes the
            // shared corner table, vertex list and bounds.
            for (var iIndex = 0; iIndex < MeshDimensions.X; iIndex++)
            {
                if (meshData[iIndex].plane == null) continue;
                for (var indexYTemp = 0; indexYTemp < meshData[iIndex].numRecs; indexYTemp++)
                {
                    var planeIndex = meshData[iIndex].plane[indexYTemp];

                    var indexY = planeIndex.curVoxel[1];
                    var indexZ = planeIndex.curVoxel[2];
                    float nprox;
                    // The value comes from the current cell, signed even in absolute mode, and is
                    // averaged into every vertex of the face.
                    if (MeshValues != null)
                        nprox = MeshValues[iIndex][indexY][indexZ];
                    else
                        nprox = CrystalVolume(iIndex, indexY, indexZ).Value;
                    

                    // In absolute mode the flag carries the sign of the raw value (Math.Sign gives
                    // -1, 0 or 1); otherwise the neighbour flag is used unchanged.
                    var curFlag = ShowAbsoluteValues ? Math.Sign(nprox) : 1;
                    var nextflag = planeIndex.neighbourFlag;
                    var pt1 = planeIndex.curVoxel;
                    var pt2 = planeIndex.neighbourVoxel;

                    // Corners are requested with the neighbour's flag, so faces bordering
                    // below-band and above-band regions can keep separate vertices at a shared
                    // corner (see AddVertex).
                    var fourVertices = GenerateFaceVertices(pt1, pt2);
                    // One-based vertex numbers of the four corners a, b, c, d; the six indices
                    // written below form triangles (a, c, b) and (c, a, d) after subtracting one,
                    // which together with the corner order sets the winding used by culling.
                    var faceIndices = new uint[4];

                    for (var j = 0; j < 4; j++)
                    {
                        faceIndices[j] = (uint) AddVertex(fourVertices[j][0], fourVertices[j][1],
                            fourVertices[j][2], nextflag);
                        // Reads back the slot AddVertex just filled to get the zero-based vertex
                        // number. Faces share vertices, so counts and sums accumulate while the
                        // flag is overwritten by the last face.
                        var curIndex = MeshVolume(fourVertices[j][0], fourVertices[j][1],
                            fourVertices[j][2], nextflag + 1)-1;
                        countArray[curIndex]++;
                        nproxs[curIndex] += nprox;
                        faceFlags[curIndex] = nextflag*curFlag;
                    }

                    //Add face index
                    allFaceIndices[index++] = faceIndices[0] - 1;
                    allFaceIndices[index++] = faceIndices[2] - 1;
                    allFaceIndices[index++] = faceIndices[1] - 1;
                    allFaceIndices[index++] = faceIndices[2] - 1;
                    allFaceIndices[index++] = faceIndices[0] - 1;
                    allFaceIndices[index++] = faceIndices[3] - 1;
                }
            }
            // Average cell value per vertex: sums divided by face counts, cut to the vertices
            // actually created; entries past numberOfVertices have zero counts and are dropped by
            // GetRange.
            values = nproxs.Select((v, i) => v/countArray[i]).ToList().GetRange(0, numberOfVertices);
            numberOfTriangles = (uint)index;
            vertexFlags = faceFlags;
        }

        /* ----------- GENERATE MESH ------------------------*/

        void GenerateSurfaceMesh()
        {
            // Three separate arrays, since smoothing reads one buffer while writing the other and
            // measures against the untouched original.
            vertexDataOne = vertices.ToArray();
            vertexDataFront = vertexDataOne;
            vertexDataTwo = vertices.ToArray();
            vertexDataBack = vertexDataTwo;
            originalVertexData = vertices.ToArray();
            // One normal accumulator slot per vertex, filled on demand by GenerateSurfaceNormals.
            linkedVertices = new CMSurfaceMeshVertexRec[vertices.Count/3];
        }

        //Adjust using laplacian smoothing
        void SmoothSurfaceVertices()
        {
            var smoothingTimer = Stopwatch.StartNew();
            var xmin = MeshRangeMin.X;
            var ymin = MeshRangeMin.Y;
            var zmin = MeshRangeMin.Z;
            // Maxima are inclusive, hence +1 for the exclusive loop bounds.
            var xmax = MeshRangeMax.X + 1;
            var ymax = MeshRangeMax.Y + 1;
            var zmax = MeshRangeMax.Z + 1;
            // Each pass reads only vertexDataFront and writes only vertexDataBack, then the two
            // swap, so updates within a pass do not feed each other and x planes can run in
            // parallel.
            for (var iits = 0; iits < SmoothingLevel; iits++)
            {
                Parallel.For(0, xmax - xmin, xIndex =>
                {
                    var ix = xmin + xIndex;
                    var indices = new int[3];
                    var sums = new float[3];
                    var divisors = new float[3];
                    var factors = new float[3];
                    var displacements = new float[3];
                    //Iterate through y and z
                    for (var iy = ymin; iy < ymax; iy++)
                        for (var iz = zmin; iz < zmax; iz++)
                        {
                            // A corner can hold up to three vertices (slots for neighbour flags
                            // -1, 0 and +1); each slot is smoothed only against the same slot in
                            // neighbouring corners.
                            for (var iArray = 0; iArray < 3; iArray++)
                            {
                                //Get this vertex
                                var meshIndex = MeshVolume(ix, iy, iz, iArray);

                                // Zero marks an empty slot; stored numbers are one-based.
                                if (meshIndex == 0) continue;

                                var p1 = (meshIndex - 1)*3;
                                sums[0] = sums[1] = sums[2] = 0.0F;
                                divisors[0] = divisors[1] = divisors[2] = 1.0F;

                                sums[0] = vertexDataFront[p1];
                                sums[1] = vertexDataFront[p1 + 1];
                                sums[2] = vertexDataFront[p1 + 2];
                                // An axis on which the corner lies on the grid's outer planes gets
                                // factor 0, so neighbours add nothing there and that coordinate
                                // stays at its original value, keeping the surface's edge in
                                // place.
                                factors[0] = ix > 0 && ix < MeshDimensionX - 1 ? 1.0F : 0.0F;
                                factors[1] = iy > 0 && iy < MeshDimensionY - 1 ? 1.0F : 0.0F;
                                factors[2] = iz > 0 && iz < MeshDimensionZ - 1 ? 1.0F : 0.0F;

                                // For each axis visit the neighbour one step below and above;
                                // neighbours at or beyond MeshDimensions - 1 on that axis, or with
                                // no vertex in this slot, are skipped.
                                for (var i = 0; i < 3; i++)
                                {
                                    indices[0] = indices[1] = indices[2] = 0;
                                    for (var j = -1; j < 2; j += 2)
                                    {
                                        indices[i] = j;
                                        var neighbourIndex = new[] {indices[0] + ix, indices[1] + iy, indices[2] + iz};
                                        const float offset = 0.0F;
                                        if (neighbourIndex[i] < 0 || neighbourIndex[i] >= MeshDimensions[i] - 1) continue;
                                        p1 = MeshVolume(neighbourIndex[0], neighbourIndex[1], neighbourIndex[2], iArray);
                                        if (p1 == 0) continue;
                                        p1 = (p1 - 1)*3;
                                        sums[0] += vertexDataFront[p1]*factors[0];
                                        sums[1] += vertexDataFront[p1 + 1]*factors[1];
                                        sums[2] += vertexDataFront[p1 + 2]*factors[2];
                                        sums[i] += offset*factors[i];
                                        divisors[0] += factors[0];
                                        divisors[1] += factors[1];
                                        divisors[2] += factors[2];
                                    }
                                }
                                // Each axis moves to the mean of the vertex and the neighbours
                                // found, but the shift is measured from the unsmoothed position
                                // and clamped to ±0.5 coordinate units, so repeated passes cannot
                                // drift further. Example: x 1.0 with neighbours 0.5 and 2.0 gives
                                // 3.5 / 3 ≈ 1.167, a shift of 0.167.
                                p1 = (meshIndex - 1)*3;
                                displacements[0] = sums[0]/divisors[0] - originalVertexData[p1];
                                displacements[0] = CMMath.Clamp(displacements[0], -0.5F, 0.5F);
                                displacements[1] = sums[1]/divisors[1] - originalVertexData[p1 + 1];
                                displacements[1] = CMMath.Clamp(displacements[1], -0.5F, 0.5F);
                                displacements[2] = sums[2]/divisors[2] - originalVertexData[p1 + 2];
                                displacements[2] = CMMath.Clamp(displacements[2], -0.5F, 0.5F);

                                vertexDataBack[p1] = originalVertexData[p1] + displacements[0];
                                vertexDataBack[p1 + 1] = originalVertexData[p1 + 1] + displacements[1];
                                vertexDataBack[p1 + 2] = originalVertexData[p1 + 2] + displacements[2];
                            }
                        }
                });
                // Swap so the next pass, and GenerateSurfaceNormals afterwards, reads the latest
                // positions; after the final swap vertexDataFront holds the result.
                var temp = vertexDataFront;
                vertexDataFront = vertexDataBack;
                vertexDataBack = temp;
            }
        }

        /// <summary>
        /// Each triangle's unit normal is added to its three vertices and every sum is then
        /// normalised, so triangle size does not weight the result. Every vertex comes from a quad
        /// corner that appears in the index list, so each gets at least one contribution and the
        /// packed output stays aligned with vertex numbers. linkedVertices is released at the end,
        /// so GenerateSurfaceMesh must allocate it again before another run.
        /// </summary>
        void GenerateSurfaceNormals()
        {
            CMSurfaceMeshVertexRec currentVertex;
            //Calculate normals for the lot
            for (var i = 0; i < numberOfTriangles; i += 3)
            {
                var i1 = (int) allFaceIndices[i];
                var i2 = (int) allFaceIndices[i + 1];
                var i3 = (int) allFaceIndices[i + 2];
                var p1 = new vec3(vertexDataFront[i1*3], vertexDataFront[i1*3 + 1], vertexDataFront[i1*3 + 2]);
                var p2 = new vec3(vertexDataFront[i2*3], vertexDataFront[i2*3 + 1], vertexDataFront[i2*3 + 2]);
                var p3 = new vec3(vertexDataFront[i3*3], vertexDataFront[i3*3 + 1], vertexDataFront[i3*3 + 2]);

                // Cross product of (p2 - p1) and (p2 - p3); its direction follows the winding set
                // in GenerateSurfacePoints.
                var normal = glm.cross(p2 - p1, p2 - p3);
                normal = glm.normalize(normal);

                //No need to flip the normal, the shader handles that for us
                currentVertex = linkedVertices[i1];
                if (currentVertex == null)
                {
                    linkedVertices[i1] = new CMSurfaceMeshVertexRec();
                    currentVertex = linkedVertices[i1];
                }
                currentVertex.norm[0] += normal.x;
                currentVertex.norm[1] += normal.y;
                currentVertex.norm[2] += normal.z;
                currentVertex.numNorms++;

                currentVertex = linkedVertices[i2];
                if (currentVertex == null)
                {
                    linkedVertices[i2] = new CMSurfaceMeshVertexRec();
                    currentVertex = linkedVertices[i2];
                }
                currentVertex.norm[0] += normal.x;
                currentVertex.norm[1] += normal.y;
                currentVertex.norm[2] += normal.z;
                currentVertex.numNorms++;

                currentVertex = linkedVertices[i3];
                if (currentVertex == null)
                {
                    linkedVertices[i3] = new CMSurfaceMeshVertexRec();
                    currentVertex = linkedVertices[i3];
                }
                currentVertex.norm[0] += normal.x;
                currentVertex.norm[1] += normal.y;
                currentVertex.norm[2] += normal.z;
                currentVertex.numNorms++;
            }

            var index = 0;
            vertexNormals = new float[linkedVertices.Length*3];
            for (var i = 0; i < linkedVertices.Length; i++)
            {
                if (linkedVertices[i] == null) continue;
                var vertex = linkedVertices[i];
                // Length of the summed unit normals, used to scale the sum back to length one.
                var d = (float) Math.Sqrt(vertex.norm[0]*vertex.norm[0] + vertex.norm[1]*vertex.norm[1] +
                                          vertex.norm[2]*vertex.norm[2]);
                vertexNormals[index*3] = vertex.norm[0]/d;
                vertexNormals[index*3 + 1] = vertex.norm[1]/d;
                vertexNormals[index*3 + 2] = vertex.norm[2]/d;
                index++;
            }
            // The accumulators are no longer needed once normals are packed.
            linkedVertices = null;
        }

        /// <summary>
        /// Maps each vertex's averaged value into 0..1 of the data range; e.g. range -2..2 and
        /// value 1 give 0.75. Setting vertexValues is what lets the CompleteSurface... methods
        /// proceed.
        /// </summary>
        void CompleteSurface()
        {
            var min = (float) DataRange.Min;
            var range = (float) (DataRange.Max - DataRange.Min);
            vertexValues = values.Select(v => (v - min)/range).ToArray();
        }

        /// <summary>
        /// Uploads the packed point arrays to the preview point cloud, creating its GL objects on
        /// first use; returns false until GeneratePointCloud has produced data. Needs a current GL
        /// context.
        /// </summary>
        public bool CompletePointCloudForPreview()
        {
            if (VertexData == null || IntensityData == null)
                return false;

            if (PreviewPointCloud == null) PreviewPointCloud = new CMGraphicsPointCloud();

            gl.BindVertexArray(PreviewPointCloud.VertexArray);
            gl.BindBuffer(GL_ARRAY_BUFFER, PreviewPointCloud.VertexBuffer);
            // 12 bytes per point is three floats; only NumberOfPoints entries are sent even though
            // the arrays may be longer.
            gl.BufferData(GL_ARRAY_BUFFER, 12 * NumberOfPoints, VertexData, GL_STATIC_DRAW);

            gl.BindBuffer(GL_ARRAY_BUFFER, PreviewPointCloud.IntensityBuffer);
            gl.BufferData(GL_ARRAY_BUFFER, 4 * NumberOfPoints, IntensityData, GL_STATIC_DRAW);

            PreviewPointCloud.NumberOfPoints = NumberOfPoints;

            return true;
        }

        /// <summary>
        /// Same upload into the main view's point cloud objects.
        /// </summary>
        public bool CompletePointCloudForMainView()
        {
            if (VertexData == null || IntensityData == null)
                return false;

            if (PointCloud == null) PointCloud = new CMGraphicsPointCloud();

            gl.BindVertexArray(PointCloud.VertexArray);
            gl.BindBuffer(GL_ARRAY_BUFFER, PointCloud.VertexBuffer);
            gl.BufferData(GL_ARRAY_BUFFER, 12 * NumberOfPoints, VertexData, GL_STATIC_DRAW);

            gl.BindBuffer(GL_ARRAY_BUFFER, PointCloud.IntensityBuffer);
            gl.BufferData(GL_ARRAY_BUFFER, 4 * NumberOfPoints, IntensityData, GL_STATIC_DRAW);

            PointCloud.NumberOfPoints = NumberOfPoints;

            return true;
        }

        /* Render buffer setup */
        /// <summary>
        /// Transfer vertices, normals and indices to the graphics card
        /// </summary>

        public bool CompleteSurfaceForPreview()
        {
            //Technically we are done: the functions to draw the volume will call this class, check for whether
            //a vertex array exists, and if not, run the routine to create the surface -
            //which will call this function to create the render buffers

            //The problem is, the other thread has to block on creating the render buffers
            if (vertexValues == null)
                return false;

            // Buffers are refilled on every call, so a regenerated surface replaces the old data
            // in the same GL objects.
            if (PreviewIsosurface == null) PreviewIsosurface = new CMGraphicsIsosurface();

            //Prepare to populate buffers
            gl.BindVertexArray(PreviewIsosurface.VertexArray);
            gl.BindBuffer(GL_ARRAY_BUFFER, PreviewIsosurface.VertexNormalBuffer);
            gl.BufferData(GL_ARRAY_BUFFER, 4 * vertexNormals.Length, vertexNormals, GL_STATIC_DRAW);

            gl.BindBuffer(GL_ARRAY_BUFFER, PreviewIsosurface.VertexBuffer);
            gl.BufferData(GL_ARRAY_BUFFER, vertexDataFront.Length*4, vertexDataFront, GL_STATIC_DRAW);
            
            gl.BindBuffer(GL_ARRAY_BUFFER, PreviewIsosurface.VertexValueBuffer);
            gl.BufferData(GL_ARRAY_BUFFER, vertexValues.Length*4, vertexValues, GL_STATIC_DRAW);

            gl.BindBuffer(GL_ARRAY_BUFFER, PreviewIsosurface.VertexFlagBuffer);
            // Flags go up as 4-byte ints, numberOfVertices of them; DrawIsosurface reads them
            // through an integer attribute.
            gl.BufferData(GL_ARRAY_BUFFER, numberOfVertices*4, vertexFlags, GL_STATIC_DRAW);

            gl.BindBuffer(GL_ELEMENT_ARRAY_BUFFER, PreviewIsosurface.MeshElementBuffer);
            gl.BufferData(GL_ELEMENT_ARRAY_BUFFER, 4 * allFaceIndices.Length, allFaceIndices, GL_STATIC_DRAW);
            
            // This is the index count, three per triangle, which is what DrawElements is given.
            PreviewIsosurface.NumberOfTriangles = numberOfTriangles;
            
            return true;
        }

        /// <summary>
        /// Mirrors the preview upload for the main view's isosurface objects; returns false until
        /// GenerateSurface has finished.
        /// </summary>
        public bool CompleteSurfaceForMainView()
        {
            if (vertexValues == null)
                return false;

            if(Isosurface == null) Isosurface = new CMGraphicsIsosurface();

            //Prepare to populate buffers
            gl.BindVertexArray(Isosurface.VertexArray);

            gl.BindBuffer(GL_ARRAY_BUFFER, Isosurface.VertexNormalBuffer);
            gl.BufferData(GL_ARRAY_BUFFER, 4 * vertexNormals.Length, vertexNormals, GL_STATIC_DRAW);

            gl.BindBuffer(GL_ARRAY_BUFFER, Isosurface.VertexBuffer);
            gl.BufferData(GL_ARRAY_BUFFER, vertexDataFront.Length * 4, vertexDataFront, GL_STATIC_DRAW);

            gl.BindBuffer(GL_ARRAY_BUFFER, Isosurface.VertexValueBuffer);
            gl.BufferData(GL_ARRAY_BUFFER, vertexValues.Length * 4, vertexValues, GL_STATIC_DRAW);

            gl.BindBuffer(GL_ARRAY_BUFFER, Isosurface.VertexFlagBuffer);
            gl.BufferData(GL_ARRAY_BUFFER, numberOfVertices * 4, vertexFlags, GL_STATIC_DRAW);

            gl.BindBuffer(GL_ELEMENT_ARRAY_BUFFER, Isosurface.MeshElementBuffer);
            gl.BufferData(GL_ELEMENT_ARRAY_BUFFER, 4 * allFaceIndices.Length, allFaceIndices, GL_STATIC_DRAW);

            Isosurface.NumberOfTriangles = numberOfTriangles;

            return true;
        }

        /// <summary>
        /// Builds an RGBA 3D texture with one texel per original voxel, the normalised value
        /// repeated in all four channels. Texture unit 4 is active during setup and unit 0 is
        /// restored afterwards. Non-periodic data is resampled through PlotRangeMin/Max, so it
        /// depends on GeneratePointCloud having set them.
        /// </summary>
        uint Generate3DTexture()
        {
            var textures = new uint[1];
            gl.GenTextures(1, textures);
            gl.ActiveTexture(GL_TEXTURE4);
            gl.BindTexture(GL_TEXTURE_3D, textures[0]);

            gl.TexParameteri(GL_TEXTURE_3D, GL_TEXTURE_WRAP_R, gl.CLAMP_TO_EDGE);
            gl.TexParameteri(GL_TEXTURE_3D, GL_TEXTURE_WRAP_S, gl.CLAMP_TO_EDGE);
            gl.TexParameteri(GL_TEXTURE_3D, GL_TEXTURE_WRAP_T, gl.CLAMP_TO_EDGE);

            gl.TexParameteri(GL_TEXTURE_3D, GL_TEXTURE_MAG_FILTER, gl.LINEAR);
            gl.TexParameteri(GL_TEXTURE_3D, GL_TEXTURE_MIN_FILTER, gl.LINEAR);

            // Texel count from the original grid; the byte buffer holds four bytes per texel in
            // the same z-fastest order as the voxel array.
            var allNumVoxels = (Int64) Dimensions.X*Dimensions.Y*Dimensions.Z;

            var textureBytes = new byte[allNumVoxels*4];
            var range = (float) (DataRange.Max - DataRange.Min);

            var volume = _crystalVolume;


            // The parallel loop reads a clone of the voxel array and locals taken from the fields.
            var crystalVolume = (CMVoxelRec[]) volume.Clone();
            var dimensions = Dimensions;
            var plotRangeMin = PlotRangeMin;
            var plotRangeMax = PlotRangeMax;
            var rawVoxelRangeMin = RawVoxelRangeMin;
            var rawVoxelRangeMax = RawVoxelRangeMax;
            var dataRangeMin = DataRange.Min;

            Parallel.For(0, allNumVoxels, iVoxel =>
            {
                float floatColour;
                // Periodic: texel i is voxel i. Otherwise the texel's position in the plot range
                // is found and looked up in the raw voxel grid; texels outside the raw range get
                // zero in all four channels.
                if (IsPeriodic)
                {
                    var value = crystalVolume[iVoxel].Value;
                    if (ShowAbsoluteValues) value = Math.Abs(value);
                    floatColour = (float) ((value - dataRangeMin)/range);
                }
                else
                {
                    var point =
                        CMVolumetricDataset.PointForVoxelNumber(iVoxel, dimensions, plotRangeMin, plotRangeMax);
                    if (CMVectorMath.InRange(point, rawVoxelRangeMin, rawVoxelRangeMax))
                    {
                        var iVox = CMVolumetricDataset.VoxelNumberForPoint(point, dimensions, rawVoxelRangeMin,
                            rawVoxelRangeMax);
                        var value = crystalVolume[iVox].Value;
                        if (ShowAbsoluteValues) value = Math.Abs(value);
                        floatColour = (float) ((value - dataRangeMin)/range);
                    }
                    else
                    {
                        floatColour = 0.0F;
                    }
                }
                // Scale 0..1 to 0..255 and truncate; e.g. 0.5 becomes 127.5 and then 127.
                floatColour *= 1.0F*0xFF;
                textureBytes[iVoxel*4] = (byte) floatColour;
                textureBytes[iVoxel*4 + 1] = (byte) floatColour;
                textureBytes[iVoxel*4 + 2] = (byte) floatColour;
                textureBytes[iVoxel*4 + 3] = (byte) floatColour;
            });

            // TexImage3D takes an unmanaged pointer here, so the bytes are copied into global
            // memory, which is freed after the upload.
            var mem = Marshal.AllocHGlobal((int) allNumVoxels*4);
            Marshal.Copy(textureBytes, 0, mem, (int) allNumVoxels*4);
            // Width, height and depth are Z, Y and X, matching the layout where z varies fastest.
            gl.TexImage3D(GL_TEXTURE_3D, 0, GL_RGBA, (uint) Dimensions.Z, (uint) Dimensions.Y, (uint) Dimensions.X,
                0, GL_RGBA, GL_UNSIGNED_BYTE, mem);

            // Restore the default texture unit so later binds go to unit 0.
            gl.ActiveTexture(GL_TEXTURE0);
            Marshal.FreeHGlobal(mem);

            return textures[0];
        }

        /// <summary>
        /// Binds positions to attribute 0 and intensities to attribute 1, sets whichever of the
        /// three uniforms the shader declares, and draws NumberOfPoints points. Does nothing before
        /// the matching CompletePointCloud... call or for a grid with an empty axis.
        /// </summary>
        public void DrawPointCloud(uint shader, CMStructure structure, bool preview)
        {
            CMGraphicsPointCloud pointCloud;
            if (preview) pointCloud = PreviewPointCloud;
            else pointCloud = PointCloud;
            if (pointCloud == null || Dimensions.X == 0 || Dimensions.Y == 0 || Dimensions.Z == 0) return;
            gl.BindVertexArray(pointCloud.VertexArray);
            gl.BindBuffer(GL_ARRAY_BUFFER, pointCloud.VertexBuffer);
            gl.VertexAttribPointer(0, 3, GL_FLOAT, false, 0, (IntPtr) 0);
            gl.EnableVertexAttribArray(0);
            gl.BindBuffer(GL_ARRAY_BUFFER, pointCloud.IntensityBuffer);
            gl.VertexAttribPointer(1, 1, GL_FLOAT, false, 0, (IntPtr) 0);
            gl.EnableVertexAttribArray(1);

            var modelMatrixLoc = gl.GetUniformLocation(shader, "orientationMatrix");
            // -1 means the shader has no such uniform; matrices are passed with the transpose flag
            // set.
            if (modelMatrixLoc != -1)
            {
                gl.UniformMatrix4fv(modelMatrixLoc, 1, 1, structure.OriMat.ToMat4().to_array());
            }

            modelMatrixLoc = gl.GetUniformLocation(shader, "rotationMatrix");
            if (modelMatrixLoc != -1)
            {
                gl.UniformMatrix4fv(modelMatrixLoc, 1, 1, structure.GLRotationMatrix.to_array());
            }

            modelMatrixLoc = gl.GetUniformLocation(shader, "structureCentre");
            if (modelMatrixLoc != -1)
            {
                gl.Uniform4f(modelMatrixLoc, (float) structure.PlotCentre.X, (float) structure.PlotCentre.Y,
                    (float) structure.PlotCentre.Z, 0);
            }
        
            gl.DrawArrays(GL_POINTS, 0, pointCloud.NumberOfPoints);
        }

        /// <summary>
        /// Binds positions (0), normals (1), values (2) and integer flags (3), then draws the
        /// indexed triangles with back-face culling on, which relies on the winding set during face
        /// generation. A missing buffer is reported and the draw is abandoned.
        /// </summary>
        public void DrawIsosurface(uint shader, CMStructure structure, bool preview)
        {
            CMGraphicsIsosurface isosurface;
            if (preview) isosurface = PreviewIsosurface;
            else isosurface = Isosurface;
            if (isosurface == null || isosurface.NumberOfTriangles == 0) return;
            gl.Enable(GL_CULL_FACE);
            gl.BindVertexArray(isosurface.VertexArray);
            if (!gl.IsBuffer(isosurface.VertexBuffer))
            {
                Console.WriteLine("NO VERTEX BUFFER!");
                SystemSounds.Asterisk.Play();
                return;
            }
            gl.BindBuffer(GL_ARRAY_BUFFER, isosurface.VertexBuffer);
            gl.VertexAttribPointer(0, 3, GL_FLOAT, false, 0, (IntPtr) 0);
            gl.EnableVertexAttribArray(0);
            if (!gl.IsBuffer(isosurface.VertexNormalBuffer))
            {
                Console.WriteLine("NO VERTEX NORMAL BUFFER!");
                SystemSounds.Asterisk.Play();
                return;
            }
            gl.BindBuffer(GL_ARRAY_BUFFER, isosurface.VertexNormalBuffer);
            gl.VertexAttribPointer(1, 3, GL_FLOAT, false, 0, (IntPtr) 0);
            gl.EnableVertexAttribArray(1);
            gl.BindBuffer(GL_ARRAY_BUFFER, isosurface.VertexFlagBuffer);
            // VertexAttribIPointer keeps the flags as integers instead of converting them to
            // floats.
            gl.VertexAttribIPointer(3, 1, GL_INT, 0, (IntPtr) 0);
            gl.EnableVertexAttribArray(3);
            if (!gl.IsBuffer(isosurface.VertexValueBuffer))
            {
                Console.WriteLine("NO VERTEX VALUE BUFFER!");
                SystemSounds.Asterisk.Play();
                return;
            }
            gl.BindBuffer(GL_ARRAY_BUFFER, isosurface.VertexValueBuffer);
            gl.VertexAttribPointer(2, 1, GL_FLOAT, false, 0, (IntPtr) 0);
            gl.EnableVertexAttribArray(2);
            if (!gl.IsBuffer(isosurface.MeshElementBuffer))
            {
                Console.WriteLine("NO MESH ELEMENT BUFFER!");
                SystemSounds.Asterisk.Play();
                return;
            }
            gl.BindBuffer(GL_ELEMENT_ARRAY_BUFFER, isosurface.MeshElementBuffer);

            //Get uniform locations
            var modelMatrixLoc = gl.GetUniformLocation(shader, "orientationMatrix");
            // Locations are not checked here; GL ignores a location of -1, so a shader lacking one
            // of these uniforms still draws.
            gl.UniformMatrix4fv(modelMatrixLoc, 1, 1, structure.OriMat.ToMat4().to_array());
            modelMatrixLoc = gl.GetUniformLocation(shader, "rotationMatrix");
            gl.UniformMatrix4fv(modelMatrixLoc, 1, 1, structure.GLRotationMatrix.to_array());
            modelMatrixLoc = gl.GetUniformLocation(shader, "structureCentre");
            gl.Uniform4f(modelMatrixLoc, (float) structure.PlotCentre.X, (float) structure.PlotCentre.Y,
                (float) structure.PlotCentre.Z, 0);
            // The count is the index count stored in NumberOfTriangles.
            gl.DrawElements(GL_TRIANGLES, (int) isosurface.NumberOfTriangles, GL_UNSIGNED_INT, (IntPtr) 0);
            gl.Disable(GL_CULL_FACE);
        }

        /// <summary>
        /// Reads a voxel by original-grid coordinates in z-fastest order; there is no range check
        /// beyond the array's own, so callers keep indices in range.
        /// </summary>
        CMVoxelRec CrystalVolume(int x, int y, int z)
        {
            var index = x*DimensionY*DimensionZ + y*DimensionZ + z;
            return _crystalVolume[index];
        }

        /// <summary>
        /// Corner table lookup: (MeshDimensions + 1) corners per axis, three slots each, slot =
        /// neighbour flag + 1, value = one-based vertex number or 0. Example: MeshDimensions 4x4x4,
        /// corner (1, 2, 3), slot 1 gives 1*5*5*3 + 2*5*3 + 3*3 + 1 = 115.
        /// </summary>
        int MeshVolume(int x, int y, int z, int flag)
        {
            var index = x*(MeshDimensionY + 1)*(MeshDimensionZ + 1)*3 + y*(MeshDimensionZ + 1)*3 + z*3 + flag;
            return _meshVolume[index];
        }

        /// <summary>
        /// Writes the same slot layout that MeshVolume reads.
        /// </summary>
        void SetMeshVolume(int x, int y, int z, int flag, int value)
        {
            var index = x*(MeshDimensionY + 1)*(MeshDimensionZ + 1)*3 + y*(MeshDimensionZ + 1)*3 + z*3 + flag;
            _meshVolume[index] = value;
        }

        /// <summary>
        /// Given two two vertices, generates faces for those vertices
        /// The order is in the opposite direction to that of the vertices (counter clockwise) so we can cull back faces for speed
        /// </summary>
        /// <param name="pt1"></param>
        /// <param name="pt2"></param>
        /// <returns></returns>
        int[][] GenerateFaceVertices(int[] pt1, int[] pt2)
        {
            // Cell (x, y, z) spans corners x..x+1, y..y+1, z..z+1; the neighbour's direction picks
            // which side to return, e.g. a neighbour at x - 1 gives the four corners with that x.
            // If pt2 equals pt1 no branch matches and the array holds nulls.
            var x = pt1[0];
            var y = pt1[1];
            var z = pt1[2];
            var faceVertices = new int[4][];
            if (pt2[0] < pt1[0])
            {
                faceVertices[0] = new[] { x, y, z };
                faceVertices[1] = new[] { x, y + 1, z };
                faceVertices[2] = new[] { x, y + 1, z + 1 };
                faceVertices[3] = new[] { x, y, z + 1 };
            }
            else if (pt2[0] > pt1[0])
            {
                faceVertices[0] = new[] { x + 1, y + 1, z };
                faceVertices[1] = new[] { x + 1, y, z };
                faceVertices[2] = new[] { x + 1, y, z + 1 };
                faceVertices[3] = new[] { x + 1, y + 1, z + 1 };
            }
            else if (pt2[1] < pt1[1])
            {
                faceVertices[0] = new[] { x, y, z + 1 };
                faceVertices[1] = new[] { x + 1, y, z + 1 };
                faceVertices[2] = new[] { x + 1, y, z };
                faceVertices[3] = new[] { x, y, z };
            }
            else if (pt2[1] > pt1[1])
            {
                faceVertices[0] = new[] { x, y + 1, z };
                faceVertices[1] = new[] { x + 1, y + 1, z };
                faceVertices[2] = new[] { x + 1, y + 1, z + 1 };
                faceVertices[3] = new[] { x, y + 1, z + 1 };
            }
            else if (pt2[2] < pt1[2])
            {
                faceVertices[0] = new[] { x + 1, y, z };
                faceVertices[1] = new[] { x + 1, y + 1, z };
                faceVertices[2] = new[] { x, y + 1, z };
                faceVertices[3] = new[] { x, y, z };
            }
            else if (pt2[2] > pt1[2])
            {
                faceVertices[0] = new[] { x, y, z + 1 };
                faceVertices[1] = new[] { x, y + 1, z + 1 };
                faceVertices[2] = new[] { x + 1, y + 1, z + 1 };
                faceVertices[3] = new[] { x + 1, y, z + 1 };
            }
            return faceVertices;
        }

        /// <summary>
        /// All face records from one mesh x plane; plane is null when numRecs is 0.
        /// </summary>
        struct CMMeshDataPlane
        {
            public CMMeshDataRec[] plane;
            public int numRecs;
        }

        /// <summary>
        /// A face between a cell and one of its six neighbours, with the neighbour's threshold
        /// flag.
        /// </summary>
        struct CMMeshDataRec
        {
            public int[] curVoxel;
            public int[] neighbourVoxel;
            public int neighbourFlag;
        }

        /// <summary>
        /// Inside the surface means within the mesh grid, original voxel (index / OversampleAmount)
        /// visible, and value inside the threshold band. Example at factor 4: mesh index 9 uses
        /// voxel 2 for visibility.
        /// </summary>
        bool IsVoxelVisibleAt(int ix, int iy, int iz)
        {
            if (ix < 0) return false;
            if (ix >= MeshDimensionX) return false;
            if (iy < 0) return false;
            if (iy >= MeshDimensionY) return false;
            if (iz < 0) return false;
            if (iz >= MeshDimensionZ) return false;
            if (CrystalVolume(ix/OversampleAmount, iy/OversampleAmount, iz/OversampleAmount).Visible)
            {
                var neighbourValue = ValueForVoxelAt(ix, iy, iz);
                return neighbourValue >= thresholdMin && neighbourValue <= thresholdMax;
            }
            return false;
        }

        /// <summary>
        /// With no MeshValues the mesh index is used directly as a voxel index, which matches only
        /// at OversampleAmount 1, the case in which GenerateSurface leaves MeshValues null.
        /// </summary>
        float ValueForVoxelAt(int ix, int iy, int iz)
        {
            float value;
            if (MeshValues != null)
                value = MeshValues[ix][iy][iz];
            else
                value = CrystalVolume(ix, iy, iz).Value;
            if (ShowAbsoluteValues) value = Math.Abs(value);
            return value;
        }

        /// <summary>
        /// -1 below the band, +1 above, 0 inside; positions outside the grid also give 0 and
        /// visibility is not checked. Example: band 0.1..1.0 and value 0.05 give -1.
        /// </summary>
        int FlagForVoxelAt(int x, int y, int z)
        {
            if (x < 0) return 0;
            if (x >= MeshDimensionX) return 0;
            if (y < 0) return 0;
            if (y >= MeshDimensionY) return 0;
            if (z < 0) return 0;
            if (z >= MeshDimensionZ) return 0;
            var value = ValueForVoxelAt(x, y, z);
            if (value < thresholdMin) return -1;
            if (value > thresholdMax) return 1;
            return 0;
        }

        /// <summary>
        /// Same test as the overload without arrays, but reads the arrays passed in, which
        /// GenerateSurfacePoints supplies from locals used by its parallel loop.
        /// </summary>
        bool IsVoxelVisibleAt(int ix, int iy, int iz, ref CMVoxelRec[] crystalVolume, ref float[][][] meshValues)
        {
            if (ix < 0) return false;
            if (ix >= MeshDimensionX) return false;
            if (iy < 0) return false;
            if (iy >= MeshDimensionY) return false;
            if (iz < 0) return false;
            if (iz >= MeshDimensionZ) return false;
            //Given we are now generating a mesh, the faces are the same as the voxel, but we now need to apply noise, we can still base the mesh on the
            //actual data though
            var oldIx = ix/OversampleAmount;
            var oldIy = iy/OversampleAmount;
            var oldIz = iz/OversampleAmount;
            var neighbourIndex = oldIx * DimensionY * DimensionZ + oldIy * DimensionZ + oldIz;
            if (crystalVolume[neighbourIndex].Visible)
            {
                //Test limits
                var neighbourValue = ValueForVoxelAt(ix, iy, iz, ref crystalVolume, ref meshValues);
                return neighbourValue >= thresholdMin && neighbourValue <= thresholdMax;
            }
            return false;
        }

        /// <summary>
        /// Same lookup as the first ValueForVoxelAt, reading the arrays passed in.
        /// </summary>
        float ValueForVoxelAt(int ix, int iy, int iz, ref CMVoxelRec[] crystalVolume, ref float[][][] meshValues)
        {
            float value;
            if (meshValues != null)
            {
                value = meshValues[ix][iy][iz];
            }
            else
            {
                var pIndex = ix * DimensionY * DimensionZ + iy * DimensionZ + iz;
                value = crystalVolume[pIndex].Value;
            }
            if (ShowAbsoluteValues) value = Math.Abs(value);
            return value;
        }

        /// <summary>
        /// As ValueForVoxelAt but keeps the sign even when ShowAbsoluteValues is set.
        /// </summary>
        float NotAbsoluteValueForVoxelAt(int ix, int iy, int iz, ref CMVoxelRec[] crystalVolume, ref float[][][] meshValues)
        {
            float value;
            if (meshValues != null)
            {
                value = meshValues[ix][iy][iz];
            }
            else
            {
                var pIndex = ix * DimensionY * DimensionZ + iy * DimensionZ + iz;
                value = crystalVolume[pIndex].Value;
            }
            return value;
        }

        /// <summary>
        /// Same flag rule as the first overload, reading the arrays passed in.
        /// </summary>
        int FlagForVoxelAt(int x, int y, int z, ref CMVoxelRec[] crystalVolume, ref float[][][] meshValues)
        {
            if (x < 0) return 0;
            if (x >= MeshDimensionX) return 0;
            if (y < 0) return 0;
            if (y >= MeshDimensionY) return 0;
            if (z < 0) return 0;
            if (z >= MeshDimensionZ) return 0;
            var value = ValueForVoxelAt(x, y, z, ref crystalVolume, ref meshValues);
            if (value < thresholdMin) return -1;
            if (value > thresholdMax) return 1;
            return 0;
        }

        /// <summary>
        /// Returns true outside the grid, so an out-of-range neighbour is not treated as a hidden
        /// voxel; inside it reports the original voxel's Visible flag.
        /// </summary>
        bool CanShowVoxelAt(int ix, int iy, int iz, ref CMVoxelRec[] crystalVolume)
        {
            if (ix < 0) return true;
            if (ix >= MeshDimensionX) return true;
            if (iy < 0) return true;
            if (iy >= MeshDimensionY) return true;
            if (iz < 0) return true;
            if (iz >= MeshDimensionZ) return true;
            var oldIx = ix/OversampleAmount;
            var oldIy = iy/OversampleAmount;
            var oldIz = iz/OversampleAmount;
            var index = oldIx * DimensionY * DimensionZ + oldIy * DimensionZ + oldIz;
            return crystalVolume[index].Visible;
        }

        /// <summary>
        /// Same rule as the overload above, reading _crystalVolume directly.
        /// </summary>
        bool CanShowVoxelAt(int ix, int iy, int iz)
        {
            if (ix < 0) return true;
            if (ix >= MeshDimensionX) return true;
            if (iy < 0) return true;
            if (iy >= MeshDimensionY) return true;
            if (iz < 0) return true;
            if (iz >= MeshDimensionZ) return true;
            var oldIx = ix/OversampleAmount;
            var oldIy = iy/OversampleAmount;
            var oldIz = iz/OversampleAmount;
            return CrystalVolume(oldIx, oldIy, oldIz).Visible;
        }

        /// <summary>
        /// Writes quad a, b, c, d as triangles (a, c, b) and (c, a, d), turning one-based numbers
        /// into zero-based ones, starting at index * 3, so index counts triangles and each call
        /// covers two.
        /// </summary>
        void AddFacesForVertices(long a, long b, long c, long d, Array faceIndexArray, long index)
        {
            long face1start = index * 3;
            faceIndexArray.SetValue((uint)a - 1, face1start++);
            faceIndexArray.SetValue((uint)c - 1, face1start++);
            faceIndexArray.SetValue((uint)b - 1, face1start++);
            faceIndexArray.SetValue((uint)c - 1, face1start++);
            faceIndexArray.SetValue((uint)a - 1, face1start++);
            faceIndexArray.SetValue((uint)d - 1, face1start++);
        }

        /// try to create a vertex if one does not already exist
        /// returns the index of the vertex in the vertices array
        int AddVertex(int ix, int iy, int iz, float[] vertexArray, int vertexFlag)
        {
            // Same slot rules as the long overload, but MeshRange is not widened and a new
            // position is written into vertexArray at (number - 1) * 3 rather than appended, so
            // vertexArray must already have room for it.
            var newIndex = MeshVolume(ix, iy, iz, vertexFlag + 1);
            var isNew = false;
            switch (vertexFlag)
            {
                    //If our flagged value is negative, first find out if this exists as a negative (or undetermined) value 
                    //If not, find out if it exists as any other value and use that.
                case -1:
                    if (newIndex == 0)
                    {
                        newIndex = MeshVolume(ix, iy, iz, 1);
                        if (newIndex == 0)
                        {
                            numberOfVertices = numberOfVertices + 1;
                            newIndex = numberOfVertices;
                            isNew = true;
                        }
                        SetMeshVolume(ix, iy, iz, 0, newIndex);
                    }
                    break;
                case 0:
                default:
                    if (newIndex == 0)
                    {
                        newIndex = MeshVolume(ix, iy, iz, 0);
                        if (newIndex == 0)
                        {
                            newIndex = MeshVolume(ix, iy, iz, 2);
                            if (newIndex == 0)
                            {
                                numberOfVertices = numberOfVertices + 1;
                                newIndex = numberOfVertices;
                                isNew = true;
                            }
                        }
                        SetMeshVolume(ix, iy, iz, 1, newIndex);
                    }
                    break;
                case 1:
                    if (newIndex == 0)
                    {
                        newIndex = MeshVolume(ix, iy, iz, 1);
                        if (newIndex == 0)
                        {
                            numberOfVertices = numberOfVertices + 1;
                            newIndex = numberOfVertices;
                            isNew = true;
                        }
                        SetMeshVolume(ix, iy, iz, 2, newIndex);
                    }
                    break;
            }

            if (isNew)
            {
                var verNum = (newIndex - 1)*3;
                
                // The corner sits half a sample before the sample index. It is converted to
                // original-voxel units and mapped linearly onto the visible range. At 2x, ix = 3
                // gives 2.5/2 = 1.25 voxel units, one voxel size each.
                vertexArray[verNum] = (float) (VisibleVoxelRangeMin.X + VoxelSize.X*((float)(1.0*(ix - 0.5)/(1.0*OversampleAmount) - MinIndices.X)));
                vertexArray[verNum + 1] = (float) (VisibleVoxelRangeMin.Y + VoxelSize.Y * ((float)(1.0 * (iy - 0.5) / (1.0 * OversampleAmount) - MinIndices.Y)));
                vertexArray[verNum + 2] = (float) (VisibleVoxelRangeMin.Z + VoxelSize.Z * ((float)(1.0 * (iz - 0.5) / (1.0 * OversampleAmount) - MinIndices.Z)));
            }
            return newIndex;
        }

        /// <summary>
        /// Returns the one-based vertex number for corner (ix, iy, iz) as seen from a face whose
        /// neighbour has flag vertexFlag, creating it if needed. Slot vertexFlag + 1 is checked
        /// first; a -1 or +1 request reuses a vertex in slot 1, and a 0 request reuses slot 0 and
        /// then slot 2. So if a +1 face creates vertex 6 at a corner and a -1 face comes next, the
        /// -1 face gets a new vertex 7.
        /// </summary>
        long AddVertex(int ix, int iy, int iz, int vertexFlag)
        {
            var newIndex = MeshVolume(ix, iy, iz, vertexFlag + 1);
            if (newIndex != 0) return newIndex;
            var isNew = false;
            switch (vertexFlag)
            {
                    //If our flagged value is negative, first find out if this exists as a negative (or undetermined) value 
                    //If not, find out if it exists as any other value and use that.
                case -1:
                    newIndex = MeshVolume(ix, iy, iz, 1);
                    if (newIndex == 0)
                    {
                        // Numbers are one-based so that 0 can mean empty in the corner table.
                        numberOfVertices++;
                        newIndex = numberOfVertices;
                        isNew = true;
                    }
                    SetMeshVolume(ix, iy, iz, 0, newIndex);
                    break;
                case 1:
                    newIndex = MeshVolume(ix, iy, iz, 1);
                    if (newIndex == 0)
                    {
                        numberOfVertices++;
                        newIndex = numberOfVertices;
                        isNew = true;
                    }
                    SetMeshVolume(ix, iy, iz, 2, newIndex);
                    break;
                case 0:
                default:
                    newIndex = MeshVolume(ix, iy, iz, 0);
                    if (newIndex == 0)
                    {
                        newIndex = MeshVolume(ix, iy, iz, 2);
                        if (newIndex == 0)
                        {
                            numberOfVertices++;
                            newIndex = numberOfVertices;
                            isNew = true;
                        }
                    }
                    SetMeshVolume(ix, iy, iz, 1, newIndex);
                    break;
            }
            // newIndex is positive on every path that reaches here, so each corner given a new
            // slot widens the bounds that limit the smoothing sweep.
            if (newIndex > 0)
            {
                //Adjust mesh range
                if (ix < MeshRangeMin.X) MeshRangeMin.X = ix;
                if (ix > MeshRangeMax.X) MeshRangeMax.X = ix;
                if (iy < MeshRangeMin.Y) MeshRangeMin.Y = iy;
                if (iy > MeshRangeMax.Y) MeshRangeMax.Y = iy;
                if (iz < MeshRangeMin.Z) MeshRangeMin.Z = iz;
                if (iz > MeshRangeMax.Z) MeshRangeMax.Z = iz;
            }
            if (isNew)
            {
                // Since VisibleVoxelRangeMin is origin + MinIndices * VoxelSize, this equals
                // origin + VoxelSize * (ix - 0.5) / OversampleAmount. Example at factor 1 with
                // MinIndices.X = 2: corner 2 lands at VisibleVoxelRangeMin.X - 0.5 * VoxelSize.X,
                // half a voxel below the first visible point.
                var newVertex = new CMVector(
                    VisibleVoxelRangeMin.X + VoxelSize.X*
                    ((float)
                        (1.0*(ix - 0.5)/(1.0*OversampleAmount) - MinIndices.X)),
                    VisibleVoxelRangeMin.Y + VoxelSize.Y*
                    ((float)
                        (1.0*(iy - 0.5)/(1.0*OversampleAmount) - MinIndices.Y)),
                    VisibleVoxelRangeMin.Z + VoxelSize.Z*
                                         ((float)
                                             (1.0*(iz - 0.5)/(1.0*OversampleAmount) - MinIndices.Z)));
                // Appending keeps the list in vertex-number order: vertex n occupies entries (n -
                // 1) * 3 to (n - 1) * 3 + 2.
                vertices.Add((float) newVertex.X);
                vertices.Add((float) newVertex.Y);
                vertices.Add((float) newVertex.Z);
            }
            return newIndex;
        }
    }
}
