using System;
using System.Collections.Generic;
using System.Linq;

namespace AlreDor.CMGraphics.SurfaceReconstruction
{
    /// <summary>
    /// Represents a mesh in terms of basic constituent triangles.
    /// </summary>
    public class KDSurface
    {
        /// <summary>
        /// The dictionary of the triangles in this surface, keyed
        /// by the triangle signature.
        /// </summary>
        public Dictionary<string, KDTriangle> allTriangles { get; set; }
        /// <summary>
        /// The contour points in walking order; the indices below assume it matches the next and
        /// prev links.
        /// </summary>
        public List<KDPoint> pointsInOrder { get; set; }

        public KDSurface()
        {
            allTriangles = new Dictionary<string, KDTriangle>();
            pointsInOrder = new List<KDPoint>();
        }


        /// <summary>
        /// This constructor links the triangle into a ring and records its points in pointsInOrder
        /// in walking order.
        /// </summary>
        public KDSurface(KDTriangle firstTriangle)
        {
            pointsInOrder = new List<KDPoint> { firstTriangle.A, firstTriangle.B, firstTriangle.C };
            // The ring runs A→B→C→A forward and the reverse way through prev.
            firstTriangle.A.next = firstTriangle.B;
            firstTriangle.B.next = firstTriangle.C;
            firstTriangle.C.next = firstTriangle.A;

            firstTriangle.A.prev = firstTriangle.C;
            firstTriangle.B.prev = firstTriangle.A;
            firstTriangle.C.prev = firstTriangle.B;

            // New surface
            allTriangles = new Dictionary<string, KDTriangle>();

            // Add the first triangle to the surface
            allTriangles[firstTriangle.Signature] = firstTriangle;
        }


        /// <summary>
        /// Add a KDTriangle with uniquness constraint.
        /// </summary>
        /// <param name="triangle"></param>
        /// <returns></returns>
        public List<KDPoint> AddTriangle(KDTriangle triangle)
        {
            if (triangle == null)
                return null;

            // Linear searches by reference, so each call costs O(contour length).
            long iherea = pointsInOrder.IndexOf(triangle.A);
            KDPoint pta = triangle.A;
            long ihereb = pointsInOrder.IndexOf(triangle.B);
            KDPoint ptb = triangle.B;
            long ihereC = pointsInOrder.IndexOf(triangle.C);
            KDPoint ptc = triangle.C;

            // See how many already exist
            int ix = (iherea == -1) ? 0 : 1;
            int iy = (ihereb == -1) ? 0 : 1;
            // iz counts how many vertices already lie on the contour: from 0 to 3.
            int iz = ix + iy + ((ihereC == -1) ? 0 : 1);

            // Points inserted into the contour
            List<KDPoint> insertedPoints = new List<KDPoint>();
            // Two on the contour: the new vertex is spliced between them on the side where they
            // are adjacent.
            if (iz == 2)
            {
                // A isn't there - mid of B and C - splitting BC
                if (iherea == -1)
                {
                    // Inserting after B assumes C directly follows B in pointsInOrder as well as
                    // in the links.
                    if (ptb.next == ptc)
                    {
                        ptb.next = pta;
                        pta.prev = ptb;
                        pta.next = ptc;
                        ptc.prev = pta;
                        pointsInOrder.Insert((int)(ihereb + 1), pta);
                    }
                    else
                    {
                        ptc.next = pta;
                        pta.prev = ptc;
                        pta.next = ptb;
                        ptb.prev = pta;
                        pointsInOrder.Insert((int)ihereC + 1, pta);
                    }
                }

                // B isn't there - mid of A and C - splitting AC
                else if (ihereb == -1)
                {
                    if (pta.next == ptc)
                    {
                        pta.next = ptb;
                        ptb.prev = pta;
                        ptb.next = ptc;
                        ptc.prev = ptb;
                        pointsInOrder.Insert((int)iherea + 1, ptb);
                    }
                    else
                    {
                        ptc.next = ptb;
                        ptb.prev = ptc;
                        ptb.next = pta;
                        pta.prev = ptb;
                        pointsInOrder.Insert((int)ihereC + 1, ptb);
                    }
                }

                // C isn't there
                else
                {
                    if (pta.next == ptb)
                    {
                        pta.next = ptc;
                        ptc.prev = pta;
                        ptc.next = ptb;
                        ptb.prev = ptc;
                        pointsInOrder.Insert((int)iherea + 1, ptc);
                    }
                    else
                    {
                        ptb.next = ptc;
                        ptc.prev = ptb;
                        ptc.next = pta;
                        pta.prev = ptc;
                        pointsInOrder.Insert((int)ihereb + 1, ptc);
                    }
                }
            }

            // All three exist
            else if (iz == 3)
            {
                // The contour is just this triangle - close it
                if (pta.next.next.next == pta)
                {
                    pointsInOrder.Remove(pta);
                    pointsInOrder.Remove(ptb);
                    pointsInOrder.Remove(ptc);

                    pta.ptType = PointType.Finished;
                    ptb.ptType = PointType.Finished;
                    ptc.ptType = PointType.Finished;
                }

                // From A to C is an edge - splitting around AB
                else if (pta.next == ptb && ptb.next == ptc && ptc.next != pta)
                {
                    pta.next = ptc;
                    ptc.prev = pta;
                    pointsInOrder.Remove(ptb);
                    ptb.ptType = PointType.Finished;
                    // The removed point's links are cleared so later walks cannot reach it.
                    ptb.next = null;
                    ptb.prev = null;
                }


                // From C to A is an edge - piggyfacking off AB border
                else if (pta.prev == ptb && ptb.prev == ptc && ptc.prev != pta)
                {
                    pta.prev = ptc;
                    ptc.next = pta;
                    pointsInOrder.Remove(ptb);
                    ptb.ptType = PointType.Finished;
                    ptb.next = null;
                    ptb.prev = null;
                }


                // From B to C is an edge - splitting around AB
                else if (pta.next != ptb && ptb.next == ptc && ptc.next == pta)
                {
                    pta.prev = ptb;
                    ptb.next = pta;
                    pointsInOrder.Remove(ptc);
                    ptc.ptType = PointType.Finished;
                    ptc.next = null;
                    ptc.prev = null;
                }


                // From A to B (backward) is an edge - piggybacking off AB border
                else if (pta.prev != ptb && ptb.prev == ptc && ptc.prev == pta)
                {
                    pta.next = ptb;
                    ptb.prev = pta;
                    pointsInOrder.Remove(ptc);
                    ptc.ptType = PointType.Finished;
                    ptc.next = null;
                    ptc.prev = null;
                }


                // This is not an edge at all - split around AC
                else if (pta.next == ptb && ptb.next != ptc && ptc.next == pta)
                {
                    ptc.next = ptb;
                    ptb.prev = ptc;
                    pointsInOrder.Remove(pta);
                    pta.ptType = PointType.Finished;
                    pta.next = null;
                    pta.prev = null;
                }


                // From C to B (reverse) is an edge -  around AC
                else if (pta.prev == ptb && ptb.prev != ptc && ptc.prev == pta)
                {
                    ptc.prev = ptb;
                    ptb.next = ptc;
                    pointsInOrder.Remove(pta);
                    pta.ptType = PointType.Finished;
                    pta.next = null;
                    pta.prev = null;
                }


                // this point lies in splitting
                else if (pta.next == ptb && ptb.next != ptc && ptc.next != pta)
                {
                    // The clone keeps C's old prev, which bc.prev.next then relinks to the clone.
                    KDPoint bc = ptc.Clone();

                    pta.next = ptc;
                    ptc.prev = pta;

                    bc.next = ptb;
                    bc.prev.next = bc;
                    ptb.prev = bc;
                    // The clone is moved 1% toward its prev so it does not coincide with C.
                    bc.MoveBackward();
                    pointsInOrder.Insert((int)iherea + 1, bc);
                    // The clones are returned so the caller can keep growing from them.
                    insertedPoints.Add(bc);
                }

                // this point lies in splitting
                else if (pta.prev == ptb && ptb.prev != ptc && ptc.prev != pta)
                {
                    KDPoint bc = ptc.Clone();

                    ptb.next = ptc;
                    ptc.prev = ptb;

                    bc.next = pta;
                    bc.prev.next = bc;
                    pta.prev = bc;

                    bc.MoveForward();

                    pointsInOrder.Insert((int)ihereb + 1, bc);
                    insertedPoints.Add(bc);
                }

                // this point lies around CB
                else if (pta.next != ptb && ptb.next == ptc && ptc.next != pta)
                {
                    KDPoint ab = pta.Clone();

                    ptb.next = pta;
                    pta.prev = ptb;

                    ab.next = ptc;
                    ab.prev.next = ab;
                    ptc.prev = ab;

                    ab.MoveBackward();
                    pointsInOrder.Insert((int)ihereb + 1, ab);
                    insertedPoints.Add(ab);
                }


                // this point lies around AC
                else if (pta.prev != ptb && ptb.prev == ptc && ptc.prev != pta)
                {
                    KDPoint abn = pta.Clone();

                    ptc.next = pta;
                    pta.prev = ptc;

                    abn.next = ptb;
                    abn.prev.next = abn;
                    ptb.prev = abn;

                    abn.MoveForward();
                    pointsInOrder.Insert((int)ihereC + 1, abn);
                    insertedPoints.Add(abn);
                }

                // this point lies around BA
                else if (pta.next != ptb && ptb.next != ptc && ptc.next == pta)
                {
                    KDPoint tn = ptb.Clone();

                    ptc.next = ptb;
                    ptb.prev = ptc;

                    tn.next = pta;
                    tn.prev.next = tn;
                    pta.prev = tn;
                    tn.MoveBackward();
                    pointsInOrder.Insert((int)ihereC + 1, tn);
                    insertedPoints.Add(tn);
                }

                // this point lies around AB
                else if (pta.prev != ptb && ptb.prev != ptc && ptc.prev == pta)
                {
                    KDPoint dn = ptb.Clone();

                    pta.next = ptb;
                    ptb.prev = pta;

                    dn.next = ptc;
                    dn.prev.next = dn;
                    ptc.prev = dn;

                    dn.MoveForward();
                    pointsInOrder.Insert((int)iherea + 1, dn);
                    insertedPoints.Add(dn);
                }
            }




            // Only one exists, mark the other two as unused
            else if (iz == 1)
            {
                if (iherea != -1)
                {
                    ptb.ptType = PointType.Unused;
                    ptc.ptType = PointType.Unused;
                }
                else if (ihereb != -1)
                {
                    pta.ptType = PointType.Unused;
                    ptc.ptType = PointType.Unused;
                }
                else
                {
                    pta.ptType = PointType.Unused;
                    ptb.ptType = PointType.Unused;
                }

                // Returns null here, unlike the empty list of the other branches.
                return null;
            }

            // None exist - start from scratch
            else
            {
                // No shared vertex: the triangle starts a new ring alongside any existing contour.
                pointsInOrder.Add(triangle.A);
                pointsInOrder.Add(triangle.B);
                pointsInOrder.Add(triangle.C);
                triangle.A.next = triangle.B;
                triangle.A.prev = triangle.C;
                triangle.B.next = triangle.C;
                triangle.B.prev = triangle.A;
                triangle.C.next = triangle.A;
                triangle.C.prev = triangle.B;
            }

            // Add the new triangle
            allTriangles[triangle.Signature] = triangle;

            return insertedPoints;
        }



        /// <summary>
        /// Splits the contour at the point along the contour indicated by this point. Adds the point onto the contour
        /// and returns the reference in case we need to continue building the contour from this point.
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public KDPoint SplitContourAtPoint(KDPoint point)
        {
            // The clone keeps point's old next, so the ring runs point → pt → old next.
            KDPoint pt = point.Clone();
            pt.next.prev = pt;
            point.next = pt;
            pt.prev = point;
            int hix = pointsInOrder.IndexOf(point);
            // An unknown point places the clone at the end of the list.
            if (hix == -1)
                hix = pointsInOrder.Count - 1;
            pointsInOrder.Insert(hix + 1, pt);
            // Pushes the clone 1% toward its next so it does not coincide with point.
            pt.MoveForward();
            return pt;
        }
    }
}
