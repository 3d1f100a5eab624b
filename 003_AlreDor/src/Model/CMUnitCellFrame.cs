using System;
using System.Linq;
using System.Drawing;
using AlreDor.Utils;
using CMUtils;
using Math = System.Math;

namespace AlreDor.Model
{
    // Structure for drawing the unit cell frame.

    public class CMUnitCellFrame : ICloneable, CMIRedBlueStereo
    {
        private CMColor SaveFaceColor;
        private CMColor SaveLineColor;

        // Properties

        public bool Show { get; set; }        // Show frame or not
        public bool Single { get; set; }      // Single cell (or repeated unit cells)
        public CMCellFrameStyle Style { get; set; } // Style of frame (e.g. dotted)
        public bool UseOverlapCorrection { get; set; }    // Use overlap correction
        public bool EmphasizeFrontEdges { get; set; }     // Draw front-facing edges thicker
        public bool ShowLabels { get; set; }  // Whether to show A/B/C/O labels on the corners
        public double LineWidth { get; set; } // Width of lines for drawing frame
        public CMColor LineColor { get; set; } // Color of lines for drawing frame
        public bool FillFaces { get; set; }   // Whether to fill the faces
        public CMColor FaceColor { get; set; } // Color to fill the faces with
        public double FaceOpacity { get; set; } // Opacity of filled faces
        public CMIntVector NumCells { get; set; } // The number of repeated unit cells.
        public CMIntVector CellMin { get; set; } // The start cell (zero based) for range display.

        // Fields

        // The corners are centered on the fractional coordination, i.e. 0,0,0 is the origin
        public CMVector[] CellCorners = new CMVector[8];
        public CMVector[,] CellFaces = new CMVector[6, 4];

        // Constructor

        public CMUnitCellFrame()
        {
            // Set defaults
            Show = true;
            Single = false; // Draw unit cells in a range around the crystal, by default
            Style = CMCellFrameStyle.kCellFrameStyleSolid;
            UseOverlapCorrection = true;
            EmphasizeFrontEdges = true; // Draw front-facing edges thicker
            ShowLabels = false;
            LineWidth = 1.0;
            LineColor = new CMColor(1, 1, 1);
            FillFaces = false;
            FaceColor = new CMColor(1, 1, 1);
            FaceOpacity = 0.25;
            NumCells = new CMIntVector(1, 1, 1); // Default to a 1x1x1 array of unit cells
            CellMin = new CMIntVector(0, 0, 0); // Default to a 1x1x1 array of unit cells
        }

        /// <summary>
        /// Builds the eight corners and six faces in fractional cell units from CellMin and
        /// NumCells; rangeMin and rangeMax are not read. Example: CellMin (0,0,0), NumCells (2,1,1)
        /// puts the far corner at (2,1,1).
        /// </summary>
        public void CalculateBounds(CMVector rangeMin, CMVector rangeMax)
        {
            // Figure where everything should be from values of Range and Crystal size

            CMIntVector cellMax = new CMIntVector(CellMin.X + NumCells.X, CellMin.Y + NumCells.Y, CellMin.Z + NumCells.Z);

            // First the corners

            CellCorners[0] = new CMVector(CellMin.X, CellMin.Y, CellMin.Z); // Front, bottom, left
            // Corner order is fixed by index, so anything that draws edges or labels by index
            // depends on it; keep the order when changing these lines.
            CellCorners[1] = new CMVector(CellMin.X, CellMin.Y, cellMax.Z); // Front, top, left
            CellCorners[2] = new CMVector(CellMin.X, cellMax.Y, CellMin.Z); // Front, bottom, right
            CellCorners[3] = new CMVector(cellMax.X, CellMin.Y, CellMin.Z); // Back, bottom, left
            CellCorners[4] = new CMVector(cellMax.X, cellMax.Y, cellMax.Z); // Back, top, right
            CellCorners[5] = new CMVector(cellMax.X, cellMax.Y, CellMin.Z); // Back, bottom, right
            CellCorners[6] = new CMVector(cellMax.X, CellMin.Y, cellMax.Z); // Back, top, left
            CellCorners[7] = new CMVector(CellMin.X, cellMax.Y, cellMax.Z); // Front, top, right

            // Now the faces

            // Front face
            CellFaces[0, 0] = new CMVector(CellMin.X, CellMin.Y, CellMin.Z);
            // Each face lists its four corners in order round the edge, so consecutive entries and
            // the last back to the first form its outline.
            CellFaces[0, 1] = new CMVector(CellMin.X, cellMax.Y, CellMin.Z);
            CellFaces[0, 2] = new CMVector(CellMin.X, cellMax.Y, cellMax.Z);
            CellFaces[0, 3] = new CMVector(CellMin.X, CellMin.Y, cellMax.Z);

            // Back face
            CellFaces[1, 0] = new CMVector(cellMax.X, CellMin.Y, CellMin.Z);
            CellFaces[1, 1] = new CMVector(cellMax.X, cellMax.Y, CellMin.Z);
            CellFaces[1, 2] = new CMVector(cellMax.X, cellMax.Y, cellMax.Z);
            CellFaces[1, 3] = new CMVector(cellMax.X, CellMin.Y, cellMax.Z);

            // Left face
            CellFaces[2, 0] = new CMVector(CellMin.X, CellMin.Y, CellMin.Z);
            CellFaces[2, 1] = new CMVector(cellMax.X, CellMin.Y, CellMin.Z);
            CellFaces[2, 2] = new CMVector(cellMax.X, CellMin.Y, cellMax.Z);
            CellFaces[2, 3] = new CMVector(CellMin.X, CellMin.Y, cellMax.Z);

            // Right face
            CellFaces[3, 0] = new CMVector(CellMin.X, cellMax.Y, CellMin.Z);
            CellFaces[3, 1] = new CMVector(cellMax.X, cellMax.Y, CellMin.Z);
            CellFaces[3, 2] = new CMVector(cellMax.X, cellMax.Y, cellMax.Z);
            CellFaces[3, 3] = new CMVector(CellMin.X, cellMax.Y, cellMax.Z);

            // Bottom face
            CellFaces[4, 0] = new CMVector(CellMin.X, CellMin.Y, CellMin.Z);
            CellFaces[4, 1] = new CMVector(CellMin.X, cellMax.Y, CellMin.Z);
            CellFaces[4, 2] = new CMVector(cellMax.X, cellMax.Y, CellMin.Z);
            CellFaces[4, 3] = new CMVector(cellMax.X, CellMin.Y, CellMin.Z);

            // Top face
            CellFaces[5, 0] = new CMVector(CellMin.X, CellMin.Y, cellMax.Z);
            CellFaces[5, 1] = new CMVector(CellMin.X, cellMax.Y, cellMax.Z);
            CellFaces[5, 2] = new CMVector(cellMax.X, cellMax.Y, cellMax.Z);
            CellFaces[5, 3] = new CMVector(cellMax.X, CellMin.Y, cellMax.Z);
        }

        /// <summary>
        /// Sets NumCells and CellMin from a fractional range. Does nothing while Show is false, so
        /// a hidden frame keeps its last bounds.
        /// </summary>
        public void CalculateOrigin(CMVector rangeMin, CMVector rangeMax)
        {
            // Figure out how many unit cells we need to fill the range, and where the origin point should be

            if (!Show)
            {
                return;
            }

            if (Single) // Just draw the current unit cell
            {
                // A new vector is assigned here, but CellMin is changed in place below, so any
                // clone taken earlier keeps its own copy only because Clone deep-copies both.
                NumCells = new CMIntVector(1, 1, 1);

                // Picks the cell holding the centre of the range. Example: range 0.2 to 1.6 has
                // centre 0.9, giving cell 0.
                CellMin.X = (int)Math.Floor(0.5 * (rangeMin.X + rangeMax.X));
                CellMin.Y = (int)Math.Floor(0.5 * (rangeMin.Y + rangeMax.Y));
                CellMin.Z = (int)Math.Floor(0.5 * (rangeMin.Z + rangeMax.Z));
            }
            else // Draw a single unit cell, if range is small enough,  or several cells as necessary otherwise
            {
                for (int i = 0; i < 3; i++)
                {
                    // Ceiling then the correction below means a max just past a whole number, like
                    // 2.0000001, still rounds to 3 unless it is within 0.000001 of the whole
                    // number below.
                    double max = Math.Ceiling(rangeMax[i]);

                    if (max - rangeMax[i] > 0.999999) // Correct for possible round off
                    {
                        max--;
                    }

                    // Example: rangeMin 0.1, rangeMax 2.3 gives max 3, floor 0, so three cells.
                    NumCells[i] = (int)(max - Math.Floor(rangeMin[i]));

                    // An empty or reversed range still gets one cell so the frame never has zero
                    // size.
                    if (NumCells[i] < 1)
                    {
                        NumCells[i] = 1;
                    }

                    CellMin[i] = (int)(Math.Floor(rangeMin[i]));

                    // front is the first whole cell boundary after rangeMin; frontDiff is how much
                    // of the first cell the range covers, and backDiff is how far the range
                    // reaches past that boundary.
                    double front = 1.0 + Math.Floor(rangeMin[i]);
                    double frontDiff = front - rangeMin[i];
                    double backDiff = rangeMax[i] - front;

                    // When the range covers less than three quarters of the first cell and reaches
                    // further past the boundary than that, the first cell is dropped. Example:
                    // rangeMin 0.6, rangeMax 2.0 gives frontDiff 0.4 and backDiff 1.0, so the
                    // frame starts at cell 1.
                    if (frontDiff < 0.75) // If close to a boundary, add an extra, double-counted cell (eg hcp frame)
                    {
                        if (frontDiff < backDiff)
                        {
                            CellMin[i]++;
                            NumCells[i]--;
                        }
                    }

                    // Adjust rangeMax to correct for rounding error

                    if (backDiff > 1.0) // Multiple cells
                    {
                        // For spans longer than one cell only the fractional part past the last
                        // whole boundary matters; an exact whole number keeps backDiff unchanged
                        // so the tiny-remainder case is not mistaken for a short last cell.
                        double modbd = backDiff - Math.Truncate(backDiff);

                        if (modbd > 0.00000001)
                        {
                            backDiff = modbd;
                        }
                    }

                    // A last cell covered less than three quarters is dropped, but never below one
                    // cell.
                    if (backDiff < 0.75) // If close to a boundary, over-count cell (otherwise eg hcp frame include gap)
                    {
                        if (NumCells[i] > 1)
                        {
                            NumCells[i]--;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Midpoint of the frame's opposite corners after the orientation matrix is applied.
        /// </summary>
        public CMVector CentreOfGravity(CMMatrix oriMat)
        {
            CMVector min = OriginMinWithOrientationMatrix(oriMat);
            CMVector max = OriginMaxWithOrientationMatrix(oriMat);
            CMVector sum = CMVectorMath.Add(min, max);

            return CMVectorMath.CopyWithScale(sum, 0.5);
        }

        public CMVector OriginMinWithOrientationMatrix(CMMatrix oriMat)
        {
            CMVector i = new CMVector();

            for (int j = 0; j < 3; j++)
            {
                // Copies the integer cell index into a double vector so the matrix multiply can
                // use it.
                i[j] = CellMin[j];
            }

            CMVector pos = CMVectorMath.MultiplyMatrix(i, oriMat);

            return pos;
        }

        public CMVector OriginMaxWithOrientationMatrix(CMMatrix oriMat)
        {
            CMVector i = new CMVector();

            for (int j = 0; j < 3; j++)
            {
                i[j] = CellMin[j] + NumCells[j];
            }

            CMVector pos = CMVectorMath.MultiplyMatrix(i, oriMat);

            return pos;
        }

        public object Clone()
        {
            // MemberwiseClone shares reference members, so the colours and vectors are cloned
            // below; CellCorners, CellFaces and the saved stereo colours stay shared with the
            // source.
            CMUnitCellFrame newFrame = (CMUnitCellFrame)(MemberwiseClone());

            newFrame.LineColor = LineColor.Clone();
            newFrame.FaceColor = FaceColor.Clone();
            newFrame.NumCells = NumCells.Clone();
            newFrame.CellMin = CellMin.Clone();

            return newFrame;
        }

        #region - Red/Blue Stereo Support

        // CMRedBlueStereoImager uses the CMIRedBlueStereo interface to optimize the styling of objects for red/blue
        // 3D stereo imaging. After Optimize, the Objects are styled for red/blue images. Call Restore afterwards to
        // put them back to how they were before. 

        public void OptimizeForRedBlueStereo(bool useGreyscale)
        {
            // Saved copies let Restore bring back the colours exactly; calling Optimize twice in a
            // row overwrites them with already optimised colours.
            SaveFaceColor = FaceColor.Clone();
            SaveLineColor = LineColor.Clone();

            FaceColor = FaceColor.OptimizeColorForRedBlueStereo(useGreyscale);
            LineColor = LineColor.OptimizeColorForRedBlueStereo(useGreyscale);
        }

        public void RestoreFromRedBlueStereo()
        {
            // Restore without a prior Optimize leaves the colours as they are.
            if (SaveFaceColor is object)
            {
                FaceColor = SaveFaceColor.Clone();
            }

            if (SaveLineColor is object)
            {
                LineColor = SaveLineColor.Clone();
            }

            // Clearing makes a second Restore do nothing.
            SaveFaceColor = null;
            SaveLineColor = null;
        }

        #endregion

    } // CMUnitCellFrame
}
