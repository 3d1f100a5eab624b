using System;
using System.Collections.Generic;
using System.Linq;


namespace AlreDor.CMGraphics.SurfaceReconstruction
{
    /// <summary>
    /// Represents a general node in a KDTree. Represents a point at that specific
    /// position in the tree.
    /// </summary>
    public class KDNode
    {
        // Children and parent nodes

        public KDNode left;
        /// <summary>
        /// left holds smaller values on splitDimension, right holds larger ones.
        /// </summary>
        public KDNode right;
        /// <summary>
        /// parent is set only for children made by Split; leaves added by Insert have none.
        /// </summary>
        public KDNode parent;
        public int splitDimension;
        public bool isLeaf;
        /// <summary>
        /// visited is not read or written by the classes shown.
        /// </summary>
        public bool visited;

        // Coordinate positions
        public double[] x = new double[3];

        // Points still to be distributed by splitting
        public List<KDPoint> points = new List<KDPoint>();

        // Store the points in here
        public List<KDPoint> KDPoints = new List<KDPoint>();

        /// <summary>
        /// Creates a new empty node.
        /// </summary>
        public KDNode()
        {
            isLeaf = false;
        }


        /// <summary>
        /// Initializes a new 3D node in Cartesian space.
        /// </summary>
        /// <param name="newX"></param>
        /// <param name="newY"></param>
        /// <param name="newZ"></param>
        public KDNode(double newX, double newY, double newZ)
        {
            x[0] = newX;
            x[1] = newY;
            x[2] = newZ;
            isLeaf = false;
        }


        /// <summary>
        /// Calculates the distance from one node to the next by 
        /// taking the square root of the squared differences along the x,
        /// y and z axes added together.
        /// </summary>
        /// <param name="node">The reference against which that we will test.</param>
        /// <returns>The distance from the target to the provided node.</returns>
        public double DistanceToNode(KDNode node)
        {
            // Math.Pow(…, 2) gives the same result as multiplying the value by itself.
            return Math.Sqrt(Math.Pow(node.x[0] - x[0], 2) + Math.Pow(node.x[1] - x[1], 2) + Math.Pow(node.x[2] - x[2], 2));
        }


        /// <summary>
        /// Calculates the squared distance from one node to the next by 
        /// adding together the squared differences along the x,
        /// y and z axes.
        /// </summary>
        /// <param name="node">The reference against which that we will test.</param>
        /// <returns>The squared distance from the target to the provided node.</returns>
        public double SquareDistanceToNode(KDNode node)
        {
            return Math.Pow(node.x[0] - x[0], 2) + Math.Pow(node.x[1] - x[1], 2) + Math.Pow(node.x[2] - x[2], 2);
        }


        /// <summary>
        /// Finds the distance between the node and a point.
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public double DistanceToPoint(KDPoint point)
        {
            return Math.Sqrt(Math.Pow(point.x - x[0], 2) + Math.Pow(point.y - x[1], 2) + Math.Pow(point.z - x[2], 2));
        }


        /// <summary>
        /// Finds the squared distance between the node and a point.
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public double SquareDistanceToPoint(KDPoint point)
        {
            return Math.Pow(point.x - x[0], 2) + Math.Pow(point.y - x[1], 2) + Math.Pow(point.z - x[2], 2);
        }

        /// <summary>
        /// Splits the node into two children. Returns a list of new nodes for the parent
        /// to insert into their list of nodes. Uses a median split method.
        /// </summary>
        public List<KDNode> Split()
        {
            // If there are just one points in the node, return
            if (points.Count == 1)
            {
                // Only a one-point list ends the recursion; an empty list would throw at the
                // median lookup.
                KDPoint mpoint = points[0];
                x[0] = mpoint.x;
                x[1] = mpoint.y;
                x[2] = mpoint.z;
                KDPoints.Add(mpoint);
                isLeaf = true;
                points = null;
                return null;
            }


            List<KDPoint> orderedPoints;

            // Sort the points based on their projection along the split axis
            switch (splitDimension)
            {
                case 0:
                default:
                    // OrderBy is a stable sort, so points with equal coordinates keep their input
                    // order.
                    orderedPoints = points.OrderBy(pnt => pnt.x).ToList();
                    break;
                case 1:
                    orderedPoints = points.OrderBy(pnt => pnt.y).ToList();
                    break;
                case 2:
                    orderedPoints = points.OrderBy(pnt => pnt.z).ToList();
                    break;
            }


            // Pick the point that is in the middle, add it as this node's data
            int medianIndex = orderedPoints.Count / 2;
            KDPoint median = orderedPoints[medianIndex];
            x[0] = median.x;
            x[1] = median.y;
            x[2] = median.z;
            // Points equal to the median on the split axis may fall on either side, while Insert
            // and the searches treat equality as right.
            KDPoints.Add(median);

            // Create a new vector and add the nodes that need to be used to it
            List<KDNode> P = new List<KDNode>();

            // The next dimension to split along
            int nextSplitDimension = (splitDimension + 1) % 3;

            // Set the left node to split the rest on
            if (medianIndex > 0)
            {
                left = new KDNode();
                left.points = orderedPoints.GetRange(0, medianIndex);
                // Leaves are not finalised here; each child is split again on the next level,
                // where one point makes it a leaf.
                if (left.points.Count > 1) left.isLeaf = false; else left.isLeaf = true;
                if (left.points.Count > 0)
                {
                    left.splitDimension = nextSplitDimension;
                    left.parent = this;
                    P.Add(left);
                }
            }

            // Set the right node to split the rest on
            if (medianIndex < orderedPoints.Count - 1)
            {
                right = new KDNode();
                // Count - 1 - medianIndex takes every point after the median. Example: 5 points
                // give index 2 and a right count of 2.
                right.points = orderedPoints.GetRange(medianIndex + 1, orderedPoints.Count - 1 - medianIndex);
                if (right.points.Count == 1) right.isLeaf = true; else right.isLeaf = false;
                if (right.points.Count > 0)
                {
                    right.splitDimension = nextSplitDimension;
                    right.parent = this;
                    P.Add(right);
                }
            }

            // An empty list, not null, comes back when the node had exactly one point left after
            // the median; BuildTree treats both alike.
            return P;
        }
    }
}
