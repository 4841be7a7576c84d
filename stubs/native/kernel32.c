/* Stand-in for the kernel32 call the add-in makes (TaskPaneHost), written from its caller: the
   calling thread's id. */
#define _GNU_SOURCE
#include <unistd.h>
#include <sys/syscall.h>

int GetCurrentThreadId(void) { return (int)syscall(SYS_gettid); }
