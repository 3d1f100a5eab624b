/*
 * Holds one preset slot in the atom picker row: an element label (null for empty), its display
 * colour, and a selection flag. Its command sets the label from a menu choice.
 */
using System.ComponentModel;
using System.Windows.Input;

namespace AlreDor.ViewModel
{
    public class VMAtomPickerPreset : INotifyPropertyChanged
    {
        public string Label { get; set; }

        public CMUtils.CMColor Color { get; set; }

        public bool Selected { get; set; }

        public ICommand ChangePresetCommand { get; private set; }

        public VMAtomPickerPreset(string label)
        {
            this.Label = label;
            this.Color = null;
            this.Selected = false;
            ChangePresetCommand = new Prism.Commands.DelegateCommand<object>(OnChangePresetCommand);
        }

        /// <summary>
        /// Trailing spaces are trimmed so that padded menu labels such as "C " become "C". "Blank"
        /// empties the slot.
        /// </summary>
        private void OnChangePresetCommand(object o)
        {
            string s = (o as string).TrimEnd();
            if (s == "Blank")
                this.Label = null;
            else
                this.Label = s;
        }

        // INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
