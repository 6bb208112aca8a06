using System.Diagnostics;
using Server76.Logic.Common;

namespace Server76.Logic.Services.ServiceClasses.ServerHelper;

public class GameTicks
{
    /// <summary>
    /// Written only by the tick thread once per accumulation window and read from other threads
    /// without a lock.
    /// </summary>
    private int averageTicksPerSecond;
    private bool inTick;
    private readonly int targetTicksPerSecond;
    private long lastCompletedTick = Stopwatch.GetTimestamp();
    private Thread tickThread;
    private Thread watchdogThread;

    /// <summary>
    /// Ticks completed over the past second. Reads 0 when no tick has completed for 2 seconds.
    /// </summary>
    public int AverageTicksPerSecond
    {
        get
        {
            // Once no tick has completed for 2 seconds, the last computed rate is stale, so a hung
            // tick reads 0 instead of the last healthy value.
            if (Stopwatch.GetElapsedTime(Interlocked.Read(ref lastCompletedTick)).TotalSeconds >= 2)
            {
                return 0;
            }

            return averageTicksPerSecond;
        }
    }

    /// <summary>
    /// Average wall-clock time (ms) spent processing a single world tick, over the last logging interval.
    /// This is the real cost of one tick iteration — if it's below 1000/TargetTicksPerSecond, the server
    /// has headroom; when it climbs near that budget the tick rate drops and the in-game world falls behind.
    /// </summary>
    public float AverageTickMs { get; private set; }

    /// <summary>
    /// Worst-case (peak) tick time (ms) over the last logging interval — catches the occasional spike an
    /// average would hide.
    /// </summary>
    public float PeakTickMs { get; private set; }

    public int TargetTicksPerSecond => targetTicksPerSecond;

    /// <summary>
    /// Per-service wall time breakdown of the most recent completed tick, keyed by service name. Shows
    /// which service is eating the budget.
    /// </summary>
    public IReadOnlyDictionary<string, float> LastTickBreakdown { get; private set; }

    /// <summary>
    /// ticksPerSecond must be above zero: RunLoop divides Stopwatch.Frequency by it, and zero
    /// throws DivideByZeroException.
    /// </summary>
    public GameTicks(int ticksPerSecond)
    {
        targetTicksPerSecond = ticksPerSecond;
    }

    /// <summary>
    /// Start the game tick on a real OS thread instead of ThreadPool.
    /// This avoids expected tick drops caused by thread-pool starvation or delay.
    /// </summary>
    public void Start(CancellationToken cancellationToken)
    {
        // Background threads do not keep the process alive after the host shuts down.
        tickThread = new Thread(() => RunLoop(cancellationToken))
        {
            IsBackground = true,
            Name = "GameTick",
            Priority = ThreadPriority.AboveNormal,
        };
        tickThread.Start();

        // An independent watchdog: if the world tick gets stuck inside a service, report it to the log
        // so tps=0 is diagnosed as a hung tick rather than a dead loop. Uses its OWN thread so
        // it can still report while the tick thread is wedged.
        watchdogThread = new Thread(() => RunWatchdog(cancellationToken))
        {
            IsBackground = true,
            Name = "GameTickWatchdog",
            Priority = ThreadPriority.Normal,
        };
        watchdogThread.Start();
    }

    private void RunWatchdog(CancellationToken cancellationToken)
    {
        // Remembers the start timestamp already reported, so one stuck service call is logged once
        // rather than every second.
        long lastReportedStart = 0;
        while (!cancellationToken.IsCancellationRequested)
        {
            // Polling once a second means a hang is reported between 2 and about 3 seconds after
            // it begins.
            Thread.Sleep(1000);

            var service = ServiceHost.CurrentTickService;
            if (service == null)
            {
                continue;
            }

            long start = ServiceHost.CurrentTickServiceStartedTicks;
            // Converts Stopwatch ticks to milliseconds. With a 10 MHz frequency, a difference of
            // 25,000,000 ticks gives 2500 ms.
            double stuckMs = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            if (stuckMs > 2000 && start != lastReportedStart)
            {
                Logging.Write(LogLevel.Info, "GameTick WATCHDOG: world tick has been stuck in service '{0}' for {1:0.0}s. This is why tps reads low/zero — the sim can't complete a tick.", service, stuckMs / 1000.0);
                lastReportedStart = start;
            }
        }
    }

    private void RunLoop(CancellationToken cancellationToken)
    {
        long lastTimestamp = Stopwatch.GetTimestamp();
        var frequency = Stopwatch.Frequency;
        // Per-tick budget in Stopwatch ticks. At 10 MHz and 150 tps, 10,000,000 / 150 = 66,666
        // ticks, about 6.67 ms.
        long tickDuration = frequency / targetTicksPerSecond;
        // After a long stall, services see at most a 0.25 s step instead of one large jump.
        double maxDeltaSeconds = 0.25;
        long secondDuration = frequency;
        long accumulatorTicks = 0;
        int accumulatorLoops = 0;
        double tickMsPerElapsedTick = 1000.0 / frequency;

        // Same ~1s accumulation window as the tps report, but measuring per-tick processing cost
        // instead of loop throughput.
        double tickCostAccumulator = 0;
        double tickCostPeak = 0;

        // Do the work FIRST, then sleep off whatever per-tick budget is left.
        while (!cancellationToken.IsCancellationRequested)
        {
            long loopStart = Stopwatch.GetTimestamp();
            // Measured from loop start to loop start, so the delta includes the previous
            // iteration's sleep.
            long deltaTicks = loopStart - lastTimestamp;
            lastTimestamp = loopStart;

            double deltaSeconds = (double)deltaTicks / frequency;
            if (deltaSeconds > maxDeltaSeconds)
            {
                deltaSeconds = maxDeltaSeconds;
            }

            DoServerTick((float)deltaSeconds);
            accumulatorLoops++;
            // Interlocked pairs with the Interlocked.Read in AverageTicksPerSecond on another
            // thread.
            Interlocked.Exchange(ref lastCompletedTick, Stopwatch.GetTimestamp());

            // Pure processing cost of this one tick (sleeps no longer pollute it).
            long tickConsumed = Stopwatch.GetTimestamp() - loopStart;
            double tickMs = tickConsumed * tickMsPerElapsedTick;
            tickCostAccumulator += tickMs;
            if (tickMs > tickCostPeak)
            {
                tickCostPeak = tickMs;
            }

            accumulatorTicks += deltaTicks;
            if (accumulatorTicks >= secondDuration)
            {
                // Loops per wall-clock second over the window. 148 loops across 10,100,000 ticks
                // at 10 MHz gives 148 * 10e6 / 10.1e6 = 146.5, which rounds to 147.
                averageTicksPerSecond = (int)Math.Round(accumulatorLoops * (double)frequency / accumulatorTicks);
                accumulatorTicks = 0;

                AverageTickMs = accumulatorLoops > 0 ? (float)(tickCostAccumulator / accumulatorLoops) : 0f;
                PeakTickMs = (float)tickCostPeak;

                // Log a cost breakdown whenever the server is NOT meeting target tps, so the next drop is
                // attributable. Quiet on a healthy server.
                if (AverageTicksPerSecond < targetTicksPerSecond)
                {
                    var hotService = "-";
                    var breakdown = LastTickBreakdown;
                    // First() throws on an empty dictionary, so both null and empty skip the
                    // search and keep "-".
                    if (breakdown != null && breakdown.Count > 0)
                    {
                        var hottest = breakdown.First();
                        foreach (var kv in breakdown)
                        {
                            if (kv.Value > hottest.Value)
                            {
                                hottest = kv;
                            }
                        }
                        hotService = $"{hottest.Key}={hottest.Value:0.0}ms";
                    }

                    Logging.Write(LogLevel.Warning,
                        "GameTick: {0}/{1} tps, {2:0.00}ms avg, {3:0.00}ms peak — slowest service: {4}",
                        AverageTicksPerSecond, targetTicksPerSecond, AverageTickMs, PeakTickMs, hotService);
                }

                // All window accumulators reset together so the next report covers only the next
                // window.
                accumulatorLoops = 0;
                tickCostAccumulator = 0;
                tickCostPeak = 0;
            }

            // Pace to ~targetTicksPerSecond: sleep off the remaining per-tick budget (6.7ms @150Hz) using
            // PrecisionSleep. If this tick already overran the budget, don't sleep at
            // all — yield so the loop runs back-to-back and catches up instead of compounding the lag.
            long remaining = tickDuration - tickConsumed;
            // When this tick used its whole budget or more, the loop goes straight into the next
            // tick.
            if (remaining > 0)
            {
                // Integer division truncates. 45,000 remaining ticks at 10 MHz is 4.5 ms and
                // sleeps 4 ms; anything under 1 ms yields instead. The leftover fraction shows up
                // in the next delta.
                int sleepMs = (int)(remaining * 1000 / frequency);
                if (sleepMs > 0)
                {
                    PrecisionSleep.Sleep(sleepMs);
                }
                else
                {
                    Thread.Yield();
                }
            }
        }
    }

    private void DoServerTick(float delta)
    {
        // Skips a tick while one is still running. The finally block clears the flag even when a
        // service throws.
        if (inTick)
        {
            return;
        }

        inTick = true;
        try
        {
            // tick for a server will fire all ticks for its services
            LastTickBreakdown = ServiceHost.Tick(delta);
        }
        finally
        {
            inTick = false;
        }
    }
}
