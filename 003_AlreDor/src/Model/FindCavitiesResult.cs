using MelteVan;
using AlreDor.Utils;
using CMUtils;
using VelriRia;
using GlmNet;
using System.Collections.Generic;
using System.Windows;

namespace AlreDor.Model
{
    // Class for holding the result of a cavity-finding run so we can offer to visualise the result
    // afterwards, without the need to re-run the search.

    class FindCavitiesResult
    {
        /// <summary>
        /// Sites found by the last cavity search, kept so they can be shown later without searching
        /// again.
        /// </summary>
        public List<CMSite> CavitySites { get; set; }
        public bool Visualize { get; set; }
        public double MinRadius { get; set; }
    }
}
