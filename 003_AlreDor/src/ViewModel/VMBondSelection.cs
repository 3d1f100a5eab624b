using AlreDor.Model;
using CMUtils;
using PropertyChanged;
using System.Drawing;
namespace AlreDor.ViewModel
{
    /// <summary>
    /// A ViewModel to bind to the Bond Selection
    /// Form,as part of the MVVM model for the
    /// currently-selected bond.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public class VMBondSelection
    {
        /// <summary>
        /// Should we show the bond's label?
        /// </summary>
        public bool ShowLabel { get; set; }

        /// <summary>
        /// Whether the bond is primary, i.e. drawn in
        /// the default way as a bond.
        /// </summary>
        public bool IsPrimaryBond { get; set; }

        /// <summary>
        /// The bond's color at its first end.
        /// </summary>
        public CMColor Color1 { get; set; }

        /// <summary>
        /// The bond's color at its second end.
        /// </summary>
        public CMColor Color2 { get; set; }

        /// <summary>
        /// The bond's style.
        /// </summary>
        public CMBondStyle Style { get; set; }

        /// <summary>
        /// The bond's preview image.
        /// </summary>
        public object Preview { get; set; }

        /// <summary>
        /// Description of the bond's preview image.
        /// </summary>
        public string PreviewDescription { get; set; }

        /// <summary>
        /// Copy of the bond.
        /// </summary>
        public CMBond Bond { get; set; }

        /// <summary>
        /// The standard preview image size.
        /// </summary>
        public static readonly Size Size = new Size(100, 46);
    }
}
