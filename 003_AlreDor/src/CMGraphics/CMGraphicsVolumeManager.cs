/*
 * Gathers volumetric datasets for each structure and draws them on each pass as point clouds or
 * isosurfaces. Datasets are queued with DrawVolumetricDataset and stay queued until ClearDrawLists
 * empties the map. Draw walks every visible structure's list and makes sure each dataset's volume
 * is built for the current view. It then picks a shader by display mode and sets the shared
 * uniforms before handing off to the volume.
 */
using AlreDor.Model;
using System.Collections.Generic;
using System.Drawing;

namespace AlreDor.CMGraphics
{
    public class CMGraphicsVolumeManager
    {
        /// <summary>
        /// Each list keeps insertion order and allows duplicates, so a dataset queued twice is
        /// drawn twice.
        /// </summary>
        Dictionary<CMStructure, List<CMVolumetricDataset>> datasetsByStructure = new Dictionary<CMStructure, List<CMVolumetricDataset>>();
        /// <summary>
        /// Holds the viewport width and height from the latest Draw call, which feed the screenSize
        /// uniform.
        /// </summary>
        SizeF viewportScale { get; set; } = new SizeF(1, 1);

        #region Maintenence of drawing lists

        /// <summary>
        /// Returns the stored list itself rather than a copy, or null when nothing is queued for
        /// the structure.
        /// </summary>
        public List<CMVolumetricDataset> DatasetsForStructure(CMStructure structure)
        {
            if (datasetsByStructure.ContainsKey(structure))
                return datasetsByStructure[structure];
            return null;
        }

        public void DrawVolumetricDataset(CMVolumetricDataset dataset, CMStructure structure)
        {
            List<CMVolumetricDataset> datasets;
            if (!datasetsByStructure.ContainsKey(structure))
            {
                datasets = new List<CMVolumetricDataset>();
                datasetsByStructure[structure] = datasets;
            }
            else
            {
                datasets = datasetsByStructure[structure];
            }

            datasets.Add(dataset);
        }

        public void ClearDrawLists()
        {
            datasetsByStructure.Clear();
        }

        #endregion

        #region Drawing

        /// <summary>
        /// Draws each visible structure's datasets as their display mode asks: a point cloud or an
        /// isosurface, in the main view's or the preview's geometry. Lattice plane sections are
        /// drawn by the lattice plane manager from the volume's texture.
        /// </summary>
        public void Draw(CMGraphicsEngine graphicsEngine, bool preview)
        {
            CMPlotSpecs plotSpecs = graphicsEngine.ActivePlotSpecs;
            if (plotSpecs == null) return;
            // Refreshed on every pass so that screenSize matches whichever viewport is being
            // drawn.
            viewportScale = new SizeF(graphicsEngine.ViewportWidth, graphicsEngine.ViewportHeight);

            foreach (var pair in datasetsByStructure)
            {
                CMStructure structure = pair.Key;
                if (!structure.Visible) continue;
                foreach (CMVolumetricDataset dataset in pair.Value)
                {
                    // Builds the point cloud and isosurface once, then uploads them to this view's
                    // context; each step is skipped while its completion flag holds.
                    dataset.CompleteVolume();
                    if (preview) dataset.CompletePreviewVolume(); else dataset.CompleteMainViewVolume();
                    CMGraphicsVolume volume = dataset.GraphicsVolume;
                    // A dataset whose graphics volume has not been built is skipped.
                    if (volume == null) continue;

                    string shaderName;
                    bool isosurface = false;
                    switch (dataset.DisplayMode)
                    {
                        case CMVolumeDisplayMode.kVolumeDisplayModePointCloudGradient: shaderName = "pointCloudGradientShader"; break;
                        case CMVolumeDisplayMode.kVolumeDisplayModePointCloudSize: shaderName = "pointCloudSizeShader"; break;
                        case CMVolumeDisplayMode.kVolumeDisplayModeIsosurfaceGradient: shaderName = "isosurfaceGradientShader"; isosurface = true; break;
                        case CMVolumeDisplayMode.kVolumeDisplayModeIsosurfaceColor: shaderName = "isosurfaceConstantColorShader"; isosurface = true; break;
                        // Any other display mode draws nothing here.
                        default: continue;
                    }

                    uint shader = graphicsEngine.SetActiveShaderProgram(shaderName);
                    // A zero program id means the shader could not be activated, so the dataset is
                    // skipped.
                    if (shader == 0) continue;

                    int location = gl.GetUniformLocation(shader, "projectionMatrix");
                    // Uniforms the shader lacks return -1 and are left unset.
                    if (location != -1) gl.UniformMatrix4fv(location, 1, 0, plotSpecs.ProjectionMatrix.to_array());
                    location = gl.GetUniformLocation(shader, "screenSize");
                    if (location != -1) gl.Uniform2f(location, viewportScale.Width, viewportScale.Height);
                    location = gl.GetUniformLocation(shader, "isTransparent");
                    if (location != -1) gl.Uniform1i(location, plotSpecs.Transparent ? 1 : 0);

                    // The volume binds its own buffers and issues the draw; the preview flag
                    // selects which view's uploaded geometry it uses.
                    if (isosurface) volume.DrawIsosurface(shader, structure, preview);
                    else volume.DrawPointCloud(shader, structure, preview);
                    // Unbinding afterwards leaves no vertex array bound when the next dataset's
                    // shader is set up.
                    gl.BindVertexArray(0);
                }
            }
        }

        #endregion
    }
}
