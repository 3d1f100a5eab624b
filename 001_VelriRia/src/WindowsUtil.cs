/*
 * Helpers for the program's windows and the screen. An instance arranges the main windows of every
 * running process with the same process name: TileSetup or StackSetup must run first to compute
 * the grid or stagger sizes held in the fields, then TileWindows or StackWindows moves each window
 * with SetWindowPos, numbering them from 1 in CurrentWindowNumber. The static methods convert
 * between WPF units and device pixels from the desktop DC's LOGPIXELSX and LOGPIXELSY against the
 * 96-dpi base, centre a frame on a window's screen, find and close open popups, activate windows,
 * read a process's command line through WMI and show a folder picker.
 */
using CMUtils;
using System;
using System.Windows;
using System.Diagnostics;

using System.Windows.Interop;
using System.Windows.Forms;
using System.Windows.Controls.Primitives;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Reflection;
using System.Management;
using System.Text;
using Application = System.Windows.Application;

namespace VelriRia
{   public class WindowsUtil
{
    // Arrange the main windows of all running instances of this program.
    private int Columns;
    /// <summary>
    /// Layout state shared between the setup and arrange methods; the arrange methods read these
    /// values without recomputing them.
    /// </summary>
    private int Rows;
    private int CurrentWindowNumber;
    private double ScreenWidth, ScreenHeight;
    private double NewWindowWidth, NewWindowHeight;

    /// <summary>
    /// Work-area size converted to device pixels by TransformToPixels; the window sizes below are
    /// derived from these.
    /// </summary>
    private int ScreenResolutionIndependentWidth, ScreenResolutionIndependentHeight;

    // stacking
    const int kWindowsPerDiagonal = 8;
    /// <summary>
    /// Every eighth window the vertical stagger restarts at the top, while the horizontal offset
    /// keeps growing.
    /// </summary>
    const int kHorizontalStagger = 10;
    const int kVerticalStagger = 20;

    public bool TileSetup()
    {
        // Counts every process with this program's name, this one included.
        int num_windows = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length;
        if (num_windows == 0) return false;        
        ScreenWidth = SystemParameters.WorkArea.Width;
        ScreenHeight = SystemParameters.WorkArea.Height;
        TransformToPixels(ScreenWidth, ScreenHeight, out ScreenResolutionIndependentWidth, out ScreenResolutionIndependentHeight);
        Columns = 1;
        Rows = 1;
        // Adds a column, then a row, until the grid has enough cells: for 5 windows 1x1, 2x1, 2x2,
        // then 3x2, giving 3 columns and 2 rows.
        while (true)
        {
            if (Columns * Rows >= num_windows) break;
            Columns++;
            if (Columns * Rows >= num_windows) break;
            Rows++;
        }
        // Integer division truncates before the value is stored, for example 1920 pixels over 3
        // columns gives 640.
        NewWindowWidth = ScreenResolutionIndependentWidth / Columns;
        NewWindowHeight = ScreenResolutionIndependentHeight / Rows;

        // Returns false, with the fields already set, when a cell would be smaller than the main
        // window's minimum size, so the caller can skip tiling.
        if (NewWindowWidth < Application.Current.MainWindow.MinWidth || NewWindowHeight < Application.Current.MainWindow.MinHeight)
            return false;

        return true;
    }

    public void TileWindows()
    {
        // Windows are numbered 1, 2, ... in the order GetProcessesByName returns them; a process
        // without a main window still uses up a cell.
        Process[] processes = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
        CurrentWindowNumber = 1;
        foreach (Process process in processes)
        {
            TileWindow(process);
            CurrentWindowNumber++;
        }
    }

    public void StackSetup()
    {
        int num_windows = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length;
        if (num_windows == 0) return;
        ScreenWidth = SystemParameters.WorkArea.Width;
        ScreenHeight = SystemParameters.WorkArea.Height;
        TransformToPixels(ScreenWidth, ScreenHeight, out ScreenResolutionIndependentWidth, out ScreenResolutionIndependentHeight);

        // At most eight windows overlap in one run. For 20 windows: 8 overlap and full_diagonals
        // is 20 / 8 = 2 less 1 = 1, so the width shrinks by (8 - 1 + 1) * 10 = 80 and the height
        // by 7 * 20 = 140; for 3 windows by 20 and 40.
        int windows_to_overlal = (num_windows > kWindowsPerDiagonal) ? kWindowsPerDiagonal : num_windows;
        int full_diagonals = (num_windows / kWindowsPerDiagonal);
        if (full_diagonals > 0)
            full_diagonals--;
        NewWindowWidth = ScreenResolutionIndependentWidth - (windows_to_overlal - 1 + full_diagonals) * kHorizontalStagger;
        NewWindowHeight = ScreenResolutionIndependentHeight - (windows_to_overlal - 1) * kVerticalStagger;
    }

    public void StackWindows()
    {
        Process me = Process.GetCurrentProcess();
        Process[] processes = Process.GetProcessesByName(me.ProcessName);

        // Other instances take numbers 1 to n-1; this process is placed last with number n, at the
        // deepest offset, and switched to last so it ends up in front.
        CurrentWindowNumber = 1;
        // Processes are matched by Id, so `me` is skipped here whatever object
        // GetProcessesByName returned.
        foreach (Process process in processes.Where(p => p.Id != me.Id))
        {
            StackWindow(process);
            CurrentWindowNumber++;
        }
        // and me last
        StackWindow(me);
    }

    private void TileWindow(Process process)
    {
        // Fills rows left to right: with 3 columns, window 5 lands at row 1, column 1.
        int row = (CurrentWindowNumber - 1) / Columns;
        int col = (CurrentWindowNumber - 1) % Columns;

        // Offsets start at the work area's top-left corner; positions and sizes are cast to int
        // for SetWindowPos.
        double leftPosition = SystemParameters.WorkArea.Left + col * NewWindowWidth;
        double topPosition = SystemParameters.WorkArea.Top + row * NewWindowHeight;

        IntPtr hWnd = process.MainWindowHandle;
        if (hWnd != IntPtr.Zero)
        {
            //https://www.microsoft.com/security/blog/2008/11/21/did-you-know-that-window-coordinates-aren-t-actually-in-pixels/
            CMWin32.SetWindowPos(hWnd, IntPtr.Zero, (int)leftPosition, (int)topPosition, (int)NewWindowWidth, (int)NewWindowHeight, CMWin32.SetWindowPosFlags.SWP_NOZORDER);
        }
    }

    private void StackWindow(Process process)
    {
        // Window k goes (k-1)*10 to the right and ((k-1) mod 8)*20 down: window 9 returns to the
        // top row while sitting 80 to the right.
        int column = (CurrentWindowNumber - 1) % kWindowsPerDiagonal;

        double leftPosition = SystemParameters.WorkArea.Left + (CurrentWindowNumber - 1) * kHorizontalStagger;
        double topPosition = SystemParameters.WorkArea.Top + column * kVerticalStagger;

        IntPtr hWnd = process.MainWindowHandle;
        if (hWnd != IntPtr.Zero)
        {
            // The window is placed with a zero insert-after handle and SWP_NOACTIVATE, then
            // switched to explicitly, so each stacked window comes forward in turn.
            IntPtr hWndInsertAfter = new IntPtr(0);
            CMWin32.SetWindowPos(hWnd, hWndInsertAfter, (int)leftPosition, (int)topPosition, (int)NewWindowWidth, (int)NewWindowHeight, CMWin32.SetWindowPosFlags.SWP_NOACTIVATE);
            CMWin32.SwitchToThisWindow(hWnd, true);
        }
    }

    public static Screen GetScreen(Window window)
    {
        IntPtr windowHandle = new WindowInteropHelper(window).Handle;
        return Screen.FromHandle(windowHandle);
    }    

    // I need to take the resolution of the display and use the inverse of the dpi scaling to get the resolution independant
    // position of the window relative to the display

    public static Point WindowPosResolutionIndependent(Size frameSize, Window window)
    {
        // Centres the frame in the working area converted to WPF units, relative to that area's
        // corner: a 1280x720-unit area and an 800x600 frame give (240, 60).
        Screen screen = GetScreen(window);
        Size screenSizeInUnits = ConvertSizeToWPFUnits(new Size(screen.WorkingArea.Size.Width, screen.WorkingArea.Size.Height));
        double rangeWidth = screenSizeInUnits.Width;
        double rangeHeight = screenSizeInUnits.Height;

        double left = rangeWidth * 0.5 - frameSize.Width * 0.5;
        double top = rangeHeight * 0.5 - frameSize.Height * 0.5;

        // in case the size is bigger than the display range
        if (rangeWidth < frameSize.Width)
        {
            // A frame wider or taller than the area is pinned to 0 on that axis instead of getting
            // a negative offset.
            left = 0.0;
        }
        if (rangeHeight < frameSize.Height)
        {
            top = 0.0;
        }

        return new Point(left, top);
    }

    public static string WindowResolutionInfo(Window window)
    {
        string text = string.Empty;
        Screen screen = GetScreen(window);
        // Builds a multi-line report: pixel sizes come from the Screen, DPI from the desktop DC.
        text += $"Screen size in pixels: {screen.Bounds.Size.Width} x {screen.Bounds.Size.Height}";
        text += Environment.NewLine;
        text += $"\tWorking area in pixels: {screen.WorkingArea.Size.Width} x {screen.WorkingArea.Size.Height}";
        text += Environment.NewLine;

        IntPtr hdc = CMWin32.GetDC(IntPtr.Zero);
        if (hdc != IntPtr.Zero)
        {
            int logpixelsx = CMWin32.GetDeviceCaps(hdc, CMWin32.DeviceCap.LOGPIXELSX);
            int logpixelsy = CMWin32.GetDeviceCaps(hdc, CMWin32.DeviceCap.LOGPIXELSY);
            CMWin32.ReleaseDC(IntPtr.Zero, hdc);

            text += $"\tScreen DPI: {logpixelsx}, {logpixelsy}";
            text += Environment.NewLine;
            // Units are pixels * 96 / dpi: a 2880-pixel-wide area at 144 dpi reports 1920.
            text += $"\tScreen size in units: {((screen.WorkingArea.Size.Width * 96) / (double)logpixelsx)} x {((screen.WorkingArea.Size.Height * 96) / (double)logpixelsy)}";

        }
        else
        {
            text += "\tFailed to get DC.";
        }
        text += Environment.NewLine;

        return text;
    }

    public static Size GetMaximumResolutionIndependentSize(Window window)
    {
        Screen screen = GetScreen(window);
        return ConvertSizeToWPFUnits(new Size(screen.WorkingArea.Size.Width, screen.WorkingArea.Size.Height));
    }

    public static IEnumerable<Popup> GetOpenPopups()
    {
        // Keeps presentation sources whose root visual is a FrameworkElement with a Popup as
        // parent, then only the open ones; the query is lazy and reflects the moment it is
        // enumerated.
        return PresentationSource.CurrentSources
        .OfType<HwndSource>()
        .Select(h => h.RootVisual)
        .OfType<FrameworkElement>()
        .Select(f => f.Parent)
        .OfType<Popup>()
        .Where(p => p.IsOpen);
    }

    public static void CloseOpenPopups()
    {
        // ToList materialises the popups before any is closed, so closing cannot change the
        // sequence being walked; All with a lambda that always returns true simply visits each
        // one.
        GetOpenPopups().ToList().All(p =>
        {
            p.IsOpen = false;
            return true;
        });
    }

    public static void CloseLastOpenPopup(bool onlyAttached = false)
    {
        List<Popup> popups = GetOpenPopups().ToList();
        if (popups.Any())
        {
            // Only the last popup in presentation-source order is closed.
            Popup popup = popups.Last();

            if (onlyAttached)
            {
                // DetachablePopup has this IsDetached property to prevent closing
                PropertyInfo isDetached = popup.GetType().GetProperty("IsDetached", BindingFlags.Public | BindingFlags.Instance);
                // With onlyAttached, a popup whose public IsDetached property reads true stays
                // open; a popup without that property, or whose value is not a bool, is closed.
                if (isDetached != null && isDetached.GetValue(popup) as bool? == true) return;
            }

            popup.IsOpen = false;
        }
    }

    // https://www.microsoft.com/security/blog/2008/11/21/did-you-know-that-window-coordinates-aren-t-actually-in-pixels/
    // Wpf uses 96 dpi as the scaling factor and does this scaling automatically
    public static void TransformToPixels(double unitX, double unitY, out int pixelX, out int pixelY)
    {
        // Pixels = dpi / 96 * units, truncated: 1280 units at 120 dpi give 1600 pixels. Throws
        // ArgumentNullException when the screen DC cannot be obtained.
        IntPtr hdc = CMWin32.GetDC(IntPtr.Zero);
        if (hdc != IntPtr.Zero)
        {
            int logpixelsx = CMWin32.GetDeviceCaps(hdc, CMWin32.DeviceCap.LOGPIXELSX);
            int logpixelsy = CMWin32.GetDeviceCaps(hdc, CMWin32.DeviceCap.LOGPIXELSY);
            CMWin32.ReleaseDC(IntPtr.Zero, hdc);

            pixelX = (int)(logpixelsx / 96.0 * unitX);
            pixelY = (int)(logpixelsy / 96.0 * unitY);
        }
        else
            throw new ArgumentNullException("Failed to get DC.");
    }

    public static void TransformFromPixels(out double unitX, out double unitY, int pixelX, int pixelY)
    {
        IntPtr hdc = CMWin32.GetDC(IntPtr.Zero);
        if (hdc != IntPtr.Zero)
        {
            int logpixelsx = CMWin32.GetDeviceCaps(hdc, CMWin32.DeviceCap.LOGPIXELSX);
            int logpixelsy = CMWin32.GetDeviceCaps(hdc, CMWin32.DeviceCap.LOGPIXELSY);
            CMWin32.ReleaseDC(IntPtr.Zero, hdc);

            // The inverse: 1600 pixels at 120 dpi give 1280 units; the product is computed in int
            // before dividing.
            unitX = ((pixelX * 96) / (double)logpixelsx);
            unitY = ((pixelY * 96) / (double)logpixelsy);
        }
        else
            throw new ArgumentNullException("Failed to get DC.");
    }

    public static Size ConvertSizeToWPFUnits(Size size)
    {
        // The size is truncated to whole pixels first, whereas ConvertPointToWPFUnits rounds.
        TransformFromPixels(out double width, out double height, (int)size.Width, (int)size.Height);
        return new Size(width, height);
    }

    public static Point ConvertPointToWPFUnits(Point size)
    {
        TransformFromPixels(out double x, out double y, (int)Math.Round(size.X), (int)Math.Round(size.Y));
        return new Point(x, y);
    }

    public static Size? GetDPI()
    {
        IntPtr hdc = CMWin32.GetDC(IntPtr.Zero);
        if (hdc != IntPtr.Zero)
        {
            int dpix = CMWin32.GetDeviceCaps(hdc, CMWin32.DeviceCap.LOGPIXELSX);
            int dpiy = CMWin32.GetDeviceCaps(hdc, CMWin32.DeviceCap.LOGPIXELSY);
            CMWin32.ReleaseDC(IntPtr.Zero, hdc);
            // The DPI is packed into a Size with Width as x and Height as y; null is returned when
            // no DC is available.
            return new Size(dpix, dpiy);
        }
        return null;
    }

    public static Rect GetWindowRect(IntPtr hWnd)
    {
        CMWin32.RECT rect = new CMWin32.RECT();
        if (!CMWin32.GetWindowRect(hWnd, out rect)) return new Rect();

        // On failure an empty Rect is returned. Width and height add 1 to the edge difference:
        // Left 10 and Right 109 give a width of 100.
        return new Rect(rect.Left, rect.Top, rect.Right - rect.Left + 1, rect.Bottom - rect.Top + 1);
    }

    public static Rect GetClientRect(IntPtr hWnd)
    {
        CMWin32.RECT rect = new CMWin32.RECT();
        if (!CMWin32.GetClientRect(hWnd, out rect)) return new Rect();

        // Same conversion as GetWindowRect, applied to the client area.
        return new Rect(rect.Left, rect.Top, rect.Right - rect.Left + 1, rect.Bottom - rect.Top + 1);
    }

    public static Point ClientToScreen(IntPtr hWnd, Point pt)
    {
        CMWin32.POINT pt2;
        pt2.x = (int)pt.X;
        pt2.y = (int)pt.Y;
        // Coordinates are truncated to int first; (0, 0) is returned when the conversion fails.
        if (!CMWin32.ClientToScreen(hWnd, out pt2)) return new Point();

        return new Point(pt2.x, pt2.y);
    }

    // For handling the case where the parent is active and I want the child to come to the foreground.
    // I'm using it so that I can preview and design the border.
    public static bool FindWindowAndActivate(IntPtr hWndParent, UInt32 processId, string windowName)
    {
        // check if one of my child windows is active
        IntPtr hWndChild = CMWin32.FindWindow(null, windowName);
        // The window is looked up by title alone; it is brought forward and true returned only
        // when its parent is hWndParent, it is hWndParent itself, or it belongs to processId.
        if (hWndChild != IntPtr.Zero)
        {
            UInt32 processIdChild = 0;
            CMWin32.GetWindowThreadProcessId(hWndChild, ref processIdChild);

            if (CMWin32.GetParent(hWndChild) == hWndParent || hWndChild == hWndParent || processIdChild == processId)
            {
                CMWin32.SwitchToThisWindow(hWndChild, false);
                return true;
            }
        }
        return false;
    }

    public static Window GetActiveWindow()
    {
        // Might as well first try if main window is active
        Window mainWindow = Application.Current.MainWindow;
        // Returns null when no window of this application is active.
        if (mainWindow != null && mainWindow.IsActive)
            return mainWindow;

        return Application.Current.Windows.Cast<Window>().FirstOrDefault(w => w.IsActive); 
    }

    public static void ActivateProcess(IntPtr hWnd)
    {
        if (hWnd != IntPtr.Zero)
        {
            // A hidden or minimised window is shown in its normal state; an already visible one is
            // just switched to.
            if (!CMWin32.IsWindowVisible(hWnd) || CMWin32.IsIconic(hWnd))
            {
                CMWin32.ShowWindow(hWnd, CMWin32.ShowWindowCmd.SW_SHOWNORMAL);
            }
            else
            {
                CMWin32.SwitchToThisWindow(hWnd, false);
            }
        }
    }

    public static string GetCommandLine(Process process)
    {
        // The result is the main module path and a space, then each CommandLine value WMI returns
        // for this process id, each followed by a space, so it always ends in a space.
        StringBuilder stringBuilder = new StringBuilder(process.MainModule.FileName);
        stringBuilder.Append(" ");
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + process.Id))
        {
            foreach (ManagementObject @object in searcher.Get())
            {
                stringBuilder.Append(@object["CommandLine"]);
                stringBuilder.Append(" ");
            }
        }
        return stringBuilder.ToString();
    }


    // The WPF selected folder dialog is so crappy
    // Prefer this one to the Microsoft.Win32 OpenFileDialog
    public static string FolderBrowserDialog()
    {
        // Starts in the user's documents folder and returns the chosen path, or null when the
        // dialog is not closed with OK; the dialog is disposed either way.
        using (System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog())
        {
            folderBrowserDialog.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                return folderBrowserDialog.SelectedPath;
            }
        }

        return null;
    }

}    
}
