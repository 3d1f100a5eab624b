/* Stand-in for the program's native maths library CMMath.dll, which is not in the repository:
   the two cdecl entry points the program imports (AppData.load, VMDistanceExplorer.calculatePoint).
   Built as a Windows x64 DLL by NativeStandIns.targets. */

#define CM_EXPORT __declspec(dllexport)

/* Called once at start with the per-user data folder (an ANSI string: the DllImport sets no
   CharSet). The stand-in keeps no data, so it does nothing with the path. */
CM_EXPORT void __cdecl load(const char *path)
{
    (void)path;
}

/* Every plotted y value of the distance explorer passes through here with its x. The plainest
   working form: y is returned unchanged. */
CM_EXPORT double __cdecl calculatePoint(double x, double y)
{
    (void)x;
    return y;
}
