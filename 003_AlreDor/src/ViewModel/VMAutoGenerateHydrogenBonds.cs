/*
 * View model for the automatic bond generation dialog: one bindable flag for showing its sheet,
 * plus a relabelled confirm button.
 */
using System;

namespace AlreDor.ViewModel
{
    public class VMAutoGenerateHydrogenBonds : VMMenuBase
    {
        private Boolean showAutoGenerateBondsSheet;

        public Boolean ShowAutoGenerateBondsSheet
        {
            get { return this.showAutoGenerateBondsSheet; }
            set { if (this.showAutoGenerateBondsSheet == value) return; this.showAutoGenerateBondsSheet = value; OnPropertyChanged(nameof(this.ShowAutoGenerateBondsSheet)); }
        }

        public VMAutoGenerateHydrogenBonds() : base("Automatic Bond Generation")
        {
            // Starts hidden; the field already defaults to false, so this assignment raises no
            // change event.
            this.ShowAutoGenerateBondsSheet = false;
            OkText = "Generate";
        }
    }
}
