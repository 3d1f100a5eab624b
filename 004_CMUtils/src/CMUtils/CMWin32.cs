/*
 * Declares the native Windows calls, constants and structures the program uses, for windows,
 * device contexts, OpenGL pixel formats, message passing and sorting, plus a few helpers around
 * them. Each struct is laid out sequentially, so its fields line up with the native layout the
 * call reads or fills in. Imports marked SetLastError save the native error code, and GetLastError
 * reads it back. GetZOrder walks the window stack through the private GetWindow, and qsort widens
 * its counts before calling the C runtime.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CMUtils
{
    /// <summary>
    /// The Windows API calls the program makes (console, windows, device contexts, pixel formats
    /// for OpenGL, messages between instances) and the C runtime's qsort.
    /// </summary>
    public static class CMWin32
    {
        /// <summary>
        /// Sent with SendMessage; its lParam points to a COPYDATASTRUCT that is valid only during
        /// the call.
        /// </summary>
        public const int WM_COPYDATA = 0x004A;

        /// <summary>
        /// The PFD_ flags are ORed into PIXELFORMATDESCRIPTOR.dwFlags, and the byte values go into
        /// iPixelType and iLayerType.
        /// </summary>
        public const byte PFD_TYPE_RGBA = 0;
        public const byte PFD_MAIN_PLANE = 0;
        public const uint PFD_DOUBLEBUFFER = 0x00000001;
        public const uint PFD_DRAW_TO_WINDOW = 0x00000004;
        public const uint PFD_SUPPORT_OPENGL = 0x00000020;
        /// <summary>
        /// GENERIC_FORMAT without GENERIC_ACCELERATED in a described format marks a software
        /// implementation.
        /// </summary>
        public const uint PFD_GENERIC_FORMAT = 0x00000040;
        public const uint PFD_GENERIC_ACCELERATED = 0x00001000;
        // BITMAPINFO.biCompression of an uncompressed bitmap, and CreateDIBSection's usage for
        // literal RGB colours.
        public const uint BI_RGB = 0;
        public const uint DIB_RGB_COLORS = 0;

        /// <summary>
        /// With this command, GetWindow returns the window just above the given one in Z order, or
        /// zero at the top.
        /// </summary>
        private const uint GW_HWNDPREV = 3;

        /// <summary>
        /// CS_OWNDC gives each window a private device context, so the pixel format and state set
        /// on it last for the window's life.
        /// </summary>
        [Flags]
        public enum ClassStyles : uint
        {
            CS_VREDRAW = 0x0001,
            CS_HREDRAW = 0x0002,
            CS_OWNDC = 0x0020
        }

        /// <summary>
        /// The clip styles keep a window's drawing out of its sibling and child windows.
        /// </summary>
        [Flags]
        public enum WindowStyles : uint
        {
            WS_POPUP = 0x80000000,
            WS_CLIPSIBLINGS = 0x04000000,
            WS_CLIPCHILDREN = 0x02000000
        }

        /// <summary>
        /// Has no named members, so callers pass (WindowStylesEx)0 for no extended style.
        /// </summary>
        [Flags]
        public enum WindowStylesEx : uint
        {
        }

        /// <summary>
        /// With SWP_NOMOVE, SetWindowPos ignores x and y; with SWP_NOZORDER, it ignores
        /// hWndInsertAfter.
        /// </summary>
        [Flags]
        public enum SetWindowPosFlags : uint
        {
            SWP_NOMOVE = 0x0002,
            SWP_NOZORDER = 0x0004,
            SWP_NOACTIVATE = 0x0010,
            SWP_NOCOPYBITS = 0x0100,
            SWP_NOOWNERZORDER = 0x0200
        }

        public enum ShowWindowCmd
        {
            SW_SHOWNORMAL = 1
        }

        /// <summary>
        /// LOGPIXELSX and LOGPIXELSY give dots per inch; 96 is 100% scaling.
        /// </summary>
        public enum DeviceCap
        {
            LOGPIXELSX = 88,
            LOGPIXELSY = 90
        }

        /// <summary>
        /// A delegate stored in WNDCLASSEX is marshalled to a function pointer, so it must stay
        /// referenced while the window lives or the garbage collector frees it.
        /// </summary>
        public delegate IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Compares two elements of the array qsort sorts; negative, zero or positive.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int QSortComparisonFunction(IntPtr a, IntPtr b);

        /// <summary>
        /// CharSet.Unicode marshals the strings as UTF-16 pointers, which the W entry points that
        /// the Unicode imports bind to expect.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WNDCLASSEX
        {
            public int cbSize;
            public ClassStyles style;
            public WndProc lpfnWndProc;
            public int cbClsExtra;
            public int cbWndExtra;
            public IntPtr hInstance;
            public IntPtr hIcon;
            public IntPtr hCursor;
            public IntPtr hbrBackground;
            public string lpszMenuName;
            public string lpszClassName;
            public IntPtr hIconSm;

            /// <summary>
            /// Sets cbSize, which RegisterClassEx requires.
            /// </summary>
            public void Init()
            {
                // The marshalled size counts the delegate and strings as pointers: 80 bytes in a
                // 64-bit process, 48 in a 32-bit one.
                cbSize = Marshal.SizeOf(typeof(WNDCLASSEX));
            }
        }

        /// <summary>
        /// Being a class, it is passed by reference without ref; DescribePixelFormat's [In, Out]
        /// copies the filled fields back.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class PIXELFORMATDESCRIPTOR
        {
            /// <summary>
            /// This is 40 bytes: two ushorts, a uint, 20 bytes and three uints.
            /// </summary>
            public ushort nSize = (ushort)Marshal.SizeOf(typeof(PIXELFORMATDESCRIPTOR));
            public ushort nVersion = 1;
            public uint dwFlags;
            public byte iPixelType;
            public byte cColorBits;
            public byte cRedBits;
            public byte cRedShift;
            public byte cGreenBits;
            public byte cGreenShift;
            public byte cBlueBits;
            public byte cBlueShift;
            public byte cAlphaBits;
            public byte cAlphaShift;
            public byte cAccumBits;
            public byte cAccumRedBits;
            public byte cAccumGreenBits;
            public byte cAccumBlueBits;
            public byte cAccumAlphaBits;
            public byte cDepthBits;
            public byte cStencilBits;
            public byte cAuxBuffers;
            public byte iLayerType;
            public byte bReserved;
            public uint dwLayerMask;
            public uint dwVisibleMask;
            public uint dwDamageMask;
        }

        /// <summary>
        /// A BITMAPINFOHEADER; a 32-bit BI_RGB bitmap needs no colour table after it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BITMAPINFO
        {
            public int biSize;
            public int biWidth;
            /// <summary>
            /// A negative height makes the bitmap top-down, so row 0 is the top row.
            /// </summary>
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public uint biCompression;
            public uint biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public uint biClrUsed;
            public uint biClrImportant;
        }

        /// <summary>
        /// Right and Bottom lie just outside the rectangle, so width is Right - Left.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int x;
            public int y;
        }

        /// <summary>
        /// Passing -1 attaches to the parent process's console; it fails when the process already
        /// has one.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool AttachConsole(int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FreeConsole();

        /// <summary>
        /// The error code of the last call above that failed.
        /// </summary>
        /// <returns></returns>
        public static int GetLastError()
        {
            // Only valid straight after a SetLastError import fails, before any other call can
            // overwrite the saved code.
            return Marshal.GetLastWin32Error();
        }

        /// <summary>
        /// Returns the class atom, or 0 on failure.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern ushort RegisterClassEx([In] ref WNDCLASSEX lpwcx);

        /// <summary>
        /// Returns IntPtr.Zero on failure; the error is then available from GetLastError.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr CreateWindowEx(WindowStylesEx dwExStyle, string lpClassName, string lpWindowName, WindowStyles dwStyle,
            int x, int y, int nWidth, int nHeight, IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

        /// <summary>
        /// Gives the default handling for messages a WndProc does not handle itself.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr DefWindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool DestroyWindow(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, SetWindowPosFlags uFlags);

        [DllImport("user32.dll")]
        public static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, ShowWindowCmd nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Writes the owning process id through lpdwProcessId and returns the thread id.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, ref uint lpdwProcessId);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr GetParent(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        /// <summary>
        /// Turns a point of a window's client area into screen coordinates, in place. POINT is
        /// blittable, so the call sees the values the caller set before it.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool ClientToScreen(IntPtr hWnd, out POINT lpPoint);

        /// <summary>
        /// Blocks until the target window's procedure has handled the message, then returns its
        /// result.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

        /// <summary>
        /// Returns how many windows lie above the process's main window, so 0 is the top one.
        /// </summary>
        /// <param name="process"></param>
        /// <returns></returns>
        public static int GetZOrder(this Process process)
        {
            // The count includes the main window itself, hence the minus one. With two windows
            // above it, the loop visits three handles and returns 2; with no main window, it
            // returns -1.
            int z = 0;
            for (IntPtr h = process.MainWindowHandle; h != IntPtr.Zero; h = GetWindow(h, GW_HWNDPREV))
                z++;
            return z - 1;
        }

        /// <summary>
        /// Each GetDC is paired with a ReleaseDC on the same window handle.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll")]
        public static extern int GetDeviceCaps(IntPtr hdc, DeviceCap nIndex);

        /// <summary>
        /// A compatible DC is freed with DeleteDC. The object SelectObject returns should be
        /// selected back before the new one is deleted.
        /// </summary>
        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

        /// <summary>
        /// ppvBits receives the pixel memory, which the bitmap owns and DeleteObject frees. A
        /// 32-bit row is width * 4 bytes.
        /// </summary>
        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern IntPtr CreateDIBSection(IntPtr hdc, [In] ref BITMAPINFO pbmi, uint iUsage, ref IntPtr ppvBits, IntPtr hSection, uint dwOffset);

        /// <summary>
        /// Returns the 1-based index of the closest format, or 0 on failure.
        /// </summary>
        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern int ChoosePixelFormat(IntPtr hdc, [In] PIXELFORMATDESCRIPTOR ppfd);

        /// <summary>
        /// A window's pixel format can be set only once, so a second call fails.
        /// </summary>
        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern int SetPixelFormat(IntPtr hdc, int iPixelFormat, [In] PIXELFORMATDESCRIPTOR ppfd);

        /// <summary>
        /// Pass nSize as nBytes. The return value is the number of formats the device has.
        /// </summary>
        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern int DescribePixelFormat(IntPtr hdc, int iPixelFormat, uint nBytes, [In, Out] PIXELFORMATDESCRIPTOR ppfd);

        /// <summary>
        /// Cdecl matches the C runtime. The compare delegate stays alive because it is an argument
        /// for the whole call.
        /// </summary>
        [DllImport("msvcrt.dll", EntryPoint = "qsort", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QSort(IntPtr ptr, UIntPtr count, UIntPtr size, QSortComparisonFunction compare);

        /// <summary>
        /// Sorts count elements of size bytes each in place at ptr, in the order compare gives.
        /// </summary>
        /// <param name="ptr"></param>
        /// <param name="count"></param>
        /// <param name="size"></param>
        /// <param name="compare"></param>
        public static void qsort(IntPtr ptr, int count, int size, QSortComparisonFunction compare)
        {
            // size_t is as wide as a pointer, so the counts are widened before the call.
            QSort(ptr, (UIntPtr)(uint)count, (UIntPtr)(uint)size, compare);
        }
    }
}
