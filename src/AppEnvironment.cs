using System.Runtime.InteropServices;

namespace RigCheck;

internal static class AppEnvironment
{
    private const int ErrorInsufficientBuffer = 122;

    // A packaged (MSIX) app has a package full name; asking for its length with an empty buffer
    // reports ERROR_INSUFFICIENT_BUFFER, and APPMODEL_ERROR_NO_PACKAGE when the app is not packaged.
    public static bool IsPackaged { get; } = ReadIsPackaged();

    private static bool ReadIsPackaged()
    {
        try
        {
            var length = 0;
            return GetCurrentPackageFullName(ref length, IntPtr.Zero) == ErrorInsufficientBuffer;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, IntPtr packageFullName);
}
