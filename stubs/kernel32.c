/* A stand-in for the Windows kernel32 library, for running MixSwitch on Linux: thread ids and
   process handles. */
#define _GNU_SOURCE
#include <errno.h>
#include <signal.h>
#include <stdint.h>
#include <unistd.h>
#include <sys/syscall.h>

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
void *OpenProcess(uint32_t access, int32_t inherit, uint32_t process) {
    if (process == 0 || (kill((pid_t)process, 0) != 0 && errno != EPERM)) return NULL;
    return (void *)(uintptr_t)process;
}
int32_t CloseHandle(void *handle) { return handle != NULL; }
