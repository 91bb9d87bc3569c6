/*
 * Stand-in for the modem-control lines of a real serial port (DTR, RTS, DSR, CTS, CD).
 * A pseudo-terminal has none, so SerialPort.Open fails there with "Inappropriate ioctl for device".
 * Preloaded (LD_PRELOAD, see with-serial-lines), this wraps ioctl: where the real call fails with
 * ENOTTY for TIOCMBIS, TIOCMBIC, TIOCMSET or TIOCMGET, it succeeds instead, TIOCMGET reporting
 * DSR, CTS and CD as on.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int result;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);

    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY) {
        switch (request) {
        case TIOCMBIS:
        case TIOCMBIC:
        case TIOCMSET:
            return 0;
        case TIOCMGET:
            *(int *)arg = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;
            return 0;
        }
    }
    return result;
}
