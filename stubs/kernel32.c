/* Stand-in for Windows' Kernel32, which Mono on Linux lacks: exports CloseHandle alone.
   Built into libKernel32.so beside each assembly by Directory.Build.targets. */
#include <stdint.h>
#include <unistd.h>

/* A handle here is a file descriptor; the null handle is invalid and gives FALSE, as on Windows. */
int CloseHandle(intptr_t handle)
{
	if (handle == 0)
		return 0;
	return close((int)handle) == 0;
}
