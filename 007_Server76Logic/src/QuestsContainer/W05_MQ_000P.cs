/*
 * Drives a collection quest in which five package items and six topographic map items must each be
 * picked up. Every item is bound to a form, and a script on the "Player" alias names the stage
 * that a pickup of that form raises. When that stage arrives, the matching item's actor value is
 * set and a placement stage 50 higher follows. All packages lead to stage 999 and all maps lead to
 * stage 1999. Stages 2100 and 2200 together lead through 2300 to the completion stage 9000.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using System.Collections.Generic;
using System.Linq;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    public sealed class W05_MQ_000P : StoryTellerQuestBase
    {
        /// <summary>
        /// Alias names that are created as private placed aliases when the story starts; their
        /// order matches the binding suffixes 01 to 05.
        /// </summary>
        private static readonly string[] PackageAliases =
        [
            "Package01",
            "Package02",
            "Package03",
            "Package04",
            "Package05",
        ];

        private static readonly string[] TopoAliases =
        [
            "Topo01",
            "Topo02",
            "Topo03",
            "Topo04",
            "Topo05",
            "Topo06",
        ];

        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = FormIndexLists.Quests.W05_MQ_000P;
            base.Init(eventData);
        }

        /// <summary>
        /// Items already in the owner's inventory get their pickup stages raised here, after the
        /// aliases exist.
        /// </summary>
        internal override void OnStoryStarted()
        {
            FillPlayer();
            foreach (string alias in PackageAliases.Concat(TopoAliases))
                CreatePrivatePlacedAlias(alias);
            ReconcileCollectedItems();
        }

        internal override void OnStoryStage(ushort stage)
        {
            // Item pickups are tried before the fixed stages, so a pickup stage that also appeared
            // in the switch would be handled only as a pickup.
            if (TryCommitPackage(stage))
                return;
            if (TryCommitTopo(stage))
                return;

            switch (stage)
            {
                case 1999:
                    SetActorValue("pW05_MQ00_CodeAV", 1f);
                    break;
                // Each half of the vault gate may arrive in either order, and only the second one
                // reaches 2300.
                case 2100:
                case 2200:
                    if (stage == 2200)
                        SetActorValue("pW05_MQ00_POPassword", 1f);
                    TryFinishVaultGate();
                    break;
                case 2300:
                    SetStage(9000);
                    break;
                case 9000:
                    SetActorValue("pW05_MQ00_Completed", 1f);
                    Story.CompleteQuest();
                    break;
                case 999:
                    break;
            }
        }

        /// <summary>
        /// Package and map aliases are excluded from auto-fill because OnStoryStarted creates them
        /// as private placed aliases.
        /// </summary>
        internal override bool CanAutoFillStoryAlias(uint aliasId)
        {
            return !PackageAliases.Concat(TopoAliases).Any(name => aliasId == Story.AliasNamed(name));
        }

        /// <summary>
        /// Pickup stage 200 for package index 2 sets W05_Clue3_ActorValue and then raises 250. Once
        /// every package's placement stage is present, stage 999 follows.
        /// </summary>
        private bool TryCommitPackage(ushort stage)
        {
            int index = FindItemStage(PackageAliases, "pW05_Package", stage);
            if (index < 0) return false;

            SetActorValue($"W05_Clue{index + 1}_ActorValue", 1f);
            SetStage((ushort)(stage + 50));
            if (Enumerable.Range(0, PackageAliases.Length).All(i =>
                    Story.HasStage(PlacementStage(PackageAliases, "pW05_Package", i))))
                SetStage(999);
            return true;
        }

        private bool TryCommitTopo(ushort stage)
        {
            int index = FindItemStage(TopoAliases, "pW05_Topo", stage);
            if (index < 0) return false;

            SetActorValue($"W05_Map{index + 1}_ActorValue", 1f);
            SetStage((ushort)(stage + 50));
            if (Enumerable.Range(0, TopoAliases.Length).All(i =>
                    Story.HasStage(PlacementStage(TopoAliases, "pW05_Topo", i))))
                SetStage(1999);
            return true;
        }

        /// <summary>
        /// Binding names come from the prefix plus a two-digit suffix, so index 0 checks
        /// "pW05_Package01". Unbound forms (0) are skipped, and the first matching index wins; -1
        /// means the stage is not a pickup stage.
        /// </summary>
        private int FindItemStage(IReadOnlyList<string> aliases, string bindingPrefix, ushort stage)
        {
            for (var i = 0; i < aliases.Count; i++)
            {
                uint form = Story.BoundForm(bindingPrefix + (i + 1).ToString("00"));
                if (form != 0 && WatchedStage(form) == stage)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Returns the pickup stage plus 50, or 0 if the index is out of range or the quest does
        /// not define that stage.
        /// </summary>
        private ushort PlacementStage(IReadOnlyList<string> aliases, string bindingPrefix, int index)
        {
            if (index < 0 || index >= aliases.Count)
                return 0;
            uint form = Story.BoundForm(bindingPrefix + (index + 1).ToString("00"));
            var observed = (ushort)(WatchedStage(form) + 50);
            return Story.DefinesStage(observed) ? observed : (ushort)0;
        }

        /// <summary>
        /// Searches the player alias's scripts for the first script that watches the form with a
        /// nonzero stage, and returns 0 if no script matches or there is no "Player" alias.
        /// </summary>
        private ushort WatchedStage(uint form)
        {
            if (form == 0)
                return 0;
            uint alias = Story.AliasNamed("Player");
            if (alias == uint.MaxValue)
                return 0;
            return Story.Plan.AliasScriptsFor(alias)
                .Where(script => script.WatchedForms.Contains(form) && script.StageToSet != 0)
                .Select(script => script.StageToSet)
                .FirstOrDefault();
        }

        private void ReconcileCollectedItems()
        {
            // Only the array lengths are used here; the binding names are rebuilt with the same
            // "01".."NN" suffixes that FindItemStage uses.
            var aliases = PackageAliases.Select((_, i) => "pW05_Package" + (i + 1).ToString("00"))
                .Concat(TopoAliases.Select((_, i) => "pW05_Topo" + (i + 1).ToString("00")));
            foreach (string binding in aliases)
            {
                uint form = Story.BoundForm(binding);
                ushort stage = WatchedStage(form);
                if (form == 0 || stage == 0 || Story.HasStage(stage))
                    continue;
                // Raising the pickup stage here goes through OnStoryStage as a normal pickup
                // would, so the actor values and placement stages follow.
                if ((Story.OwnerActor?.Inventory.GetItem(form)?.Count ?? 0) > 0)
                    SetStage(stage);
            }
        }

        private void TryFinishVaultGate()
        {
            if (Story.HasStage(2100) && Story.HasStage(2200))
                SetStage(2300);
        }

        private void FillPlayer()
        {
            uint alias = Story.AliasNamed("Player");
            if (alias != uint.MaxValue && Story.OwnerActor != null)
                Story.FillAlias(alias, Story.OwnerActor.EntityId);
        }

        private void CreatePrivatePlacedAlias(string aliasName)
        {
            uint alias = Story.AliasNamed(aliasName);
            if (alias != uint.MaxValue)
                Story.TryCreatePrivatePlacedAlias(alias);
        }

        /// <summary>
        /// Skipped when the binding does not resolve or there is no owner. A nonzero value sets the
        /// flag argument, and the value is also passed truncated to short.
        /// </summary>
        private void SetActorValue(string binding, float value)
        {
            uint avifID = Story.BoundForm(binding);
            if (avifID == 0 || Story.OwnerActor == null)
                return;

            Story.OwnerActor.SetActorValue(avifID, value, value != 0f, 0f, 0f, 0f, (short)value);
        }

        /// <summary>
        /// Filters out stage 0, inactive stories, undefined stages and stages already set, which
        /// lets callers raise stages repeatedly without side effects.
        /// </summary>
        private void SetStage(ushort stage)
        {
            if (stage != 0 && Story.Active && Story.DefinesStage(stage) && !Story.HasStage(stage))
                Story.SetStage(stage);
        }
    }
}
