/*
 * Reacts to one quest's stages: most stages refill named aliases through Fill, stage 500 also
 * releases the recalibrated liberator actor to roam, and several stages forward straight to a
 * later stage. Each forward checks HasStage first, so a stage already reached is not set again.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.QuestsContainer;

public sealed class W05_MQS_202P : StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData) { QuestIndex = FormIndexLists.Quests.W05_MQS_202P; base.Init(eventData); }
    internal override void OnStoryStarted() => Fill("Player","HQ_Actor_Paige","HQ_Actor_Jen","LiberatorHomeland_QT");
    internal override void OnStoryStage(ushort stage)
    {
        switch (stage)
        {
            case 50: case 100: Fill("HQ_Actor_Jen","LiberatorHomeland_QT"); break;
            case 200: case 201: case 202: Fill("HQ_Actor_Jen","HQ_Actor_Penny","HQ_Scene1a_TV","HQ_Activator_LiberatorPlacement"); break;
            case 300: Fill("Whitesprings7thHoleTrigger","Actor_RecalibratedLiberator"); break;
            case 500: StartLiberatorRun(); break;
            case 600: case 700: case 720: Fill("SecretDoor","TL_Interior_InitialTrigger","TL_Instance_Actor_Jen","TL_Instance_Actor_Spy"); break;
            // Any of 750, 751 or 752 sets 800; because of the HasStage check, only the first of
            // them to arrive does.
            case 750: case 751: case 752: if (!Story.HasStage(800)) Story.SetStage(800,true); break;
            case 800: Fill("HQ_Actor_Jen","HQ_Actor_Paige"); break;
            case 899: if (!Story.HasStage(900)) Story.SetStage(900,true); break;
            case 900: Fill("HQ_Actor_Paige"); break;
            // 999 forwards to 9000, which has no case of its own here.
            case 999: if (!Story.HasStage(9000)) Story.SetStage(9000,true); break;
        }
    }
    /// <summary>
    /// Fills the liberator and path aliases first, so the actor alias can be resolved. It returns
    /// quietly if the alias is missing, its entity is not an Actor, or the actor has no AI.
    /// Otherwise it enables roaming and re-evaluates the AI against the actor's spawn packages.
    /// </summary>
    private void StartLiberatorRun()
    {
        Fill("Actor_RecalibratedLiberator","LiberatorPath01","LiberatorPath02","LiberatorPath03","SecretDoor");
        var alias=Story.AliasNamed("Actor_RecalibratedLiberator");
        if(alias==uint.MaxValue || Story.ResolveEntity(Story.GetAliasEntityId(alias)) is not Actor actor || actor.AI==null) return;
        actor.AI.SetCanRoam(true); actor.AI.ReevaluatePackages(actor.SpawnPackages);
    }
    /// <summary>
    /// Names with no alias (uint.MaxValue) are skipped, as in the other quest scripts.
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
