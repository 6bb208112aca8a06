/*
 * Holds process-wide counters for network fault conditions, which callers bump atomically through
 * Inc, and tracks the peak reliable-channel backlog. A timer formats every counter with Snapshot
 * and logs them at Critical level, but only when the text differs from the previous report.
 */
using Server76.Logic.Common;
using System.Threading;

namespace Server76.Logic.NetworkHandling;

public static class NetDiagnostics
{
	public static long SnapshotBodyErrors;
	public static long OutgoingPacketErrors;
	public static long FragmentOutOfRange;
	public static long FragmentEvictions;
	public static long FragmentCountMismatch;

	public static long ReliableChannelDrops;
	public static long OversizedPackets;

	public static long ReliableBacklogMax;
	public static long ReliableBacklogTicks;


	/// <summary>
	/// Passing the field by ref lets concurrent increments from several threads all land.
	/// </summary>
	public static void Inc(ref long counter) => Interlocked.Increment(ref counter);

	public static void RecordReliableBacklog(int pending)
	{
		if (pending <= 0)
			return;
		// Counts calls that saw a non-empty backlog, not the backlog size.
		Interlocked.Increment(ref ReliableBacklogTicks);
		long prev;
		// Compare-and-swap loop that raises the maximum only upward. For example, with a stored
		// max of 5 and pending 8, it swaps in 8, and then 8 > 8 ends the loop.
		while (pending > (prev = Interlocked.Read(in ReliableBacklogMax)))
			Interlocked.CompareExchange(ref ReliableBacklogMax, pending, prev);
	}

	public static string Snapshot() =>
		$"SnapshotBodyErrors={Interlocked.Read(in SnapshotBodyErrors)}, " +
		$"OutgoingPacketErrors={Interlocked.Read(in OutgoingPacketErrors)}, " +
		$"FragmentOutOfRange={Interlocked.Read(in FragmentOutOfRange)}, " +
		$"FragmentEvictions={Interlocked.Read(in FragmentEvictions)}, " +
		$"FragmentCountMismatch={Interlocked.Read(in FragmentCountMismatch)}, " +
		$"ReliableChannelDrops={Interlocked.Read(in ReliableChannelDrops)}, " +
		$"OversizedPackets={Interlocked.Read(in OversizedPackets)}, " +
		$"ReliableBacklogMax={Interlocked.Read(in ReliableBacklogMax)}, " +
		$"ReliableBacklogTicks={Interlocked.Read(in ReliableBacklogTicks)}";

	static string lastReport = "";

	static void Report()
	{
		var s = Snapshot();
		if (s == lastReport) return;
		lastReport = s;
		Server76.Logic.Common.Logging.Write(LogLevel.Critical,"NetDiagnostics: {0}", s);
	}

	/// <summary>
	/// The static field keeps the timer referenced so it is not collected. The first report runs 60
	/// seconds after type initialization, then every 60 seconds.
	/// </summary>
	static readonly System.Threading.Timer reportTimer =
		new(_ => Report(), null, dueTime: 60_000, period: 60_000);
}
