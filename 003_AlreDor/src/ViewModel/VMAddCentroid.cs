/*
 * Holds the editable fields of the Add Centroid menu, starting from the defaults set in the
 * constructor; the attribute makes each property raise change notifications for bound controls.
 */
using AlreDor.Model;
using PropertyChanged;

namespace AlreDor.ViewModel
{
    [AddINotifyPropertyChangedInterface]
    public class VMAddCentroid : VMMenuBase
    {
        public string Label { get; set; }
        
        public string ElementSymbol { get; set; }

        public double Occupancy { get; set; }

        public CMCentroidGeneration GenerationChoice { get; set; }

        public VMAddCentroid() : base("Add Centroid")
        {
            Label = "Cen01";
            ElementSymbol = "Zz";
            Occupancy = 0.0;
            GenerationChoice = CMCentroidGeneration.AllBonds;
        }
    }
}
