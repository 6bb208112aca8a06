/*
 * Fires random explosions from a launcher object on each update poll. Run rate-limits each
 * launcher by EntityId and checks the active-launcher keyword. It then rolls a shot count, and for
 * each shot draws from the single-use or multi-use form list, spawning an explosion at the
 * launcher's position.
 */
using Server76.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System.Collections.Concurrent;
namespace Server76.Logic.Papyrus.Scripts;

public class EN06_FireworksLauncherScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    /// <summary>
    /// This map is static and keyed by EntityId, so the timer for one launcher is shared by every
    /// instance of this script.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, double> nextCheck = new();

    public override bool PollsOnUpdate => true;

    public override void Run(TesObject tesObject)
    {
        if (tesObject == null || tesObject.Deleted)
            return;

        var now = worldStateService.Timestamp;

        if (nextCheck.TryGetValue(tesObject.EntityId, out var next) && now < next)
            return;

        // The next check time is set before the keyword test, so an inactive launcher is also
        // re-examined only once per interval. Example: a value of 5 gives now + 5000; values of 0
        // or below are raised to 1, giving now + 1000.
        nextCheck[tesObject.EntityId] = now + (Math.Max(1, GetIntProperty("iFireCheckTimerLength", 5)) * 1000.0);

        var keywordFormId = GetObjectProperty("EN06_ActiveFireworksLauncherKeyword");
        if (keywordFormId == 0)
            return;

        var activeKeyword = worldStateService.QuestManager.QuestObjectHasKeyword(tesObject, tesObject.originalFormID, keywordFormId);
        // A null result counts as the keyword being absent.
        if (!(activeKeyword ?? false))
            return;

        var minShots = GetIntProperty("iMinShots", 1);
        // maxShots is clamped up to minShots. The +1 is needed because Next excludes its upper
        // bound, so the defaults give 1 to 4 shots.
        var maxShots = Math.Max(minShots, GetIntProperty("iMaxNumShots", 4));
        var shots = Random.Shared.Next(minShots, maxShots + 1);
        var singleChance = GetFloatProperty("fSingleShotPercentage", 0.75f);

        for (int i = 0; i < shots; i++)
        {
            // NextSingle returns a value in [0,1), so with the default 0.75 about three shots in
            // four use the single-use list.
            var listId = GetObjectProperty(Random.Shared.NextSingle() < singleChance
                ? "EN06_SingleuseFireworks"
                : "EN06_MultiuseFireworks");

            var formIds = worldStateService.DataService.Get<FLST>(listId)?.Formids;
            if (formIds == null || formIds.Count == 0)
                continue;

            var explosionFormId = formIds[Random.Shared.Next(formIds.Count)];
            var signature = worldStateService.DataService.GetSignatureByFormID(explosionFormId);

            // A picked entry that is not an EXPL record produces nothing for that shot.
            if (signature?.Signature == Server76.Common.Common.WorldSpaceSignature.EXPL)
                worldStateService.CreateExplosion(tesObject.EntityId, tesObject.LocationId, explosionFormId, tesObject.Position);
        }
    }

    public override void Init()
    {
    }

    public override void Dispose()
    {
    }
}
