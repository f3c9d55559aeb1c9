/*
 * Measures elapsed time with the Windows high-resolution performance counter. Start and End record
 * counter readings, and Time divides their difference by the counter frequency, which is read once
 * in the constructor.
 */
using System;
using System.Runtime.InteropServices;

namespace GarmeTor.Performance
{
    public class Timer
    {
        private Int64 frequency;
        private Int64 start;
        private Int64 end;

        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceCounter(out Int64 counter);

        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(out Int64 frequency);

        public Timer()
        {
            start = 0;
            end = 0;
            QueryPerformanceFrequency(out frequency);
        }

        public void Start()
        {
            QueryPerformanceCounter(out start);
        }

        public void End()
        {
            QueryPerformanceCounter(out end);
        }

        public double Time
        {
            // Gives seconds: for example, a frequency of 10,000,000 and a difference of 2,500,000
            // gives 0.25. Before both readings are taken, the result is 0.
            get { return (double)(end - start) / (double)frequency; }
        }
    }
}
