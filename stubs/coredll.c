/* Stand-in for Windows CE's CeRunAppAtTime from coredll.dll, which has the system start the
   program at a time with the argument "AppRunAtTime". It only prints the request to stderr. */
#include <stdio.h>

typedef struct {
   unsigned short wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

int CeRunAppAtTime(const char *appName, const SYSTEMTIME *t) {
   if (t == NULL)
      fprintf(stderr, "CeRunAppAtTime %s cancel\n", appName);
   else
      fprintf(stderr, "CeRunAppAtTime %s %04u-%02u-%02u %02u:%02u:%02u\n", appName,
              t->wYear, t->wMonth, t->wDay, t->wHour, t->wMinute, t->wSecond);
   return 1;
}
