/* Stand-in for kernel32.dll on Linux: the two Windows calls of src/WindowsFunctions.cs.
   Both fill SYSTEM_INFO.wProcessorArchitecture, the first field and the only one read,
   with this machine's architecture as Windows would give it. */

typedef struct
{
	unsigned short wProcessorArchitecture;
} SYSTEM_INFO;

void GetNativeSystemInfo(SYSTEM_INFO *lpSystemInfo)
{
#if defined(__x86_64__)
	lpSystemInfo->wProcessorArchitecture = 9;
#elif defined(__i386__)
	lpSystemInfo->wProcessorArchitecture = 0;
#elif defined(__aarch64__)
	lpSystemInfo->wProcessorArchitecture = 12;
#else
	lpSystemInfo->wProcessorArchitecture = 0xffff;
#endif
}

void GetSystemInfo(SYSTEM_INFO *lpSystemInfo)
{
	GetNativeSystemInfo(lpSystemInfo);
}
