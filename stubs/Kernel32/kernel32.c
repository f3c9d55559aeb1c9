/*
 * Stand-in for the two Kernel32.dll functions that GarmeTor.Performance.Timer calls, which Linux
 * lacks. A dllmap in GarmeTor.dll.config points Mono at this library. The counter is the
 * monotonic clock in nanoseconds, so the frequency is 1,000,000,000 ticks per second.
 */
#include <stdint.h>
#include <time.h>

int QueryPerformanceCounter(int64_t *counter)
{
	struct timespec now;
	if (clock_gettime(CLOCK_MONOTONIC, &now) != 0)
		return 0;
	*counter = (int64_t)now.tv_sec * 1000000000LL + now.tv_nsec;
	return 1;
}

int QueryPerformanceFrequency(int64_t *frequency)
{
	*frequency = 1000000000LL;
	return 1;
}
