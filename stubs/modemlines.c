/* Stand-in for the modem lines of a serial cable, not part of the product. A pseudo-terminal has no
   modem lines, and Mono's SerialPort fails to open one when it sets DTR and RTS. Loaded with
   LD_PRELOAD into the Mono process, this library answers TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC
   from a record per descriptor where the real ioctl fails with ENOTTY or EINVAL, and leaves every
   other call alone. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

#define MAX_DESCRIPTORS 65536
static int lines[MAX_DESCRIPTORS];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    int *bits = va_arg(args, int *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, bits);
    if (result == 0 || (errno != ENOTTY && errno != EINVAL) || fd < 0 || fd >= MAX_DESCRIPTORS)
        return result;
    switch (request) {
    case TIOCMGET: *bits = lines[fd]; return 0;
    case TIOCMSET: lines[fd] = *bits; return 0;
    case TIOCMBIS: lines[fd] |= *bits; return 0;
    case TIOCMBIC: lines[fd] &= ~*bits; return 0;
    default: return result;
    }
}
