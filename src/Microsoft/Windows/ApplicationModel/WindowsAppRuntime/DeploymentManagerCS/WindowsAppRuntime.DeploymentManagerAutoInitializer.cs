/*
 * Runs when the module loads, before any other code in it, and asks the Windows App Runtime
 * deployment manager to initialize with its own error UI enabled. If the returned status is
 * anything other than Ok, the process ends with the HRESULT of the extended error as its exit
 * code.
 */
using global::System;

namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.DeploymentManagerCS
{
    internal class AutoInitialize
    {
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void AccessWindowsAppSDK()
        {
            var result = global::Microsoft.Windows.ApplicationModel.WindowsAppRuntime.DeploymentManager.Initialize(Options);
            if (result.Status != global::Microsoft.Windows.ApplicationModel.WindowsAppRuntime.DeploymentStatus.Ok)
            {
                global::System.Environment.Exit(result.ExtendedError.HResult);
                global::System.Environment.FailFast("WindowsAppRuntime.DeploymentManager.Initialize error 0x{hr:X}");
            }
        }

        /// <summary>
        /// Each read builds a new options object, so callers never share or change one instance.
        /// </summary>
        internal static global::Microsoft.Windows.ApplicationModel.WindowsAppRuntime.DeploymentInitializeOptions Options
        {
            get
            {
                return new global::Microsoft.Windows.ApplicationModel.WindowsAppRuntime.DeploymentInitializeOptions()
                {
                    // Lets the deployment manager show its own UI when initialization fails.
                    OnErrorShowUI = true,
                };
            }
        }
    }
}
