/* Stand-in for a serial line's modem signals on a pseudo-terminal, loaded with LD_PRELOAD.
 * Mono's SerialPort.Open sets DTR and RTS through TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC, which a
 * pseudo-terminal refuses; here those succeed on a pseudo-terminal (reading back no signals).
 * Every other call goes to the C library's ioctl untouched. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
  static int (*real_ioctl)(int, unsigned long, void *);
  char name[64];
  va_list ap;
  void *arg;
  va_start(ap, request);
  arg = va_arg(ap, void *);
  va_end(ap);
  if (!real_ioctl) real_ioctl = (int (*)(int, unsigned long, void *)) dlsym(RTLD_NEXT, "ioctl");
  if ((request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)
      && ttyname_r(fd, name, sizeof name) == 0
      && strncmp(name, "/dev/pts/", 9) == 0)
  {
    if (request == TIOCMGET) *(int *) arg = 0;
    return 0;
  }
  return real_ioctl(fd, request, arg);
}
