/*
 * Keeps per-atom vector records in GPU buffer objects and reorders them for depth fading.
 * CMGraphicsAtomVector is the record layout, read through a raw pointer.
 * CMGraphicsAtomVectorBuffers owns two buffer ids made by the busy graphics engine. Its
 * SortForDepthFading maps the first buffer, sorts the records in place with VectorDepthFadingSort,
 * then counts the see-through records at the front. Total must hold the record count before
 * sorting.
 */
using System;
using CMUtils;
using AlreDor.Model;

namespace AlreDor.CMGraphics
{
	/// <summary>
	/// Read straight from mapped buffer memory, so the field order and the 4-byte size of each
	/// field set the record layout.
	/// </summary>
	public struct CMGraphicsAtomVector
	{
		public float locationX;
		public float locationY;
		public float locationZ;
		public float rotationMatrix00;
		public float rotationMatrix01;
		public float rotationMatrix02;
		public float rotationMatrix03;
		public float rotationMatrix10;
		public float rotationMatrix11;
		public float rotationMatrix12;
		public float rotationMatrix13;
		public float rotationMatrix20;
		public float rotationMatrix21;
		public float rotationMatrix22;
		public float rotationMatrix23;
		public float rotationMatrix30;
		public float rotationMatrix31;
		public float rotationMatrix32;
		public float rotationMatrix33;
		public float length;
		public float colorR;
		public float colorG;
		public float colorB;
		public int selected;
		public float adjustedLocationX;
		public float adjustedLocationY;
		public float adjustedLocationZ;
		public float depthFadingAlpha;
		public int depthFadingStyle;

		/// <summary>
		/// Stride passed to qsort: 29 fields of 4 bytes each give 116. Being static, it takes no
		/// space in a record, so it must change with any added field.
		/// </summary>
		public static readonly int Size = 116;
	}

	public class CMGraphicsAtomVectorBuffers
	{
		/// <summary>
		/// Engine captured at construction; Clear deletes through it even if another engine is busy
		/// later.
		/// </summary>
		CMGraphicsEngine Creator;

		public CMStructure Structure { get; set; }
		public uint VectorDataBufferOne { get; set; }
		public uint VectorDataBufferTwo { get; set; }
		public int Total { get; set; }
		public int Transparent { get; set; }
		public int Opaque { get; set; }

		public CMGraphicsAtomVectorBuffers()
		{
			Creator = CMGraphicsEngine.BusyGraphicsEngine;

			uint[] buffers = new uint[2];
			Creator.GenBuffers (2, buffers);

			VectorDataBufferOne = buffers [0];
			VectorDataBufferTwo = buffers [1];
			Total = 0;
		}

		~CMGraphicsAtomVectorBuffers()
		{
			Clear ();
		}

		public void Clear()
		{
			Creator.DeleteBuffer (VectorDataBufferOne);
			VectorDataBufferOne = 0;
			Creator.DeleteBuffer (VectorDataBufferTwo);
			VectorDataBufferTwo = 0;
			Total = 0;
		}

		public void SortForDepthFading()
		{
			if (Total == 0) return;
			gl.BindBuffer (gl.GL_ARRAY_BUFFER, VectorDataBufferOne);
			IntPtr buffer = gl.MapBuffer (gl.GL_ARRAY_BUFFER, gl.GL_READ_WRITE);

			CMWin32.qsort (buffer, Total, CMGraphicsAtomVector.Size, new CMWin32.QSortComparisonFunction (VectorDepthFadingSort));

			Transparent = 0;
			unsafe {
				CMGraphicsAtomVector* vectors = (CMGraphicsAtomVector*)buffer.ToPointer ();

				// After the sort every record with alpha below 1 sits at the front, so counting
				// stops at the first opaque one.
				for (int i = 0; i < Total; i++) {
					if (vectors [i].depthFadingAlpha < 1.0)
						Transparent++;
					else
						break;
				}
			}
			Opaque = Total - Transparent;

			gl.UnmapBuffer (gl.GL_ARRAY_BUFFER);
		}

		/// <summary>
		/// Puts see-through records (alpha below 1) first, by rising alpha, then opaque ones by
		/// rising style. For example, alphas 0.3 and 0.7 give -1, and a see-through record against
		/// an opaque one gives -1.
		/// </summary>
		public static int VectorDepthFadingSort (IntPtr a, IntPtr b)
		{
			int sort = 0;
			unsafe {
				CMGraphicsAtomVector* aVector = (CMGraphicsAtomVector*)a;
				CMGraphicsAtomVector* bVector = (CMGraphicsAtomVector*)b;

				float alphaA = aVector->depthFadingAlpha;
				bool transparentA = alphaA < 1.0f;

				float alphaB = bVector->depthFadingAlpha;
				bool transparentB = alphaB < 1.0f;

				if (transparentA == transparentB) {
					// both opaque - sort by style
					// both transparent - sort by alpha
					if (transparentA) {
						sort = alphaA > alphaB ? 1 : (alphaA < alphaB ? -1 : 0);
					} else {
						int styleA = aVector->depthFadingStyle;
						int styleB = bVector->depthFadingStyle;
						sort = styleA > styleB ? 1: (styleB > styleA ? -1 : 0);
					}

				} else
					sort = transparentA ? -1 : 1;
				
			}
			return sort;
		}
		
	}
}
