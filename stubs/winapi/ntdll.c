/* Stand-in for the Windows API (ntdll.dll), for running on Linux: RtlGetVersion
 * reports the running kernel's release. Built as ntdll.dll.so by winapi.targets. */
#include <stdint.h>
#include <stdio.h>
#include <sys/utsname.h>

/* laid out as OSVERSIONINFOEX in SystemValues.cs */
typedef struct {
    uint32_t dwOSVersionInfoSize;
    uint32_t dwMajorVersion;
    uint32_t dwMinorVersion;
    uint32_t dwBuildNumber;
    uint32_t dwPlatformId;
    uint16_t szCSDVersion[128];
    int16_t wServicePackMajor;
    int16_t wServicePackMinor;
    int16_t wSuiteMask;
    uint8_t wProductType;
    uint8_t wReserved;
} OSVERSIONINFOEX;

int RtlGetVersion(OSVERSIONINFOEX *info)
{
    struct utsname name;
    if (uname(&name) != 0) {
        return -1;
    }
    info->dwMajorVersion = info->dwMinorVersion = info->dwBuildNumber = 0;
    sscanf(name.release, "%u.%u.%u", &info->dwMajorVersion, &info->dwMinorVersion, &info->dwBuildNumber);
    return 0;
}
