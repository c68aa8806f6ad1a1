/*
 * Stand-in for the modem-control lines that a pseudo-terminal lacks, loaded with LD_PRELOAD so
 * that Mono's SerialPort.Open (DtrEnable, RtsEnable) works on the board stand-in's pty.
 * TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC on a terminal that has no such lines answer as a port
 * whose lines take any setting (TIOCMGET gives 0); every other call passes through.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, request, arg);
    if (r < 0 && errno == ENOTTY && isatty(fd) &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return r;
}
