/*
 * Stand-in for the two Windows calls the engine (003_BelroMex, CalteRo.Program) makes at start:
 * kernel32's GetStdHandle and ntdll's NtQueryInformationFile, which Linux lacks. The engine's
 * build compiles this into libwinstd.so next to CalteRo.exe, and the dllmap in
 * 003_BelroMex/App.config sends both DLLs here under Mono. The query always reports failure,
 * which the engine takes as "not overlapped", so it reads and writes the console streams.
 */
#include <stdint.h>

intptr_t GetStdHandle(int32_t n)
{
    /* STD_INPUT_HANDLE -10, STD_OUTPUT_HANDLE -11, STD_ERROR_HANDLE -12: the file descriptors. */
    return n == -10 ? 0 : n == -11 ? 1 : n == -12 ? 2 : -1;
}

int32_t NtQueryInformationFile(intptr_t handle, int64_t *iosb, int32_t *info, int32_t length, int32_t infoClass)
{
    (void)handle; (void)iosb; (void)length; (void)infoClass;
    if (info) *info = 0;
    return (int32_t)0xC0000002; /* STATUS_NOT_IMPLEMENTED */
}
