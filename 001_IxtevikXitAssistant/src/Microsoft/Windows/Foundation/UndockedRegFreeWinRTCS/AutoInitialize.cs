/*
 * At module load, this sets the Windows App runtime base-directory variable to the app folder and
 * then ensures that runtime is loaded.
 */
using System;
using System.Runtime.CompilerServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

internal class AutoInitialize
{
    [ModuleInitializer]
    internal static void AccessWindowsAppSDK()
    {
        Environment.SetEnvironmentVariable(
            "MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY",
            AppContext.BaseDirectory);
        NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
    }
}
