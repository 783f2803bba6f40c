/* Stand-in for the user32.dll calls the program makes (Windows itself is not on this machine):
 * a message box is shown by xmessage, from Debian's x11-utils, with the buttons its type asks
 * for, and the button pressed is returned as Windows numbers it. keybd_event stands in for the
 * keyboard device and synthesises nothing. */
#include <sys/wait.h>
#include <unistd.h>

static const char *buttons[] = {
	"OK:1", "OK:1,Cancel:2", "Abort:3,Retry:4,Ignore:5",
	"Yes:6,No:7,Cancel:2", "Yes:6,No:7", "Retry:4,Cancel:2"
};

int MessageBoxA(void *owner, const char *text, const char *caption, unsigned type)
{
	int status;
	pid_t pid = fork();

	if (pid == 0) {
		execlp("xmessage", "xmessage", "-center", "-title", caption ? caption : "Error",
		       "-buttons", buttons[(type & 0xF) < 6 ? type & 0xF : 0], text, (char *)NULL);
		_exit(0);
	}
	if (pid < 0 || waitpid(pid, &status, 0) < 0 || !WIFEXITED(status))
		return 0;
	return WEXITSTATUS(status);
}

void keybd_event(unsigned char key, unsigned char scan, unsigned flags, unsigned extra)
{
}
