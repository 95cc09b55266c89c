/* Stand-in for the two Kernel32 calls of Measure.cs, which Mono does not have:
   a monotonic counter in nanoseconds and its frequency. */
#include <time.h>

int QueryPerformanceCounter(long long *counter)
{
    struct timespec ts;
    if (clock_gettime(CLOCK_MONOTONIC, &ts) != 0)
        return 0;
    *counter = (long long)ts.tv_sec * 1000000000LL + ts.tv_nsec;
    return 1;
}

int QueryPerformanceFrequency(long long *frequency)
{
    *frequency = 1000000000LL;
    return 1;
}
