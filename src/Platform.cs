/*
 * Finds the operating system's processor architecture through native Windows calls and caches it.
 * IsWow64 combines it with the current process's pointer size to tell whether a 32-bit process is
 * running on a 64-bit system.
 */
using System;

namespace ConsoleShell
{
	public enum Platform
	{
		X86,
		X64,
		Unknown
	}

	public static class SystemInfo
	{
		private static Platform? _platform;

		public static Platform Platform
		{
			get
			{
				if (!_platform.HasValue)
					_platform = GetPlatform();

				return _platform.Value;
			}
		}

		public static bool IsWow64
		{
			get { return (Platform == Platform.X64 && IntPtr.Size == 4); }
		}

		private static Platform GetPlatform()
		{
			var sysInfo = new WindowsFunctions.SYSTEM_INFO();
			// GetNativeSystemInfo is used from Windows version 5.1 on, and older versions fall
			// back to GetSystemInfo.
			if (Environment.OSVersion.Version.Major > 5 ||
			    (Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor >= 1))
			{
				WindowsFunctions.GetNativeSystemInfo(ref sysInfo);
			}
			else
			{
				WindowsFunctions.GetSystemInfo(ref sysInfo);
			}

			switch (sysInfo.wProcessorArchitecture)
			{
				// IA64 also maps to X64, so IsWow64 is true there for 32-bit processes too.
				case WindowsFunctions.PROCESSOR_ARCHITECTURE_IA64:
				case WindowsFunctions.PROCESSOR_ARCHITECTURE_AMD64:
					return Platform.X64;

				case WindowsFunctions.PROCESSOR_ARCHITECTURE_INTEL:
					return Platform.X86;

				default:
					return Platform.Unknown;
			}
		}
	}
}
