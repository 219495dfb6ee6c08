/* Stand-in for the modem-control lines (DTR, RTS) of a serial device. A pseudo-terminal, which
 * stands in for the serial device here, has no such lines and refuses their ioctls with ENOTTY.
 * Loaded with LD_PRELOAD, this makes TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC succeed there,
 * keeping the lines' state in memory, and passes every other ioctl on unchanged.
 * Build: gcc -shared -fPIC -o stubs/ptymodem.so stubs/ptymodem.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result != -1 || errno != ENOTTY)
        return result;
    switch (request)
    {
    case TIOCMGET:
        *(int *)arg = lines;
        return 0;
    case TIOCMSET:
        lines = *(int *)arg;
        return 0;
    case TIOCMBIS:
        lines |= *(int *)arg;
        return 0;
    case TIOCMBIC:
        lines &= ~*(int *)arg;
        return 0;
    }
    return result;
}
