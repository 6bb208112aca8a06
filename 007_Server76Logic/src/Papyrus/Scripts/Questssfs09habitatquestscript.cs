/*
 * Exposes the SFS09 habitat quest's tuning values from its VMAD properties as typed members, and
 * converts item counts to ranks and back. Scalar settings are looked up by property name through
 * ScriptBase helpers, with the defaults written here as the second argument. The Habitats array
 * property is parsed into HabitatConfig records on first access and then cached. The lifecycle
 * overrides are empty, so other code reads these members rather than running the script.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class questssfs09habitatquestscript : ScriptBase
    {
        private List<HabitatConfig> habitats;
        /// <summary>
        /// The first read parses the VMAD data and keeps the resulting list, even an empty one, so
        /// later reads reuse it without parsing again.
        /// </summary>
        public IReadOnlyList<HabitatConfig> Habitats => habitats ?? (habitats = ReadHabitats());
        public int NumSpecialItemsNeededForMax => GetIntProperty("NumSpecialItemsNeededForMax", 60);
        public int MaxTier => GetIntProperty("MaxTier", 3);
        public ushort Stage_Phase1Begin => (ushort) GetIntProperty("Stage_Phase1Begin", 150);
        public ushort Stage_Phase1End => (ushort) GetIntProperty("Stage_Phase1End", 200);
        public int RespawnRate => GetIntProperty("RespawnRate", 60);
        public int MaxRadkelp => GetIntProperty("MaxRadkelp", 12);
        /// <summary>
        /// Clamped so that a configured yield of 0 or below becomes 1.
        /// </summary>
        public int GatherYield => Math.Max(1, GetIntProperty("GatherYield", 1));
        public int GatherMoleRats => GetIntProperty("GatherMolerats", 2);
        public int SludgeCooldown => GetIntProperty("SludgeCooldown", 60);
        public float SludgeDropRate => GetFloatProperty("SludgeDropRate", 0.6f);
        public int RadstagWave => GetIntProperty("RadstagWave", 0);
        public float SecondVenisonChance => GetFloatProperty("SecondVenisonChance", 0.6f);
        public uint RadkelpItem => GetObjectProperty("SFS09_Habitat_Radkelp");
        public uint RestoreHealthSpell => GetObjectProperty("SFS09_Habitat_RestoreHealthSpell");
        public uint HealMessage => GetObjectProperty("SFS09_Habitat_Message_Heal");
        public uint MainframePowerGlobal => GetObjectProperty("SFS09_Habitat_MainframePower");
        public string TextVarMaxTier => GetStringProperty("TextVar_MaxTier") ?? "MaxTier";
        public IReadOnlyList<uint> FriendlyCreatureAliases => GetAliasArrayProperty("FriendlyCreatures");

        /// <summary>
        /// Integer division truncates before the clamp. With 60 items and 3 tiers, 25 items gives
        /// 75/60 = 1, 60 gives 3, and 100 gives 5, clamped to 3. An item target of 0 is treated as
        /// 1.
        /// </summary>
        public int RankFor(int count)
            => Math.Clamp((count * MaxTier) / Math.Max(1, NumSpecialItemsNeededForMax), 0, MaxTier);

        /// <summary>
        /// The inverse of RankFor: the smallest count that reaches the rank, rounded up. With 50
        /// items and 3 tiers, rank 1 needs ceil(16.67) = 17, and RankFor(17) = 51/50 = 1 while
        /// RankFor(16) = 0.
        /// </summary>
        public int CountForRank(int rank)
            => (int) Math.Ceiling(Math.Clamp(rank, 0, MaxTier) * (double) NumSpecialItemsNeededForMax / Math.Max(1, MaxTier));

        /// <summary>
        /// Habitat 0 uses stage 180, and habitat 1 reads Stage_MaxRankC with 182 as its default.
        /// Every other index, negative ones included, uses 184.
        /// </summary>
        public ushort MaxRankStage(int habitat)
            => habitat switch
            {
                0 => 180,
                1 => (ushort) GetIntProperty("Stage_MaxRankC", 182),
                _ => 184
            };

        private List<HabitatConfig> ReadHabitats()
        {
            List<HabitatConfig> result = new List<HabitatConfig>();
            // Flattens the properties of every script in the VMAD data and takes the first one
            // named Habitats, ignoring case. A null script list, a missing property or a missing
            // array yields an empty list instead of null.
            List<VMAD.ScriptpropertiesStruct> entries = ESMData?.Scripts?.SelectMany(s => s.Properties)
                .FirstOrDefault(p => string.Equals(p.Propertyname, "Habitats", StringComparison.OrdinalIgnoreCase))?.Data?.ScriptArray
                ?? new List<VMAD.ScriptpropertiesStruct>();
            foreach (VMAD.ScriptpropertiesStruct entry in entries)
            {
                HabitatConfig habitat = new HabitatConfig
                {
                    Index = result.Count,
                    SpecialItem = Property(entry, "SpecialItem")?.Data?.ObjectData?.FormID ?? 0,
                    Wave1 = Number(entry, "Wave1"), Wave2 = Number(entry, "Wave2"),
                    WaveBoss = Number(entry, "WaveBoss"), WaveEndless = Number(entry, "WaveEndless"),
                    BossStage = (ushort) Number(entry, "BossStage", 0),
                    CreatureDeadStage = (ushort) Number(entry, "CreatureDeadStage", 0),
                    TextVarCount = Property(entry, "TextVar_ItemCount")?.Data?.LenStringData,
                    TextVarTier = Property(entry, "TextVar_Tier")?.Data?.LenStringData
                };
                // Reads FriendlyWave0 through FriendlyWave3 into the four slots of FriendlyWaves,
                // storing -1 where a value is absent.
                for (int tier = 0; tier < 4; tier++)
                {
                    habitat.FriendlyWaves[tier] = Number(entry, $"FriendlyWave{tier}");
                }
                result.Add(habitat);
            }
            return result;
        }

        /// <summary>
        /// Case-insensitive lookup that returns the first match. It returns null when the entry has
        /// no property list or no property with that name.
        /// </summary>
        private static VMAD.VmadPropertyStruct Property(VMAD.ScriptpropertiesStruct entry, string name)
            => entry.Properties?.FirstOrDefault(p => string.Equals(p.Propertyname, name, StringComparison.OrdinalIgnoreCase));

        private static int Number(VMAD.ScriptpropertiesStruct entry, string name, int fallback = -1)
            => Property(entry, name)?.Data?.Int32Data ?? fallback;

        public sealed class HabitatConfig
        {
            public int Index;
            public uint SpecialItem;
            public int Wave1, Wave2, WaveBoss, WaveEndless;
            public int[] FriendlyWaves = new int[4];
            public ushort BossStage, CreatureDeadStage;
            public string TextVarCount, TextVarTier;
        }

        public override void Init() { }
        public override void Run(AccountSession session, TesObject tesObject) { }
        public override void Run(TesObject tesObject) { }
        public override void Run(Actor actor, TesObject tesObject) { }
        public override void Dispose() { }

        public questssfs09habitatquestscript(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService) { }
    }
}
