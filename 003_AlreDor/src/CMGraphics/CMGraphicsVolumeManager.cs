using AlreDor.Model;
using System.Collections.Generic;
using System.Drawing;

namespace AlreDor.CMGraphics
{
    /// <summary>
    /// Holds the volumetric datasets queued for drawing, grouped by structure.
    /// </summary>
    public class CMGraphicsVolumeManager
    {
        Dictionary<CMStructure, List<CMVolumetricDataset>> datasetsByStructure = new Dictionary<CMStructure, List<CMVolumetricDataset>>();
        SizeF viewportScale { get; set; } = new SizeF(1, 1);

        #region Maintenence of drawing lists

        public List<CMVolumetricDataset> DatasetsForStructure(CMStructure structure)
        {
            if (datasetsByStructure.ContainsKey(structure))
                return datasetsByStructure[structure];
            // Returns null, not an empty list, for a structure with nothing queued.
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

            // Repeated calls append, so the same dataset can be queued more than once until the
            // lists are cleared.
            datasets.Add(dataset);
        }

        public void ClearDrawLists()
        {
            datasetsByStructure.Clear();
        }

        #endregion
    }
}
