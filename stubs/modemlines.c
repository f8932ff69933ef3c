/*
 * Stand-in for a USB-UART bridge's modem lines (DTR, RTS), loaded with LD_PRELOAD.
 *
 * Linux pseudo-terminals refuse TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC with ENOTTY, so
 * System.IO.Ports throws as soon as DTR or RTS is set on one. This library lets those four
 * requests succeed on a terminal that refuses them, holding the line state per descriptor, and
 * passes every other call to the C library unchanged.
 *
 * Build: gcc -shared -fPIC -O2 -o modemlines.so modemlines.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define MAX_FD 4096
static int lines[MAX_FD];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int rc = real(fd, request, arg);
    if (rc == 0 || errno != ENOTTY || fd < 0 || fd >= MAX_FD || !arg || !isatty(fd)) return rc;
    int *bits = (int *)arg;
    switch (request)
    {
        case TIOCMGET: *bits = lines[fd]; return 0;
        case TIOCMSET: lines[fd] = *bits; return 0;
        case TIOCMBIS: lines[fd] |= *bits; return 0;
        case TIOCMBIC: lines[fd] &= ~*bits; return 0;
        default: errno = ENOTTY; return rc;
    }
}
