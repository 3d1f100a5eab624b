using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Prism.Commands;
using PropertyChanged;

namespace MelteVan.FontChooser
{
    /// <summary>
    /// View model of FontChooserWindow: the family, typeface, size and colour being chosen. The
    /// caller sets them before the dialog opens and reads them back after it closes. OK is
    /// allowed once a family and one of its typefaces are chosen.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public class VMFontChooser
    {
        public FontFamily SelectedFamily { get; set; }
        public FamilyTypeface SelectedTypeface { get; set; }
        public double SelectedSize { get; set; }
        public Color SelectedColor { get; set; }
        public ICommand OkCommand { get; private set; }

        public VMFontChooser()
        {
            OkCommand = new DelegateCommand(() => { }, () => SelectedFamily != null && SelectedTypeface != null);
        }

        /// <summary>
        /// Called by Fody when SelectedFamily changes. A typeface that the new family does not
        /// hold gives way to the family's normal one (or its first).
        /// </summary>
        private void OnSelectedFamilyChanged()
        {
            if (SelectedFamily != null && (SelectedTypeface == null || !SelectedFamily.FamilyTypefaces.Contains(SelectedTypeface)))
            {
                SelectedTypeface = SelectedFamily.FamilyTypefaces.FirstOrDefault(t => t.Style == FontStyles.Normal && t.Weight == FontWeights.Normal && t.Stretch == FontStretches.Normal)
                    ?? SelectedFamily.FamilyTypefaces.FirstOrDefault();
            }
        }
    }
}
