/*
 * Stand-in for the four kernel32.dll functions that Program and Installer import, for running
 * the program under Mono on Linux. Built as libkernel32.so and loaded with LD_PRELOAD, so Mono
 * finds these symbols in its own process. Not part of the Windows program.
 */
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

/* A Linux process already has the terminal it was started from. */
int AttachConsole(int pid)
{
	(void)pid;
	return 1;
}

/* The handle is the process id itself; a process that is gone gives no handle (0). */
intptr_t OpenProcess(unsigned int rights, int inherit, int pid)
{
	char path[64];
	(void)rights; (void)inherit;
	snprintf(path, sizeof path, "/proc/%d", pid);
	return pid > 0 && access(path, F_OK) == 0 ? pid : 0;
}

int CloseHandle(intptr_t handle)
{
	return handle != 0;
}

/* The executable's full path from /proc/<pid>/exe, written as UTF-16 as the Unicode import expects. */
int QueryFullProcessImageName(intptr_t handle, int flags, uint16_t *name, int *size)
{
	char link[64], target[PATH_MAX];
	ssize_t n;
	(void)flags;
	snprintf(link, sizeof link, "/proc/%d/exe", (int)handle);
	int len = 0;
	n = readlink(link, target, sizeof target - 1);
	if (n <= 0) return 0;
	/* UTF-8 to UTF-16, for the characters of the Basic Multilingual Plane a path holds. */
	for (ssize_t i = 0; i < n; len++) {
		unsigned char c = (unsigned char)target[i];
		int more = c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		unsigned int u = more == 2 ? c & 0x0F : more == 1 ? c & 0x1F : c;
		if (len + 1 >= *size || i + more >= n) return 0;
		for (i++; more > 0; more--, i++) u = (u << 6) | ((unsigned char)target[i] & 0x3F);
		name[len] = (uint16_t)u;
	}
	name[len] = 0;
	*size = len;
	return 1;
}
