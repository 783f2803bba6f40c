/* Stand-in for the three kernel32.dll calls the program makes (Windows itself is not on this
 * machine): a named mutex is a lock on /tmp/<name>.lock, shared by all processes of the machine
 * and released when its holder closes it or ends. */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <sys/file.h>
#include <unistd.h>

#define ERROR_ALREADY_EXISTS 183

static unsigned last_error;

unsigned GetLastError(void)
{
	return last_error;
}

/* The handle is the descriptor plus one, so that no handle is zero. */
void *CreateMutexA(void *attributes, int initial_owner, const char *name)
{
	char path[4096];
	int fd;

	snprintf(path, sizeof path, "/tmp/%s.lock", name);
	fd = open(path, O_RDWR | O_CREAT | O_CLOEXEC, 0666);
	if (fd < 0) {
		last_error = errno;
		return NULL;
	}
	last_error = flock(fd, LOCK_EX | LOCK_NB) == 0 ? 0 : errno == EWOULDBLOCK ? ERROR_ALREADY_EXISTS : errno;
	return (void *)(intptr_t)(fd + 1);
}

int CloseHandle(void *handle)
{
	return close((int)(intptr_t)handle - 1) == 0;
}
