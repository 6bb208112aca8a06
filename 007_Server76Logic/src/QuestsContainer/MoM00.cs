using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System.Numerics;
using Server76.Common.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// QUST_006EA1C2 <Game::MoM00Quest>. The player searches the parlor and opens its secret
/// door, then reaches Cryptos's marker, which completes the quest.
/// </summary>
public sealed class MoM00 : MoMQuestBase
{
    /// <summary>
    /// Compared squared, so 256 becomes 65536.
    /// </summary>
    private const float CryptosArrivalRadius = 256; // arrival distance around Cryptos's marker

    /// <summary>
    /// 0 means no watch is running. Otherwise this holds the timer id.
    /// </summary>
    private uint cryptosArrivalTimer;

    /// <summary>
    /// Sets the quest index.
    /// </summary>
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = Quests.QUST_006EA1C2_GAMEMOM00QUEST;

        base.Init(eventData);
    }

    /// <summary>
    /// The stage that mentions "Search the Body".
    /// </summary>
    protected override ushort InitialPlayableStage => Story.StageMentioning("Search the Body");

    /// <summary>
    /// On the parlor stage, fills the secret-door trigger. On the secret stage, fills Cryptos
    /// and starts the arrival watch. Every other stage stops the watch.
    /// </summary>
    internal override void OnStoryStage(ushort stage)
    {
        base.OnStoryStage(stage);

        // base.OnStoryStage may have ended the quest or moved it on. Only the still-current stage
        // is handled.
        if (!Story.Active || Story.CurrentStage != stage)
        {
            return;
        }

        ushort parlorStage = Story.StageMentioning("Search the Parlor");

        if (stage == parlorStage)
        {
            uint secretDoorAliasId = Story.AliasNamed("MoM00FrontParlorSecretDoorTrigger");

            if (secretDoorAliasId != uint.MaxValue)
            {
                Story.TryFillAliasFromPlan(secretDoorAliasId);
            }

            StopCryptosArrivalWatch();

            return;
        }

        ushort secretStage = Story.StageMentioning("Discover the Secret");

        if (stage == secretStage)
        {
            // The secret objective is completed once the player reaches Cryptos's marker.
            uint cryptosAliasId = Story.AliasNamed("Cryptos");

            if (cryptosAliasId != uint.MaxValue)
            {
                Story.TryFillAliasFromPlan(cryptosAliasId);
            }

            StartCryptosArrivalWatch();

            return;
        }

        // Any other stage, including "Complete", ends the watch.
        StopCryptosArrivalWatch();
    }

    /// <summary>
    /// Watches only the "opened" event of the parlor's secret-door trigger.
    /// </summary>
    internal override bool WatchesStoryAliasEvent(uint aliasId, string kind)
    {
        return kind == "opened" && aliasId == Story.AliasNamed("MoM00FrontParlorSecretDoorTrigger");
    }

    /// <summary>
    /// Completes the parlor objective and moves to the secret stage when the owning player
    /// opens the secret door during the parlor stage.
    /// </summary>
    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        ushort parlorStage = Story.StageMentioning("Search the Parlor");
        ushort secretStage = Story.StageMentioning("Discover the Secret");

        // A secretStage of 0 means no stage mentions "Discover the Secret". Returning false leaves
        // the event unhandled.
        if (kind != "opened" || actorEntityId != Story.OwningPlayer || Story.CurrentStage != parlorStage ||
            aliasId != Story.AliasNamed("MoM00FrontParlorSecretDoorTrigger") || secretStage == 0)
        {
            return false;
        }

        // The objective is completed before the stage is set, because SetStage re-enters
        // OnStoryStage and starts the watch.
        Story.CompleteObjective((short)parlorStage);
        Story.SetStage(secretStage, true);

        return true;
    }

    /// <summary>
    /// Stops the arrival watch before the quest finishes.
    /// </summary>
    internal override void OnStoryFinishing(bool failed)
    {
        // The watch is stopped first so the timer cannot fire after the quest finishes.
        StopCryptosArrivalWatch();

        base.OnStoryFinishing(failed);
    }

    /// <summary>
    /// Polls every half second whether the owning player is in the location of Cryptos's marker
    /// and within the arrival radius of it. It then completes the secret objective, sets the
    /// "Complete" stage and completes the quest.
    /// </summary>
    private void StartCryptosArrivalWatch()
    {
        // Prevents a second timer if the secret stage is entered again.
        if (cryptosArrivalTimer != 0)
        {
            return;
        }

        uint aliasId = Story.AliasNamed("Cryptos");
        uint forcedRef = aliasId != uint.MaxValue ? Story.Plan.ForcedRefFor(aliasId) : 0;
        // The marker's cell is the parent form of the forced reference. It is 0 when the alias is
        // missing or the form is not a TESObjectREFR.
        uint markerCell = (Story.World.ESM?.GetRawForm(forcedRef) as TESObjectREFR)?.ParentObjectFormId ?? 0;
        // The raw form is read with its node tag ("REFR" when unknown), falling back to the data
        // service.
        REFR marker = forcedRef != 0
            ? Story.World.ESM?.GetRawTyped<REFR>(forcedRef, Story.World.ESM.GetRawNode(forcedRef)?.Tag ?? "REFR") ?? Story.World.DataService.Get<REFR>(forcedRef)
            : null;

        // No watch starts without a position and cell. The timer id stays 0, so a later call can
        // try again.
        if (marker?.Position == null || markerCell == 0)
        {
            return;
        }

        Vector3 markerPosition = marker.Position.ToVector3();
        ushort secretStage = Story.StageMentioning("Discover the Secret");

        float radiusSquared = CryptosArrivalRadius * CryptosArrivalRadius;

        cryptosArrivalTimer = Story.World.TimerService.CreateTimer(0.5, timerId =>
        {
            Actor owner = Story.OwnerActor;

            // Returning here keeps the timer alive. It is deleted only on arrival or by
            // StopCryptosArrivalWatch.
            if (!Story.Active || Story.CurrentStage != secretStage || owner == null)
            {
                return;
            }

            // Both ids go through ResolveLocation so they are compared in the same form.
            uint inZone = Story.World.WorldSim.ResolveLocation(owner.LocationId);
            uint inMarker = Story.World.WorldSim.ResolveLocation(markerCell);

            if (inZone != inMarker)
            {
                return;
            }

            // The owner's position is wrapped into the marker's cell frame before measuring.
            Vector3 wrapped = ObjectManager.WrapToCellFrame(owner.Position, markerPosition);

            if (Vector3.DistanceSquared(wrapped, markerPosition) > radiusSquared)
            {
                return;
            }

            // The id is cleared before SetStage below re-enters OnStoryStage. Its
            // StopCryptosArrivalWatch call then returns early instead of deleting the timer a
            // second time.
            Story.World.TimerService.Delete(timerId);

            cryptosArrivalTimer = 0;

            Story.CompleteObjective((short)secretStage);

            ushort endStage = Story.StageMentioning("Complete");

            // 0 means no stage mentions "Complete", so no stage is set.
            if (endStage != 0)
            {
                Story.SetStage(endStage, true);
            }

            // Setting the "Complete" stage may already end the quest, so it is completed only
            // while still active.
            if (Story.Active)
            {
                Story.CompleteQuest();
            }
        });
    }

    /// <summary>
    /// Stops the arrival watch.
    /// </summary>
    private void StopCryptosArrivalWatch()
    {
        if (cryptosArrivalTimer == 0)
        {
            return;
        }

        Story.World.TimerService.Delete(cryptosArrivalTimer);

        cryptosArrivalTimer = 0;
    }
}
