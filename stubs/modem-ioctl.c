/* LD_PRELOAD shim, for tests and tries on Linux only: Mono's SerialPort.Open sets DTR and RTS
   through the modem-control ioctls, which a pseudo-terminal refuses ("Inappropriate ioctl for
   device") where a real serial port accepts them. This lets TIOCMGET, TIOCMSET, TIOCMBIS and
   TIOCMBIC succeed (with no modem lines set) where the device refuses them; every other ioctl,
   and every device that accepts them, is left as it is. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *argument = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int result = real_ioctl(fd, request, argument);
    if (result == -1 && (errno == ENOTTY || errno == EINVAL) &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET && argument)
            *(int *)argument = 0;
        return 0;
    }
    return result;
}
