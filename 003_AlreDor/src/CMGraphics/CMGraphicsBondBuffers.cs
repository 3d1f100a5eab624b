/*
 * Keeps the GPU buffers for bond records and bond outlines, sorts their records in place and
 * splits them into draw ranges per shader. Each Sort method binds and maps DataBufferOne, runs a
 * qsort comparator over Total records of the matching stride, rebuilds the transparent and opaque
 * shader tables from the sorted memory, then unmaps. Outlines go through
 * RebuildOutlineShaderTables using TotalOutlines and BondOutlineDataBufferOne. A shader table
 * lists CMGraphicsBondRenderRec entries, each an absolute record offset, a count and a style, so
 * one contiguous slice per style can be drawn.
 */
using System;
using System.Collections.Generic;
using CMUtils;
using AlreDor.Model;

namespace AlreDor.CMGraphics
{
	public partial class CMGraphicsBondBuffers
	{
		/// <summary>
		/// Engine captured at construction; Clear deletes every buffer through it.
		/// </summary>
		CMGraphicsEngine Creator;

		public uint DataBufferOne { get; set; }
		public uint DataBufferTwo { get; set; }
		public uint BondOutlineDataBufferOne { get; set; }
		public uint BondOutlineDataBufferTwo { get; set; }
		public uint BondLabelBufferOne { get; set; }
		public uint BondLabelBufferTwo { get; set; }
		public int Total { get; set; }
		public int Transparent { get; set; }
		public int TransparentOffset { get; set; }
		public int Opaque { get; set; }
		public int OpaqueOffset { get; set; }
		public int TotalOutlines { get; set; }
		public int TransparentOutlines { get; set; }
		public int OpaqueOutlines { get; set; }
		public CMStructure Structure { get; set; }
		public List<CMGraphicsBondRenderRec> TransparentShaderTable { get; private set; }
		public List<CMGraphicsBondRenderRec> OpaqueShaderTable { get; private set; }
		public List<CMGraphicsBondRenderRec> TransparentOutlineShaderTable { get; private set; }
		public List<CMGraphicsBondRenderRec> OpaqueOutlineShaderTable { get; private set; }

		public CMGraphicsBondBuffers()
		{
			Creator = CMGraphicsEngine.BusyGraphicsEngine;

			uint[] buffers = new uint[6];
			// The six ids are assigned by index, so this order fixes which property holds which
			// id.
			Creator.GenBuffers (6, buffers);

			DataBufferOne = buffers [0];
			DataBufferTwo = buffers [1];
			BondOutlineDataBufferOne = buffers [2];
			BondOutlineDataBufferTwo = buffers [3];
			BondLabelBufferOne = buffers [4];
			BondLabelBufferTwo = buffers [5];

		}

		~CMGraphicsBondBuffers()
		{
			Clear ();
		}

		/// <summary>
		/// Only Total is reset here; the other counts and the shader tables keep their last values.
		/// </summary>
		public void Clear()
		{
			Creator.DeleteBuffer (DataBufferOne);
			Creator.DeleteBuffer (DataBufferTwo);
			Creator.DeleteBuffer (BondOutlineDataBufferOne);
			Creator.DeleteBuffer (BondOutlineDataBufferTwo);
			Creator.DeleteBuffer (BondLabelBufferOne);
			Creator.DeleteBuffer (BondLabelBufferTwo);
			DataBufferOne = DataBufferTwo = BondOutlineDataBufferOne = BondOutlineDataBufferTwo = BondLabelBufferOne = BondLabelBufferTwo = 0;
			Total = 0;
		}

		/// <summary>
		/// A bond counts as see-through when the lower of its two fade alphas is below 1.
		/// See-through bonds sort first, and within each group bonds are ordered by style, then by
		/// id, so each style forms one run per group.
		/// </summary>
		public static int BondDepthFadingSort (IntPtr a, IntPtr b)
		{
			unsafe {
				CMGraphicsBond* ba = (CMGraphicsBond*)a;
				CMGraphicsBond* bb = (CMGraphicsBond*)b;
				float fadeAlphaA = Math.Min (ba->depthFadingAlpha1, ba->depthFadingAlpha2);
				bool aIsTransparent = fadeAlphaA < 1.0f;
				float fadeAlphaB = Math.Min (bb->depthFadingAlpha1, bb->depthFadingAlpha2);
				bool bIsTransparent = fadeAlphaB < 1.0f;

				int aStyle = ba->style;
				int bStyle = bb->style;

				if (aIsTransparent == bIsTransparent) {
					if (aStyle == bStyle) { // are from the same shader table -> sort by id

						return ba->id - bb->id;
					} else
						return aStyle - bStyle;

				} else {

					// Exactly one side is see-through here: if a is see-through and b is not, 0 -
					// 1 = -1 puts a first.
					int diff = (bIsTransparent ? 1 : 0) - (aIsTransparent ? 1 : 0);
					diff = diff == 0 ? ba->id - bb->id : diff;

					return diff;
				}
			}
		}

		/// <summary>
		/// qsort comparator for full bond records without depth fading: by style, then by id, so
		/// each style forms one run.
		/// </summary>
		public static int BondStandardSort (IntPtr a, IntPtr b)
		{
			unsafe {
				CMGraphicsBond* ba = (CMGraphicsBond*)a;
				CMGraphicsBond* bb = (CMGraphicsBond*)b;
				if (ba->style == bb->style)
					return ba->id - bb->id;
				return ba->style - bb->style;
			}
		}

		/// <summary>
		/// qsort comparator for sphere bond records without depth fading: by style only.
		/// </summary>
		public static int SphereBondStandardSort (IntPtr a, IntPtr b)
		{
			unsafe {
				return ((CMGraphicsSphereBond*)a)->style - ((CMGraphicsSphereBond*)b)->style;
			}
		}

		/// <summary>
		/// As RebuildShaderTablesForBonds, for sphere bond records: a see-through run (fade alpha
		/// below 1) and an opaque run, each cut into same-style slices.
		/// </summary>
		void RebuildShaderTablesForSphereBonds(IntPtr spherePtr)
		{
			if (Total == 0) return;
			unsafe {
				CMGraphicsSphereBond* spheres = (CMGraphicsSphereBond*)spherePtr.ToPointer ();
				int transparent = 0;
				// Relies on the sort having put see-through records first; the run ends at the
				// first record whose fade alpha is at least 1.
				while (transparent < Total && spheres [transparent].depthFadingAlpha < 1.0f)
					transparent++;
				Transparent = transparent;
				Opaque = Total - transparent;

				TransparentShaderTable = new List<CMGraphicsBondRenderRec> ();
				OpaqueShaderTable = new List<CMGraphicsBondRenderRec> ();
				for (int i = 0; i < Total; i++) {
					var table = i < transparent ? TransparentShaderTable : OpaqueShaderTable;
					// A new slice starts when the table is empty or the style changes. For
					// example, sorted opaque styles 2, 2, 5 give slices {offset 0, total 2} and
					// {offset 2, total 1}; offsets are absolute record indexes.
					if (table.Count == 0 || (int)table [table.Count - 1].Style != spheres [i].style)
						table.Add (new CMGraphicsBondRenderRec { Offset = i, Style = (CMBondStyle)spheres [i].style });
					// The increment lands on the record stored in the list, since this only
					// compiles when CMGraphicsBondRenderRec is a reference type.
					table [table.Count - 1].Total++;
				}
			}
		}

		/// <summary>
		/// Sorts by style and id only, ignoring fade alphas. The split that follows still counts
		/// leading records with a fade alpha below 1, so if the first record is opaque, Transparent
		/// is 0 and every bond lands in the opaque table.
		/// </summary>
		public void SortStandard()
		{
			if (Total == 0) return;

			gl.BindBuffer (gl.GL_ARRAY_BUFFER, DataBufferOne);
			IntPtr buffer = gl.MapBuffer (gl.GL_ARRAY_BUFFER, gl.GL_READ_WRITE);

			CMWin32.qsort (buffer, Total, CMGraphicsBond.Size, new CMWin32.QSortComparisonFunction (BondStandardSort));

			// Must run before unmapping, as it reads the sorted records through the same pointer.
			RebuildShaderTablesForBonds (buffer);

			gl.UnmapBuffer (gl.GL_ARRAY_BUFFER);
		}

		/// <summary>
		/// BondDepthFadingSort groups see-through bonds ahead of opaque ones, which the prefix
		/// count in RebuildShaderTablesForBonds needs.
		/// </summary>
		public void SortForDepthFading()
		{
			if (Total == 0) return;

			gl.BindBuffer (gl.GL_ARRAY_BUFFER, DataBufferOne);
			IntPtr buffer = gl.MapBuffer (gl.GL_ARRAY_BUFFER, gl.GL_READ_WRITE);

			CMWin32.qsort (buffer, Total, CMGraphicsBond.Size, new CMWin32.QSortComparisonFunction (BondDepthFadingSort));

			RebuildShaderTablesForBonds (buffer);

			gl.UnmapBuffer (gl.GL_ARRAY_BUFFER);
		}

		/// <summary>
		/// Splits the sorted bonds into a see-through prefix and an opaque rest, cuts each into
		/// runs of equal style, and stores them as TransparentShaderTable and OpaqueShaderTable.
		/// </summary>
		void RebuildShaderTablesForBonds(IntPtr bondPtr)
		{
			// find transparent/opaque parts
			int total = Total;
			if (Total == 0) return;
			unsafe {
				CMGraphicsBond* bonds = (CMGraphicsBond*)bondPtr.ToPointer ();
				// The running style starts as the first record's and carries on into the opaque
				// loop; the opaque loop starts a fresh record, so a run spanning the split is
				// still cut there.
				CMBondStyle style = (CMBondStyle)bonds [0].style;
				List<CMGraphicsBondRenderRec> shaderTable = new List<CMGraphicsBondRenderRec> ();
				CMGraphicsBondRenderRec rec = new CMGraphicsBondRenderRec ();
				int transparent = 0;
				int combinedOffset;

				// The prefix ends at the first record whose lower fade alpha is not below 1,
				// matching the test used by the sort.
				for (int i = 0; i < total; i++) {
					if (Math.Min (bonds [i].depthFadingAlpha1, bonds [i].depthFadingAlpha2) >= 1.0f) {
						break;
					}
					transparent++;
				}

				Transparent = transparent;
				Opaque = Total - Transparent;

				for (int i = 0; i < transparent; i++) {
					if ((int)style != bonds [i].style) {
						if (rec.Total > 0) {
							rec.Style = style;
							shaderTable.Add (rec);
						}
						combinedOffset = rec.Offset + rec.Total;
						rec = new CMGraphicsBondRenderRec ();
						rec.Offset = combinedOffset;
						style = (CMBondStyle)bonds [i].style;
					}
					rec.Total++;
				}
				if (rec.Total > 0) {
					rec.Style = style;
					shaderTable.Add (rec);
				}

				TransparentShaderTable = shaderTable;
				shaderTable = new List<CMGraphicsBondRenderRec> ();
				rec = new CMGraphicsBondRenderRec ();
				// Opaque runs are numbered from the end of the see-through prefix. For example,
				// with 2 see-through bonds of style 1 and opaque styles 1, 3, the opaque table
				// gets {offset 2, style 1, total 1} and {offset 3, style 3, total 1}.
				rec.Offset = transparent;
				combinedOffset = transparent;

				for (int i = transparent; i < total; i++) {
					if ((int)style != bonds [i].style) {
						if (rec.Total > 0) {
							rec.Style = style;
							shaderTable.Add (rec);
						}
						rec = new CMGraphicsBondRenderRec ();
						rec.Offset = combinedOffset;
						style = (CMBondStyle)bonds [i].style;
					}
					rec.Total++;
					// Tracks the absolute index of the next record, which becomes the offset of
					// any run starting there.
					combinedOffset++;
				}
				if (rec.Total > 0) {
					rec.Style = style;
					shaderTable.Add (rec);
				}

				OpaqueShaderTable = shaderTable;
			}
		}

		/// <summary>
		/// Same see-through split as RebuildShaderTablesForBonds, but without style cuts. Each
		/// table holds one record covering its whole range, with Style left at its default.
		/// </summary>
		void RebuildShaderTablesForWireBonds(IntPtr bondPtr)
		{
			// find transparent/opaque parts
			int total = Total;
			if (Total == 0) return;

			CMGraphicsBondRenderRec rec = new CMGraphicsBondRenderRec ();
			int transparent = 0;

			unsafe {
				CMGraphicsBond* bonds = (CMGraphicsBond*)bondPtr.ToPointer ();

				for (int i = 0; i < total; i++) {
					if (Math.Min (bonds [i].depthFadingAlpha1, bonds [i].depthFadingAlpha2) >= 1.0f) {
						break;
					}
					transparent++;
				}

				Transparent = transparent;
				Opaque = Total - Transparent;

				rec.Total = transparent;
				rec.Offset = 0;

				TransparentShaderTable = new List<CMGraphicsBondRenderRec> ();
				TransparentShaderTable.Add (rec);

				rec = new CMGraphicsBondRenderRec ();

				rec.Offset = transparent;
				rec.Total = Opaque;

				OpaqueShaderTable = new List<CMGraphicsBondRenderRec> ();
				OpaqueShaderTable.Add (rec);
			}
		}

		/// <summary>
		/// Sorts sphere bond records by style alone with their own stride. As with SortStandard,
		/// only a leading run of see-through records enters the transparent table.
		/// </summary>
		public void SortSpheresStandard()
		{
			if (Total == 0) return;

			gl.BindBuffer (gl.GL_ARRAY_BUFFER, DataBufferOne);
			IntPtr buffer = gl.MapBuffer (gl.GL_ARRAY_BUFFER, gl.GL_READ_WRITE);

			CMWin32.qsort (buffer, Total, CMGraphicsSphereBond.Size, new CMWin32.QSortComparisonFunction (SphereBondStandardSort));

			RebuildShaderTablesForSphereBonds (buffer);

			gl.UnmapBuffer (gl.GL_ARRAY_BUFFER);
		}

		public void SortSpheresForDepthFading()
		{
			if (Total == 0) return;

			gl.BindBuffer (gl.GL_ARRAY_BUFFER, DataBufferOne);
			IntPtr buffer = gl.MapBuffer (gl.GL_ARRAY_BUFFER, gl.GL_READ_WRITE);

			CMWin32.qsort (buffer, Total, CMGraphicsSphereBond.Size, new CMWin32.QSortComparisonFunction (SphereBondDepthFadingSort));

			RebuildShaderTablesForSphereBonds (buffer);

			gl.UnmapBuffer (gl.GL_ARRAY_BUFFER);
		}

		/// <summary>
		/// See-through spheres (fade alpha below 1) come first, then opaque ones, each group
		/// ordered by style. Equal styles return 0, so order within a style is left to qsort.
		/// </summary>
		public static int SphereBondDepthFadingSort (IntPtr a, IntPtr b)
		{
			unsafe {
				CMGraphicsSphereBond* ba = (CMGraphicsSphereBond*)a;
				CMGraphicsSphereBond* bb = (CMGraphicsSphereBond*)b;
				float fadeAlphaA = ba->depthFadingAlpha;
				bool aIsTransparent = fadeAlphaA < 1.0f;
				float fadeAlphaB = bb->depthFadingAlpha;
				bool bIsTransparent = fadeAlphaB < 1.0f;

				int aStyle = ba->style;
				int bStyle = bb->style;

				if (aIsTransparent == bIsTransparent) {

					if (aIsTransparent) {
						if (aStyle == bStyle) {

							return 0;
						} else
							return aStyle - bStyle;
					} else {
						if (aStyle == bStyle) {

							return 0;
						} else
							return aStyle - bStyle;
					}					
				} else {
					int diff = (bIsTransparent ? 1 : 0) - (aIsTransparent ? 1 : 0);

					return diff;
				}
			}
		}

		/// <summary>
		/// Ranks each outline and sorts higher ranks first. Rank 2 when the lower alpha is below 1
		/// and the higher is exactly 0, rank 1 for other see-through outlines, rank 0 for opaque
		/// ones. For example, a = 2 and b = 0 give 0 - 2 = -2, so a comes first.
		/// </summary>
		public static int BondOutlineDepthFadingSort(IntPtr a, IntPtr b)
		{
			int sort = 0;
			unsafe {
				CMGraphicsBondOutline* ba = (CMGraphicsBondOutline*)a;
				CMGraphicsBondOutline* bb = (CMGraphicsBondOutline*)b;
				float fadeAlphaA = Math.Min (ba->depthFadingAlpha1, ba->depthFadingAlpha2);
				int aIsTransparent = fadeAlphaA < 1.0f ? (Math.Max (ba->depthFadingAlpha1, ba->depthFadingAlpha2) == 0.0f ? 2 : 1) : 0;
				float fadeAlphaB = Math.Min (bb->depthFadingAlpha1, bb->depthFadingAlpha2);
				int bIsTransparent = fadeAlphaB < 1.0f ? (Math.Max (bb->depthFadingAlpha1, bb->depthFadingAlpha2) == 0.0f ? 2 : 1) : 0;

				sort = bIsTransparent - aIsTransparent;

				return sort;
			}
		}

		/// <summary>
		/// With depth fading the outline buffer is sorted first; without it the buffer order is
		/// kept and all outlines form one opaque range.
		/// </summary>
		public void RebuildOutlineShaderTables(bool useDepthFading)
		{
			// With no outlines the buffer is not mapped and both tables become empty lists.
			if (TotalOutlines == 0) {
				TransparentOutlineShaderTable = new List<CMGraphicsBondRenderRec> ();
				OpaqueOutlineShaderTable = new List<CMGraphicsBondRenderRec> ();
			} else {
				gl.BindBuffer (gl.GL_ARRAY_BUFFER, BondOutlineDataBufferOne);
				IntPtr buffer = gl.MapBuffer (gl.GL_ARRAY_BUFFER, gl.GL_READ_WRITE);

				unsafe {
					CMGraphicsBondOutline* outlines = (CMGraphicsBondOutline*)buffer.ToPointer ();

					if (useDepthFading) {
						CMWin32.qsort (new IntPtr (outlines), TotalOutlines, CMGraphicsBondOutline.Size, new CMWin32.QSortComparisonFunction (BondOutlineDepthFadingSort));

						int zeroAlpha = 0;
						int transparent = 0;
						int i;

						// The sort puts rank-2 outlines first, so this walk counts those, then the
						// other see-through ones, and stops at the first opaque outline.
						for (i = 0; i < TotalOutlines; i++) {

							if (Math.Max (outlines [i].depthFadingAlpha1, outlines [i].depthFadingAlpha2) == 0.0f) {
								zeroAlpha++;
							} else if (Math.Min (outlines [i].depthFadingAlpha1, outlines [i].depthFadingAlpha2) < 1.0f) {
								transparent++;
							} else {
								break;
							}
						}

						var transparentRec = new CMGraphicsBondRenderRec ();
						// The range starts after the fully faded outlines, which leaves them out
						// of both tables.
						transparentRec.Offset = zeroAlpha;
						transparentRec.Total = transparent;

						int opaque = 0;

						// Counts opaque outlines from the end of the see-through run up to the
						// first one that is not opaque.
						for (i = zeroAlpha + transparent; i < TotalOutlines; i++) {

							// This loop counts outlines whose lower fade alpha is not below 1.
							if (Math.Min (outlines [i].depthFadingAlpha1, outlines [i].depthFadingAlpha2) >= 1.0f) {
								opaque++;
							} else {
								break;
							}
						}

						var opaqueRec = new CMGraphicsBondRenderRec ();
						opaqueRec.Offset = zeroAlpha + transparent;
						opaqueRec.Total = opaque;

						TransparentOutlineShaderTable = new List<CMGraphicsBondRenderRec> ();
						TransparentOutlineShaderTable.Add (transparentRec);

						OpaqueOutlineShaderTable = new List<CMGraphicsBondRenderRec> ();
						OpaqueOutlineShaderTable.Add (opaqueRec);
					} else {
						TransparentOutlineShaderTable = new List<CMGraphicsBondRenderRec> ();
						var opaqueRec = new CMGraphicsBondRenderRec ();
						opaqueRec.Offset = 0;
						opaqueRec.Total = TotalOutlines;
						// Without depth fading every outline is drawn as one range with the blank
						// bond style.
						opaqueRec.Style = CMBondStyle.kBondStyleBlank;

						OpaqueOutlineShaderTable = new List<CMGraphicsBondRenderRec> ();
						OpaqueOutlineShaderTable.Add (opaqueRec);
					}

					gl.UnmapBuffer (gl.GL_ARRAY_BUFFER);
				}
			}
		}
		
	}
}
