// Stand-in for the Windows App SDK runtime loader that AutoInitialize.cs calls. The runtime is not
// served by any package registry, so this is compiled into the app and reports success (S_OK),
// which lets the app's assembly load on Windows and on Linux.
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

internal static class NativeMethods
{
    internal static int WindowsAppRuntime_EnsureIsLoaded() => 0;
}
