/*
 * Binds four cdecl functions exported by asapecr.dll, marshalling strings as ANSI; each returns an
 * int.
 */
using System;
using System.Runtime.InteropServices;

namespace POSServer.POSTerminals.AsaPECr
{
    public static class Asapecr
    {
		/// <summary>
		/// ScreenShow and ScreenClose go to the native side as raw function pointers.
		/// </summary>
		[DllImport("asapecr.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern int TRPOSX_Init(string path_to_cfg, IntPtr ScreenShow, IntPtr ScreenClose);

		/// <summary>
		/// The caller passes raw pointers, named for the output and receipt lengths, which the
		/// native code can write through.
		/// </summary>
		[DllImport("asapecr.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern int TRPOSX_Proc(string in_params, IntPtr len_out_params, IntPtr len_receipt);

		[DllImport("asapecr.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern int TRPOSX_GetRsp(IntPtr out_params, IntPtr pReceipt);

		[DllImport("asapecr.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern int TRPOSX_Close();
	}
}
