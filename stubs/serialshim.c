/* Part of the controller stand-in (see controller.sh), loaded with LD_PRELOAD: Mono's SerialPort
 * cannot open a pseudo-terminal, because the modem-line ioctls answer ENOTTY there. On a terminal
 * that answers so, TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC succeed (no lines set); every other
 * call goes through unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int result = real_ioctl(fd, request, arg);
    int modem = request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC;
    if (result == -1 && errno == ENOTTY && modem && isatty(fd))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
