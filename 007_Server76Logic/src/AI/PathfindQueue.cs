using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using Server76.Logic.Common;
using Server76.Logic.WorldSpaceSim;
using Server76.Logic.WorldSpaceSim.Entities;

namespace Server76.Logic.AI
{
    /// <summary>One path search asked for by a walker.</summary>
    internal sealed class PathJob
    {
        public AIWalk Owner;
        public int Id;
        public WorldSim World;
        public Vector3 Start;
        public Vector3 Goal;
        public uint Loc;
        public AgentProfile Profile;
        public bool Run;
        public float LaneOffset;
        public double BudgetMs;
    }

    /// <summary>
    /// Plans walkers' paths one after another on a background worker, so a long search never
    /// stalls the world tick. A request that the walker has since replaced is skipped; the result
    /// goes back through AIWalk.OnPathComputed and is applied on the walker's next tick.
    /// </summary>
    internal static class PathfindQueue
    {
        private static readonly BlockingCollection<PathJob> jobs = new();

        static PathfindQueue()
        {
            new Thread(Run) { IsBackground = true, Name = "Pathfind" }.Start();
        }

        public static void Enqueue(PathJob job) => jobs.Add(job);

        private static void Run()
        {
            foreach (var job in jobs.GetConsumingEnumerable())
            {
                if (!job.Owner.IsPathRequestCurrent(job.Id))
                    continue;
                try
                {
                    var plan = job.World.Pathfind(job.Start, job.Goal, job.Loc, job.Profile, job.BudgetMs);
                    var waypoints = plan.Waypoints ?? new List<Vector3>();
                    AIWalk.JitterPath(waypoints, job.World, job.Loc, job.LaneOffset);
                    job.Owner.OnPathComputed(job.Id, waypoints, plan.Success, plan.TimedOut, job.Goal, job.Run);
                }
                catch (Exception ex)
                {
                    Logging.Write(LogLevel.Error, "Path search {0} -> {1} failed: {2}", job.Start, job.Goal, ex.Message);
                    job.Owner.OnPathComputed(job.Id, new List<Vector3>(), false, false, job.Goal, job.Run);
                }
            }
        }
    }
}
