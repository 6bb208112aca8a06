/*
 * Collects stein items from players into a running tally until a target total is reached. It then
 * chooses one of three report pages based on how many of the donated steins were the valid form.
 * Donate is the working entry point: it updates Count and ValidCount and calls PrintAnalysis once
 * the total is met. PrintAnalysis sets Analysed, which makes later Donate calls on the same
 * instance return 0. The Papyrus Run overloads do nothing here.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class E01F_Fasnacht_SteinAnalysis(VMAD esmData, WorldStateService worldStateService)
            : ScriptBase(esmData, worldStateService)
    {
        /// <summary>Steins donated so far.</summary>
        public int Count { get; private set; }
        /// <summary>
        /// The part of Count that came from the ValidSteins form. It rises only together with
        /// Count, so it never exceeds Count.
        /// </summary>
        public int ValidCount { get; private set; }
        public bool Analysed { get; private set; }

        public override void Init() { }
        public override void Run(AccountSession session, TesObject tesObject) { }
        public override void Run(TesObject tesObject) { }
        public override void Run(Actor actor, TesObject tesObject) { }
        public override void Dispose() { }

        /// <summary>
        /// Evaluated on each use, with totalCount and then 10 passed as fallbacks to the TotalCount
        /// lookup.
        /// </summary>
        private int TotalCount => GetIntProperty("TotalCount", GetIntProperty("totalCount", 10));

        /// <summary>Takes up to TotalCount steins in total from a player and prints the report
        /// once TotalCount is in.</summary>
        public int Donate(Actor player)
        {
            if (player == null || Analysed)
                return 0;
            var list = worldStateService.DataService.Get<FLST>(GetObjectProperty("SteinsFormList"));
            uint valid = GetObjectProperty("ValidSteins");
            int donated = 0;
            foreach (var form in list?.Formids ?? Enumerable.Empty<uint>())
            {
                // need is recomputed for each form so the tally stops exactly at TotalCount.
                // Example: with TotalCount 10, Count 7 and 5 of the first form held, give is 3 and
                // Count reaches 10. The next form then breaks the loop.
                int need = TotalCount - Count;
                if (need <= 0)
                    break;
                int give = Math.Min((int)worldStateService.Inventories.GetQuantity(player.EntityId, form), need);
                if (give > 0)
                {
                    worldStateService.Inventories.RemoveSome(player.EntityId, form, (uint)give, true);
                    Count += give;
                    donated += give;
                    if (form == valid)
                        ValidCount += give;
                }
            }
            // The report goes to the player whose donation completed the total, and that player
            // also receives the page.
            if (Count >= TotalCount)
                PrintAnalysis(player);
            return donated;
        }

        private void PrintAnalysis(Actor player)
        {
            Analysed = true;
            // Good when every donated stein was valid, Bad when none were, Mixed otherwise. For
            // example, 4 valid out of 10 gives Mixed.
            string branch = ValidCount >= Count ? "Analysis_Good"
                    : ValidCount == 0 ? "Analysis_Bad" : "Analysis_Mixed";
            uint pageForm = GetObjectProperty(branch);
            // A missing printer, a zero FinalReport or a zero page form skips only that step, and
            // the rest still runs.
            var printer = worldStateService.ObjectManager[GetObjectProperty("Printer")];
            if (printer != null)
                DotMatrixPrinterScript.PlayPrintPulse(worldStateService, printer);
            uint finalReport = GetObjectProperty("FinalReport");
            if (finalReport != 0)
                worldStateService.CellManager.SetWorldReferenceEnabled(finalReport, true);
            if (pageForm != 0)
                worldStateService.Inventories.AddItem(player.EntityId, pageForm, 1, (sbyte)EquipIndex.DEFAULT,
                        true, ItemTransferReason.QUEST, false, false, null, false, true);
            Logging.Write(LogLevel.INFO, "E01F_Fasnacht_SteinAnalysis: {0} of {1} steins real -> {2} ({3:X8})",
                    ValidCount, Count, branch, pageForm);
        }
    }
}
