/*
 * Plain struct for a custom bond: two atom indices, a style number and two colours.
 */
namespace AlreDor.Files
{
	using System;
    
	using CMUtils;
	using AlreDor.Model;

    internal struct CMCustomBond
	{
		public UInt32 atomIndex1;
		public UInt32 atomIndex2;
		public UInt16 style;
		public CMColor color1;
		public CMColor color2;
	}
}
