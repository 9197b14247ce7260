/*
 * Part of the stand-in for a serial (COM port) receipt printer: the modem-control lines a real
 * UART has and a pseudo-terminal lacks.
 *
 * The printer stand-in (serial_receipt_printer.py) sits on the master side of a pseudo-terminal and
 * the till opens the slave side as its COM port. Mono's SerialPort sets DTR and RTS when it opens
 * a port (TIOCMGET/TIOCMSET); a real UART accepts that, but Linux answers "Inappropriate ioctl for
 * device" (ENOTTY) on a pseudo-terminal, so the port would never open. Loaded with LD_PRELOAD into
 * the till's process, this library lets only those modem-control requests on pseudo-terminals
 * succeed, keeping the line state per descriptor as a UART would (DSR, CTS and CD read as raised:
 * the printer is online). Every other ioctl, and every one on a real device, goes to the C library
 * unchanged.
 *
 * Build: gcc -shared -fPIC -O2 -o ptyserial.so ptyserial.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <termios.h>

#define MAX_FDS 1024

static int line_state[MAX_FDS];

typedef int (*ioctl_fn)(int, unsigned long, ...);

/* Unix98 pseudo-terminal slaves have majors 136 to 143. */
static int is_pty_slave(int fd)
{
    struct stat st;
    if (fstat(fd, &st) != 0 || !S_ISCHR(st.st_mode))
        return 0;
    return major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
    static ioctl_fn real_ioctl;
    va_list args;
    void *argp;
    int result;

    va_start(args, request);
    argp = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (ioctl_fn)dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, argp);
    if (result != -1 || errno != ENOTTY || fd < 0 || fd >= MAX_FDS || argp == 0)
        return result;
    if (request != TIOCMGET && request != TIOCMSET && request != TIOCMBIS && request != TIOCMBIC)
        return result;
    if (!is_pty_slave(fd))
        return result;

    switch (request)
    {
    case TIOCMGET:
        *(int *)argp = line_state[fd] | TIOCM_DSR | TIOCM_CTS | TIOCM_CD;
        break;
    case TIOCMSET:
        line_state[fd] = *(int *)argp & (TIOCM_DTR | TIOCM_RTS);
        break;
    case TIOCMBIS:
        line_state[fd] |= *(int *)argp & (TIOCM_DTR | TIOCM_RTS);
        break;
    case TIOCMBIC:
        line_state[fd] &= ~(*(int *)argp);
        break;
    }
    errno = 0;
    return 0;
}
