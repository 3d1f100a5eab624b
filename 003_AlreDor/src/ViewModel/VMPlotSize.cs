using System;

namespace AlreDor.ViewModel
{
    /// <summary>
    /// Backs the plot size dialog: the plot's width and height in device-independent units.
    /// </summary>
    public class VMPlotSize : VMMenuBase
    {
        private int width;
        private int height;

        public int Width
        {
            get { return this.width; }
            set { if (this.width == value) return; this.width = value; OnPropertyChanged(nameof(this.Width)); }
        }

        public int Height
        {
            get { return this.height; }
            set { if (this.height == value) return; this.height = value; OnPropertyChanged(nameof(this.Height)); }
        }

        public VMPlotSize() : base("Plot Size")
        {
        }
    }
}
