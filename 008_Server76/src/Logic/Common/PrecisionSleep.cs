using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Server76.Logic.Common;

/// <summary>
/// Sleeps on a high-resolution Windows waitable timer and falls back to Thread.Sleep on other
/// systems or when that timer is unavailable.
/// </summary>
public static class PrecisionSleep
{
    private const uint CREATE_WAITABLE_TIMER_HIGH_RESOLUTION = 0x00000002;
    private const uint TIMER_ALL_ACCESS = 0x1F0003;

    /// <summary>
    /// One timer per thread, so concurrent sleepers never re-arm each other's timer. The handle is
    /// kept for the thread's lifetime.
    /// </summary>
    [ThreadStatic]
    private static TimerHandle threadTimer;

    // Set to false after the first high-resolution path fails; avoids retrying the
    // P/Invoke (and its failure) on every subsequent sleep call.
    private static volatile bool highResAvailable = OperatingSystem.IsWindows();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeWaitHandle CreateWaitableTimerExW(
        IntPtr attributes, IntPtr name, uint flags, uint desiredAccess);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetWaitableTimerEx(
        SafeWaitHandle timer, ref long dueTime, int period,
        IntPtr apcRoutine, IntPtr apcContext, IntPtr wakeContext, uint tolerableDelay);

    // Per-thread timer wrapping the SafeWaitHandle; WaitOne() blocks until the timer fires
    // so the thread yields to the OS for the full duration rather than spinning in user space.
    private sealed class TimerHandle : WaitHandle
    {
        public TimerHandle(SafeWaitHandle handle) => SafeWaitHandle = handle;
    }

    public static void Sleep(int milliseconds)
    {
        // Zero or negative durations return at once without yielding.
        if (milliseconds <= 0)
        {
            return;
        }

        if (highResAvailable && SleepHighRes(milliseconds))
        {
            return;
        }

        Thread.Sleep(milliseconds);
    }

    private static bool SleepHighRes(int milliseconds)
    {
        TimerHandle handle = threadTimer;
        if (handle is null)
        {
            SafeWaitHandle wh = CreateWaitableTimerExW(
                IntPtr.Zero, IntPtr.Zero, CREATE_WAITABLE_TIMER_HIGH_RESOLUTION, TIMER_ALL_ACCESS);

            if (wh.IsInvalid)
            {
                // A creation failure turns off the high-resolution path for every thread. A failed
                // SetWaitableTimerEx below only falls back for this one call.
                highResAvailable = false;
                return false;
            }

            threadTimer = handle = new TimerHandle(wh);
        }

        // For example, 5 ms gives -50,000 ticks.
        long dueTime = -(milliseconds * 10000L); // negative = relative time in 100ns ticks

        // Period 0 makes a one-shot timer, and a tolerable delay of 0 asks for no coalescing.
        if (!SetWaitableTimerEx(handle.SafeWaitHandle, ref dueTime, 0,
            IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0))
        {
            return false;
        }

        handle.WaitOne();
        return true;
    }
}
