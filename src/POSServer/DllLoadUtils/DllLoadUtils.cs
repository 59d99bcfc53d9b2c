/*
 * Provides two IDllLoadUtils implementations that load a native library, look up exported symbols
 * and turn them into managed delegates. The Linux one calls dlopen, dlsym and dlclose from
 * libdl.so.2 and reads dlerror to detect failures, throwing exceptions that carry the loader's
 * message. The Windows one forwards to the kernel32 functions of the same names and passes their
 * return values through unchecked.
 */
using Serilog;
using System;
using System.Runtime.InteropServices;

namespace POSServer.DllLoadUtils
{
    public class DllLoadUtilsLinux : IDllLoadUtils
    {
        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string fileName, int flags);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlsym(IntPtr handle, string symbol);

        [DllImport("libdl.so.2")]
        private static extern int dlclose(IntPtr handle);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlerror();

        private int RTLD_LOCAL = 0x00000;
        private int RTLD_LAZY = 0x00001;
        private int RTLD_NOW = 0x00002;
        private int RTLD_BINDING_MASK = 0x3;
        private int RTLD_NOLOAD = 0x00004;
        private int RTLD_DEEPBIND = 0x00008;
        private int RTLD_GLOBAL = 0x00100;
        private int RTLD_NODELETE = 0x01000;

        /// <summary>
        /// dlerror is called once before dlopen so that a stale message from an earlier call is not
        /// mistaken for this one. RTLD_NOW resolves all symbols at load time, so an unresolved
        /// dependency fails here rather than at the first call.
        /// </summary>
        public IntPtr LoadLibrary(string fileName)
        {
            Log.Information($"Load library '{fileName}' ...");
            dlerror(); // Очистка предыдущей ошибки

            IntPtr handle = dlopen(fileName, RTLD_NOW);
            IntPtr errPtr = dlerror();

            if (handle == IntPtr.Zero)
            {
                string error = errPtr == IntPtr.Zero ? "dlopen returned NULL but no error message" : Marshal.PtrToStringAnsi(errPtr);
                throw new Exception($"Failed to load library '{fileName}': {error}");
            }

            return handle; // Успешная загрузка
        }

        public void FreeLibrary(IntPtr handle)
        {
            dlclose(handle);
        }


        /// <summary>
        /// Failure is judged by dlerror, not by the address, because dlsym can legitimately return
        /// a null address for a symbol. A missing symbol therefore throws, while a symbol that is
        /// found with a null value is returned as zero.
        /// </summary>
        public IntPtr GetProcAddress(IntPtr dllHandle, String name)
        {
            // Очистить ошибки
            dlerror();

            IntPtr address = dlsym(dllHandle, name);
            IntPtr errPtr = dlerror();

            if (errPtr != IntPtr.Zero)
            {
                throw new Exception("Error load " + name + " => dlsym: " + Marshal.PtrToStringAnsi(errPtr));
            }

            return address;
        }

        /// <summary>
        /// Unlike GetProcAddress, this checks only for a zero pointer and does not consult dlerror.
        /// </summary>
        T IDllLoadUtils.GetDelegate<T>(IntPtr libraryHandle, string functionName)
        {            
            IntPtr functionPtr = dlsym(libraryHandle, functionName);
            if (functionPtr == IntPtr.Zero)
            {
                throw new Exception("Couldn't get function: " + functionName);
            }

            return Marshal.GetDelegateForFunctionPointer(functionPtr, typeof(T)) as T;
        }
    }


    /// <summary>
    /// The interface members are implemented explicitly so they can share names with the private
    /// kernel32 imports. Inside them, the simple names bind to the imports, not back to the
    /// interface methods.
    /// </summary>
    class DllLoadUtilsWindows : IDllLoadUtils
    {
        [DllImport("kernel32")]
        private static extern IntPtr LoadLibrary(string fileName);

        [DllImport("kernel32.dll")]
        private static extern int FreeLibrary(IntPtr handle);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetProcAddress(IntPtr handle, string procedureName);

        

        void IDllLoadUtils.FreeLibrary(IntPtr handle)
        {
             FreeLibrary(handle);
        }

        IntPtr IDllLoadUtils.GetProcAddress(IntPtr dllHandle, String name)
        {
            return GetProcAddress(dllHandle, name);
        }

        IntPtr IDllLoadUtils.LoadLibrary(string fileName)
        {
            return LoadLibrary(fileName);
        }

        T IDllLoadUtils.GetDelegate<T>(IntPtr libraryHandle, string functionName)
        {
            IntPtr functionPtr = GetProcAddress(libraryHandle, functionName);

            return Marshal.GetDelegateForFunctionPointer(functionPtr, typeof(T)) as T;
        }
    }
}
