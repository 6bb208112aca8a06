using System.Diagnostics;
using System.Net;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.ModSupport;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses.ObjectRefr;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Services.ServiceClasses;

public partial class WorldStateService : ServiceBase
{
    /// <summary>
    /// This is Appalachia's formid
    /// </summary>
    public const uint Appalachia = 2480661;

    /// <summary>
    /// Create a spawn in the world.
    /// </summary>
    /// <param name="entityId">The entityId to use to spawn it, useful if loading from the database</param>
    /// <param name="resourceId">This is what is spawned, could be another entityId, or a formid</param>
    /// <param name="lookupResid">Allow the server to do a lookup to change the interior/exterior spawn point</param>
    /// <param name="position">The spawn position of the entity</param>
    /// <param name="rotation">The spawn rotation of the entity</param>
    /// <param name="name">If it's an actor, you can provide a name override</param>
    /// <param name="targetActor"></param>
    /// <param name="raceindex"></param>
    /// <param name="hostilestate"></param>
    /// <param name="baseCreature">If it's an actor, do a base actor override</param>
    /// <param name="spawnlocation"></param>
    /// <param name="uikeyword0">Behaviour keyword</param>
    /// <param name="uikeyword1">Behaviour keyword</param>
    /// <param name="uikeyword2">Behaviour keyword</param>
    /// <param name="uikeyword3">Behaviour keyword</param>
    /// <param name="baseHealth">The health to use on the actor</param>
    /// <param name="reconTargetEnabled">Can it see players?</param>
    /// <param name="inCombat">(bool) NEEDS AI: Put the creature into aggressive combat mode</param>
    /// <param name="keepPaused">(bool) NEEDS AI: Keep the actor from moving</param>
    /// <param name="altBehavior"></param>
    /// <param name="skipLoadout"></param>
    /// <param name="scale">Scale of the object</param>
    /// <param name="essential">Is it essential to the conditions?</param>
    /// <param name="boss">Is it classed as a boss?</param>
    /// <param name="isProtected">Natural protections, ghoul, child, robot, etc</param>
    /// <param name="playerProtected"></param>
    /// <param name="animation"></param>
    /// <param name="levelMin"></param>
    /// <param name="levelMax"></param>
    /// <param name="leveloffset"></param>
    public Actor? CreateSpawn(uint entityId, uint resourceId, bool lookupResid, Vector3 position, string name,
        NPCs npc, Actor? targetActor = null, RaceList raceindex = RaceList.Player, bool hostilestate = true, NPCs baseCreature = NPCs.HumanMaleBase, uint spawnlocation = Appalachia,
        Vector3 rotation = new Vector3(), uint altBehavior = 0, bool skipLoadout = false, bool isProtected = false,
        bool playerProtected=false, bool essential = false, bool boss = false, NPCs animation = 0x00, uint uikeyword0 = 0x00, uint uikeyword1 = 0x00, uint uikeyword2 = 0x00, uint uikeyword3 = 0x00,
        float baseHealth = 150, bool reconTargetEnabled = false, bool inCombat = false, bool keepPaused = false,
        float scale = 1, ushort levelMin = 5, ushort levelMax = 50, sbyte leveloffset = 0)
    {

        // Arguments are passed by position, and many of them share a type (uint, bool, NPCs).
        // Reordering parameters in either signature would silently mismatch them, so this list
        // must follow Spawners.CreateSpawn exactly.
        return Spawners.CreateSpawn(
            entityId,
            resourceId,
            lookupResid,
            position,
            name,
            npc,
            targetActor,
            raceindex,
            hostilestate,
            baseCreature,
            spawnlocation,
            rotation,
            altBehavior,
            skipLoadout,
            isProtected,
            playerProtected,
            essential,
            boss,
            animation,
            uikeyword0,
            uikeyword1,
            uikeyword2,
            uikeyword3,
            baseHealth,
            reconTargetEnabled,
            inCombat,
            keepPaused,
            scale,
            levelMin,
            levelMax,
            leveloffset
        );
    }

    #region Server Utility
    /// <summary>
    /// Add the account session to the active peers, sync them, and notify plugins of a player join
    /// </summary>
    /// <param name="accountSession"></param>
    public void AddToActivePeers(AccountSession accountSession)
    {
        Logging.Write(LogLevel.Debug, "Adding Account {0}:{1} to Active Playable Actor with name {2} ({3})", accountSession.AccountInfo.Id, accountSession.PlayerSession.Id, accountSession.PlayerSession.Name, accountSession.ActiveActor.EntityId.ToHex());
        // Make sure the actor and peer is added
        ActorManager.AddActor(accountSession.ActiveActor);
        ActorManager.AddPeer(accountSession);
        // Runs after the actor and peer are both registered, and before join events and plugins
        // see the session.
        QueueService.Register(accountSession);

        // Fire off events related to the actor joining the server
        EventService.OnClientConnect(accountSession);
            
        // Send out a notification to plugins that the player has joined as long as there are subscribers to the event
        if (Mods?.Events.HasHandlers("playerJoin") ?? false)
        {
            // When Mods is null or nothing subscribes to playerJoin, no event object is built or
            // raised.
            Mods.Events.Raise("playerJoin", new PlayerJoinEvent(accountSession));
        }

        
    }
    #endregion

    /// <summary>
    /// Have a random commander spawn and insult any player character
    /// </summary>
    /// <param name="source"></param>
    /// <param name="entity"></param>
    public void InsultTarget(uint source, uint entity)
    {
        // Ensure we've not got a bum entityid
        if (entity != 0)
        {
            // This stays null for any entity that is not a connected peer, so only player
            // characters are insulted.
            Actor? targetActor = null;
            // Get the target character for the conversation
            if (ActorManager.TryGetPeer(entity, out var targetPeer))
            {
                targetActor = targetPeer.ActiveActor;
            }

            if (targetActor != null)
            {
                // Get random insult
                int randomIndex = MersenneRandom.Random(0, insults.Count);
                // The insult and the follow-up are drawn independently, so any insult can pair
                // with any follow-up.
                int randomIndex2 = MersenneRandom.Random(0, followup.Count);
                // Build insult and follow up sentece
                uint insult = insults[randomIndex];
                uint followup_t = followup[randomIndex2];

                // Play the insult
                DialogueManager.PlayDialog(insult, source, targetActor, question: uint.MaxValue);
                    
                // Play the follow up
                DialogueManager.PlayDialog(followup_t, source, targetActor, question: uint.MaxValue);
            }
        }
    }

    /// <summary>
    /// Play a random insult to everyone
    /// </summary>
    public void InsultEveryone()
    {
        // The pair is picked once before the loop, so every player hears the same insult and
        // follow-up.
        int randomIndex = MersenneRandom.Random(0, insults.Count);
        int randomIndex2 = MersenneRandom.Random(0, followup.Count);

        foreach (var account in ActorManager.GetPeers())
        {
            uint insult = insults[randomIndex];
            uint followup_t = followup[randomIndex2];
            // Each player's own actor is both the speaker and the listener, so no commander has to
            // be spawned.
            DialogueManager.PlayDialog(insult, account.ActiveActor.EntityId, account.ActiveActor, question: uint.MaxValue);
                
            DialogueManager.PlayDialog(followup_t, account.ActiveActor.EntityId, account.ActiveActor, question: uint.MaxValue);
        }
    }

    /// <summary>
    /// Create an explosion of any device at the position specified
    /// </summary>
    /// <param name="explosion"></param>
    /// <param name="locationId"></param>
    /// <param name="causedBy"></param>
    /// <param name="explosionPosition"></param>
    public void CreateExplosion(uint causedBy, uint locationId, uint explosion, Vector3 explosionPosition)
    {
        // Create and spawn an explosion
        ObjectManager.CreateAndSpawnObject(PoolService.GetFreeID(PoolTypes.ENTITY), explosion, explosion, 1, new(), explosionPosition, locationId);

        // Register the ignition at the explosion position
        Papyrus.Scripts.TrapDamageHelper.RegisterIgnition(this, explosionPosition, locationId);
    }

    public AccountSession GetAccountSession(EndPoint sender)
    {
        // Returns null when no active peer matches the endpoint.
        return ActorManager.GetPeers().FirstOrDefault(item => Equals(item.UDPEndPoint, sender));
    }

    public AccountSession GetAccountSession(ushort session)
    {
        // Fast path through the client-id map. A mapping is trusted only if the session still
        // carries that id and is connected; otherwise it is unmapped before the fallback scan.
        if (ActorManager.TryGetSessionByClientId(session, out var mapped))
        {
            if (mapped.ClientId == session && !mapped.IsDisconnected)
            {
                return mapped;
            }

            ActorManager.UnmapClientId(session);
        }

        // Fallback linear scan over all peers. A hit is cached in the map so the next lookup takes
        // the fast path; a miss returns null.
        var found = ActorManager.GetPeers().FirstOrDefault(item => item.ClientId == session && !item.IsDisconnected);
        if (found != null)
        {
            ActorManager.MapClientId(session, found);
        }

        return found;
    }

    /// <summary>
    /// Dispose of all child objects
    /// </summary>
    public void DisposeChildObjects()
    {
        // The actor and peer registry is cleared before the UDP socket and the managers are
        // disposed.
        ActorManager.Clear();
        UDP.Dispose();
        ObjectManager.Dispose();
        WeatherManager.Dispose();
        TeamManager.Dispose();
        EffectsManager.Dispose();
        ActivateManager.Dispose();
        EventQuestManager.Dispose();
        QuickPlayManager.Dispose();
        WorldSim.Dispose();
    }

    private static readonly uint[] RandomEncounterTriggerBases = new uint[]
    {
        0x2DFE5, 0x2E503, 0x2E504, 0x2E505, 0x2E507, 0x3CB532, 0x560106,
    };

    /// <summary>
    /// Every message of type T triggers a delayed save of the sender's active actor. The session or
    /// its actor may be null here, and that null is passed on to RequestPlayerSave.
    /// </summary>
    private void SavePlayerOnMessage<T>(string reason, double delaySeconds = 2) where T : BaseGameNetworkMessage
    {
        EventService.Subscribe<T>((session, msg) =>
        {
            RequestPlayerSave(session?.ActiveActor, reason, delaySeconds);
        });
    }

    private void OnReviveHoldStarted(AccountSession session, BaseGameNetworkMessage msg)
    {
        // The direct cast throws if this handler is subscribed to any message type other than
        // BabylonRequestReviveTarget.
        var targetId = ((BabylonRequestReviveTarget)msg).ReviveTargetEntityID;

        Logging.Write(LogLevel.Debug, "Revive hold started by {0} on {1}", session.ActiveActor?.EntityId.ToHex(), targetId.ToHex());

        // A revive starts only when the reviver has an active actor and the target id resolves to
        // a known actor.
        if (session.ActiveActor != null && ActorManager.TryGetActor(targetId, out var target))
        {
            target.BeginRevive(session.ActiveActor);
            return;
        }

        Logging.Write(LogLevel.Debug, "Revive hold target {0} is not a known actor", targetId.ToHex());
    }

    private void OnReviveCompleted(AccountSession session, BaseGameNetworkMessage msg)
    {
        // The direct cast requires this handler to be subscribed only to ReviveTargetMsg.
        var m = (ReviveTargetMsg)msg;

        Logging.Write(LogLevel.Debug, "Revive completed by {0} on {1} (alt item {2})", session.ActiveActor?.EntityId.ToHex(), m.EntityId.ToHex(), m.UseAltHealItem);

        if (session.ActiveActor != null && ActorManager.TryGetActor(m.EntityId, out var target))
        {
            target.TryRevive(session.ActiveActor, m.UseAltHealItem);
            return;
        }

        Logging.Write(LogLevel.Debug, "Revive target {0} is not a known actor", m.EntityId.ToHex());
    }
}
