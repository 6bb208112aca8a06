/*
 * Runs one quest's script: each stage it reaches refills a fixed set of named aliases from the
 * plan, and some stages also set a later stage once every stage in a group is present.
 * OnStoryStage sends alias lists to Fill and stage joins to SetWhenAll. Both helpers read and
 * write quest state only through Story, so the order in which stages arrive decides when a join
 * stage is set.
 */
using System.Linq;
using System.Numerics;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.QuestsContainer;

public sealed class W05_MQS_201P : StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData) { QuestIndex = FormIndexLists.Quests.W05_MQS_201P; base.Init(eventData); }
    internal override void OnStoryStarted() => Fill("Player","TerminalMotherlodeControl","TriggerHornwrightLab","MapMarker_HornwrightIndustrial");
    internal override void OnStoryStage(ushort stage)
    {
        switch (stage)
        {
            case 100: case 125: case 150:
                Fill("TerminalMotherlodeControl","TriggerHornwrightLab","MapMarker_HornwrightIndustrial");
                // The if governs only Story.SetStage(150,true); SetWhenAll and return run for each
                // of 100, 125 and 150. Reaching 100 while 150 is unset and the owner's completed
                // quest indexes contain 180 sets 150 directly.
                if(stage==100 && !Story.HasStage(150) && (Story.OwnerActor?.completedQuestIndexes.Contains(180u) ?? false))
                Story.SetStage(150,true); SetWhenAll(175,125,150); return;
            case 175: case 200: Fill("TerminalMotherlodeControl","MotherlodeDrillActivatorSaferoom"); return;
            case 300: case 310: Fill("KeycardReaderQT","KeycardEstate01","KeycardEstate02","TriggerHornwrightEstate","TriggerHornwrightEstateElevator","MapMarker_HornwrightEstate"); return;
            case 325: case 400: Fill("TriggerHornwrightEstate","TriggerHornwrightEstateElevator","KeycardClue01_Terminal","KeycardClue02_RSVP","KeycardClue03_Newspaper","KeycardClue04_LegalNote"); return;
            // Each of 425 to 429 checks the join, so 430 is set by whichever stage arrives while
            // 426, 427, 428 and 429 are all present.
            case 425: case 426: case 427: case 428: case 429: Fill("KeycardClue01_Terminal","KeycardClue02_RSVP","KeycardClue03_Newspaper","KeycardClue04_LegalNote","KeycardPrinterActivator"); SetWhenAll(430,426,427,428,429); return;
            case 430: case 449: Fill("KeycardClue01_Terminal","KeycardPrinterActivator","HornwrightSaferoomKeycard"); return;
            case 450: case 490: Fill("HornwrightSaferoomKeycard","SafeRoomGate","TriggerHornwrightSaferoom_Door","TriggerHornwrightSaferoom_Scene","PenelopeSaferoom"); return;
            case 500: case 600: Fill("PenelopeSaferoom","MotherlodeDrillActivatorSaferoom","SafeRoomPennyEnableMarker"); return;
            case 700: case 725: Fill("PipBoyKit","PipboySchematic","PipBoyKitQT","RobotVertibotActivator","MapMarker_VaultTecU","MapMarker_Summersville"); return;
            // 730 and 731 fill no aliases; they only feed the join into 750.
            case 730: case 731: SetWhenAll(750,730,731); return;
            case 750: case 800: case 850: Fill("PenelopeSaferoom","PipBoyKit","PipboySchematic","SafeRoomGate"); return;
            case 900: case 901: case 925: case 950: Fill("RobotEyebotLocationQT","RobotEyebotPartContainer","RobotRobobrainLocationQT","RobotVertibotActivator","HWS_Elevator2_QT","HWS_Elevator3_QT"); return;
            // 951 to 953 likewise only feed the join into 975.
            case 951: case 952: case 953: SetWhenAll(975,951,952,953); return;
            case 975: case 1000: Fill("PenelopeSaferoom","SafeRoomGate","CollectedRobotPartEyebot","CollectedRobotPartRobobrain","CollectedRobotPartVertibot"); return;
            case 1200: Fill("PaigeSettlerHQ","HQ_PaigeFurn"); return;
        }
    }
    /// <summary>
    /// Sets target at most once: only when it is unset and every requirement is set. An empty
    /// requirements array makes All true, so target would then be set with no condition.
    /// </summary>
    private void SetWhenAll(ushort target,params ushort[] requirements)
    { if (!Story.HasStage(target) && requirements.All(Story.HasStage)) Story.SetStage(target,true); }
    /// <summary>
    /// Resolves each name to an alias id. uint.MaxValue marks a name with no alias, and that name
    /// is skipped, so an unknown name is ignored rather than failing the whole fill.
    /// </summary>
    private void Fill(params string[] names)
    {
        foreach (var name in names)
        {
            var alias=Story.AliasNamed(name);
            if(alias!=uint.MaxValue) Story.TryFillAliasFromPlan(alias);
        }
    }
}
