/* Stand-in for the modem-control lines (DTR, RTS, CTS, ...) of a real serial port, which the
   feeder's pseudo-terminal lacks. Mono's SerialPort sets DTR and RTS when it opens a port; on a
   pseudo-terminal the kernel refuses that (ENOTTY) and the port does not open. Preloaded
   (LD_PRELOAD), this keeps the lines' state here for such a terminal and passes every other call on. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines;

int ioctl(int fd, unsigned long request, ...)
{
	static int (*next)(int, unsigned long, ...);
	va_list ap;
	va_start(ap, request);
	int *arg = va_arg(ap, int *);
	va_end(ap);
	if (!next)
		next = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	int r = next(fd, request, arg);
	if (r == -1 && errno == ENOTTY) {
		switch (request) {
		case TIOCMGET: *arg = lines; return 0;
		case TIOCMSET: lines = *arg; return 0;
		case TIOCMBIS: lines |= *arg; return 0;
		case TIOCMBIC: lines &= ~*arg; return 0;
		}
	}
	return r;
}
