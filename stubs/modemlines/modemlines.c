/*
 * Stand-in for a serial device's modem-control lines, loaded with LD_PRELOAD on a machine without
 * serial hardware. A pty has no such lines, so ioctl TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC fail
 * there with ENOTTY; where they do, this keeps the line bits for that descriptor and succeeds.
 * Every other call goes to the real ioctl unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

#define MAX_DESCRIPTORS 65536

static int lines[MAX_DESCRIPTORS];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list arguments;
    va_start(arguments, request);
    void *argument = va_arg(arguments, void *);
    va_end(arguments);

    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, argument);
    if (result != -1 || errno != ENOTTY || fd < 0 || fd >= MAX_DESCRIPTORS)
        return result;

    int *bits = argument;
    switch (request)
    {
    case TIOCMGET:
        *bits = __atomic_load_n(&lines[fd], __ATOMIC_SEQ_CST);
        break;
    case TIOCMSET:
        __atomic_store_n(&lines[fd], *bits, __ATOMIC_SEQ_CST);
        break;
    case TIOCMBIS:
        __atomic_fetch_or(&lines[fd], *bits, __ATOMIC_SEQ_CST);
        break;
    case TIOCMBIC:
        __atomic_fetch_and(&lines[fd], ~*bits, __ATOMIC_SEQ_CST);
        break;
    default:
        return result;
    }
    return 0;
}
