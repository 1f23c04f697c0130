/*
 * Runs when the assembly loads, before App starts, to point the native Windows App SDK runtime at
 * the app's base directory and make sure that runtime is loaded.
 */
using System;
using Microsoft.Win32;
namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    internal class AutoInitialize
    {
        /// <summary>
        /// The runtime calls this module initializer once, before any other code in the assembly
        /// runs.
        /// </summary>
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InitializeWindowsAppSDK()
        {
            Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
        }
    }
}
#pragma warning disable
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            // Set before the load call so the variable already holds the directory when the
            // runtime loads.
            global::System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
#pragma warning restore
