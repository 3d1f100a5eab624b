/*
 * Wraps the WGL calls in opengl32.dll that create, delete and make current an OpenGL rendering
 * context and that look up extension functions by name. It also holds the attribute constants and
 * the delegate type for creating a context through wglCreateContextAttribsARB. A context must be
 * created and made current before GetProcAddress can return extension entry points.
 */
using System;
using System.Runtime.InteropServices;


namespace AlreDor.CMGraphics
{
	public static class wgl
	{
		/// <summary>
		/// These are attribute names for the zero-terminated list of name/value pairs passed as
		/// attribList.
		/// </summary>
		public const int WGL_CONTEXT_MAJOR_VERSION_ARB = 0x2091;
		public const int WGL_CONTEXT_MINOR_VERSION_ARB = 0x2092;
		public const int WGL_CONTEXT_LAYER_PLANE_ARB = 0x2093;
		public const int WGL_CONTEXT_FLAGS_ARB = 0x2094;

		public const int WGL_CONTEXT_PROFILE_MASK_ARB = 0x9126;
		/// <summary>
		/// These are bits for the WGL_CONTEXT_FLAGS_ARB value, combined with bitwise OR.
		/// </summary>
		public const int WGL_CONTEXT_DEBUG_BIT_ARB = 0x0001;
		public const int WGL_CONTEXT_FORWARD_COMPATIBLE_BIT_ARB = 0x0002;

		/// <summary>
		/// These are values for the WGL_CONTEXT_PROFILE_MASK_ARB attribute.
		/// </summary>
		public const int WGL_CONTEXT_CORE_PROFILE_BIT_ARB = 0x01;
		public const int WGL_CONTEXT_COMPATIBILITY_PROFILE_BIT_ARB = 0x02;

		/// <summary>
		/// These are last-error codes reported when a requested context version or profile is
		/// refused.
		/// </summary>
		public const int ERROR_INVALID_VERSION_ARB = 0x2095;
		public const int ERROR_INVALID_PROFILE_ARB = 0x2096;

		[DllImport( "opengl32.dll", EntryPoint = "wglCreateContext" )]
		static extern IntPtr wglCreateContext(IntPtr hdc);

		[DllImport( "opengl32.dll", EntryPoint = "wglDeleteContext" )]
		static extern int wglDeleteContext(IntPtr hglrc);

		/// <summary>
		/// SetLastError lets a caller read the failure cause with Marshal.GetLastWin32Error after a
		/// zero result.
		/// </summary>
		[DllImport( "opengl32.dll", EntryPoint = "wglMakeCurrent", SetLastError = true )]
		static extern int wglMakeCurrent(IntPtr hdc, IntPtr hglrc);

		[DllImport( "opengl32.dll", EntryPoint = "wglGetProcAddress", SetLastError = true )]
		static extern IntPtr wglGetProcAddress(string name);

		public static IntPtr CreateContext(IntPtr hdc)
		{
			return wglCreateContext( hdc );
		}

		public static int DeleteContext(IntPtr hglrc)
		{
			return wglDeleteContext( hglrc );
		}

		public static int MakeCurrent(IntPtr hdc, IntPtr hglrc)
		{
			return wglMakeCurrent( hdc, hglrc );
		}

		public static IntPtr GetProcAddress(string name)
		{
			return wglGetProcAddress( name );
		}

		/// <summary>
		/// This is the signature for the pointer that GetProcAddress returns for
		/// wglCreateContextAttribsARB; that pointer is turned into this delegate, for example with
		/// Marshal.GetDelegateForFunctionPointer.
		/// </summary>
		public delegate IntPtr wglCreateContextAttribsARB(IntPtr hDC, IntPtr hShareContext, int[] attribList);
	}
}
