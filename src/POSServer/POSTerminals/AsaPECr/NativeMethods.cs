/*
 * Direct kernel32 imports to load a DLL, look up an export and free it; SetLastError lets callers
 * read Marshal.GetLastWin32Error after a failed call.
 */
using System;
using System.Runtime.InteropServices;

namespace POSServer.POSTerminals.AsaPECr
{
    public static class NativeMethods
    {
		[DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto, ExactSpelling = false)]
		public static extern IntPtr LoadLibrary(string libname);

		[DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto, ExactSpelling = false)]
		public static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

		[DllImport("kernel32", SetLastError = true, ExactSpelling = false)]
		public static extern bool FreeLibrary(IntPtr hModule);
	}
}
