/* Replacement for dconio.dll, the serial I/O library, which can't be had here: the Sio* calls
 * the program makes, done with termios on the port's device. Port N is the device that the
 * printf pattern in DCONIO_DEVICE gives for N (default /dev/ttyS%d). A negative result is an
 * error: a port that won't open, or isn't open. */
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <termios.h>
#include <unistd.h>

#define PORTS 256

static int fds[PORTS]; /* descriptor plus one; 0 when the port is closed */

static int port_fd(int port)
{
	return port >= 0 && port < PORTS ? fds[port] - 1 : -1;
}

int SioDone(int port)
{
	int fd = port_fd(port);

	if (fd < 0)
		return -1;
	fds[port] = 0;
	return close(fd);
}

/* Opens the port raw and non-blocking; the buffer sizes are the driver's business here. */
int SioReset(int port, int rx_size, int tx_size)
{
	const char *pattern = getenv("DCONIO_DEVICE");
	char path[4096];
	struct termios tio;
	int fd;

	if (port < 0 || port >= PORTS)
		return -1;
	SioDone(port);
	snprintf(path, sizeof path, pattern ? pattern : "/dev/ttyS%d", port);
	fd = open(path, O_RDWR | O_NOCTTY | O_NONBLOCK | O_CLOEXEC);
	if (fd < 0)
		return -1;
	if (tcgetattr(fd, &tio) < 0 || (cfmakeraw(&tio), tcsetattr(fd, TCSANOW, &tio)) < 0) {
		close(fd);
		return -1;
	}
	fds[port] = fd + 1;
	return 0;
}

int SioBaud(int port, unsigned baud)
{
	static const unsigned rates[] = { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };
	static const speed_t speeds[] = { B1200, B2400, B4800, B9600, B19200, B38400, B57600, B115200 };
	struct termios tio;
	int fd = port_fd(port), i;

	for (i = 0; i < 8 && rates[i] != baud; i++)
		;
	if (fd < 0 || i == 8 || tcgetattr(fd, &tio) < 0)
		return -1;
	cfsetispeed(&tio, speeds[i]);
	cfsetospeed(&tio, speeds[i]);
	return tcsetattr(fd, TCSANOW, &tio);
}

int SioPutc(int port, signed char c)
{
	int fd = port_fd(port);

	return fd < 0 || write(fd, &c, 1) != 1 ? -1 : 0;
}

/* Returns how many bytes were waiting, up to size; 0 when none. */
int SioGets(int port, char *buffer, unsigned size)
{
	int fd = port_fd(port);
	ssize_t n;

	if (fd < 0)
		return -1;
	n = read(fd, buffer, size);
	return n < 0 ? 0 : (int)n;
}

int SioRxClear(int port)
{
	int fd = port_fd(port);

	return fd < 0 ? -1 : tcflush(fd, TCIFLUSH);
}
