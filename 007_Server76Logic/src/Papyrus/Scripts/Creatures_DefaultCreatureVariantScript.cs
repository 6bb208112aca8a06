/*
 * Turns a creature into its variant once per keyword. The actor must be living, not session-bound
 * and not essential. The code finds the row for the actor's race in the script's CreatureData
 * array and adds that row's item mod to the actor's object-instance extra data. It then swaps the
 * listed original factions for the variant faction, sets the variant keyword, and may spawn an
 * explosion and a text-display entry. MatchingRace and Form read the property rows, and any
 * missing value comes back as 0, which each check treats as not configured.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class Creatures_DefaultCreatureVariantScript : ScriptBase
    {
        public override void OnEffectStart(Actor actor, TesObject host, Actor caster, float magnitude, uint duration)
        {
            if (actor == null || actor.IsSessionBound || actor.IsDead || actor.Essential)
                return;

            uint variantKeyword = GetObjectProperty("VariantKeyword");
            // Because the keyword is set only after the mod and faction steps, an actor that
            // already has it returns here with nothing changed.
            if (variantKeyword == 0 || actor.HasKeyword($"0x{variantKeyword:X8}"))
                return;

            // Takes the first CreatureData property across all attached scripts, matched
            // case-insensitively; if there is none, rows stays null and MatchingRace returns null.
            var rows = ESMData?.Scripts?.SelectMany(s => s.Properties ?? new())
                .FirstOrDefault(p => string.Equals(p.Propertyname, "CreatureData", StringComparison.OrdinalIgnoreCase))
                ?.Data?.ScriptArray;
            var raceData = MatchingRace(rows, actor.Race.GetFormID());
            uint variantMod = Form(raceData, "VariantMod");
            if (raceData == null || variantMod == 0) return;
            // An index of 0 means the data service has no index for the mod form, so nothing is
            // applied.
            ushort modIndex = worldStateService.DataService.GetIndexByFormID(variantMod);
            if (modIndex == 0) return;

            // Enabling first makes the component exist before it is fetched.
            actor.EnableComponent<Data.Snapshots.Components.ExtraDataCoreSnapshotComponent>();
            var extra = actor.GetComponent<Data.Snapshots.Components.ExtraDataCoreSnapshotComponent>();
            // Returning here leaves the factions and keyword untouched, so a later call can try
            // again.
            if (extra?.DataObjectList == null) return;
            var item = extra.DataObjectList.TryGetValue(Data.Snapshots.Structs.ExtraData.ObjectInstance, out var data)
                ? data as Data.Snapshots.Messages.ExtraData.ExtraDataObjectInstance : null;
            // With no existing object-instance entry, a new one starts with DurabilityRoll 1.
            item ??= new Data.Snapshots.Messages.ExtraData.ExtraDataObjectInstance{DurabilityRoll=1f};
            // The mod list stores one less than the data-service index, e.g. index 5 is stored as
            // 4.
            ushort wireIndex = (ushort)(modIndex - 1);
            // Skipping an index that is already present keeps repeat calls from adding duplicates.
            if (!item.ModList.Any(m => m.index == wireIndex))
                item.ModList.Add(new Data.Snapshots.Messages.ExtraData.ExtraDataObjectInstance.ItemMods{index=wireIndex});
            extra.DataObjectList[Data.Snapshots.Structs.ExtraData.ObjectInstance] = item;
            // Pushes every extra-data entry into the component, not only the object instance.
            actor.UpdateComponent<Data.Snapshots.Components.ExtraDataCoreSnapshotComponent>(
                c => c.AddExtraDatas(extra.DataObjectList.Values.ToList()), false);

            actor.Factions ??= new();
            // Checks OriginalFaction01 through OriginalFaction04; a zero slot is skipped, and each
            // nonzero one removes every faction with that form.
            for (int i = 1; i <= 4; i++)
            {
                uint original = Form(raceData, $"OriginalFaction{i:00}");
                if (original != 0)
                    actor.Factions.RemoveAll(f => f.FormID == original);
            }
            uint faction = GetObjectProperty("VariantFaction");
            if (faction != 0 && !actor.Factions.Any(f => f.FormID == faction))
                actor.Factions.Add(new Common.Faction{FormID=faction, Rank=0});

            actor.SetKeyword($"0x{variantKeyword:X8}");

            uint explosion = GetObjectProperty("OnBecomeVariantExplosion");
            if (explosion != 0)
                worldStateService.CreateExplosion(actor.EntityId, actor.LocationId, explosion, actor.Position);

            // Adds the text-display entry only for this exact VariantQuest form and only when the
            // actor has none yet, then pushes the whole list again.
            if (GetObjectProperty("VariantQuest") == 0x0049702D &&
                !extra.DataObjectList.ContainsKey(Data.Snapshots.Structs.ExtraData.TextDisplayData))
            {
                extra.DataObjectList[Data.Snapshots.Structs.ExtraData.TextDisplayData] =
                    new Data.Snapshots.Messages.ExtraData.ExtraDataTextDisplayData
                {
                    ExtraDataType = Data.Snapshots.Structs.ExtraData.TextDisplayData,
                    EntityID = actor.EntityId,
                    ServerHandle = uint.MaxValue,
                    ItemName = string.Empty,
                    MessageFormIndex1 = worldStateService.DataService.GetMESGIndex(0x0049702E)
                };
                actor.UpdateComponent<Data.Snapshots.Components.ExtraDataCoreSnapshotComponent>(
                    c => c.AddExtraDatas(extra.DataObjectList.Values.ToList()), false);
            }
        }

        /// <summary>
        /// Returns null when race is 0 or rows is null; otherwise it returns the first row whose
        /// CreatureRace form equals race.
        /// </summary>
        internal static VMAD.ScriptpropertiesStruct MatchingRace(IEnumerable<VMAD.ScriptpropertiesStruct> rows, uint race)
            => race == 0 ? null : rows?.FirstOrDefault(r => Form(r, "CreatureRace") == race);

        /// <summary>
        /// Property names match case-insensitively; a null row, a missing property or missing
        /// object data all give 0.
        /// </summary>
        internal static uint Form(VMAD.ScriptpropertiesStruct row, string name)
            => row?.Properties?.FirstOrDefault(p => string.Equals(p.Propertyname, name, StringComparison.OrdinalIgnoreCase))
                ?.Data?.ObjectData?.FormID ?? 0;
        public override void Dispose() { }

        public Creatures_DefaultCreatureVariantScript(VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }
    }
}
