/*
 * Declares NvAPI_Initialize as a native call into nvapi.dll that returns an Int32.
 */
using System;
using System.Runtime.InteropServices;

namespace AlreDor.CMGraphics
{
#pragma warning disable CA2101
	class CMOptimus
	{
		[DllImport( "nvapi.dll" )]
		public static extern Int32 NvAPI_Initialize();
	}
#pragma warning restore CA2101
}
