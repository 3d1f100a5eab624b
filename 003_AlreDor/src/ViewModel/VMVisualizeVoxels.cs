/*
 * Base for the voxel-based visualization settings, holding a voxel size, the crystal being shown
 * and a text summary of voxels per unit cell. Assigning Crystal sets VoxelSize to one hundredth of
 * the shortest extent of the crystal's displayed range. Each VoxelSize change rebuilds
 * NumVoxelsString from the cell edges A, B and C. The constructor sets the 0.05 size while Crystal
 * is still null, so the text stays null until a crystal arrives.
 */
using AlreDor.Model;
using CMUtils;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System;
using Prism.Commands;

namespace AlreDor.ViewModel
{
    public class VMVisualizeVoxels : VMMenuBase
    {
        double _VoxelSize;
        public double VoxelSize
        {
            get { return _VoxelSize; }
            set
            {
                if (_VoxelSize != value) {
                    _VoxelSize  = value;
                    OnVoxelSizeChanged();
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(VoxelSize)));
                }
            }
        }

        string _NumVoxelsString;
        public string NumVoxelsString
        {
            get { return _NumVoxelsString; }
            set
            {
                if (string.Equals(_NumVoxelsString, value, System.StringComparison.Ordinal)) return;
                _NumVoxelsString  = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(NumVoxelsString)));
            }
        }

        CMCrystal _Crystal;
        public CMCrystal Crystal
        {
            get { return _Crystal; }
            set
            {
                if (Equals(_Crystal, value)) return;
                _Crystal = value;
                OnCrystalChanged();
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Crystal)));
            }
        }

        public VMVisualizeVoxels(string title) : base(title)
        {
            VoxelSize = 0.05; //Angstroms
        }

        void OnVoxelSizeChanged()
        {
            UpdateNumVoxelsString();
        }

        void OnCrystalChanged()
        {
            // Each axis extent is the cell edge length times the width of the displayed range on
            // that axis.
            double xLength = Crystal.A * (Crystal.RangeMax.X - Crystal.RangeMin.X);
            double yLength = Crystal.B * (Crystal.RangeMax.Y - Crystal.RangeMin.Y);
            double zLength = Crystal.C * (Crystal.RangeMax.Z - Crystal.RangeMin.Z);
            double min = MathExtension.SmallestOfThree(xLength, yLength, zLength);
            // Example: A=25 with range 0 to 2, and B=60 and C=75 with ranges 0 to 1, give extents
            // 50, 60 and 75. The minimum, 50, yields VoxelSize 0.5 and the text "50 x 120 x 150
            // voxels / unit cell".
            VoxelSize = min / 100;
        }

        void UpdateNumVoxelsString()
        {
            if (Crystal != null) {
                // The counts use A, B and C alone, not the displayed range, and Math.Floor drops
                // partial voxels.
                NumVoxelsString = string.Format(CultureInfo.InvariantCulture, @"{0:F0} x {1:F0} x {2:F0} voxels / unit cell",
                    Math.Floor(Crystal.A / VoxelSize),
                    Math.Floor(Crystal.B / VoxelSize),
                    Math.Floor(Crystal.C / VoxelSize)
                );
            }
        }
    }

}
