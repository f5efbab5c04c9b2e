/*
 * Declares a P/Invoke binding to a native Windows App Runtime export that ensures the runtime is
 * loaded.
 */
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using System.Runtime.InteropServices;

    internal static class NativeMethods
    {
        [DllImport("Microsoft.WindowsAppRuntime.dll", EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
