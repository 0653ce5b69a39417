/*
 * Stand-in for a serial device's modem lines (not part of the program; see the README).
 *
 * The tests and stubs/systemcore-drive-standin.sh let a shell behind a pseudo-terminal stand for
 * the Systemcore's serial console. A pseudo-terminal has no DTR or RTS line, so the ioctl calls
 * System.IO.Ports makes to raise them fail there with ENOTTY. Preloaded into the test host
 * (LD_PRELOAD, see tests/cydetra.Tests/test.runsettings) and into the program that
 * stubs/systemcore-drive-standin.sh starts, this answers those calls as a serial port with every
 * line up would. Every other call, and every call that works, passes through unchanged.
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
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);

    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int result = real_ioctl(fd, request, arg);
    if (result < 0 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        return 0;
    }
    return result;
}
