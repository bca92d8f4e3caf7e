/* Stand-in for a serial port's modem-control lines (DTR, RTS, ...), preloaded (LD_PRELOAD)
 * into the process that opens a pseudo-terminal as its port: a pseudo-terminal has no such
 * lines, so the real ioctl fails there with ENOTTY. This answers TIOCMGET, TIOCMSET, TIOCMBIS
 * and TIOCMBIC itself in that case, keeping the lines' bits; every other ioctl goes through. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    int *bits = va_arg(args, int *);
    va_end(args);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, bits);
    if (result != -1 || errno != ENOTTY)
        return result;
    switch (request)
    {
    case TIOCMGET: *bits = lines; return 0;
    case TIOCMSET: lines = *bits; return 0;
    case TIOCMBIS: lines |= *bits; return 0;
    case TIOCMBIC: lines &= ~*bits; return 0;
    }
    return result;
}
