namespace AlreDor.Files
{
	using System;
	using System.Runtime.InteropServices;

    #region Structs for marshalling to CSD DLL

    // fixed field lengths of a CSD entry: the 8-character refcode and the 6-character accession date (yymmdd)
	internal static class Constants
	{
		public const int REFCODE_LEN = 8;
		public const int LDATE_LEN = 6;
	}

    // an unmanged arrays of 3x3 shorts and 3 shorts
	[StructLayout(LayoutKind.Sequential)]
	internal struct CSDOpsRec
	{
		/// <summary>
		/// Marshalled as 9 shorts in a row, the 3x3 rotation matrix row by row; 3 more shorts hold
		/// the translation.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst=9)]
		public Int16[] rot;

		[MarshalAs(UnmanagedType.ByValArray, SizeConst=3)]
		public Int16[] trans;
	}

    // unmanaged struct of everything else
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto, Pack = 1)]
	internal struct CSD
	{
		/// <summary>
		/// One extra character leaves room for the terminating null of the fixed-size C string.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.REFCODE_LEN+1)]
		public String refCode;

		/// <summary>
		/// Pack = 1 means no padding between fields, so field order and widths must match the
		/// native struct exactly; adding, removing or reordering a field shifts every field after
		/// it.
		/// </summary>
		public Int16 crystalSystem;
		public Int16 structuralCategory;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.LDATE_LEN+1)]
		public String accessionDate;

		/// <summary>
		/// The numChars and num counts give the lengths of the variable data that is read
		/// separately from this fixed header.
		/// </summary>
		public Int16 numRecords;
		public Int16 numCharsRfactor;
		public Int16 numCharsRemark;
		public Int16 numCharsDisorder;
		public Int16 numCharsError;
		public Int16 numSymmOps;
		public Int16 numRadElements;
		public Int16 numAtoms;
		public Int16 numSymmetryGeneratedAtoms;
		public Int16 numConnectivityIntegers;
		/// <summary>
		/// Int16 flags follow the native layout; a nonzero value means set.
		/// </summary>
		public Int16 hasUnitCellRecord;
		public Int16 dataMeasurementFlag;
		public Int16 coordFormatType;
		public Int16 centreOfSymmetryOrigin;
		public Int16 errorStatusFlag;
		public Int16 referProblemToAuthor;
		public Int16 totalDisorder;
		public Int16 partialDisorder;
		public Int16 correctedBondLengthsMS;
		public Int16 avCCBondESD;
		public Int16 polymericStructure;
		public Int16 publicationYear;
    }

    #endregion
}
