/*
 * Manages the GPU-side storage for drawing atoms, atom labels and bonds: fixed-layout records
 * whose byte sizes match what the GL buffers hold, and classes that own the GL buffer handles.
 * Atom records live in DataBufferOne. A sort method maps that buffer read-write through OpenGL,
 * reorders the records in place with CMWin32.qsort and one of the comparers, and then rebuilds
 * shader tables that split the sorted array into runs of one style, with transparent runs before
 * opaque ones. Each table entry is a record-index offset and a count, so a caller can issue one
 * draw per style. The tables assume transparent records sit at the front, so sorting must come
 * before rebuilding, and SwapBuffers only exchanges the two data handles, so later sorts and
 * rebuilds work on whichever one is then DataBufferOne.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;


using CMUtils;

using AlreDor.Model;
using System.Windows.Media.Media3D;
using MelteVan;


namespace AlreDor.CMGraphics
{
    /// <summary>
    /// Sequential layout keeps the fields in declared order, so the byte offsets in the trailing
    /// comments hold and records can be addressed by stride in a mapped GL buffer. Size must equal
    /// 44 four-byte fields, 176 bytes, because it is the element size handed to CMWin32.qsort.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CMGraphicsAtom
    {
        public float locationX;                 //   0
        public float locationY;                 //   4
        public float locationZ;                 //   8
        public float orthoAxes00;               //  12
        public float orthoAxes10;               //  16
        public float orthoAxes20;               //  20
        public float orthoAxes01;               //  24
        public float orthoAxes11;               //  28
        public float orthoAxes21;               //  32
        public float orthoAxes02;               //  36
        public float orthoAxes12;               //  40
        public float orthoAxes22;               //  44
        public float colorR;                    //  48
        public float colorG;                    //  52
        public float colorB;                    //  56
        public float colorA;                    //  60
        public float radius;                    //  64
        public float zScale;                    //  68
        public int sphereStyle0;                //  72
        /// <summary>
        /// sphereStyle1 is the only sphere style the comparers and RebuildShaderTablesForAtoms
        /// read. A record whose value equals kSphereStyleRenderedTranslucent counts as transparent
        /// whatever its alpha.
        /// </summary>
        public int sphereStyle1;                //  76
        public int ellipsoidStyle0;             //  80
        /// <summary>
        /// ellipsoidStyle1 plays the same part for the ellipsoid sorts and tables, with
        /// transparency decided by CMGraphicsAtomsManager.IsEllipsoidStyleTransparent.
        /// </summary>
        public int ellipsoidStyle1;             //  84
        public int polyStyle0;                  //  88
        public int polyStyle1;                  //  92
        public int selected;                    //  96
        public float labelTexCoordsT;           // 100
        public float labelTexCoordsL;           // 104
        public float labelTexCoordsB;           // 108
        public float labelTexCoordsR;           // 112
        /// <summary>
        /// A value below 1.0 marks the record transparent in the sphere comparers and the
        /// depth-fading ellipsoid comparer. The ellipsoid tables also skip transparent records
        /// below 0.05.
        /// </summary>
        public float depthFadingAlpha;          // 116
        public float transformedLocationX;      // 120
        public float transformedLocationY;      // 124
        public float transformedLocationZ;      // 128
        /// <summary>
        /// Orders opaque records of one style in the depth-fading sorts; the opaque ellipsoid table
        /// counts only records whose value is below 100.
        /// </summary>
        public int depthFadingStyle;            // 132
        public float transformedAxes00;         // 136
        public float transformedAxes10;         // 140
        public float transformedAxes20;         // 144
        public float transformedAxes01;         // 148
        public float transformedAxes11;         // 152
        public float transformedAxes21;         // 156
        public float transformedAxes02;         // 160
        public float transformedAxes12;         // 164
        public float transformedAxes22;         // 168
        /// <summary>
        /// Final tie-breaker in every comparer, putting lower ids first when class, style and
        /// fading keys match.
        /// </summary>
        public int id;                          // 172
        // size 176 == 44 floats
        
        public static readonly int Size = 176;
    };
    
    /// <summary>
    /// One draw range: Offset and Total count records, not bytes, from the start of the sorted data
    /// buffer, and Style is the sphereStyle1 shared by every record in the range.
    /// </summary>
    public class CMGraphicsAtomRenderRec
    {
        public int Offset {get; set;}
        public CMSphereStyle Style {get; set;}
        public int Total {get; set;}
    };
    
    /// <summary>
    /// Same range shape for ellipsoids, with Style taken from ellipsoidStyle1; in the ellipsoid
    /// tables Offset may be pushed past culled records at the start of a run.
    /// </summary>
    public class CMGraphicsEllipsoidRenderRec
    {
        public int Offset {get; set;}
        public CMEllipsoidStyle Style {get; set;}
        public int Total {get; set;}
    };
  

    /// <summary>
    /// Owns the GL handles for one set of atom records together with the shader tables built from
    /// them. The constructor generates seven buffers and Clear deletes those same seven; the other
    /// handle properties, such as EllipsoidStyleBuffer, start at 0 and are neither generated nor
    /// deleted in this class.
    /// </summary>
    public class CMGraphicsAtomBuffers
    {
        
        /// <summary>
        /// Captured at construction, so Clear deletes the handles through the engine that generated
        /// them even if BusyGraphicsEngine points elsewhere by then.
        /// </summary>
        protected CMGraphicsEngine Creator;
        
        public uint LocationBuffer {get; set; } = 0;
        public uint ColorBuffer {get; set; } = 0;
        public uint RadiusBuffer {get; set; } = 0;
        public uint SelectionBuffer {get; set; } = 0;
        public uint StyleBuffer {get; set; } = 0;
        /// <summary>
        /// Holds the CMGraphicsAtom records that every sort and table rebuild maps; only this class
        /// and subclasses set it, apart from SwapBuffers exchanging it with DataBufferTwo.
        /// </summary>
        public uint DataBufferOne {get; protected set; } = 0;
        public uint DataBufferTwo {get; protected set; } = 0;
        public uint EllipsoidStyleBuffer {get; set; } = 0;
        public uint OthoAxesBuffer {get; set; } = 0;
        public uint AxialRotationsBuffer {get; set; } = 0;
        /// <summary>
        /// Number of CMGraphicsAtom records in DataBufferOne; every sort and rebuild returns at
        /// once when it is 0, and it bounds the qsort count and the table loops.
        /// </summary>
        public int Total {get; set; } = 0;
        /// <summary>
        /// Count of leading transparent records found by the last table rebuild; the opaque ranges
        /// start at this index.
        /// </summary>
        public int Transparent {get; protected set; } = 0;
        public int Opaque {get; protected set; } = 0;
        public uint Visible {get; set; }
        

        /// <summary>
        /// Null until the first rebuild; each rebuild assigns new lists rather than editing these,
        /// so a list a caller still holds keeps the old ranges.
        /// </summary>
        public List<CMGraphicsAtomRenderRec>       TransparentAtomShaderTable {get; protected set; } = null;
        public List<CMGraphicsAtomRenderRec>       OpaqueAtomShaderTable {get; protected set; } = null;

        public List<CMGraphicsEllipsoidRenderRec>       TransparentEllipsoidShaderTable {get; protected set; } = null;
        public List<CMGraphicsEllipsoidRenderRec>       OpaqueEllipsoidShaderTable {get; protected set; } = null;
        /// <summary>
        /// Transparent ellipsoid ranges followed by opaque ones, so one loop over it visits every
        /// ellipsoid range, transparent first.
        /// </summary>
        public List<CMGraphicsEllipsoidRenderRec>       CombinedEllipsoidShaderTable {get; protected set; } = null;
        
        public CMStructure   Structure {get; set;} = null;
            
        //
        
        public CMGraphicsAtomBuffers()
        {
            Creator = CMGraphicsEngine.BusyGraphicsEngine;
            
            uint []tab = new uint[5];
            // Five attribute handles land in tab[0] through tab[4].
            Creator.GenBuffers(5, tab);
            LocationBuffer = tab[0];
            RadiusBuffer = tab[1];
            SelectionBuffer = tab[2];
            ColorBuffer = tab[3];
            StyleBuffer = tab[4];
            
            // The array is reused: this call fills only tab[0] and tab[1], and the stale handles
            // left in tab[2] through tab[4] are not read again.
            Creator.GenBuffers(2, tab);
            DataBufferOne = tab[0];
            DataBufferTwo = tab[1];
        }
        
        /// <summary>
        /// The finalizer releases the handles through Clear; Clear is virtual, so for a subclass
        /// this runs the override.
        /// </summary>
        ~CMGraphicsAtomBuffers()
        {
            Clear();
        }
        
        /// <summary>
        /// Deletes the seven handles made by the constructor, then zeroes them and Total, so the
        /// sorts and rebuilds, which return when Total is 0, do nothing afterwards.
        /// </summary>
        public virtual void Clear()
        {
            Creator.DeleteBuffer(LocationBuffer);
            Creator.DeleteBuffer(RadiusBuffer);
            Creator.DeleteBuffer(SelectionBuffer);
            Creator.DeleteBuffer(ColorBuffer);
            Creator.DeleteBuffer(StyleBuffer);
            
            Creator.DeleteBuffer(DataBufferOne);
            Creator.DeleteBuffer(DataBufferTwo);

            LocationBuffer =
            RadiusBuffer =
            SelectionBuffer =
            ColorBuffer =
            StyleBuffer =
                
            DataBufferOne =
            DataBufferTwo = 0;
            Total = 0;
        }

        //

        public void SwapBuffers()
        {
            // Only the handle values trade places; no GL data moves, so the records that were in
            // DataBufferTwo become the ones the sorts and rebuilds see.
            uint t = DataBufferOne;
            DataBufferOne = DataBufferTwo;
            DataBufferTwo = t;
        }

        //

        private unsafe static bool IsAtomTransparent(CMGraphicsAtom *atom)
        {
            // A record is transparent if it is faded below full alpha or uses the translucent
            // sphere style. The comparers and RebuildShaderTablesForAtoms share this test, so the
            // counted transparent records form exactly the prefix the sort produced.
            if (atom->depthFadingAlpha < 1.0f)
                return true;
            return atom->sphereStyle1 == (int)CMSphereStyle.kSphereStyleRenderedTranslucent;
        }
        
        /// <summary>
        /// qsort comparer over two 176-byte records: transparent before opaque, then higher
        /// sphereStyle1 first, then lower id. Example: a transparent record (style 3, id 9) and
        /// opaque records (style 5, id 1) and (style 5, id 4) sort as (3,9), (5,1), (5,4). The id
        /// difference gives equal-style records a fixed order.
        /// </summary>
        public unsafe static int CompareAtomsStandard(IntPtr a, IntPtr b)
        {
            var atomA = (CMGraphicsAtom *) a;
            var atomB = (CMGraphicsAtom *) b;
            bool trA = IsAtomTransparent(atomA);
            bool trB = IsAtomTransparent(atomB);
            int styleA = atomA->sphereStyle1;
            int styleB = atomB->sphereStyle1;
            
            if (trA == trB)             // we want transparent ones to come first, ie tr < !tr
            {
                if (styleA < styleB)
                    return 1;                                       // empty ones come last
                if (styleA > styleB)
                    return -1;
                return atomA->id - atomB->id;
            }
            else
                return trA ? -1 : 1;
        }
        
        /// <summary>
        /// Like CompareAtomsStandard, but within one style, transparent records sort by rising
        /// depthFadingAlpha and opaque ones by rising depthFadingStyle, both before id. Example:
        /// two transparent style-2 records with alpha 0.3 and 0.8 return -1, so the fainter one
        /// comes first.
        /// </summary>
        public unsafe static int CompareAtomsForDepthFading(IntPtr a, IntPtr b)
        {
            var atomA = (CMGraphicsAtom *) a;
            var atomB = (CMGraphicsAtom *) b;
            float alphaA = atomA->depthFadingAlpha;
            bool trA = IsAtomTransparent(atomA);
            float alphaB = atomB->depthFadingAlpha;
            bool trB = IsAtomTransparent(atomB);
            int styleA = atomA->sphereStyle1;
            int styleB = atomB->sphereStyle1;
            
            if (trA == trB)             // we want transparent ones to come first, ie tr < !tr
            {
                if (trA)        // both transparent
                {
                    if (styleA == styleB)    // same shader, compare alpha
                        return alphaA > alphaB ? 1 : alphaA < alphaB ? -1 : atomA->id - atomB->id;
                    if (styleA < styleB)
                        return 1;                                       // empty ones come last
                    if (styleA > styleB)
                        return -1;
                    return atomA->id - atomB->id;
                }
                else            // both opaque
                {
                    if (styleA == styleB)    // same shader, compare depth fading styles
                    {
                        int depthFadingStyleA = atomA->depthFadingStyle;
                        int depthFadingStyleB = atomB->depthFadingStyle;
                        return depthFadingStyleA > depthFadingStyleB ? 1 : depthFadingStyleB > depthFadingStyleA ? -1 : atomA->id - atomB->id;
                    }
                    if (styleA < styleB)
                        return 1;                                       // empty ones come last
                    if (styleA > styleB)
                        return -1;
                    return atomA->id - atomB->id;
                }
            }
            else
                return trA ? -1 : 1;
        }
        
        /// <summary>
        /// Maps DataBufferOne read-write, sorts its Total records in place in the mapped memory,
        /// and rebuilds the tables before unmapping, because the pointer the rebuild reads is only
        /// valid while the buffer is mapped.
        /// </summary>
        public unsafe void SortAtomsStandard()
        {
            if (Total == 0)
                return;
            gl.BindBuffer(gl.ARRAY_BUFFER, DataBufferOne);       //  data buffer
            IntPtr atomPtr = gl.MapBuffer(gl.ARRAY_BUFFER, gl.READ_WRITE);
            CMWin32.qsort(atomPtr, Total, CMGraphicsAtom.Size, CompareAtomsStandard);
            RebuildShaderTablesForAtoms(atomPtr);
            gl.UnmapBuffer(gl.ARRAY_BUFFER);
        }
        
        /// <summary>
        /// Same steps as SortAtomsStandard with the depth-fading order, so the tables still split
        /// by style but each run is internally ordered by alpha or fading style.
        /// </summary>
        public unsafe void SortAtomsForDepthFading()
        {
            if (Total == 0)
                return;
            gl.BindBuffer(gl.ARRAY_BUFFER, DataBufferOne);       //  data buffer
            IntPtr atomPtr = gl.MapBuffer(gl.ARRAY_BUFFER, gl.READ_WRITE);
            CMWin32.qsort(atomPtr, Total, CMGraphicsAtom.Size, CompareAtomsForDepthFading);
            RebuildShaderTablesForAtoms(atomPtr);
            gl.UnmapBuffer(gl.ARRAY_BUFFER);
        }
        
        /// <summary>
        /// Expects atomPtr to point at Total records already sorted with transparent ones first. It
        /// counts the transparent records to find that prefix, then walks each part and starts a
        /// new range wherever sphereStyle1 changes. Example: transparent styles 5,5,3 and opaque
        /// styles 4,4,2 give Transparent 3, transparent ranges (offset 0, total 2, style 5) and (2,
        /// 1, style 3), and opaque ranges (3, 2, style 4) and (5, 1, style 2).
        /// </summary>
        public unsafe void RebuildShaderTablesForAtoms(IntPtr atomPtr)
        {
            int total = Total;
            if (Total == 0)
                return;
            
            // first transparent

            List <CMGraphicsAtomRenderRec> Transparentrenders = new List<CMGraphicsAtomRenderRec>();
            var atom = (CMGraphicsAtom *) atomPtr.ToPointer();
            
            // Seeding with the first record's style means the first run needs no change to start.
            // A record's Style is filled in only when its run is closed.
            int currentStyle = atom[0].sphereStyle1;
            CMGraphicsAtomRenderRec r = new CMGraphicsAtomRenderRec();
            int trTotal = 0;
            // The count is used as the length of a prefix, which holds only because the comparers
            // place every transparent record before every opaque one.
            for (int i = 0; i < total; i++)
                if (IsAtomTransparent(&atom[i]))
                    trTotal++;

            Transparent = trTotal;
            
            for (int i = 0; i < trTotal; i++)
            {
                if (currentStyle != atom[i].sphereStyle1)
                {
                    if (r.Total > 0)
                    {
                        r.Style = (CMSphereStyle) currentStyle;
                        Transparentrenders.Add(r);
                    }
                    // The next run begins right after the one just closed, so the transparent
                    // ranges are contiguous and never overlap.
                    int offset = r.Offset+r.Total;
                    r = new CMGraphicsAtomRenderRec();
                    r.Offset = offset;
                    currentStyle = atom[i].sphereStyle1;
                }
                r.Total++;
            }
            // The last run has no following style change to close it, so it is added here.
            if (r.Total > 0)
            {
                r.Style = (CMSphereStyle) currentStyle;
                Transparentrenders.Add(r);
            }
            
            TransparentAtomShaderTable = new List<CMGraphicsAtomRenderRec>();
            TransparentAtomShaderTable.AddRange(Transparentrenders);
            
            
            // now opaque
            
            List <CMGraphicsAtomRenderRec> Opaquerenders = new List<CMGraphicsAtomRenderRec>();
            // currentStyle carries over from the last transparent record, so an opaque run of that
            // same style continues without a break; when the style differs, the empty r is dropped
            // by the Total check.
            r = new CMGraphicsAtomRenderRec();
            r.Offset = trTotal;
            int offset0 = trTotal;
            
            for (int i = trTotal; i < total; i++)
            {
                if (currentStyle != atom[i].sphereStyle1)
                {
                    if (r.Total > 0)
                    {
                        r.Style = (CMSphereStyle) currentStyle;
                        Opaquerenders.Add(r);
                    }
                    r = new CMGraphicsAtomRenderRec();
                    r.Offset = offset0;
                    currentStyle = atom[i].sphereStyle1;
                }
                r.Total++;
                // offset0 tracks the index of the next record, so a new run's Offset comes from it
                // rather than from the previous range.
                offset0++;
            }
            if (r.Total > 0)
            {
                r.Style = (CMSphereStyle) currentStyle;
                Opaquerenders.Add(r);
            }
            
            OpaqueAtomShaderTable = new List<CMGraphicsAtomRenderRec>();
            OpaqueAtomShaderTable.AddRange(Opaquerenders);
        }
        
        //

        public unsafe static int EllipsoidStandardCompare(IntPtr a, IntPtr b)
        {
            // Same order as CompareAtomsStandard but keyed on ellipsoidStyle1, with transparency
            // decided by the style alone; depthFadingAlpha plays no part here.
            var atomA = (CMGraphicsAtom *) a;
            var atomB = (CMGraphicsAtom *) b;
            bool trA = CMGraphicsAtomsManager.IsEllipsoidStyleTransparent((CMEllipsoidStyle)atomA->ellipsoidStyle1);
            bool trB = CMGraphicsAtomsManager.IsEllipsoidStyleTransparent((CMEllipsoidStyle)atomB->ellipsoidStyle1);
            int styleA = atomA->ellipsoidStyle1;
            int styleB = atomB->ellipsoidStyle1;
            
            if (trA == trB)             // we want transparent ones to come first, ie tr < !tr
            {
                if (styleA < styleB)
                    return 1;                                       // empty ones come last
                if (styleA > styleB)
                    return -1;
                return atomA->id - atomB->id;
            }
            else
                return trA ? -1 : 1;
        }
        
        /// <summary>
        /// Depth-fading ellipsoid order: a record is transparent if it is faded below 1.0 or its
        /// style is transparent. Within one style, transparent records go by rising alpha and
        /// opaque ones by rising depthFadingStyle. The rebuild's trimming relies on this order to
        /// put faint and high-style records at the run ends it trims.
        /// </summary>
        public unsafe static int EllipsoidDepthFadingCompare(IntPtr a, IntPtr b)
        {
            var atomA = (CMGraphicsAtom *) a;
            var atomB = (CMGraphicsAtom *) b;
            float alphaA = atomA->depthFadingAlpha;
            bool trA = alphaA < 1.0f  || CMGraphicsAtomsManager.IsEllipsoidStyleTransparent((CMEllipsoidStyle)atomA->ellipsoidStyle1);
            float alphaB = atomB->depthFadingAlpha;
            bool trB = alphaB < 1.0f || CMGraphicsAtomsManager.IsEllipsoidStyleTransparent((CMEllipsoidStyle)atomB->ellipsoidStyle1);
            int styleA = atomA->ellipsoidStyle1;
            int styleB = atomB->ellipsoidStyle1;
            
            if (trA == trB)             // we want transparent ones to come first, ie tr < !tr
            {
                if (trA)        // both transparent
                {
                    if (styleA == styleB)    // same shader, compare alpha
                        return alphaA > alphaB ? 1 : alphaA < alphaB ? -1 : atomA->id - atomB->id;
                    if (styleA < styleB)
                        return 1;                                       // empty ones come last
                    if (styleA > styleB)
                        return -1;
                    return atomA->id - atomB->id;
                }
                else            // both opaque
                {
                    if (styleA == styleB)    // same shader, compare depth fading styles
                    {
                        int depthFadingStyleA = atomA->depthFadingStyle;
                        int depthFadingStyleB = atomB->depthFadingStyle;
                        return depthFadingStyleA > depthFadingStyleB ? 1 : depthFadingStyleB > depthFadingStyleA ? -1 : atomA->id - atomB->id;
                    }
                    if (styleA < styleB)
                        return 1;                                       // empty ones come last
                    if (styleA > styleB)
                        return -1;
                    return atomA->id - atomB->id;
                }
            }
            else
                return trA ? -1 : 1;
        }
        
        /// <summary>
        /// Sorts the mapped records in place and unmaps without touching the tables;
        /// RebuildShaderTablesForEllipsoids maps the buffer again and must be called afterwards for
        /// the ranges to match.
        /// </summary>
        public unsafe void SortEllispoidsStandard()
        {
            if (Total == 0)
                return;
            gl.BindBuffer(gl.ARRAY_BUFFER, DataBufferOne);       //  data buffer
            IntPtr atomPtr = gl.MapBuffer(gl.ARRAY_BUFFER, gl.READ_WRITE);
            CMWin32.qsort(atomPtr, Total, CMGraphicsAtom.Size, EllipsoidStandardCompare);
            gl.UnmapBuffer(gl.ARRAY_BUFFER);
        }
        
        /// <summary>
        /// Same as SortEllispoidsStandard with the depth-fading order, which is the order the
        /// culling in the table rebuild is built around.
        /// </summary>
        public unsafe void SortEllipsoidsForDepthFading()
        {
            if (Total == 0)
                return;
            gl.BindBuffer(gl.ARRAY_BUFFER, DataBufferOne);       //  data buffer
            IntPtr atomPtr = gl.MapBuffer(gl.ARRAY_BUFFER, gl.READ_WRITE);
            CMWin32.qsort(atomPtr, Total, CMGraphicsAtom.Size, EllipsoidDepthFadingCompare);
            gl.UnmapBuffer(gl.ARRAY_BUFFER);
        }
        
        /// <summary>
        /// Maps DataBufferOne itself, so it runs after a sort has unmapped it. It builds ranges as
        /// RebuildShaderTablesForAtoms does, but keyed on ellipsoidStyle1 and with two kinds of
        /// trimming, then joins both lists into CombinedEllipsoidShaderTable.
        /// </summary>
        public unsafe void RebuildShaderTablesForEllipsoids()
        {
            int total = Total;
            if (Total == 0)
                return;
            
            gl.BindBuffer(gl.ARRAY_BUFFER, DataBufferOne);       //  data buffer
            IntPtr atomPtr = gl.MapBuffer(gl.ARRAY_BUFFER, gl.READ_WRITE);
            
            // first transparent

            List <CMGraphicsEllipsoidRenderRec> Transparentrenders = new List<CMGraphicsEllipsoidRenderRec>();
            var atom = (CMGraphicsAtom *) atomPtr.ToPointer();
            
            int currentStyle = atom[0].ellipsoidStyle1;
            CMGraphicsEllipsoidRenderRec r = new CMGraphicsEllipsoidRenderRec();
            int trTotal = 0;
            // This transparency test matches EllipsoidDepthFadingCompare, so after that sort the
            // counted records form the leading prefix.
            for (int i = 0; i < total; i++)
                if (atom[i].depthFadingAlpha < 1.0f  || CMGraphicsAtomsManager.IsEllipsoidStyleTransparent((CMEllipsoidStyle) atom[i].ellipsoidStyle1)) 
                    trTotal++;

            Transparent = trTotal;
            
            for (int i = 0; i < trTotal; i++)
            {
                if (currentStyle != atom[i].ellipsoidStyle1)
                {
                    if (r.Total > 0)
                    {
                        r.Style = (CMEllipsoidStyle) currentStyle;
                        Transparentrenders.Add(r);
                    }
                    int offset = r.Offset+r.Total;
                    r = new CMGraphicsEllipsoidRenderRec();
                    r.Offset = offset;
                    currentStyle = atom[i].ellipsoidStyle1;
                }
                // Faint records are skipped by moving Offset instead of growing Total, which trims
                // only the start of a run, where the depth-fading sort puts them. Example: a run
                // with alphas 0.01, 0.02, 0.5, 0.9 at offset 10 becomes offset 12 with Total 2.
                if (atom[i].depthFadingAlpha < 0.05)    // we will cull those ellipsoids
                    r.Offset++;
                else
                    r.Total++;
            }
            // A run made only of culled records keeps Total 0 and is dropped, yet its skipped
            // records still advance the next run's offset through r.Offset.
            if (r.Total > 0)
            {
                r.Style = (CMEllipsoidStyle) currentStyle;
                Transparentrenders.Add(r);
            }
            
            TransparentEllipsoidShaderTable = new List<CMGraphicsEllipsoidRenderRec>();
            TransparentEllipsoidShaderTable.AddRange(Transparentrenders);
            
            
            // now opaque
            
            List <CMGraphicsEllipsoidRenderRec> Opaquerenders = new List<CMGraphicsEllipsoidRenderRec>();
            r = new CMGraphicsEllipsoidRenderRec();
            r.Offset = trTotal;
            int offset0 = trTotal;
            
            // currentStyle carries over from the transparent pass, as in the sphere tables.
            for (int i = trTotal; i < total; i++)
            {
                if (currentStyle != atom[i].ellipsoidStyle1)
                {
                    if (r.Total > 0)
                    {
                        r.Style = (CMEllipsoidStyle) currentStyle;
                        Opaquerenders.Add(r);
                    }
                    r = new CMGraphicsEllipsoidRenderRec();
                    r.Offset = offset0;
                    currentStyle = atom[i].ellipsoidStyle1;
                }
                // Records with depthFadingStyle 100 or more are left out of Total while offset0
                // still advances, so they are skipped only when they trail the run, as the
                // depth-fading sort arranges. Example: a run at offset 20 with fading styles 0, 0,
                // 150 draws 2 records from 20, and the next run starts at 23.
                if (atom[i].depthFadingStyle < 100)
                    r.Total++;
                offset0++;
            }
            if (r.Total > 0)
            {
                r.Style = (CMEllipsoidStyle) currentStyle;
                Opaquerenders.Add(r);
            }
            
            OpaqueEllipsoidShaderTable = new List<CMGraphicsEllipsoidRenderRec>();
            OpaqueEllipsoidShaderTable.AddRange(Opaquerenders);
  
            // Unmapped only after both passes, since both read through the mapped pointer.
            gl.UnmapBuffer(gl.ARRAY_BUFFER);
            
            // Built from the new transparent and opaque lists, so transparent ranges always come
            // before opaque ones.
            CombinedEllipsoidShaderTable = new List<CMGraphicsEllipsoidRenderRec>();
            CombinedEllipsoidShaderTable.AddRange(TransparentEllipsoidShaderTable);
            CombinedEllipsoidShaderTable.AddRange(OpaqueEllipsoidShaderTable);
        }
    }
    
        //

    
    public class CMGraphicsMultiColoredAtomBuffers : CMGraphicsAtomBuffers
    {
        /// <summary>
        /// Number of extra color buffers generated per instance and deleted one by one in Clear.
        /// </summary>
        public static readonly int kNumAtomColors = 8;
        public uint [] ColorBuffers {get; private set;} = null;
        
        /// <summary>
        /// The base constructor has already generated seven buffers. base.Clear deletes those
        /// before the same seven roles get new handles here, and eight color buffers are added on
        /// top.
        /// </summary>
        public CMGraphicsMultiColoredAtomBuffers()
        {
            Creator = CMGraphicsEngine.BusyGraphicsEngine;
            base.Clear();
            
            uint []tab = new uint[5];
            Creator.GenBuffers(5, tab);
            LocationBuffer = tab[0];
            RadiusBuffer = tab[1];
            SelectionBuffer = tab[2];
            ColorBuffer = tab[3];
            StyleBuffer = tab[4];
            
            Creator.GenBuffers(2, tab);
            DataBufferOne = tab[0];
            DataBufferTwo = tab[1];
            
            uint []tab2 = new uint[kNumAtomColors];
            Creator.GenBuffers(kNumAtomColors, tab2);
            ColorBuffers = tab2;
        }
        
        /// <summary>
        /// Multi-coloured atoms are drawn in the order of their data buffer, so their tables are
        /// rebuilt from it as it stands, without sorting.
        /// </summary>
        public void RebuildShaderTables()
        {
            if (Total == 0)
                return;
            // RebuildShaderTablesForAtoms treats the transparent records as a leading prefix, so
            // the data must already hold them first for the ranges to be right.
            gl.BindBuffer(gl.ARRAY_BUFFER, DataBufferOne);
            IntPtr atomPtr = gl.MapBuffer(gl.ARRAY_BUFFER, gl.READ_WRITE);
            RebuildShaderTablesForAtoms(atomPtr);
            gl.UnmapBuffer(gl.ARRAY_BUFFER);
        }

        /// <summary>
        /// Runs before the base finalizer, which calls the virtual Clear again and so reaches this
        /// override a second time with all handles already 0.
        /// </summary>
        ~CMGraphicsMultiColoredAtomBuffers()
        {
            Clear();
        }
        
        /// <summary>
        /// Deletes the same seven handles as the base Clear plus every entry of ColorBuffers,
        /// zeroing each color slot in place so the array keeps its eight entries.
        /// </summary>
        public override void Clear()
        {
            Creator.DeleteBuffer(LocationBuffer);
            Creator.DeleteBuffer(RadiusBuffer);
            Creator.DeleteBuffer(SelectionBuffer);
            Creator.DeleteBuffer(ColorBuffer);
            Creator.DeleteBuffer(StyleBuffer);
            
            Creator.DeleteBuffer(DataBufferOne);
            Creator.DeleteBuffer(DataBufferTwo);
            
            for (int i = 0; i < kNumAtomColors; i++)
            {
                Creator.DeleteBuffer(ColorBuffers[i]);
                ColorBuffers[i] = 0;
            }

            LocationBuffer =
            RadiusBuffer =
            SelectionBuffer =
            ColorBuffer =
            StyleBuffer =
                
            DataBufferOne =
            DataBufferTwo = 0;
            Total = 0;
        }
    }
    
    //

    [StructLayout(LayoutKind.Sequential)]
    struct CMGraphicsAtomLabel
    {
        /// <summary>
        /// Sixteen four-byte fields, 64 bytes as Size states; the texture coordinates here run L,
        /// T, R, B, unlike the T, L, B, R order in CMGraphicsAtom.
        /// </summary>
        public float locationX;                     //  0
        public float locationY;                     //  4
        public float locationZ;                     //  8
        public float radius;                        // 12
        public float labelTexCoordsL;               // 16
        public float labelTexCoordsT;               // 20
        public float labelTexCoordsR;               // 24
        public float labelTexCoordsB;               // 28
        public float labelPositionX;                // 32
        public float labelPositionY;                // 36
        public float labelRadius;                   // 40
        public float depthFadingAlpha;              // 44
        public float transformedLocationX;          // 48
        public float transformedLocationY;          // 52
        public float transformedLocationZ;          // 56
        public int depthFadingStyle;                // 60
        
        public static readonly int Size = 64;
    };
    
    /// <summary>
    /// Owns two data-buffer handles and one label texture, all created in the constructor from the
    /// busy engine and deleted together in Clear.
    /// </summary>
    public class CMGraphicsAtomLabelBuffers
    {
        
        private CMGraphicsEngine Creator;
        
        public uint DataBufferOne {get; set; } = 0;
        public uint DataBufferTwo {get; set; } = 0;
            
        public uint LabelTexture {get; set; } = 0;
            
        /// <summary>
        /// Uses the System.Windows Size type; it starts at 0 by 0 and is only stored here.
        /// </summary>
        public Size
            LabelTextureSize {get; set;} = new Size(0,0);
            
        public int Total {get; set; } = 0;
        public CMStructure Structure {get; set; } = null;
        
        public CMGraphicsAtomLabelBuffers()
        {
            Creator = CMGraphicsEngine.BusyGraphicsEngine;
            
            uint []tab = new uint[5];
            Creator.GenBuffers(2, tab);
            DataBufferOne = tab[0];
            DataBufferTwo = tab[1];
            
            uint []tex = new uint[1];
            Creator.GenTextures(1, tex);
            LabelTexture = tex[0];
        }
        
        ~CMGraphicsAtomLabelBuffers()
        {
            Clear();
        }
        
        /// <summary>
        /// Zeroes the handles and Total after deleting them, so a second call, as from the
        /// finalizer after an explicit Clear, passes only 0 handles.
        /// </summary>
        public void Clear()
        {
            Creator.DeleteBuffer(DataBufferOne);
            Creator.DeleteBuffer(DataBufferTwo);
            Creator.DeleteTexture(LabelTexture);
    
            DataBufferOne =
            DataBufferTwo =
            LabelTexture = 0;
            Total = 0;
        }

        //

        public void SwapBuffers()
        {
            // Exchanges handle values only, as CMGraphicsAtomBuffers.SwapBuffers does.
            uint t = DataBufferOne;
            DataBufferOne = DataBufferTwo;
            DataBufferTwo = t;
        }
    }
    
        // 
 
 
    [StructLayout(LayoutKind.Sequential)]
    public struct CMGraphicsBond
    {
        /// <summary>
        /// Sequential layout of fifty four-byte fields, 200 bytes, matching Size; the rotation
        /// matrix occupies sixteen floats in the declared order 00, 01, 02, 03, 10 and so on.
        /// </summary>
        public float atomOneLocationX;          //   0
        public float atomOneLocationY;          //   4
        public float atomOneLocationZ;          //   8
        public float atomTwoLocationX;          //  12
        public float atomTwoLocationY;          //  16
        public float atomTwoLocationZ;          //  20
        public float colorOneR;                 //  24
        public float colorOneG;                 //  28
        public float colorOneB;                 //  32
        public float colorTwoR;                 //  36
        public float colorTwoG;                 //  40
        public float colorTwoB;                 //  44
        public float radiiS1;                   //  48
        public float radiiS2;                   //  52
        public float radiiE1;                   //  56
        public float radiiE2;                   //  60
        public int style;                       //  64
        public int selected;                    //  68
        public float offsetsX;                  //  72
        public float offsetsY;                  //  76
        public float rotationMatrix00;          //  80
        public float rotationMatrix01;          //  84
        public float rotationMatrix02;          //  88
        public float rotationMatrix03;          //  92
        public float rotationMatrix10;          //  96
        public float rotationMatrix11;          // 100
        public float rotationMatrix12;          // 104
        public float rotationMatrix13;          // 108
        public float rotationMatrix20;          // 112
        public float rotationMatrix21;          // 116
        public float rotationMatrix22;          // 120
        public float rotationMatrix23;          // 124
        public float rotationMatrix30;          // 128
        public float rotationMatrix31;          // 132
        public float rotationMatrix32;          // 136
        public float rotationMatrix33;          // 140
        public float bondingPlaneX;             // 144
        public float bondingPlaneY;             // 148
        public float bondingPlaneZ;             // 152
        public float length;                    // 156
        public float radius;                    // 160
        public float bondLocationX;             // 164
        public float bondLocationY;             // 168
        public float bondLocationZ;             // 172
        public float adjustedLength;            // 176
        public float depthFadingAlpha1;         // 180
        public float depthFadingAlpha2;         // 184
        /// <summary>
        /// The fading styles are floats here, unlike the int depthFadingStyle in CMGraphicsAtom, so
        /// code reading these records must use the float type.
        /// </summary>
        public float depthFadingStyle1;         // 188
        public float depthFadingStyle2;         // 192
        public int id;                          // 196
        // size: 200 == 50 floats
        
        public static readonly int Size = 200;
    };
    
    [StructLayout(LayoutKind.Sequential)]
    public struct CMGraphicsBondOutline
    {
        /// <summary>
        /// Forty-nine four-byte fields, 196 bytes as Size states; unlike CMGraphicsBond it carries
        /// no colors or id, and style1 and style2 are floats.
        /// </summary>
        public float atomOneLocationX;          //   0
        public float atomOneLocationY;          //   4
        public float atomOneLocationZ;          //   8
        public float atomTwoLocationX;          //  12
        public float atomTwoLocationY;          //  16
        public float atomTwoLocationZ;          //  20
        public float radiiS1;                   //  24
        public float radiiS2;                   //  28
        public float radiiE1;                   //  32
        public float radiiE2;                   //  36
        public int selected;                    //  40
        public float offsetsX;                  //  44
        public float offsetsY;                  //  48
        public float bondingPlaneX;             //  52
        public float bondingPlaneY;             //  56
        public float bondingPlaneZ;             //  60
        public float length;                    //  64
        public float radius;                    //  68
        public float style1;                    //  72
        public float style2;                    //  76
        public float rotationMatrix00;          //  80
        public float rotationMatrix01;          //  84
        public float rotationMatrix02;          //  88
        public float rotationMatrix03;          //  92
        public float rotationMatrix10;          //  96
        public float rotationMatrix11;          // 100
        public float rotationMatrix12;          // 104
        public float rotationMatrix13;          // 108
        public float rotationMatrix20;          // 112
        public float rotationMatrix21;          // 116
        public float rotationMatrix22;          // 120
        public float rotationMatrix23;          // 124
        public float rotationMatrix30;          // 128
        public float rotationMatrix31;          // 132
        public float rotationMatrix32;          // 136
        public float rotationMatrix33;          // 140
        public float xyOffsetsX;                // 144
        public float xyOffsetsY;                // 148
        public float bondLocationX;             // 152
        public float bondLocationY;             // 156
        public float bondLocationZ;             // 160
        public float depthFadingAlpha1;         // 164
        public float depthFadingAlpha2;         // 168
        public float depthFadingStyle1;         // 172
        public float depthFadingStyle2;         // 176
        public float bondDirX;                  // 180
        public float bondDirY;                  // 184
        public float bondDirZ;                  // 188
        public float bondLength;                // 192
        // size 196 == 49 floats
        
        public static readonly int Size = 196;
    };
    
    
    [StructLayout(LayoutKind.Sequential)]
    public struct CMGraphicsSphereBond
    {
        /// <summary>
        /// Thirteen four-byte fields, 52 bytes; each record pairs a location with a separate
        /// sphereLocation and adds a color, a style and fading values.
        /// </summary>
        public float locationX;             //  0
        public float locationY;             //  4
        public float locationZ;             //  8
        public float colorR;                // 12
        public float colorG;                // 16
        public float colorB;                // 20
        public int style;                   // 24
        public int selected;                // 28
        public float depthFadingAlpha;      // 32
        public float depthFadingStyle;      // 36
        public float sphereLocationX;       // 40
        public float sphereLocationY;       // 44
        public float sphereLocationZ;       // 48
        // 52 == 13 floats
        
        public static readonly int Size = 52;
    };
    
    /// <summary>
    /// Same Offset, Style and Total range shape as the atom records, with Style a CMBondStyle.
    /// </summary>
    public class CMGraphicsBondRenderRec
    {
        public int Offset {get; set;}
        public CMBondStyle Style {get; set;}
        public int Total {get; set;}
    };
}
