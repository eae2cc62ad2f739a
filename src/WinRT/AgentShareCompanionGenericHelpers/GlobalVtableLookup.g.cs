using global::System;

namespace WinRT.AgentShareCompanionGenericHelpers
{
    internal static class GlobalVtableLookup
    {
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InitializeGlobalVtableLookup()
        {
            global::WinRT.ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup(LookupVtableEntries);
            global::WinRT.ComWrappersSupport.RegisterTypeRuntimeClassNameLookup(LookupRuntimeClassName);
        }

        private static global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] LookupVtableEntries(global::System.Type type)
        {
            switch (type.ToString())
            {
                case "System.IO.MemoryStream":
                case "System.Net.Http.HttpResponseMessage":
                    return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
                    {
                        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                        {
                            IID = global::ABI.System.IDisposableMethods.IID,
                            Vtable = global::ABI.System.IDisposableMethods.AbiToProjectionVftablePtr
                        }
                    };
            }

            return null;
        }

        private static string LookupRuntimeClassName(global::System.Type type)
        {
            switch (type.ToString())
            {
                case "System.IO.MemoryStream":
                case "System.Net.Http.HttpResponseMessage":
                    return "Windows.Foundation.IClosable";
            }

            return null;
        }
    }
}
