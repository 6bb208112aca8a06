/*
 * Runs a four-stage scripted storm whose whole state is the schedule in Events plus the ElapsedMs
 * clock. Spawn fills Events and resets the clock, and until then Tick does nothing because Active
 * is false. Each Tick advances the clock by the scaled delta and picks the latest event that has
 * started. It pushes that event's zone to the manager only when the event index changes, but sends
 * the clock every tick. Evaluate and Describe compute the interpolated position and radius from
 * the same clock without changing state.
 */
using System;
using System.Linq;
using System.Numerics;
using Server76.Logic.World.Managers;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.World.Babylon
{
    /// <summary>
    /// Deterministic storm for gameplay testing: a fixed schedule of events (start time, safe time,
    /// constrict time, centre and radius) driven by a scaled clock. Spawn writes the schedule and starts
    /// the clock; everything after is a function of ElapsedMs, so pause, fast-forward, reset and
    /// re-spawn are exact.
    /// </summary>
    public sealed class StormSim
    {
        public bool Active => Events.Count > 0;
        public double ElapsedMs { get; private set; }
        public bool Paused { get; private set; }
        public float TimeScale { get; private set; } = 1f;

        public static readonly System.Numerics.Vector3 Flatwoods = new(-105802, 23036, 3416);
        public static readonly System.Numerics.Vector3 Morgantown = new(8536, 94472, 12857);

        public string Location { get; private set; }

        public readonly System.Collections.Generic.List<Event> Events = new();
        /// <summary>
        /// Index of the event last sent to the manager; -1 makes the next Tick resend whichever
        /// event is current.
        /// </summary>
        int current = -1;

        public sealed class Event
        {
            public uint Time, SafeTime, ConstrictTime;
            public System.Numerics.Vector3 From, To;
            public float FromRadius, ToRadius;
        }

        public void Spawn(string location, System.Numerics.Vector3 c)
        {
            Events.Clear();
            // The radius shrinks in stages from 55250 to 25000, 10000 and then 2500, all centred
            // on c. Each stage waits 10 s and then shrinks over 10 s, so event 2 (Time 20000)
            // shrinks between 30000 and 40000 ms.
            Events.Add(new Event { Time = 0, From = c, To = c, FromRadius = 55250f, ToRadius = 55250f });
            Events.Add(new Event { Time = 0, From = c, To = c, FromRadius = 55250f, ToRadius = 25000f,
                SafeTime = 10000, ConstrictTime = 10000 });
            Events.Add(new Event { Time = 20000, From = c, To = c, FromRadius = 25000f, ToRadius = 10000f,
                SafeTime = 10000, ConstrictTime = 10000 });
            Events.Add(new Event { Time = 40000, From = c, To = c, FromRadius = 10000f, ToRadius = 2500f,
                SafeTime = 10000, ConstrictTime = 10000 });
            this.Location = location;
            Reset();
        }

        public void Stop()
        {
            Events.Clear();
            // ElapsedMs is left as is; a later Spawn zeroes it through Reset.
            current = -1;
            this.Location = null;
        }

        public void Reset()
        {
            ElapsedMs = 0;
            // Clearing current makes the next Tick resend the zone, even if the event index is
            // unchanged.
            current = -1;
            Paused = false;
        }

        public void SetPaused(bool paused) => Paused = paused;

        /// <summary>
        /// Negative seconds rewind the clock, which stops at 0. Any change of event index is sent
        /// on the next Tick.
        /// </summary>
        public void FastForward(double seconds) => ElapsedMs = Math.Max(0, ElapsedMs + seconds * 1000);

        public void SetTimeScale(float scale)
        {
            // A scale of 0 freezes the clock like a pause, but Paused stays false and is reported
            // that way.
            TimeScale = Math.Clamp(scale, 0f, 16f);
        }

        public int CurrentIndex()
        {
            // Returns the last event whose Time has been reached, or -1 before the first one. For
            // example, at 25000 ms it returns index 2.
            int i = -1;
            for (int x = 0; x < Events.Count; x++)
                if (Events[x].Time <= ElapsedMs) i = x;
            return i;
        }

        public (System.Numerics.Vector3 storm, float t) Evaluate()
        {
            int i = CurrentIndex();
            if (i < 0) return (System.Numerics.Vector3.Zero, 0);
            var e = Events[i];
            // Milliseconds since the event's safe period ended; this is negative while the zone is
            // still waiting to shrink.
            double constrict = ElapsedMs - e.Time - e.SafeTime;
            // With no constrict duration the zone jumps straight to its end state. Otherwise t
            // moves from 0 to 1: at 35000 ms on event 2, t = 5000/10000 = 0.5 and the radius is
            // 25000 + (10000 - 25000) * 0.5 = 17500.
            float t = e.ConstrictTime == 0
                ? (constrict >= 0 ? 1f : 0f)
                : (float)Math.Clamp(constrict / e.ConstrictTime, 0d, 1d);
            return (System.Numerics.Vector3.Lerp(e.From, e.To, t), e.FromRadius + (e.ToRadius - e.FromRadius) * t);
        }

        public void Tick(float deltaSeconds, BabylonManager manager, uint serverTimestamp)
        {
            if (!Active || manager?.objectContainer == null) return;
            // While paused, the clock stops but is still sent below together with the Paused flag.
            if (!Paused) ElapsedMs += deltaSeconds * 1000.0 * TimeScale;

            int i = CurrentIndex();
            if (i != current && i >= 0)
            {
                current = i;
                var e = Events[i];
                // Start and end times are on the sim clock, not the server clock.
                uint start = e.Time + e.SafeTime;
                manager.UpdateStormZone(e.FromRadius, e.From, e.To, e.ToRadius, start, true,
                    start + e.ConstrictTime, true);
                Logging.Write(LogLevel.Warn, "[STORMSIM] event {0}: {1} -> {2}, radius {3} -> {4}, constrict {5}..{6} ms",
                    i, e.From, e.To, e.FromRadius, e.ToRadius, start, start + e.ConstrictTime);
            }
            // The cast to uint drops the fractional milliseconds.
            manager.UpdateClock((uint)ElapsedMs, Paused, serverTimestamp, TimeScale);
        }

        public string Describe()
        {
            if (!Active) return "Storm not spawned - stormsim spawn flatwoods|morgantown";
            var (storm, radius) = Evaluate();
            var sb = new System.Text.StringBuilder();
            sb.Append($"stormsim {Location}: clock {(uint)ElapsedMs} ms{(Paused ? " (paused)" : "")}, timescale {TimeScale:0.##}, ");
            sb.Append($"position ({storm.X:0.0}, {storm.Y:0.0}, {storm.Z:0.0}), radius {radius:0.0}, event {CurrentIndex()}");
            return sb.ToString();
        }
    }
}
