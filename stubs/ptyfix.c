/* Stand-in for the pinpad's serial line: a preload library for the mono process that opens
   the driver's end of the socat pseudo-terminal. Mono's SerialPort.Open sets DTR and RTS, which
   a pseudo-terminal refuses; this answers TIOCMGET/TIOCMSET from a kept copy of the lines instead. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int modem_lines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int rc = real_ioctl(fd, request, arg);
    if (rc == -1 && errno == ENOTTY && request == TIOCMGET)
    {
        *(int *)arg = modem_lines;
        return 0;
    }
    if (rc == -1 && errno == ENOTTY && request == TIOCMSET)
    {
        modem_lines = *(int *)arg;
        return 0;
    }
    return rc;
}
