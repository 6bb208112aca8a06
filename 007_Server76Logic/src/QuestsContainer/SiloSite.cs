/*
 * Holds the mutable state of one personal silo site: residential security, the reactor repair,
 * operations panels, storage cores, the launch crew, five enemy wave slots, lockdown and the time
 * the site was last occupied. It has no game logic beyond derived read-only properties, so other
 * code reads and writes its internal fields directly. HasProgress reports whether any tracked
 * activity has begun. EmptyFor measures time since the last MarkOccupied call. The remaining
 * properties turn the operations and storage collections into counts and a fraction.
 */
using System.Collections.Generic;
using Server76.Logic.World.Classes;

namespace Server76.Logic.QuestsContainer
{
    // State of one personal silo site instance.
    internal sealed class SiloSite
    {
        internal readonly MSiloPersonal.Site Data;

        internal bool ResidentialSecurityActive;
        internal bool ResidentialSecurityDone;
        internal readonly System.Collections.Generic.HashSet<uint> IDCardsShown = new System.Collections.Generic.HashSet<uint>();
        internal readonly System.Collections.Generic.Dictionary<uint, int> Klaxons = new System.Collections.Generic.Dictionary<uint, int>();

        internal int SignState = 3;

        internal bool WorldInitialized;
        internal bool ReactorEventStarted;
        internal bool Launching;
        internal readonly List<TesObject> HazmatSuits = new List<TesObject>();
        internal readonly System.Collections.Generic.HashSet<uint> LaunchParticipants = new System.Collections.Generic.HashSet<uint>();
        internal MSiloStartup.Lighting Lighting;
        internal int LaunchGeneration;
        /// <summary>
        /// Keyed by entity id.
        /// </summary>
        internal readonly System.Collections.Generic.Dictionary<uint, bool> TwoStateOpen = new System.Collections.Generic.Dictionary<uint, bool>();
        /// <summary>
        /// Keyed by player entity id; each value is the UTC moment the scan ends.
        /// </summary>
        internal readonly System.Collections.Generic.Dictionary<uint, System.DateTime> ScanningUntil = new System.Collections.Generic.Dictionary<uint, System.DateTime>();

        internal readonly MSiloStartup.ReactorRepair Reactor = new MSiloStartup.ReactorRepair();
        internal int OperationsPanelCount;
        internal readonly System.Collections.Generic.HashSet<uint> OperationsDestroyed = new System.Collections.Generic.HashSet<uint>();
        internal bool OperationsStarted;
        internal bool OperationsComplete;
        internal int OperationsAnnouncedStep;
        internal bool StorageStarted;
        internal bool StorageDoorOpen;
        internal bool StorageReadMainframe;
        internal readonly System.Collections.Generic.Dictionary<uint, int> StoragePanels = new System.Collections.Generic.Dictionary<uint, int>();
        internal readonly System.Collections.Generic.HashSet<uint> StorageSparesEnabled = new System.Collections.Generic.HashSet<uint>();
        internal readonly MSiloStartup.LaunchCrew Control = new MSiloStartup.LaunchCrew();
        /// <summary>
        /// The constructor fills every slot, so no entry is null after construction.
        /// </summary>
        internal readonly WaveState[] Waves = new WaveState[5];

        /// <summary>
        /// Starts at construction time, so EmptyFor counts from creation until the first
        /// MarkOccupied call.
        /// </summary>
        private System.DateTime lastOccupied = System.DateTime.UtcNow;
        internal System.DateTime? LockdownStart;
        internal int LockdownIndex;

        internal sealed class WaveState
        {
            internal int Count;
            internal readonly List<Actor> Actors = new List<Actor>();
            /// <summary>
            /// MinValue is earlier than any real UTC time, so a fresh slot is due for a spawn on
            /// its first check.
            /// </summary>
            internal System.DateTime NextSpawn = System.DateTime.MinValue;
        }

        internal SiloSite(MSiloPersonal.Site data)
        {
            this.Data = data;
            for (int slot = 0; slot < Waves.Length; slot++) Waves[slot] = new WaveState();
        }

        internal void MarkOccupied() => lastOccupied = System.DateTime.UtcNow;
        internal System.TimeSpan EmptyFor => System.DateTime.UtcNow - lastOccupied;
        /// <summary>
        /// True once any listed activity has begun, for example an active lockdown or a single
        /// destroyed operations panel.
        /// </summary>
        internal bool HasProgress => ResidentialSecurityActive || Reactor.Remaining > 0f || Reactor.Complete
            || Reactor.Override || OperationsDestroyed.Count > 0 || StorageStarted || Control.Active || Control.Complete || LockdownStart.HasValue;

        /// <summary>
        /// False for a player with no entry. Expired entries stay in the dictionary and simply
        /// compare as not scanning.
        /// </summary>
        internal bool IsScanning(uint player) => ScanningUntil.TryGetValue(player, out System.DateTime until)
            && System.DateTime.UtcNow < until;

        /// <summary>
        /// Derived from the destroyed count and the panel count through
        /// MSiloStartup.SecurityFraction.
        /// </summary>
        internal float OperationsSecurityFraction => MSiloStartup.SecurityFraction(
            OperationsDestroyed.Count, OperationsPanelCount);
        internal int StorageCoresMax => StoragePanels.Count;
        /// <summary>
        /// Counts only panels whose state value is 2.
        /// </summary>
        internal int StorageCoresReplaced => System.Linq.Enumerable.Count(
            StoragePanels.Values, state => state == 2);
        /// <summary>
        /// False when no panels are registered, even though 0 replaced would equal 0 panels. Three
        /// panels all at state 2 give true.
        /// </summary>
        internal bool StorageAllReplaced => StoragePanels.Count > 0
            && StorageCoresReplaced >= StoragePanels.Count;
    }
}
