/*
 * Wraps native library use: load a module, find its exports, bind them to delegate type T, then
 * free it.
 */
using System;

namespace POSServer.DllLoadUtils
{
    internal interface IDllLoadUtils
    {
        IntPtr LoadLibrary(string fileName);
        void FreeLibrary(IntPtr handle);
        IntPtr GetProcAddress(IntPtr dllHandle, string name);
        T GetDelegate<T>(IntPtr libraryHandle, string functionName) where T : class;
    }
}
