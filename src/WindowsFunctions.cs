/*
 * Declares the kernel32 system-information calls and the architecture codes that SystemInfo
 * compares against.
 */
using System;
using System.Runtime.InteropServices;

namespace ConsoleShell
{
	public class WindowsFunctions
	{
		internal const ushort PROCESSOR_ARCHITECTURE_INTEL = 0;
		internal const ushort PROCESSOR_ARCHITECTURE_IA64 = 6;
		internal const ushort PROCESSOR_ARCHITECTURE_AMD64 = 9;
		internal const ushort PROCESSOR_ARCHITECTURE_UNKNOWN = 0xffff;

		/// <summary>
		/// Field order and types follow the native SYSTEM_INFO layout, which the calls fill by
		/// reference. The pointer-sized fields make the struct's size match the calling process's
		/// bitness.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct SYSTEM_INFO
		{
			public ushort wProcessorArchitecture;
			public ushort wReserved;
			public uint dwPageSize;
			public IntPtr lpMinimumApplicationAddress;
			public IntPtr lpMaximumApplicationAddress;
			public UIntPtr dwActiveProcessorMask;
			public uint dwNumberOfProcessors;
			public uint dwProcessorType;
			public uint dwAllocationGranularity;
			public ushort wProcessorLevel;
			public ushort wProcessorRevision;
		}

		[DllImport("kernel32.dll")]
		internal static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);

		[DllImport("kernel32.dll")]
		public static extern void GetSystemInfo(ref SYSTEM_INFO lpSystemInfo);
	}
}
