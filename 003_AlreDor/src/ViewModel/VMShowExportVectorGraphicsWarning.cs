/*
 * View model for the vector graphics export warning dialog, holding one bindable flag and
 * relabelling the confirm button to Continue.
 */
using System;

namespace AlreDor.ViewModel
{
    public class VMShowExportVectorGraphicsWarning : VMMenuBase
    {
        private Boolean showExportVectorGraphicsWarning;

        public Boolean ShowExportVectorGraphicsWarning
        {
            get { return this.showExportVectorGraphicsWarning; }
            set { if (this.showExportVectorGraphicsWarning == value) return; this.showExportVectorGraphicsWarning = value; OnPropertyChanged(nameof(this.ShowExportVectorGraphicsWarning)); }
        }

        public VMShowExportVectorGraphicsWarning() : base("Vector graphics export")
        {
            // The field already defaults to false, so this assignment raises no change event.
            this.ShowExportVectorGraphicsWarning   = false;
            this.OkText                            = "Continue";
        }
    }
}
