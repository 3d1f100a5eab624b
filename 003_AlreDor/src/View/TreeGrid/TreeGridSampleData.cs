/*
 * Builds a fixed collection of two VMAtom rows with set labels, radii, colours and flags, exposed
 * through Display for binding.
 */
#region Using

using System.Collections.ObjectModel;
using AlreDor.ViewModel;
using CMUtils;

#endregion

namespace AlreDor.View.TreeGrid
{
    public class TreeGridSampleData
    {
        public TreeGridSampleData()
        {
            Display = new ObservableCollection<VMAtom>();

            // The first row is visible and carries a coordination string.
            var vm = new VMAtom()
                {
                    Label = "test",
                    Radius = 1,
                    Color = new CMColor(),
                    Visible = true,
                    CoordinationString = "[99] dodecahedral"
                };
            Display.Add(vm);
            // The second row shows its label and has a multiplicity of 4.
            var vm2 = new VMAtom()
                {
                    Label = "test2",
                    Radius = 1,
                    ShowLabel = true,
                    Color = new CMColor(),
                    Multiplicity = 4
                };
            Display.Add(vm2);
        }

        public ObservableCollection<VMAtom> Display { get; set; }
    }
}
