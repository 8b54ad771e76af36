/*
 * Stand-in for the modem lines of a real serial device. A pseudo-terminal has no DTR, RTS or
 * other modem lines and refuses their ioctls with ENOTTY, which makes SerialPort.Open fail when
 * DtrEnable or RtsEnable is set. Loaded with LD_PRELOAD, this answers success for the modem-line
 * requests only (TIOCMGET reports no line set) where the device answers ENOTTY, and passes every
 * other call through unchanged.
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
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET && arg != NULL)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
