/*
 * Exposes OpenGL to C# through one static class: the OpenGL 1.1 functions are bound directly to
 * opengl32.dll with DllImport, and every later function is looked up at run time. For each later
 * function there is a private delegate type named after the C entry point and a public wrapper
 * that gets it through Entry<T>. Entry<T> resolves the address by that type name, turns it into a
 * delegate and caches it in EntryPoint<T>. The cache is filled on the first call to each wrapper
 * and never cleared, so whichever context is current at that first call decides the pointer used
 * from then on. The enum constants and the zero-terminated WGL attribute lists are plain data for
 * callers.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace AlreDor.CMGraphics
{
	/// <summary>
	/// The OpenGL calls the renderer makes. OpenGL 1.1 entry points come straight from
	/// opengl32.dll; later ones are looked up through wgl.GetProcAddress on first use, so a context
	/// must be current by then (the engines make theirs current before drawing). Enum values stand
	/// under the names the callers use, with and without the GL_ prefix.
	/// </summary>
	public static class gl
	{
		#region Context

		/// <summary>
		/// Default is a 4.1 core context; Compatibility is 3.3.
		/// </summary>
		public const int DefaultGLMajorVersion = 4;
		/// <summary>
		/// The two version pairs only feed the attribute arrays below; changing a constant changes
		/// the context requested for that profile.
		/// </summary>
		public const int DefaultGLMinorVersion = 1;
		public const int CompatibilityGLMajorVersion = 3;
		public const int CompatibilityGLMinorVersion = 3;

		/// <summary>
		/// A WGL_ARB_create_context attribute list: name/value pairs followed by a single 0
		/// terminator. New pairs must go before the 0 or they are ignored. The array is readonly
		/// but its elements are not, so anything that writes into it changes what later context
		/// creation asks for.
		/// </summary>
		public static readonly int[] DefaultWGLAttributes = {
			wgl.WGL_CONTEXT_MAJOR_VERSION_ARB, DefaultGLMajorVersion,
			wgl.WGL_CONTEXT_MINOR_VERSION_ARB, DefaultGLMinorVersion,
			wgl.WGL_CONTEXT_PROFILE_MASK_ARB, wgl.WGL_CONTEXT_CORE_PROFILE_BIT_ARB,
			0 };

		/// <summary>
		/// Same layout as DefaultWGLAttributes, but it asks for the compatibility profile bit at
		/// 3.3 instead of the core profile at 4.1.
		/// </summary>
		public static readonly int[] CompatibilityWGLAttributes = {
			wgl.WGL_CONTEXT_MAJOR_VERSION_ARB, CompatibilityGLMajorVersion,
			wgl.WGL_CONTEXT_MINOR_VERSION_ARB, CompatibilityGLMinorVersion,
			wgl.WGL_CONTEXT_PROFILE_MASK_ARB, wgl.WGL_CONTEXT_COMPATIBILITY_PROFILE_BIT_ARB,
			0 };

		/// <summary>
		/// Set once the context is made: which shader set the engines compile.
		/// </summary>
		public static GLContextVersion ContextVersion { get; set; } = GLContextVersion.None;

		/// <summary>
		/// Plain string constants; nothing in this class compares them with anything.
		/// </summary>
		public const string IntelString = "Intel";
		public const string IntelXeString = "Xe";
		/// <summary>
		/// Neither flag is set or read in this class; each holds whatever was last assigned, and
		/// false until then.
		/// </summary>
		public static bool UsingIntelGraphics { get; set; }
		public static bool UsingIntelXeGraphics { get; set; }

		#endregion

		#region Enums

		/// <summary>
		/// Byte-sized booleans for parameters declared as byte, such as DepthMask.
		/// UniformMatrix3fv/4fv also accept them through their uint parameter, which is narrowed
		/// back to a byte.
		/// </summary>
		public const byte TRUE = 1;
		public const byte FALSE = 0;
		public const byte GL_TRUE = 1;
		public const byte GL_FALSE = 0;
		/// <summary>
		/// Several enums appear twice, with and without the GL_ prefix, with identical values:
		/// ARRAY_BUFFER and GL_ARRAY_BUFFER are both 0x8892. Either name can be used, and a changed
		/// value must be changed under both names.
		/// </summary>
		public const uint ARRAY_BUFFER = 0x8892;
		public const uint BGR = 0x80E0;
		public const uint BGRA = 0x80E1;
		public const uint BLEND = 0x0BE2;
		public const uint CLAMP_TO_EDGE = 0x812F;
		public const uint COLOR = 0x1800;
		public const uint COLOR_ATTACHMENT0 = 0x8CE0;
		/// <summary>
		/// COLOR_BUFFER_BIT and DEPTH_BUFFER_BIT are single bits meant to be ORed for Clear and
		/// BlitFramebuffer: 0x4000 | 0x0100 gives 0x4100, which clears both buffers in one call.
		/// </summary>
		public const uint COLOR_BUFFER_BIT = 0x4000;
		public const uint COMPILE_STATUS = 0x8B81;
		public const uint COPY_READ_BUFFER = 0x8F36;
		public const uint COPY_WRITE_BUFFER = 0x8F37;
		public const uint CULL_FACE = 0x0B44;
		public const uint DEPTH_ATTACHMENT = 0x8D00;
		public const uint DEPTH_BUFFER_BIT = 0x0100;
		public const uint DEPTH_COMPONENT = 0x1902;
		public const uint DEPTH_COMPONENT32F = 0x8CAC;
		public const uint DEPTH_TEST = 0x0B71;
		public const uint DRAW_FRAMEBUFFER = 0x8CA9;
		public const uint ELEMENT_ARRAY_BUFFER = 0x8893;
		public const uint FLOAT = 0x1406;
		public const uint FRAGMENT_SHADER = 0x8B30;
		public const uint FRAMEBUFFER = 0x8D40;
		/// <summary>
		/// CheckFramebufferStatus returns FRAMEBUFFER_COMPLETE when the bound framebuffer is
		/// usable; the FRAMEBUFFER_INCOMPLETE_*, UNDEFINED and UNSUPPORTED values below are the
		/// failure codes it can return instead.
		/// </summary>
		public const uint FRAMEBUFFER_COMPLETE = 0x8CD5;
		public const uint FRAMEBUFFER_INCOMPLETE_ATTACHMENT = 0x8CD6;
		public const uint FRAMEBUFFER_INCOMPLETE_DRAW_BUFFER = 0x8CDB;
		public const uint FRAMEBUFFER_INCOMPLETE_LAYER_TARGETS = 0x8DA8;
		public const uint FRAMEBUFFER_INCOMPLETE_MISSING_ATTACHMENT = 0x8CD7;
		public const uint FRAMEBUFFER_INCOMPLETE_MULTISAMPLE = 0x8D56;
		public const uint FRAMEBUFFER_INCOMPLETE_READ_BUFFER = 0x8CDC;
		public const uint FRAMEBUFFER_UNDEFINED = 0x8219;
		public const uint FRAMEBUFFER_UNSUPPORTED = 0x8CDD;
		public const uint GEOMETRY_SHADER = 0x8DD9;
		public const uint GL_ARRAY_BUFFER = 0x8892;
		public const uint GL_BGRA = 0x80E1;
		public const uint GL_BLEND = 0x0BE2;
		public const uint GL_CLAMP_TO_EDGE = 0x812F;
		/// <summary>
		/// Read back with GetIntegerv(GL_CONTEXT_PROFILE_MASK, ...): the core bit set in the
		/// returned mask means a core-profile context.
		/// </summary>
		public const uint GL_CONTEXT_CORE_PROFILE_BIT = 0x0001;
		public const uint GL_CONTEXT_PROFILE_MASK = 0x9126;
		public const uint GL_CULL_FACE = 0x0B44;
		public const uint GL_DEPTH_TEST = 0x0B71;
		public const uint GL_DYNAMIC_COPY = 0x88EA;
		public const uint GL_ELEMENT_ARRAY_BUFFER = 0x8893;
		public const uint GL_FLOAT = 0x1406;
		public const uint GL_LINEAR = 0x2601;
		public const uint GL_LINES = 0x0001;
		public const uint GL_LINE_LOOP = 0x0002;
		public const uint GL_MAJOR_VERSION = 0x821B;
		public const uint GL_MAX_3D_TEXTURE_SIZE = 0x8073;
		public const uint GL_MAX_TEXTURE_SIZE = 0x0D33;
		public const uint GL_MAX_VIEWPORT_DIMS = 0x0D3A;
		public const uint GL_MINOR_VERSION = 0x821C;
		public const uint GL_ONE_MINUS_SRC_ALPHA = 0x0303;
		public const uint GL_PATCHES = 0x000E;
		public const uint GL_PATCH_VERTICES = 0x8E72;
		public const uint GL_POINTS = 0x0000;
		public const uint GL_PRIMITIVE_RESTART = 0x8F9D;
		public const uint GL_R32I = 0x8235;
		public const uint GL_READ_WRITE = 0x88BA;
		public const uint GL_RENDERER = 0x1F01;
		public const uint GL_RGB32F = 0x8815;
		public const uint GL_RGBA = 0x1908;
		public const uint GL_SHADING_LANGUAGE_VERSION = 0x8B8C;
		public const uint GL_SRC_ALPHA = 0x0302;
		public const uint GL_STATIC_COPY = 0x88E6;
		public const uint GL_STATIC_DRAW = 0x88E4;
		/// <summary>
		/// Texture units are consecutive, so unit n is GL_TEXTURE0 + n. For example, 0x84C0 + 3 =
		/// 0x84C3, which equals TEXTURE3 below.
		/// </summary>
		public const uint GL_TEXTURE0 = 0x84C0;
		public const uint GL_TEXTURE_2D = 0x0DE1;
		public const uint GL_TEXTURE_2D_ARRAY = 0x8C1A;
		public const uint GL_TEXTURE_3D = 0x806F;
		public const uint GL_TEXTURE_BUFFER = 0x8C2A;
		public const uint GL_TEXTURE_MAG_FILTER = 0x2800;
		public const uint GL_TEXTURE_MIN_FILTER = 0x2801;
		public const uint GL_TEXTURE_WRAP_S = 0x2802;
		public const uint GL_TEXTURE_WRAP_T = 0x2803;
		public const uint GL_TRANSFORM_FEEDBACK = 0x8E22;
		public const uint GL_TRIANGLES = 0x0004;
		public const uint GL_TRIANGLE_FAN = 0x0006;
		public const uint GL_TRIANGLE_STRIP = 0x0005;
		public const uint GL_UNSIGNED_BYTE = 0x1401;
		public const uint GL_UNSIGNED_INT = 0x1405;
		public const uint GL_VENDOR = 0x1F00;
		public const uint INFO_LOG_LENGTH = 0x8B84;
		public const uint INT = 0x1404;
		public const uint INTERLEAVED_ATTRIBS = 0x8C8C;
		public const uint LEQUAL = 0x0203;
		public const uint LINEAR = 0x2601;
		public const uint LINES = 0x0001;
		public const uint LINE_LOOP = 0x0002;
		public const uint LINE_STRIP_ADJACENCY = 0x000B;
		public const uint LINK_STATUS = 0x8B82;
		public const uint MAJOR_VERSION = 0x821B;
		public const uint MAX_VARYING_COMPONENTS = 0x8B4B;
		/// <summary>
		/// MAX_VARYING_FLOATS and MAX_VARYING_COMPONENTS are the same query value, 0x8B4B, so both
		/// names return the same number.
		/// </summary>
		public const uint MAX_VARYING_FLOATS = 0x8B4B;
		public const uint MAX_VERTEX_ATTRIBS = 0x8869;
		public const uint MAX_VIEWPORT_DIMS = 0x0D3A;
		public const uint MINOR_VERSION = 0x821C;
		public const uint NEAREST = 0x2600;
		public const uint ONE_MINUS_SRC_ALPHA = 0x0303;
		public const uint PATCHES = 0x000E;
		public const uint PATCH_VERTICES = 0x8E72;
		public const uint POINTS = 0x0000;
		public const uint R32F = 0x822E;
		public const uint RASTERIZER_DISCARD = 0x8C89;
		public const uint READ_FRAMEBUFFER = 0x8CA8;
		public const uint READ_ONLY = 0x88B8;
		public const uint READ_WRITE = 0x88BA;
		public const uint RENDERBUFFER = 0x8D41;
		public const uint REPEAT = 0x2901;
		public const uint RGB = 0x1907;
		public const uint RGB32F = 0x8815;
		public const uint RGBA = 0x1908;
		public const uint RGBA8 = 0x8058;
		public const uint SRC_ALPHA = 0x0302;
		public const uint STATIC_COPY = 0x88E6;
		public const uint STATIC_DRAW = 0x88E4;
		public const uint TESS_CONTROL_SHADER = 0x8E88;
		public const uint TESS_EVALUATION_SHADER = 0x8E87;
		/// <summary>
		/// Only units 0–3, 6 and 7 are named here; other units are reached by adding to TEXTURE0.
		/// </summary>
		public const uint TEXTURE0 = 0x84C0;
		public const uint TEXTURE1 = 0x84C1;
		public const uint TEXTURE2 = 0x84C2;
		public const uint TEXTURE3 = 0x84C3;
		public const uint TEXTURE6 = 0x84C6;
		public const uint TEXTURE7 = 0x84C7;
		public const uint TEXTURE_1D_ARRAY = 0x8C18;
		public const uint TEXTURE_2D = 0x0DE1;
		public const uint TEXTURE_2D_ARRAY = 0x8C1A;
		public const uint TEXTURE_BUFFER = 0x8C2A;
		public const uint TEXTURE_MAG_FILTER = 0x2800;
		public const uint TEXTURE_MIN_FILTER = 0x2801;
		public const uint TEXTURE_WRAP_S = 0x2802;
		public const uint TEXTURE_WRAP_T = 0x2803;
		public const uint TRANSFORM_FEEDBACK = 0x8E22;
		public const uint TRANSFORM_FEEDBACK_BUFFER = 0x8C8E;
		public const uint TRIANGLES = 0x0004;
		public const uint TRIANGLE_FAN = 0x0006;
		public const uint UNSIGNED_BYTE = 0x1401;
		public const uint UNSIGNED_INT = 0x1405;
		public const uint VERTEX_SHADER = 0x8B31;
		public const uint VIEWPORT = 0x0BA2;

		#endregion

		#region OpenGL 1.1 (opengl32.dll)

		/// <summary>
		/// All DllImports below bind to this library and use the default Winapi calling convention.
		/// That convention is stdcall on 32-bit Windows, which is how opengl32.dll exports its
		/// functions.
		/// </summary>
		const string Lib = "opengl32.dll";

		[DllImport(Lib, EntryPoint = "glBindTexture")] public static extern void BindTexture(uint target, uint texture);
		[DllImport(Lib, EntryPoint = "glBlendFunc")] public static extern void BlendFunc(uint sfactor, uint dfactor);
		[DllImport(Lib, EntryPoint = "glClear")] public static extern void Clear(uint mask);
		[DllImport(Lib, EntryPoint = "glClearColor")] public static extern void ClearColor(float red, float green, float blue, float alpha);
		[DllImport(Lib, EntryPoint = "glClearDepth")] public static extern void ClearDepth(double depth);
		/// <summary>
		/// GLboolean is one byte, so each bool is marshalled as U1. The default bool marshalling is
		/// a four-byte Win32 BOOL, which would not match the native parameter.
		/// </summary>
		[DllImport(Lib, EntryPoint = "glColorMask")] public static extern void ColorMask([MarshalAs(UnmanagedType.U1)] bool red, [MarshalAs(UnmanagedType.U1)] bool green, [MarshalAs(UnmanagedType.U1)] bool blue, [MarshalAs(UnmanagedType.U1)] bool alpha);
		[DllImport(Lib, EntryPoint = "glCopyTexImage2D")] public static extern void CopyTexImage2D(uint target, int level, uint internalformat, int x, int y, int width, int height, int border);
		/// <summary>
		/// Reads the first n names from the array, so n must not exceed textures.Length.
		/// </summary>
		[DllImport(Lib, EntryPoint = "glDeleteTextures")] public static extern void DeleteTextures(int n, uint[] textures);
		[DllImport(Lib, EntryPoint = "glDepthFunc")] public static extern void DepthFunc(uint func);
		/// <summary>
		/// Takes the raw GLboolean byte; pass TRUE or FALSE from the constants above.
		/// </summary>
		[DllImport(Lib, EntryPoint = "glDepthMask")] public static extern void DepthMask(byte flag);
		[DllImport(Lib, EntryPoint = "glDepthRange")] public static extern void DepthRange(double near, double far);
		[DllImport(Lib, EntryPoint = "glDisable")] public static extern void Disable(uint cap);
		[DllImport(Lib, EntryPoint = "glDrawArrays")] public static extern void DrawArrays(uint mode, int first, int count);
		[DllImport(Lib, EntryPoint = "glDrawElements")] public static extern void DrawElements(uint mode, int count, uint type, IntPtr indices);
		[DllImport(Lib, EntryPoint = "glEnable")] public static extern void Enable(uint cap);
		/// <summary>
		/// The driver writes n new names into the array, so the array must hold at least n
		/// elements.
		/// </summary>
		[DllImport(Lib, EntryPoint = "glGenTextures")] public static extern void GenTextures(uint n, uint[] textures);
		/// <summary>
		/// The driver writes as many ints as pname returns, so data must be sized per query.
		/// GL_MAX_VIEWPORT_DIMS writes two, GL_MAJOR_VERSION writes one.
		/// </summary>
		[DllImport(Lib, EntryPoint = "glGetIntegerv")] public static extern void GetIntegerv(uint pname, int[] data);
		/// <summary>
		/// Private because it returns a pointer to a driver-owned string; callers go through
		/// GetString, which copies it.
		/// </summary>
		[DllImport(Lib, EntryPoint = "glGetString")] static extern IntPtr glGetString(uint name);
		/// <summary>
		/// The byte[] overload lets the marshaller pin the array for the call. The array must hold
		/// every row the driver writes: with the default pack alignment of 4, a 4×2 RGBA /
		/// UNSIGNED_BYTE read fills 32 bytes.
		/// </summary>
		[DllImport(Lib, EntryPoint = "glReadPixels")] public static extern void ReadPixels(int x, int y, int width, int height, uint format, uint type, byte[] pixels);
		/// <summary>
		/// The IntPtr overload is for memory the caller manages, or for a byte offset when a pixel
		/// pack buffer is bound.
		/// </summary>
		[DllImport(Lib, EntryPoint = "glReadPixels")] public static extern void ReadPixels(int x, int y, int width, int height, uint format, uint type, IntPtr pixels);
		/// <summary>
		/// Passing IntPtr.Zero for pixels allocates the texture storage without uploading data, as
		/// framebuffer attachments need.
		/// </summary>
		[DllImport(Lib, EntryPoint = "glTexImage2D")] public static extern void TexImage2D(uint target, int level, uint internalformat, uint width, uint height, int border, uint format, uint type, IntPtr pixels);
		[DllImport(Lib, EntryPoint = "glTexParameteri")] public static extern void TexParameteri(uint target, uint pname, int param);
		/// <summary>
		/// Lets uint enum constants be passed as the value. TexParameteri(TEXTURE_2D,
		/// TEXTURE_MIN_FILTER, LINEAR) binds here and forwards 0x2601 as an int to the native call.
		/// </summary>
		public static void TexParameteri(uint target, uint pname, uint param) => TexParameteri(target, pname, (int)param);
		[DllImport(Lib, EntryPoint = "glViewport")] public static extern void Viewport(int x, int y, int width, int height);

		/// <summary>
		/// Copies the driver's ANSI string into a managed string. If glGetString returns a zero
		/// pointer, for example because no context is current, PtrToStringAnsi returns null, so
		/// callers get null rather than an exception.
		/// </summary>
		public static string GetString(uint name)
		{
			return Marshal.PtrToStringAnsi(glGetString(name));
		}

		#endregion

		#region Later entry points (wglGetProcAddress)

		/// <summary>
		/// One cached delegate per entry point type.
		/// </summary>
		static class EntryPoint<T> where T : Delegate
		{
			/// <summary>
			/// Each constructed EntryPoint&lt;T&gt; has its own static field, so every delegate
			/// type gets its own cache slot without a dictionary or a lock. The slot starts null
			/// and, once set by Entry&lt;T&gt;, is never cleared.
			/// </summary>
			internal static T Value;
		}

		/// <summary>
		/// The delegate type's name is the entry point's name; each is looked up once.
		/// </summary>
		static T Entry<T>() where T : Delegate
		{
			// Fast path: after the first successful lookup this is just a field read.
			T entry = EntryPoint<T>.Value;
			if (entry == null)
			{
				// The delegate type name is the lookup key, so each delegate declared below must
				// be named exactly as the C entry point, glBindBuffer for example. Renaming one
				// breaks its lookup.
				IntPtr address = wgl.GetProcAddress(typeof(T).Name);
				// Only a zero address counts as failure; a function the context lacks then
				// surfaces as OpenGLException on the first call that needs it. Nothing is cached
				// on failure, so the next call looks it up again.
				if (address == IntPtr.Zero)
					throw new OpenGLException(typeof(T).Name + " is not available in this OpenGL context");
				// The native pointer becomes a callable delegate of T's signature, so the
				// declaration below must match the C prototype in parameter count, sizes and
				// order.
				entry = (T)Marshal.GetDelegateForFunctionPointer(address, typeof(T));
				// Storing the delegate here means later calls skip the lookup, even if a different
				// context becomes current afterwards.
				EntryPoint<T>.Value = entry;
			}
			return entry;
		}

		/// <summary>
		/// One delegate per later entry point. The type name is the lookup key and the signature is
		/// the marshalling contract for that function.
		/// </summary>
		delegate void glActiveTexture(uint texture);
		delegate void glAttachShader(uint program, uint shader);
		delegate void glBeginTransformFeedback(uint primitiveMode);
		delegate void glBindBuffer(uint target, uint buffer);
		delegate void glBindBufferBase(uint target, uint index, uint buffer);
		delegate void glBindFramebuffer(uint target, uint framebuffer);
		delegate void glBindRenderbuffer(uint target, uint renderbuffer);
		delegate void glBindTransformFeedback(uint target, uint id);
		delegate void glBindVertexArray(uint array);
		delegate void glBlitFramebuffer(int srcX0, int srcY0, int srcX1, int srcY1, int dstX0, int dstY0, int dstX1, int dstY1, uint mask, uint filter);
		/// <summary>
		/// GLsizeiptr and GLintptr are pointer-sized, hence IntPtr for size and data offset; an int
		/// here would put arguments in the wrong places on 64-bit.
		/// </summary>
		delegate void glBufferData(uint target, IntPtr size, IntPtr data, uint usage);
		delegate uint glCheckFramebufferStatus(uint target);
		delegate void glClearBufferfv(uint buffer, int drawbuffer, float[] value);
		delegate void glCompileShader(uint shader);
		/// <summary>
		/// Offsets and size are pointer-sized in the C prototype; the public wrapper widens its
		/// ints into IntPtr.
		/// </summary>
		delegate void glCopyBufferSubData(uint readTarget, uint writeTarget, IntPtr readOffset, IntPtr writeOffset, IntPtr size);
		delegate uint glCreateProgram();
		delegate uint glCreateShader(uint type);
		delegate void glDeleteBuffers(int n, uint[] buffers);
		delegate void glDeleteFramebuffers(int n, uint[] framebuffers);
		delegate void glDeleteProgram(uint program);
		delegate void glDeleteShader(uint shader);
		delegate void glDeleteTransformFeedbacks(int n, uint[] ids);
		delegate void glDeleteVertexArrays(int n, uint[] arrays);
		delegate void glDetachShader(uint program, uint shader);
		delegate void glDisableVertexAttribArray(uint index);
		delegate void glDrawArraysInstanced(uint mode, int first, int count, int instancecount);
		delegate void glDrawBuffers(uint n, uint[] bufs);
		delegate void glDrawElementsInstanced(uint mode, int count, uint type, IntPtr indices, int instancecount);
		delegate void glEnableVertexAttribArray(uint index);
		delegate void glEndTransformFeedback();
		delegate void glFramebufferRenderbuffer(uint target, uint attachment, uint renderbuffertarget, uint renderbuffer);
		delegate void glFramebufferTexture(uint target, uint attachment, uint texture, int level);
		delegate void glFramebufferTexture2D(uint target, uint attachment, uint textarget, uint texture, int level);
		delegate void glFramebufferTextureLayer(uint target, uint attachment, uint texture, int level, int layer);
		delegate void glGenBuffers(int n, uint[] buffers);
		delegate void glGenFramebuffers(uint n, uint[] framebuffers);
		delegate void glGenRenderbuffers(int n, uint[] renderbuffers);
		delegate void glGenTransformFeedbacks(int n, uint[] ids);
		delegate void glGenVertexArrays(int n, uint[] arrays);
		/// <summary>
		/// name is marshalled as a null-terminated ANSI string. The driver returns -1 when the
		/// attribute is not an active input of the linked program.
		/// </summary>
		delegate int glGetAttribLocation(uint program, string name);
		/// <summary>
		/// The driver writes at most bufSize characters into infoLog, so the StringBuilder's
		/// capacity should be at least bufSize. length may be IntPtr.Zero when the written length
		/// is not wanted.
		/// </summary>
		delegate void glGetProgramInfoLog(uint program, uint bufSize, IntPtr length, StringBuilder infoLog);
		delegate void glGetProgramiv(uint program, uint pname, int[] parameters);
		delegate void glGetShaderInfoLog(uint shader, uint bufSize, IntPtr length, StringBuilder infoLog);
		delegate void glGetShaderiv(uint shader, uint pname, int[] parameters);
		/// <summary>
		/// Like GetAttribLocation, it returns -1 for a name that is not an active uniform. The
		/// Uniform* calls silently ignore location -1.
		/// </summary>
		delegate int glGetUniformLocation(uint program, string name);
		/// <summary>
		/// The native GLboolean return is one byte, so the return is marshalled as U1 for the same
		/// reason as ColorMask's parameters.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)] delegate bool glIsBuffer(uint buffer);
		delegate void glLinkProgram(uint program);
		delegate IntPtr glMapBuffer(uint target, uint access);
		delegate void glPatchParameteri(uint pname, int value);
		delegate void glPrimitiveRestartIndex(uint index);
		delegate void glRenderbufferStorage(uint target, uint internalformat, uint width, uint height);
		/// <summary>
		/// Each string becomes a separate char* for the call. Passing null for length tells the
		/// driver the strings are null-terminated.
		/// </summary>
		delegate void glShaderSource(uint shader, int count, string[] source, int[] length);
		delegate void glTexBuffer(uint target, uint internalformat, uint buffer);
		delegate void glTexImage3D(uint target, int level, uint internalformat, uint width, uint height, uint depth, int border, uint format, uint type, IntPtr pixels);
		delegate void glTransformFeedbackVaryings(uint program, uint count, string[] varyings, uint bufferMode);
		delegate void glUniform1f(int location, float v0);
		delegate void glUniform1i(int location, int v0);
		delegate void glUniform1iv(int location, int count, int[] value);
		delegate void glUniform2f(int location, float v0, float v1);
		delegate void glUniform2fv(int location, int count, float[] value);
		delegate void glUniform2i(int location, int v0, int v1);
		delegate void glUniform3f(int location, float v0, float v1, float v2);
		delegate void glUniform3fv(int location, int count, float[] value);
		delegate void glUniform3i(int location, int v0, int v1, int v2);
		delegate void glUniform4f(int location, float v0, float v1, float v2, float v3);
		delegate void glUniform4fv(int location, int count, float[] value);
		/// <summary>
		/// transpose is the raw GLboolean byte; the public wrappers accept a uint and narrow it.
		/// </summary>
		delegate void glUniformMatrix3fv(int location, int count, byte transpose, float[] value);
		delegate void glUniformMatrix4fv(int location, int count, byte transpose, float[] value);
		[return: MarshalAs(UnmanagedType.U1)] delegate bool glUnmapBuffer(uint target);
		delegate void glUseProgram(uint program);
		delegate void glVertexAttrib1f(uint index, float x);
		delegate void glVertexAttrib2f(uint index, float x, float y);
		delegate void glVertexAttrib3f(uint index, float x, float y, float z);
		delegate void glVertexAttrib3fv(uint index, float[] v);
		delegate void glVertexAttrib4f(uint index, float x, float y, float z, float w);
		delegate void glVertexAttribDivisor(uint index, uint divisor);
		delegate void glVertexAttribI1i(uint index, int x);
		delegate void glVertexAttribI2i(uint index, int x, int y);
		delegate void glVertexAttribIPointer(uint index, int size, uint type, int stride, IntPtr pointer);
		delegate void glVertexAttribPointer(uint index, int size, uint type, [MarshalAs(UnmanagedType.U1)] bool normalized, int stride, IntPtr pointer);

		/// <summary>
		/// Each wrapper resolves its entry point on first use through Entry&lt;T&gt; and then
		/// invokes the cached delegate. A missing function therefore throws OpenGLException from
		/// the wrapper, not when the class is loaded.
		/// </summary>
		public static void ActiveTexture(uint texture) => Entry<glActiveTexture>()(texture);
		public static void AttachShader(uint program, uint shader) => Entry<glAttachShader>()(program, shader);
		public static void BeginTransformFeedback(uint primitiveMode) => Entry<glBeginTransformFeedback>()(primitiveMode);
		public static void BindBuffer(uint target, uint buffer) => Entry<glBindBuffer>()(target, buffer);
		public static void BindBufferBase(uint target, uint index, uint buffer) => Entry<glBindBufferBase>()(target, index, buffer);
		public static void BindFramebuffer(uint target, uint framebuffer) => Entry<glBindFramebuffer>()(target, framebuffer);
		public static void BindRenderbuffer(uint target, uint renderbuffer) => Entry<glBindRenderbuffer>()(target, renderbuffer);
		public static void BindTransformFeedback(uint target, uint id) => Entry<glBindTransformFeedback>()(target, id);
		public static void BindVertexArray(uint array) => Entry<glBindVertexArray>()(array);
		public static void BlitFramebuffer(int srcX0, int srcY0, int srcX1, int srcY1, int dstX0, int dstY0, int dstX1, int dstY1, uint mask, uint filter) => Entry<glBlitFramebuffer>()(srcX0, srcY0, srcX1, srcY1, dstX0, dstY0, dstX1, dstY1, mask, filter);
		public static uint CheckFramebufferStatus(uint target) => Entry<glCheckFramebufferStatus>()(target);
		public static void ClearBufferfv(uint buffer, int drawbuffer, float[] value) => Entry<glClearBufferfv>()(buffer, drawbuffer, value);
		public static void CompileShader(uint shader) => Entry<glCompileShader>()(shader);
		/// <summary>
		/// The int arguments are widened into pointer-sized IntPtr values to match the delegate, so
		/// ranges are limited to int even on 64-bit.
		/// </summary>
		public static void CopyBufferSubData(uint readTarget, uint writeTarget, int readOffset, int writeOffset, int size) => Entry<glCopyBufferSubData>()(readTarget, writeTarget, new IntPtr(readOffset), new IntPtr(writeOffset), new IntPtr(size));
		public static uint CreateProgram() => Entry<glCreateProgram>()();
		public static uint CreateShader(uint type) => Entry<glCreateShader>()(type);
		public static void DeleteBuffers(int n, uint[] buffers) => Entry<glDeleteBuffers>()(n, buffers);
		public static void DeleteFramebuffers(int n, uint[] framebuffers) => Entry<glDeleteFramebuffers>()(n, framebuffers);
		public static void DeleteProgram(uint program) => Entry<glDeleteProgram>()(program);
		public static void DeleteShader(uint shader) => Entry<glDeleteShader>()(shader);
		public static void DeleteTransformFeedbacks(int n, uint[] ids) => Entry<glDeleteTransformFeedbacks>()(n, ids);
		public static void DeleteVertexArrays(int n, uint[] arrays) => Entry<glDeleteVertexArrays>()(n, arrays);
		public static void DetachShader(uint program, uint shader) => Entry<glDetachShader>()(program, shader);
		public static void DisableVertexAttribArray(uint index) => Entry<glDisableVertexAttribArray>()(index);
		public static void DrawArraysInstanced(uint mode, int first, int count, int instancecount) => Entry<glDrawArraysInstanced>()(mode, first, count, instancecount);
		public static void DrawBuffers(uint n, uint[] bufs) => Entry<glDrawBuffers>()(n, bufs);
		public static void DrawElementsInstanced(uint mode, int count, uint type, IntPtr indices, int instancecount) => Entry<glDrawElementsInstanced>()(mode, count, type, indices, instancecount);
		public static void EnableVertexAttribArray(uint index) => Entry<glEnableVertexAttribArray>()(index);
		public static void EndTransformFeedback() => Entry<glEndTransformFeedback>()();
		public static void FramebufferRenderbuffer(uint target, uint attachment, uint renderbuffertarget, uint renderbuffer) => Entry<glFramebufferRenderbuffer>()(target, attachment, renderbuffertarget, renderbuffer);
		public static void FramebufferTexture(uint target, uint attachment, uint texture, int level) => Entry<glFramebufferTexture>()(target, attachment, texture, level);
		public static void FramebufferTexture2D(uint target, uint attachment, uint textarget, uint texture, int level) => Entry<glFramebufferTexture2D>()(target, attachment, textarget, texture, level);
		public static void FramebufferTextureLayer(uint target, uint attachment, uint texture, int level, int layer) => Entry<glFramebufferTextureLayer>()(target, attachment, texture, level, layer);
		public static void GenBuffers(int n, uint[] buffers) => Entry<glGenBuffers>()(n, buffers);
		/// <summary>
		/// Takes n as uint, unlike GenBuffers and GenVertexArrays; the driver still writes n names
		/// into the array.
		/// </summary>
		public static void GenFramebuffers(uint n, uint[] framebuffers) => Entry<glGenFramebuffers>()(n, framebuffers);
		public static void GenRenderbuffers(int n, uint[] renderbuffers) => Entry<glGenRenderbuffers>()(n, renderbuffers);
		public static void GenTransformFeedbacks(int n, uint[] ids) => Entry<glGenTransformFeedbacks>()(n, ids);
		public static void GenVertexArrays(int n, uint[] arrays) => Entry<glGenVertexArrays>()(n, arrays);
		public static int GetAttribLocation(uint program, string name) => Entry<glGetAttribLocation>()(program, name);
		public static void GetProgramInfoLog(uint program, uint bufSize, IntPtr length, StringBuilder infoLog) => Entry<glGetProgramInfoLog>()(program, bufSize, length, infoLog);
		public static void GetProgramiv(uint program, uint pname, int[] parameters) => Entry<glGetProgramiv>()(program, pname, parameters);
		public static void GetShaderInfoLog(uint shader, uint bufSize, IntPtr length, StringBuilder infoLog) => Entry<glGetShaderInfoLog>()(shader, bufSize, length, infoLog);
		public static void GetShaderiv(uint shader, uint pname, int[] parameters) => Entry<glGetShaderiv>()(shader, pname, parameters);
		public static int GetUniformLocation(uint program, string name) => Entry<glGetUniformLocation>()(program, name);
		public static bool IsBuffer(uint buffer) => Entry<glIsBuffer>()(buffer);
		public static void LinkProgram(uint program) => Entry<glLinkProgram>()(program);
		/// <summary>
		/// Returns the mapped address, or IntPtr.Zero if mapping fails. The pointer is only usable
		/// until UnmapBuffer is called on the same target.
		/// </summary>
		public static IntPtr MapBuffer(uint target, uint access) => Entry<glMapBuffer>()(target, access);
		public static void PatchParameteri(uint pname, int value) => Entry<glPatchParameteri>()(pname, value);
		public static void PrimitiveRestartIndex(uint index) => Entry<glPrimitiveRestartIndex>()(index);
		public static void RenderbufferStorage(uint target, uint internalformat, uint width, uint height) => Entry<glRenderbufferStorage>()(target, internalformat, width, height);
		public static void ShaderSource(uint shader, int count, string[] source, int[] length) => Entry<glShaderSource>()(shader, count, source, length);
		public static void TexBuffer(uint target, uint internalformat, uint buffer) => Entry<glTexBuffer>()(target, internalformat, buffer);
		public static void TexImage3D(uint target, int level, uint internalformat, uint width, uint height, uint depth, int border, uint format, uint type, IntPtr pixels) => Entry<glTexImage3D>()(target, level, internalformat, width, height, depth, border, format, type, pixels);
		public static void TransformFeedbackVaryings(uint program, uint count, string[] varyings, uint bufferMode) => Entry<glTransformFeedbackVaryings>()(program, count, varyings, bufferMode);
		public static void Uniform1f(int location, float v0) => Entry<glUniform1f>()(location, v0);
		public static void Uniform1i(int location, int v0) => Entry<glUniform1i>()(location, v0);
		/// <summary>
		/// The long is narrowed with an unchecked cast, so only its low 32 bits survive:
		/// 0x1_0000_0001 arrives as 1.
		/// </summary>
		public static void Uniform1i(int location, long v0) => Uniform1i(location, (int)v0);
		public static void Uniform1iv(int location, int count, int[] value) => Entry<glUniform1iv>()(location, count, value);
		public static void Uniform2f(int location, float v0, float v1) => Entry<glUniform2f>()(location, v0, v1);
		public static void Uniform2fv(int location, int count, float[] value) => Entry<glUniform2fv>()(location, count, value);
		public static void Uniform2i(int location, int v0, int v1) => Entry<glUniform2i>()(location, v0, v1);
		public static void Uniform3f(int location, float v0, float v1, float v2) => Entry<glUniform3f>()(location, v0, v1, v2);
		public static void Uniform3fv(int location, int count, float[] value) => Entry<glUniform3fv>()(location, count, value);
		public static void Uniform3i(int location, int v0, int v1, int v2) => Entry<glUniform3i>()(location, v0, v1, v2);
		public static void Uniform4f(int location, float v0, float v1, float v2, float v3) => Entry<glUniform4f>()(location, v0, v1, v2, v3);
		public static void Uniform4fv(int location, int count, float[] value) => Entry<glUniform4fv>()(location, count, value);
		/// <summary>
		/// The uint is narrowed to a byte, so only the low 8 bits count: GL_TRUE (1) passes as 1,
		/// but 256 would arrive as 0 and disable transposing.
		/// </summary>
		public static void UniformMatrix3fv(int location, int count, uint transpose, float[] value) => Entry<glUniformMatrix3fv>()(location, count, (byte)transpose, value);
		public static void UniformMatrix4fv(int location, int count, uint transpose, float[] value) => Entry<glUniformMatrix4fv>()(location, count, (byte)transpose, value);
		/// <summary>
		/// Returns false when the buffer's contents were lost while mapped, in which case they have
		/// to be uploaded again.
		/// </summary>
		public static bool UnmapBuffer(uint target) => Entry<glUnmapBuffer>()(target);
		public static void UseProgram(uint program) => Entry<glUseProgram>()(program);
		public static void VertexAttrib1f(uint index, float x) => Entry<glVertexAttrib1f>()(index, x);
		public static void VertexAttrib2f(uint index, float x, float y) => Entry<glVertexAttrib2f>()(index, x, y);
		public static void VertexAttrib3f(uint index, float x, float y, float z) => Entry<glVertexAttrib3f>()(index, x, y, z);
		public static void VertexAttrib3fv(uint index, float[] v) => Entry<glVertexAttrib3fv>()(index, v);
		public static void VertexAttrib4f(uint index, float x, float y, float z, float w) => Entry<glVertexAttrib4f>()(index, x, y, z, w);
		public static void VertexAttribDivisor(uint index, uint divisor) => Entry<glVertexAttribDivisor>()(index, divisor);
		public static void VertexAttribI1i(uint index, int x) => Entry<glVertexAttribI1i>()(index, x);
		public static void VertexAttribI2i(uint index, int x, int y) => Entry<glVertexAttribI2i>()(index, x, y);
		public static void VertexAttribIPointer(uint index, int size, uint type, int stride, IntPtr pointer) => Entry<glVertexAttribIPointer>()(index, size, type, stride, pointer);
		/// <summary>
		/// normalized is marshalled as a one-byte GLboolean through the U1 attribute on the
		/// delegate.
		/// </summary>
		public static void VertexAttribPointer(uint index, int size, uint type, bool normalized, int stride, IntPtr pointer) => Entry<glVertexAttribPointer>()(index, size, type, normalized, stride, pointer);

		/// <summary>
		/// size is in bytes; the data arrays are pinned for the call.
		/// </summary>
		public static void BufferData(uint target, int size, IntPtr data, uint usage) => Entry<glBufferData>()(target, new IntPtr(size), data, usage);
		/// <summary>
		/// size is a byte count and is not checked against the array, so it must be element count
		/// times element size. Twelve floats are 48 bytes, not 12. Passing more than the array
		/// holds makes the driver read past it.
		/// </summary>
		public static void BufferData(uint target, int size, Array data, uint usage)
		{
			// Pinning keeps the GC from moving the array while the driver copies from its address.
			// Arrays of non-blittable elements cannot be pinned, and Alloc throws for them.
			GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
			try
			{
				BufferData(target, size, handle.AddrOfPinnedObject(), usage);
			}
			finally
			{
				// Freed in finally so the pin is released even when Entry throws OpenGLException
				// because glBufferData is unavailable.
				handle.Free();
			}
		}

		#endregion
	}
}
