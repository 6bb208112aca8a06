// WARNING: This file is auto-generated.
using System.Collections.Concurrent;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Enables the "SlabsToPlace" authored array the first time each object spawns.
    /// </summary>
    public class SlabMarkerScript : AuthoredTriggerScriptBase
    {
        private static readonly ConcurrentDictionary<uint, bool> loaded = new();

        public override TrapVolume ContactVolume => null;

        public override void OnObjectSpawn(TesObject tesObject)
        {
            if (tesObject is null) return;
            if (!loaded.TryAdd(tesObject.EntityId, true)) return;

            SetAuthoredArrayEnabled(tesObject, "SlabsToPlace", true);
        }

        public SlabMarkerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
        public override void Init() { }
        public override void Dispose() { }
    }
}
