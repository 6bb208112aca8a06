using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Common;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// The Fasnacht quest helper. Each marcher is given a random parade mask out of
    /// ProtectronParadeMasks that no other marcher wears yet, with the plain head armor and
    /// the carrier's default hat taken off.
    /// </summary>
    public class E01F_FasnachtQuest(VMAD esmData, WorldStateService worldStateService)
            : ScriptBase(esmData, worldStateService)
    {
        /// <summary>
        /// Form removed from every rebuilt marcher mod list, together with the carrier's default
        /// hat.
        /// </summary>
        private const uint PlainHeadArmor = 0x0E02FB;
        private readonly object maskLock = new();
        /// <summary>
        /// Masks already handed out. Read and written only under maskLock, so no two marchers get
        /// the same mask.
        /// </summary>
        private readonly HashSet<uint> masksInUse = new();
        /// <summary>
        /// The mask each marcher currently holds. Read and written only under maskLock.
        /// </summary>
        private readonly Dictionary<Actor, uint> maskByMarcher = new();

        public override void Init() { }
        public override void Run(AccountSession session, TesObject tesObject) { }
        public override void Run(TesObject tesObject) { }
        public override void Run(Actor actor, TesObject tesObject) { }
        public override void Dispose()
        {
            lock (maskLock)
            {
                masksInUse.Clear();
                maskByMarcher.Clear();
            }
        }

        /// <summary>The default hat of a carrier, read off ProtectronList's
        /// "ProtectronActor" / "DefaultHat" entries.</summary>
        public uint DefaultHatFor(uint protectronBase)
        {
            // Uses the first "ProtectronList" property across all scripts, matched
            // case-insensitively. If it is missing, the array is empty and the method returns 0.
            var script = ESMData?.Scripts?.SelectMany(s => s.Properties ?? []).FirstOrDefault(
                    p => string.Equals(p.Propertyname, "ProtectronList", StringComparison.OrdinalIgnoreCase))?.Data?.ScriptArray
                    ?? [];
            foreach (var s in script)
            {
                // Reset for each entry, so an entry without a "DefaultHat" yields hat 0 rather
                // than the previous entry's hat.
                uint carrier = 0, hat = 0;
                foreach (var p in s.Properties ?? [])
                {
                    if (string.Equals(p.Propertyname, "ProtectronActor", StringComparison.OrdinalIgnoreCase))
                        carrier = p.Data?.ObjectData?.FormID ?? 0;
                    else if (string.Equals(p.Propertyname, "DefaultHat", StringComparison.OrdinalIgnoreCase))
                        hat = p.Data?.ObjectData?.FormID ?? 0;
                }
                // The first matching entry wins. A protectronBase of 0 matches any entry that
                // lacks "ProtectronActor".
                if (carrier == protectronBase)
                    return hat;
            }
            return 0;
        }

        /// <summary>Swaps a parade mask onto a marcher: plain head armor and the carrier's
        /// default hat out, a random unused ProtectronParadeMasks form in.</summary>
        public uint DonParadeMask(Actor marcher, uint protectronBase)
        {
            // A null marcher returns 0 before anything is reserved.
            if (marcher == null)
                return 0;

            uint mask;
            List<oMod> rebuilt;
            // Filtering and reserving happen in one lock so two concurrent calls cannot pick the
            // same mask.
            lock (maskLock)
            {
                if (maskByMarcher.Remove(marcher, out var previous))
                    masksInUse.Remove(previous);
                var unused = GetObjectArrayProperty("ProtectronParadeMasks")
                        .Where(m => !masksInUse.Contains(m)).ToList();
                // Every mask is taken. The caller gets 0, the same as for a null marcher.
                if (unused.Count == 0)
                    return 0;
                mask = unused[Server76.Common.MersenneRandom.Random(0, unused.Count)];
                masksInUse.Add(mask);
                maskByMarcher[marcher] = mask;
            }
            // Rebuilt from the carrier's construction base: minus PlainHeadArmor and the default hat,
            // plus the mask.
            uint hat = DefaultHatFor(protectronBase);
            rebuilt = worldStateService.OMODConstructor.BuildNpcMods(protectronBase);
            // The hat != 0 guard keeps mods with id 0 from being stripped when the carrier has no
            // default hat.
            rebuilt.RemoveAll(m => m.oModId == PlainHeadArmor || (hat != 0 && m.oModId == hat));
            rebuilt.Add(new oMod { oModId = mask, oModData = new ExtraDataObjectInstance.ItemMods() });

            worldStateService.NPCDataHelper.CreateExtraDataCore(marcher, rebuilt);
            Logging.Write(LogLevel.INFO, "E01F_FasnachtQuest: marcher {0} put on parade mask {1:X8} (hat {2:X8} off)",
                    marcher.EntityId.ToHex(), mask, hat);
            return mask;
        }
    }
}
