/*
 * Sorts the forms in ActorValues.actorValueList into four lists by their networking flags:
 * replicate-all or replicate-one, each split into low and high priority. Each form gets a
 * zero-based index within its list. ProcessActorValues builds these lists along with a map from
 * FormID to that index. GetListFromComponentInfo builds them on first use, but the index lookup
 * does not, so it returns -1 until they exist. GetComponentTypeFromActorValue uses the same flag
 * tests to pick the snapshot component type a form belongs to. All of this state is static and
 * shared.
 */
using Server76.Common;
using Server76.Logic.Data.Models.ESMModels.FormTypes;
using Server76.Logic.Data.Snapshots.Structs;
using System.Collections.Concurrent;
using System.Linq;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Common.FormIDRemapper.FormIndexLists
{
    public static class ActorValueComponentLists
    {
        /// <summary>
        /// Guards the lazy build in GetListFromComponentInfo and stays false until
        /// ProcessActorValues completes a pass.
        /// </summary>
        private static bool Initialized = false;

        public static ConcurrentDictionary<int, ActorValueInfoForm> HighPriorityReplicateAll { get; set; }
        public static ConcurrentDictionary<int, ActorValueInfoForm> HighPriorityReplicateOne { get; set; }
        public static ConcurrentDictionary<int, ActorValueInfoForm> LowPriorityReplicateAll { get; set; }
        public static ConcurrentDictionary<int, ActorValueInfoForm> LowPriorityReplicateOne { get; set; }

        /// <summary>
        /// Holds only the index within whichever list holds the form, not which list it is, so
        /// callers pair it with GetComponentTypeFromActorValue.
        /// </summary>
        private static ConcurrentDictionary<uint, int> _FormIDListMap { get; set; }            //MapOfFormIDToList

        #region Get Lists

        public static ConcurrentDictionary<int, ActorValueInfoForm> GetListFromComponentInfo(uint componentType)
        {
            if (!Initialized)
                ProcessActorValues();

            // Any component type other than the four actor-value snapshot types yields null.
            return (ComponentType)componentType switch
            {
                ComponentType.ActorValuesSnapshotComponentRepAll => HighPriorityReplicateAll,

                ComponentType.ActorValuesSnapshotComponentRepOne => HighPriorityReplicateOne,

                ComponentType.LowPriorityActorValuesSnapshotComponentRepAll => LowPriorityReplicateAll,

                ComponentType.LowPriorityActorValuesSnapshotComponentRepOne => LowPriorityReplicateOne,

                _ => null,
            };
        }

        #endregion

        #region Array IDs & Types

        public static int GetActorValueIndexFromList(ActorValueInfoForm avForm)
        {
            return GetActorValueIndexFromList(avForm.FormID);
        }

        /// <summary>
        /// Supports netCode
        /// </summary>
        public static int GetActorValueIndexFromList(uint avFormID)
        {
            // A null map means ProcessActorValues has not run yet; that case falls through to the
            // warning and -1, the same as an unlisted FormID.
            if (_FormIDListMap != null && _FormIDListMap.TryGetValue(avFormID, out int rtnValue))
                return rtnValue;

            if (Logging.IsEnabled(LogLevel.Warning))
                Logging.Write(LogLevel.Warning, "FormID {0} does not exist in _FormIDListMap. Likely a non component actor value", TypeHelpers.ToHex(avFormID));

            return -1;
        }

        /// <summary>
        /// Supports netCode
        /// </summary>
        public static int GetComponentTypeFromActorValue(uint avFormID)                 //ComponentType is uint, but returns -1 on failure
        {
            // A FormID absent from the master list is logged as an error and yields -1 rather than
            // throwing.
            if (ActorValues.actorValueList.ContainsKey(avFormID))
                return GetComponentTypeFromActorValue(ActorValues.actorValueList[avFormID]);

            Logging.Write(LogLevel.Error, "FormID {0} does not exist in ActorValueList", TypeHelpers.ToHex(avFormID));
            return -1;
        }

        /// <summary>
        /// Supports netCode
        /// </summary>
        public static int GetComponentTypeFromActorValue(ActorValueInfoForm avForm)     //ComponentType is uint, but returns -1 on failure
        {
            // ReplicateAll is tested first, so a form carrying both replicate flags maps to a
            // replicate-all type, the same precedence ProcessActorValues uses.
            if ((avForm.NetworkingFlags & ActorValueNetworkingFlags.ReplicateAll) > 0)
            {
                if ((avForm.NetworkingFlags & ActorValueNetworkingFlags.LowPriority) > 0)
                    return (int)ComponentType.LowPriorityActorValuesSnapshotComponentRepAll;        //183

                return (int)ComponentType.ActorValuesSnapshotComponentRepAll;                       //4
            }

            // A form with neither replicate flag belongs to no snapshot component.
            if ((avForm.NetworkingFlags & ActorValueNetworkingFlags.ReplicateOne) == 0)
                return -1;

            if ((avForm.NetworkingFlags & ActorValueNetworkingFlags.LowPriority) > 0)
                return (int)ComponentType.LowPriorityActorValuesSnapshotComponentRepOne;            //184

            return (int)ComponentType.ActorValuesSnapshotComponentRepOne;                           //20
        }

        #endregion

        #region Form ID Lists

        public static void ProcessActorValues()
        {
            // Every call replaces all five dictionaries, so a rebuild restarts each list's indexes
            // at zero.
            _FormIDListMap = new ConcurrentDictionary<uint, int>();

            LowPriorityReplicateAll = new ConcurrentDictionary<int, ActorValueInfoForm>();
            LowPriorityReplicateOne = new ConcurrentDictionary<int, ActorValueInfoForm>();
            HighPriorityReplicateAll = new ConcurrentDictionary<int, ActorValueInfoForm>();
            HighPriorityReplicateOne = new ConcurrentDictionary<int, ActorValueInfoForm>();

            foreach (var avForm in ActorValues.actorValueList.Values)
            {
                // The checks mirror GetComponentTypeFromActorValue, so the list a form lands in
                // matches the component type reported for it.
                if ((avForm.NetworkingFlags & ActorValueNetworkingFlags.ReplicateAll) > 0)
                {
                    if ((avForm.NetworkingFlags & ActorValueNetworkingFlags.LowPriority) > 0)
                    {
                        // The key is the count before the add, which keeps indexes dense: the
                        // third low-priority replicate-all form gets key 2.
                        LowPriorityReplicateAll.TryAdd(LowPriorityReplicateAll.Count, avForm);
                        // After the add, Count minus one is the key just used, so the map and the
                        // list agree on the index, for example 2 in both.
                        _FormIDListMap.TryAdd(avForm.FormID, LowPriorityReplicateAll.Count - 1);
                    }
                    else
                    {
                        HighPriorityReplicateAll.TryAdd(HighPriorityReplicateAll.Count, avForm);
                        _FormIDListMap.TryAdd(avForm.FormID, HighPriorityReplicateAll.Count - 1);
                    }
                }
                else if ((avForm.NetworkingFlags & ActorValueNetworkingFlags.ReplicateOne) > 0)
                {
                    if ((avForm.NetworkingFlags & ActorValueNetworkingFlags.LowPriority) > 0)
                    {
                        LowPriorityReplicateOne.TryAdd(LowPriorityReplicateOne.Count, avForm);
                        _FormIDListMap.TryAdd(avForm.FormID, LowPriorityReplicateOne.Count - 1);
                    }
                    else
                    {
                        HighPriorityReplicateOne.TryAdd(HighPriorityReplicateOne.Count, avForm);
                        _FormIDListMap.TryAdd(avForm.FormID, HighPriorityReplicateOne.Count - 1);
                    }
                }
            }

            // This flag is set only after the loop, so GetListFromComponentInfo keeps triggering a
            // build until a full pass has finished.
            Initialized = true;
        }

        #endregion
    }
}
