/*
 * Exposes a dialog's visibility flag and two ignore-bond choices as bindable properties. Each
 * setter returns early when the value is unchanged, and otherwise stores it and raises
 * OnPropertyChanged with the property's name, so views refresh only on real changes.
 */
using System;

namespace AlreDor.ViewModel
{
    /// <summary>
    /// Backs the bond generation dialog, as VMAutoGenerateHydrogenBonds does for hydrogen bonds,
    /// with the two bonding preferences it offers; its OK button reads "Generate".
    /// </summary>
    public class VMAutoGenerateBonds : VMMenuBase
    {
        /// <summary>
        /// All three fields start false, so the sheet is hidden and no like-charged bonds are
        /// ignored until a binding sets them.
        /// </summary>
        private Boolean showAutoGenerateBondsSheet;
        private Boolean autoBondingIgnoreAnionAnionBonds;
        private Boolean autoBondingIgnoreCationCationBonds;

        public Boolean ShowAutoGenerateBondsSheet
        {
            get { return this.showAutoGenerateBondsSheet; }
            set { if (this.showAutoGenerateBondsSheet == value) return; this.showAutoGenerateBondsSheet = value; OnPropertyChanged(nameof(this.ShowAutoGenerateBondsSheet)); }
        }

        public Boolean AutoBondingIgnoreAnionAnionBonds
        {
            get { return this.autoBondingIgnoreAnionAnionBonds; }
            set { if (this.autoBondingIgnoreAnionAnionBonds == value) return; this.autoBondingIgnoreAnionAnionBonds = value; OnPropertyChanged(nameof(this.AutoBondingIgnoreAnionAnionBonds)); }
        }

        public Boolean AutoBondingIgnoreCationCationBonds
        {
            get { return this.autoBondingIgnoreCationCationBonds; }
            set { if (this.autoBondingIgnoreCationCationBonds == value) return; this.autoBondingIgnoreCationCationBonds = value; OnPropertyChanged(nameof(this.AutoBondingIgnoreCationCationBonds)); }
        }

        public VMAutoGenerateBonds() : base("Automatic Bond Generation")
        {
            // Assigned after the base constructor has run, so this value replaces any OkText the
            // base set.
            OkText = "Generate";
        }
    }
}
