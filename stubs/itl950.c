/* Stand-in for the ITL 950 key machine (a device, not rebuilt here): it opens a pseudo-terminal,
 * links it where DCONIO_DEVICE (default /dev/ttyS%d) puts the COM port it is given, answers the
 * ID command 'L' with a line holding "ITL950", and sends the text of the report file each time a
 * line is read on its standard input. It ends, removing the link, at the end of its input.
 * Usage: itl950 COMn REPORT-FILE */
#define _GNU_SOURCE
#include <fcntl.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>
#include <termios.h>
#include <unistd.h>

int main(int argc, char **argv)
{
	const char *pattern = getenv("DCONIO_DEVICE");
	char path[4096], line[4096], buffer[4096];
	struct pollfd fds[2];
	struct termios tio;
	struct stat st;
	int com, master, slave;
	ssize_t n, i, lines;
	FILE *report;

	if (argc != 3 || sscanf(argv[1], "COM%d", &com) != 1 || com < 1) {
		fprintf(stderr, "usage: itl950 COMn REPORT-FILE\n");
		return 2;
	}
	snprintf(path, sizeof path, pattern ? pattern : "/dev/ttyS%d", com - 1);
	master = posix_openpt(O_RDWR | O_NOCTTY);
	if (master < 0 || grantpt(master) < 0 || unlockpt(master) < 0) {
		perror("itl950: pseudo-terminal");
		return 1;
	}
	/* The slave end stays open here too, so the master never hangs up between the
	 * program's opens of the port; it is raw, so nothing is echoed or held back. */
	slave = open(ptsname(master), O_RDWR | O_NOCTTY);
	tcgetattr(slave, &tio);
	cfmakeraw(&tio);
	tcsetattr(slave, TCSANOW, &tio);
	if (lstat(path, &st) == 0 && S_ISLNK(st.st_mode))
		unlink(path);
	if (symlink(ptsname(master), path) < 0) {
		perror(path);
		return 1;
	}
	printf("ITL950 stand-in on COM%d: %s -> %s\n", com, path, ptsname(master));
	fflush(stdout);
	fds[0].fd = master;
	fds[1].fd = STDIN_FILENO;
	fds[0].events = fds[1].events = POLLIN;
	while (poll(fds, 2, -1) > 0) {
		if (fds[0].revents & POLLIN) {
			n = read(master, buffer, sizeof buffer);
			for (i = 0; i < n; i++)
				if (buffer[i] == 'L' && write(master, "ITL950\r\n", 8) != 8)
					perror("itl950: reply");
		}
		if (fds[1].revents & (POLLIN | POLLHUP)) {
			if ((lines = read(STDIN_FILENO, line, sizeof line)) <= 0)
				break;
			for (i = 0; i < lines; i++) {
				if (line[i] != '\n')
					continue;
				if (!(report = fopen(argv[2], "rb"))) {
					perror(argv[2]);
					continue;
				}
				while ((n = fread(buffer, 1, sizeof buffer, report)) > 0)
					if (write(master, buffer, n) != n)
						perror("itl950: report");
				fclose(report);
			}
		}
	}
	unlink(path);
	close(slave);
	return 0;
}
