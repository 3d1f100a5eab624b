using System;
using System.Collections.Generic;
using System.Linq;
using CMUtils;

namespace AlreDor.CMGraphics.SurfaceReconstruction
{
    /// <summary>
    /// A data structure break up space based on the distance of points
    /// from a plane that moves along each of the three dimensions. Since 0 <= i < k,
    /// its easy to come up with a correspondence between i and each of {x,y,z}.
    /// All internal nodes have i, the dimension that they "split" according to,
    /// while leaves simply have th associated point with it.
    ///
    /// Use for nearest neighbour searches in order n * ln(k)
    /// </summary>
    public class CMKDTree
    {
        /// <summary>
        /// The root node containing the most global information about the space.
        /// </summary>
        public KDNode RootNode { get; set; }
        /// <summary>
        /// NearestNeighbour and NearestDistance are not read or written by any method of this
        /// class.
        /// </summary>
        private KDNode NearestNeighbour;
        private double NearestDistance;

        /// <summary>
        /// List of all the nodes created that take on a specific point.
        /// </summary>
        public List<KDNode> AllNodes = new List<KDNode>();

        /// <summary>
        /// Constructs a KD-Tree given a list of points in n * ln(k).
        /// Construction of the KD-Tree takes n * k^2 + (n*ln(k)).
        /// </summary>
        /// <param name="points">The points from which the tree will be constructed.</param>
        public CMKDTree(List<KDPoint> points)
        {
            // The tree is built once here; Insert only adds leaves below it and never rebalances.
            BuildTree(points);
        }


        /// <summary>
        /// Creates the tree by splitting the points around the median,
        /// and adding that median to the current node. The rest of the points
        /// are then distributed among the two children of the new node.
        /// </summary>
        /// <param name="points">The points from which the tree is to be built.</param>
        private void BuildTree(List<KDPoint> points)
        {
            // Breadth-first build: currentNodePoints holds the nodes of one level still to split,
            // and newNodePoints gathers every node ever created.
            List<KDNode> currentNodePoints = new List<KDNode>();
            List<KDNode> newNodePoints = new List<KDNode>();
            // Add a new root node
            RootNode = new KDNode();
            // The root starts with splitDimension 0, so levels cycle x, y, z from the top.
            RootNode.points = points;
            currentNodePoints.Add(RootNode);
            while (currentNodePoints.Count > 0)
            {
                // Each node is recorded before Split runs, so AllNodes also holds the nodes that
                // turn out to be leaves.
                newNodePoints.AddRange(currentNodePoints);
                // The level is copied to an array before Clear, because the loop below refills
                // currentNodePoints with the next level.
                KDNode[] currentItems = new KDNode[currentNodePoints.Count];
                currentNodePoints.CopyTo(currentItems);
                currentNodePoints.Clear();
                foreach (KDNode node in currentItems)
                {
                    // Split returns null for a single-point node, which ends that branch; an empty
                    // list likewise adds nothing.
                    List<KDNode> nodeOutput = node.Split();
                    if (nodeOutput != null)
                        currentNodePoints.AddRange(nodeOutput);
                }
            }

            // AllNodes is replaced, not appended to, so nodes added later through Insert never
            // appear in it.
            AllNodes = newNodePoints;
            Console.WriteLine("Created a tree with {0} nodes from {1} points", AllNodes.Count,points.Count);
        }


        /// <summary>
        /// Shared result list for the single-threaded queries; each call replaces it, so a list
        /// returned earlier is no longer filled by later calls.
        /// </summary>
        private List<KDPoint> neighboursInRange;

        /// <summary>
        /// Given a point, finds all the nearest neighbours
        /// in range of the provided point. Return empty list if there
        /// are no points available.
        /// </summary>
        /// <param name="point">The point to search within.</param>
        /// <param name="range">The radius to search within.</param>
        /// <returns></returns>
        public List<KDPoint> FindNearestNeighboursToPoint(KDPoint point, double range)
        {
            // A fresh list is created on every call, so a caller may keep the returned list after
            // the next query.
            neighboursInRange = new List<KDPoint>();
            // Only points whose ptType is not Finished are collected.
            NearestInRange(range, RootNode, point, neighboursInRange);
            // Remove drops only the first matching reference; the query point is normally already
            // excluded because its own node has d == 0.
            neighboursInRange.Remove(point); // Remove the query point from the list of neighbours
            return neighboursInRange;
        }


        /// <summary>
        /// Given a point, finds all the nearest neighbours in range of
        /// the provided point, and adds them to the provided results list
        /// instead of the shared collection.
        /// </summary>
        /// <param name="point"></param>
        /// <param name="range"></param>
        /// <param name="results"></param>
        /// <returns></returns>
        public List<KDPoint> FindNearestNeighboursToPointMT(KDPoint point, double range, ref List<KDPoint> results)
        {
            // The caller owns results, so concurrent calls with separate lists do not share state;
            // results is not cleared first, and new matches are appended to what it holds.
            NearestInRange(range, RootNode, point, results);
            results.Remove(point); // Remove the query point from the list of neigbours
            return results;
        }



        /// <summary>
        /// Recursively evaluates the distance between the
        /// given node and the point provided and adds those
        /// whose distance is less than radius and not identical
        /// to the query point into the results list. Splitting based on the 
        /// node's SplitDimension.
        /// </summary>
        /// <param name="range">The distance to search for in the search domain.</param>
        /// <param name="node">A KDNode of the current node.</param>
        private void NearestInRange(double range, KDNode node, KDPoint toPoint, List<KDPoint> results)
        {
            if (node == null)
                return;

            // Get the split dimension and the distance of the node to the point
            // hyperplane (which is either a horizontal line or a vertical line in 2D)
            double splitComponent = node.x[node.splitDimension] - toPoint.dim(node.splitDimension);
            // Distance is measured to the node's stored coordinates, which are those of the median
            // point the node holds.
            double d = node.SquareDistanceToPoint(toPoint);

            // If the distance between the query point and the current node is
            // less than the desired range, then we add all the points at that node
            // to the list of neighbours.

            if (d <= range * range && d > 0)
            {
                foreach (KDPoint pnt in node.KDPoints)
                {
                    // Finished points are already enclosed by the surface and are kept out of the
                    // result.
                    if (pnt.ptType != PointType.Finished) results.Add(pnt);
                }
            }

            // Navigate the tree by recursively calling itself with the child 
            // closer to the query point
            NearestInRange(range, (splitComponent > 0) ? node.left : node.right, toPoint, results);

            // Get the maximum distance that is possible to search along the splitting plane
            // If this plane is larger than the radius search area, there are no other points to search

            if (Math.Abs(splitComponent) >= range)
                return;

            // Search down the other children
            NearestInRange(range, (splitComponent > 0) ? node.right : node.left, toPoint, results);
        }


        /// <summary>
        /// Given a point, finds all the nearest neighbours
        /// in range that are KDPointType.Edge points of the provided point. Return empty list if there
        /// are no points available.
        /// 
        /// Introduced to support ellipsoid surface reconstruction
        /// where holes can develop between frontier nodes.
        /// 
        /// </summary>
        /// <param name="point">The point to search within.</param>
        /// <param name="range">The radius to search within.</param>
        /// <returns></returns>
        public List<KDPoint> FindNearestEdgeNeighboursToPoint(KDPoint point, double range)
        {
            // This query and the unused one below write into the shared neighboursInRange field,
            // so they must not run at the same time on one tree.
            neighboursInRange = new List<KDPoint>();
            NearestEdgesInRange(range, RootNode, point);
            neighboursInRange.Remove(point); // Remove the query point from the list of neighbours
            return neighboursInRange;
        }


        /// <summary>
        /// Recursively evaluates the distance between the
        /// given node and the point provided and adds KDPointType.Edge
        /// points within range to a global list. Splitting based on the 
        /// node's SplitDimension.
        /// </summary>
        /// <param name="range">The distance to search for in the search domain.</param>
        /// <param name="node">A KDNode of the current node.</param>
        private void NearestEdgesInRange(double range, KDNode node, KDPoint toPoint)
        {
            if (node == null)
                return;

            // Get the split dimension and the distance of the node to the point
            // hyperplane (which is either a horizontal line or a vertical line in 2D)
            double splitComponent = node.x[node.splitDimension] - toPoint.dim(node.splitDimension);
            double d = node.SquareDistanceToPoint(toPoint);

            // If the distance between the query point and the current node is
            // less than the desired range, then we add all the points at that node
            // to the list of neighbours.

            if (d <= range * range && d > 0)
            {
                foreach (KDPoint pnt in node.KDPoints)
                {
                    if (pnt.ptType == PointType.Edge)
                        neighboursInRange.Add(pnt);
                }
            }

            // Navigate the tree by recursively calling itself with the child 
            // closer to the query point
            NearestEdgesInRange(range, (splitComponent > 0) ? node.left : node.right, toPoint);

            // Get the maximum distance that is possible to search along the splitting plane
            // If this plane is larger than the radius search area, there are no other points to search
            if (Math.Abs(splitComponent) >= range)
                return;

            // Search down the other children
            NearestEdgesInRange(range, (splitComponent > 0) ? node.right : node.left, toPoint);

        }

        /// <summary>
        /// Given a point, finds all the nearest neighbours
        /// in range that are KDPointType.Unused points of the provided point. 
        /// </summary>
        /// <param name="point">The point to search within.</param>
        /// <param name="range">The radius to search within.</param>
        /// <returns></returns>
        public List<KDPoint> FindNearestUnusedNeighboursToPoint(KDPoint point, double range)
        {
            // Results go into the shared field, which this call replaces with a fresh list.
            neighboursInRange = new List<KDPoint>();
            NearestUnusedInRange(range, RootNode, point);
            neighboursInRange.Remove(point); // Remove the query point from the list of neighbours
            return neighboursInRange;
        }


        /// <summary>
        /// Recursively evaluates the distance between the
        /// given node and the point provided and adds KDPointType.Unused
        /// points within range to a global list. Splitting based on the 
        /// node's SplitDimension.
        /// </summary>
        /// <param name="range">The distance to search for in the search domain.</param>
        /// <param name="node">A KDNode of the current node.</param>
        private void NearestUnusedInRange(double range, KDNode node, KDPoint toPoint)
        {
            if (node == null)
                return;

            // Get the split dimension and the distance of the node to the point
            // hyperplane (which is either a horizontal line or a vertical line in 2D)
            double splitComponent = node.x[node.splitDimension] - toPoint.dim(node.splitDimension);
            double d = node.SquareDistanceToPoint(toPoint);

            // If the distance between the query point and the current node is
            // less than the desired range, then we add all the points at that node
            // to the list of neighbours.

            if (d <= range * range && d > 0)
            {
                foreach (KDPoint pnt in node.KDPoints)
                {
                    if (pnt.ptType == PointType.Unused)
                        neighboursInRange.Add(pnt);
                }
            }

            // Navigate the tree by recursively calling itself with the child 
            // closer to the query point
            NearestUnusedInRange(range, (splitComponent > 0) ? node.left : node.right, toPoint);

            // Get the maximum distance that is possible to search along the splitting plane
            // If this plane is larger than the radius search area, there are no other points to search
            if (Math.Abs(splitComponent) >= range)
                return;

            // Search down the other children
            NearestUnusedInRange(range, (splitComponent > 0) ? node.right : node.left, toPoint);
        }


        /// <summary>
        /// Accepts a point and inserts it into the
        /// data structure. Unproven operation.
        /// </summary>
        /// <param name="point">The point to be inserted.</param>
        public void Insert(KDPoint point)
        {
            // RootNode must exist, which the constructor ensures.
            Insert(RootNode, point);
        }


        /// <summary>
        /// Recursively checks to see whether a given point belongs to the node.
        /// If it doesn't, 
        /// 
        /// 1) it adds it to its left or right children based on whether
        /// the value at the splitting dimension of the targeted point is greater or less than
        /// the split node, or
        /// 
        /// 2) if it can't split any further, it creates a node to hold the point.
        /// </summary>
        /// <param name="node">The current node to be tested.</param>
        /// <param name="point">The targeted point.</param>
        private void Insert(KDNode node, KDPoint point)
        {
            // Get the split dimension and the acceptance value
            double splitComponent = node.x[node.splitDimension] - point.dim(node.splitDimension);

            // Checking whether the point is less than the point on the same dimension as the nodes split dimension
            if (splitComponent > 0) // If value is less than node's value along the split axis, check the left node
            {
                // If the left node exists, add the point as a leaf to the children
                if (node.left != null)
                    Insert(node.left, point);

                // Otherwise, we've just come across a leaf, so let's create one before returning
                else
                {
                    // The new leaf takes its coordinates from the point, and its splitDimension
                    // stays 0 whatever its depth.
                    KDNode leaf = new KDNode(point.x, point.y, point.z);
                    leaf.KDPoints.Add(point);
                    leaf.isLeaf = true;
                    node.left = leaf;
                }
            }

            // Checking whether the point is greater than the point on the same dimension as the split dimension
            else // If value is greater than or equal to node's value along the split axis, check the right node
            {
                // If the right node exists, then add the point as a leaf to the children
                if (node.right != null)
                    Insert(node.right, point);

                // Otherwise, we've just come across a leaf, so let's create one before returning
                else
                {
                    // A point equal to the node on the split axis (splitComponent == 0) goes to
                    // the right, matching the order the searches follow.
                    KDNode leaf = new KDNode(point.x, point.y, point.z);
                    leaf.KDPoints.Add(point);
                    leaf.isLeaf = true;
                    node.right = leaf;
                }
            }
        }
    }
}
