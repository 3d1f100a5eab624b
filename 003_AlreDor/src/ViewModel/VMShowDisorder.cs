/*
 * Holds the settings for showing disorder as a grid of Multiplicity cubed subcells and keeps
 * Multiplicity within bounds. Changing CountOfLeastPopulatedSiteOccupant or ConstrainComposition
 * recomputes MinMultiplicity and may then raise or lower Multiplicity. Changing Multiplicity or
 * NumAtomsPerSubCell only refreshes VolumeString and triggers no recalculation.
 */
using System;

namespace AlreDor.ViewModel
{
    public class VMShowDisorder : VMMenuBase
    {
        private int multiplicity;
        private int minMultiplicity;
        private int numAtomsPerSubcell;
        private double countOfLeastPopulatedSiteOccupant;
        private Double minSiteOccupancy;
        private bool constrainComposition;

        public int Multiplicity
        {
            get { return this.multiplicity; }
            set { if (this.multiplicity == value) return; this.multiplicity = value; OnPropertyChanged(nameof(this.VolumeString)); OnPropertyChanged(nameof(this.Multiplicity)); }
        }

        public int MinMultiplicity
        {
            get { return this.minMultiplicity; }
            set { if (this.minMultiplicity == value) return; this.minMultiplicity = value; OnPropertyChanged(nameof(this.MinMultiplicity)); }
        }

        public int NumAtomsPerSubCell
        {
            get { return this.numAtomsPerSubcell; }
            set { if (this.numAtomsPerSubcell == value) return; this.numAtomsPerSubcell = value; OnPropertyChanged(nameof(this.VolumeString)); OnPropertyChanged(nameof(this.NumAtomsPerSubCell)); }
        }

        public double CountOfLeastPopulatedSiteOccupant
        {
            get { return this.countOfLeastPopulatedSiteOccupant; }
            set { if (this.countOfLeastPopulatedSiteOccupant == value) return; this.countOfLeastPopulatedSiteOccupant = value; OnCountOfLeastPopulatedSiteOccupantChanged(); OnPropertyChanged(nameof(this.CountOfLeastPopulatedSiteOccupant)); }
        }

        public Double MinSiteOccupancy
        {
            get { return this.minSiteOccupancy; }
            set { if (this.minSiteOccupancy == value) return; this.minSiteOccupancy = value; OnPropertyChanged(nameof(this.MinSiteOccupancy)); }
        }

        public bool ConstrainComposition
        {
            get { return this.constrainComposition; }
            set { if (this.constrainComposition == value) return; this.constrainComposition = value; OnConstrainCompositionChanged(); OnPropertyChanged(nameof(this.ConstrainComposition)); }
        }

        public String VolumeString
        {
            // Multiplicity 3 with 10 atoms per subcell gives 27 subcells and the text 270 atoms
            // (27 x).
            get { Int32 subCells = this.Multiplicity * this.Multiplicity * this.Multiplicity; return String.Format("{0} atoms ({1} x)", this.NumAtomsPerSubCell * subCells, subCells); }
        }

        /// <summary>
        /// Order matters here. Setting ConstrainComposition runs the recalculation while the count
        /// is still 0, giving MinMultiplicity 1 and leaving Multiplicity at 3. Setting the count to
        /// 0 afterwards equals the default, so it triggers no recalculation.
        /// </summary>
        public VMShowDisorder() : base("Show Disorder")
        {
            Multiplicity = 3;
            NumAtomsPerSubCell = 0;
            MinMultiplicity = 1;
            ConstrainComposition = true;
            CountOfLeastPopulatedSiteOccupant = 0;
            MinSiteOccupancy = 0.01;
        }

        #region Calculations

        /// <summary>
        /// Enforces two bounds. With composition constrained, there must be enough subcells for the
        /// least populated occupant to appear at least once, and there is a page limit of about
        /// 1000 atoms. A count of 0.1 needs 1 / 0.1 = 10 subcells, whose cube root 2.15 rounds up
        /// to MinMultiplicity 3. Counts outside the open range 0 to 1 need only one subcell.
        /// </summary>
        void CalculateMinimumMultiplicity()
        {
            Int32 minMulti;
            if (ConstrainComposition)
            {
                Double minOccsForComp;
                if (CountOfLeastPopulatedSiteOccupant > 0 && CountOfLeastPopulatedSiteOccupant < 1) minOccsForComp = 1.0 / CountOfLeastPopulatedSiteOccupant; else minOccsForComp = 1;
                minMulti = MultiplicityForSubcellCount(minOccsForComp);
            }
            else
            {
                minMulti = 1;
            }
            MinMultiplicity = minMulti;

            // Only one branch runs, so when Multiplicity is raised to the minimum the atom limit
            // is not checked.
            if (Multiplicity < MinMultiplicity)
            {
                Multiplicity = MinMultiplicity;
            }
            else
            {
                // Above 1000 atoms, Multiplicity is reset to the size that fits the page, never
                // below the minimum. The subcell count cancels out, so this depends only on
                // NumAtomsPerSubCell. For example, 50 atoms at multiplicity 4 give 3200 atoms and
                // a factor of 3.2; 64 / 3.2 = 20 subcells, so multiplicity becomes 3, which still
                // yields 1350 atoms because of rounding up.
                Int32 nAtoms                = NumAtomsPerSubCell * (Multiplicity * Multiplicity * Multiplicity);
                Double pageOccupancyFactor  = nAtoms / (1000.0);                  // volume of page

                if (pageOccupancyFactor > 1)
                {
                    Double minOccsForPage   = (Multiplicity * Multiplicity * Multiplicity) / pageOccupancyFactor;
                    Int32 minMultiForPage   = MultiplicityForSubcellCount(minOccsForPage);
                    if (minMultiForPage < MinMultiplicity) minMultiForPage = MinMultiplicity;

                    Multiplicity            = minMultiForPage;
                }
            }
        }

        /// <summary>
        /// Smallest whole edge length whose cube covers the count: 10 gives ceil(2.15) = 3, and 1
        /// gives 1.
        /// </summary>
        Int32 MultiplicityForSubcellCount(Double numSubcells)
        {
            return (Int32)Math.Ceiling(Math.Pow(numSubcells, 1.0 / 3.0));
        }

        #endregion

        #region Event Handlers

        void OnCountOfLeastPopulatedSiteOccupantChanged()
        {
            CalculateMinimumMultiplicity();
        }

        void OnConstrainCompositionChanged()
        {
            CalculateMinimumMultiplicity();
        }

        #endregion
    }
}
