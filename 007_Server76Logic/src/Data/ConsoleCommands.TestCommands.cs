/*
 * Debug console commands that look up a player account by name and then drive one world subsystem
 * directly: quests and events, object animation and multi-state activators, holiday decorations, a
 * test projectile, PvP and bounty state, a race swap, curve tables, and raw socket or push
 * messages. Hex arguments go through uint.TryParse with HexNumber, so text that is not valid hex
 * becomes 0 rather than throwing. Messages go either to one account through QueueService or to
 * every client through QueueAll. Some commands delay their follow-up messages with TimerService or
 * a background task. A static dictionary and a compass-direction helper sit at the end.
 */
using System.Globalization;
using System.Text.Json;
using Server76.Logic.Common;
using Server76.Logic.Common.Commands;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus.Source;
using Server76.Logic.QuestsContainer;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.Services.ServiceClasses.HTTPShared;
using Server76.Logic.World;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.Quest.Base;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Common.FormIDRemapper;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using System.Threading;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace Server76.Logic.Data;

public partial class ConsoleCommands
{
    [Command("debate", "*", "Start the EN06 Watoga Civic Center debate (podium votes/tick, enemy waves, winner becomes President)", "player")]
    public void Debate(string playerName)
    {
        // The lookup result is null-checked together with its ActiveActor, so an unknown name and
        // a logged-in account with no actor both end at the log line.
        var session = accountService.GetAccountByPlayername(playerName);
        if (session?.ActiveActor == null)
        {
            Logging.Write(LogLevel.Info, "debate: no active actor for {0}", playerName);
            return;
        }
        Logging.Write(LogLevel.Info, "debate: opening EN06 debate for {0}", playerName);
        // The forced start passes the session rather than an actor, so the event quest is opened
        // for that account.
        worldState.StoryManager.StartEventQuestForced(2836352u, session);
    }
    [Command("wanderingboss", "*", "playername", "[keywordHex]")]
    public void wanderingboss(string playerName, string keyword = null)
    {
        var actor = accountService.GetAccountByPlayername(playerName)?.ActiveActor;
        if (actor == null)
        {
            Logging.Write(LogLevel.Info, "wanderingboss: no active actor for {0}", playerName);
            return;
        }

        // keywordId stays 0 when no keyword is given, and TryParse also writes 0 on bad hex, so
        // both cases reach TriggerWanderingBoss as keyword 0.
        uint keywordId = 0;
        if (!string.IsNullOrWhiteSpace(keyword))
            uint.TryParse(keyword, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out keywordId);

        // The quest is fetched from the private-quest registry by its key and must also pass the
        // type pattern; a different object under that key is reported the same as a missing one.
        if (worldState.QuestManager.ActivePrivateQuests.TryGetValue(0x19B932u, out var registered) && registered is GQ_WanderingBoss wbQuest)
        {
            Logging.Write(LogLevel.Info, "wanderingboss: spawning wandering boss for {0} (keyword 0x{1:X8})", playerName, keywordId);
            wbQuest.TriggerWanderingBoss(actor, keywordId);
        }
        else
            Logging.Write(LogLevel.Info, "wanderingboss: GQ_WanderingBoss is not registered.");
    }

    [Command("createquestobject", "*", "playername", "quest")]
    public void createquestobject(string playerName, string quest)
    {
        var account = accountService.GetAccountByPlayername(playerName);
        // The parsed hex form ID is used as given; on bad input it is 0.
        uint.TryParse(quest, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out var questID);
        int number = -25165824;
        var getFreeId = worldState.PoolService.GetFreeID(PoolTypes.QUEST);
        // The entity ID is the negative base plus the pool's free quest ID, cast to uint, so it
        // wraps to a value near the top of the uint range. The free ID is also passed on as its
        // own argument.
        TesQuest tesQuest = new TesQuest((uint)(number + getFreeId), questID, getFreeId, account);
    }
    [Command("startquest", "*", "playername", "quest")]
    public void startQuest(string playerName, string quest)
    {
        var account = accountService.GetAccountByPlayername(playerName);
        if (account?.ActiveActor == null)
        {
            Logging.Write(LogLevel.Info, "startquest: no active actor for {0}", playerName);
            return;
        }
        uint.TryParse(quest, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out var questID);
        // The event data carries the account's actor, so the quest starts as if that actor had
        // triggered it.
        worldState.StoryManager.StartQuestPlayer(questID, account, new StoryManagerEventData() { actor = account.ActiveActor });
    }
    [Command("animtest", "*", "objectId", "animstring")]
    public void animtest(string objectid, string animstring)
    {
        uint.TryParse(objectid, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out var objectId);
        // The ObjectManager indexer resolves the parsed entity ID. The animation string is sent
        // with the fixed state name "StateJumpAnim" and the values 100f and 0.
        worldState.QuestManager.AnimateObject(worldState.ObjectManager[objectId], animstring, "StateJumpAnim", 100f, 0);
    }
    [Command("animtest1state", "*", "objectId", "playername")]
    public void animtest2(string objectid, string playerName)
    {
        var account = accountService.GetAccountByPlayername(playerName);
        uint.TryParse(objectid, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out var objectId);
        // The activation goes through the same path as a client activation request, with a
        // hand-built message whose only target field is the parsed entity ID.
        worldState.StateActivators.ActivateRef(account, new RequestActivateRefMsg() { targetObjectEID = objectId }, 0);
    }
    [Command("halloween", "*", "halloween")]
    public void halloween()
    {
        // The decorations are placed through the current Match of BabylonManager.
        worldState.BabylonManager.Match.HalloweenDecorations();
    }
    [Command("halloweenhere", "*", "Re-lay the Nuclear Winter Halloween kit with its floor on the player's floor, turned the way they face. Optional: a height in units to raise the pivot instead of the default 224 (the kit's own floor is 224 below its pivot), or 'clear' to remove it", "playername", "[zoffset|clear]")]
    public void HalloweenHere(string playerName, string option = null)
    {
        var actor = accountService.GetAccountByPlayername(playerName)?.ActiveActor;
        if (actor == null)
        {
            Logging.Write(LogLevel.Info, "halloweenhere: no active player '{0}'.", playerName);
            return;
        }
        // "clear" is matched case-insensitively and returns before any height parsing.
        if (string.Equals(option, "clear", StringComparison.OrdinalIgnoreCase))
        {
            worldState.Holidays.ClearHalloween();
            return;
        }
        // This is the default lift of the pivot above the player's position. A null or empty
        // option keeps it because the parse below is skipped.
        float zFloor = 224.0f;
        // The parse uses InvariantCulture, so "12.5" reads the same on every machine. A failed
        // parse logs the message and places nothing.
        if (!string.IsNullOrEmpty(option) && !float.TryParse(option, NumberStyles.Float, CultureInfo.InvariantCulture, out zFloor))
        {
            Logging.Write(LogLevel.Info, "halloweenhere: '{0}' is neither a height nor 'clear'.", option);
            return;
        }
        // The pivot sits zFloor units above the player; with "100", a player at Z 500 gets a pivot
        // at Z 600. The yaw comes from the actor's Z rotation, so the kit turns the way the player
        // faces.
        worldState.Holidays.PlaceHalloween(actor.Position + new Vector3(0, 0, zFloor), actor.Rotation.Z);
    }
    [Command("testmultistate", "*", "objectId", "state")]
    public void animtest2(string objectid, int state)
    {
        uint.TryParse(objectid, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out var objectId);

        // Two script calls are broadcast to every client for the same entity. The first passes the
        // state to DoUpdateState as a single parameter tagged 1.
        worldState.QueueAll(MessageTransformer.New<ScriptRMIMsgToClient>(item =>
        {
            item.ScriptRMIMsg = new ScriptRMIMsg()
            {
                m_entityId = objectId,
                m_functionName = "DoUpdateState",
                m_scriptName = "DefaultMultiStateActivator",
                paramValues = new System.Collections.Generic.List<System.Tuple<byte, object>>()
                {
                    new Tuple<byte, object>(1, state),
                }
            };
        }), null);

        // The second call, OnSimpleNetworkStateSet, has no parameters and is queued after the
        // state update.
        worldState.QueueAll(MessageTransformer.New<ScriptRMIMsgToClient>(item =>
        {
            item.ScriptRMIMsg = new ScriptRMIMsg()
            {
                m_entityId = objectId,
                m_functionName = "OnSimpleNetworkStateSet",
                m_scriptName = "DefaultMultiStateActivator",
            };
        }), null);
    }
    [Command("testeventmsg", "*", "playername", "flags", "enable")]
    public void testeventmsg(string playerName, uint flags, bool enable)
    {
        var account = accountService.GetAccountByPlayername(playerName);
        // One server ID from the pool is reused for all three messages, so the input layer that is
        // destroyed later is the same one that was created.
        var serverid = worldState.PoolService.GetFreeID(PoolTypes.SERVER);

        // The player is marked as an admin visitor before the event message is queued.
        account.ActiveActor.UpdateComponent<PlayerCoreSnapshotComponent>(item =>
        {
            item.PlayerVisitorType = WorldTypes.Admin;
        });

        worldState.QueueService.Queue(account, MessageTransformer.New<EnableEventMsg>(item =>
        {
            item.ServerID = serverid;
            item.EventType = 1;
            item.EventFlags = flags;
            item.Enable = enable;
            item.SenderID = 3;
            item.MessageFlag = 0x42;
        }));

        // create Input Enable CreateInputEnableLayer
        worldState.TimerService.CreateTimer(2, delegate (uint id)
        {
            worldState.QueueService.Queue(account, MessageTransformer.New<CreateInputEnableLayerMsg>(item =>
            {
                item.ServerID = serverid;
                item.MessageFlag = 0x42;
            }));
        });

        worldState.TimerService.CreateTimer(10, delegate (uint id)
        {
            worldState.QueueService.Queue(account, MessageTransformer.New<DestroyInputEnableLayerMsg>(item =>
            {
                item.ServerID = serverid;
                item.MessageFlag = 0x42;
            }));
        });
    }

    [Command("babylonstate", "*", "state")]
    public void babylonstate(uint state)
    {
        worldState.BabylonManager.UpdateStaging(state);
    }

    [Command("flare", "*", "test collision course flare")]
    public void flaretest()
    {
        // Two references are read from the data by form ID: v gives the launch point and l gives
        // the impact point.
        var v = worldState.DataService.Get<REFR>(5599847);


        var l = worldState.DataService.Get<REFR>(5599848);

       // The projectile is spawned at v's position in Appalachia with a free projectile pool ID;
       // the long argument list is positional, so its order must match the CreateAndSpawnObject
       // signature.
       var x =  worldState.ObjectManager.CreateAndSpawnObject(worldState.PoolService.GetFreeID(PoolTypes.PROJECTILE),
            5612132u, 5612132,
            1, Vector3.Zero, v.Position.ToVector3(), WorldStateService.Appalachia, 1, 0, 0,
            false, false, 0, false, 0, 0, false, 0, 0, false, false, 500, false, false,
            0, false, false, false, 0, Server76.Common.Common.WorldSpaceSignature.Appalachia, null, null,
            0, true, false, 0, false, 0, false, 0, false, false, false, false, false, 1f, false,
            0, false, null);

        // The physics component is enabled before it is updated, the same order the duel command
        // uses for its PvP component.
        x.EnableComponent<ProjectilePhysicsSnapshotComponent>();
        x.UpdateComponent<ProjectilePhysicsSnapshotComponent>(item =>
        {
            item.ImpactLocation = l.Position.ToVector3();
            item.HavokAuthorityReady = false;
            item.LocationID = WorldStateService.Appalachia;
            item.Priority = 1;
            // One physics entry is placed at the impact point with zero rotation, drag and
            // velocity.
            item.PhysicsInfo = new System.Collections.Generic.List<PhysicsSnapshotComponent.HavokPhysicsInfo>()
            {
                new PhysicsSnapshotComponent.HavokPhysicsInfo()
                {
                    Position = l.Position.ToVector3(),
                    Rotation = new Vector3(0,0,0),
                    HavokActivatedCacheA = false,
                    Drag = 0,
                    Velocity = new Vector3(0,0,0)
                }
            };
        });

        // Two more entities are tracked from fresh entity pool IDs, one at the launch point and
        // one at the impact point.
        var objectid = worldState.PoolService.GetFreeID(PoolTypes.ENTITY);

        worldState.ObjectManager.TrackObject(objectid, 799450, 799450, true, Vector3.Zero, v.Position.ToVector3(),
            WorldStateService.Appalachia, Server76.Common.Common.WorldSpaceSignature.Savagedivide, 1, false, false, 0, true);

        var objectid2 = worldState.PoolService.GetFreeID(PoolTypes.ENTITY);

        worldState.ObjectManager.TrackObject(objectid2, 1408182, 1408182, true, Vector3.Zero, l.Position.ToVector3(),
            WorldStateService.Appalachia, Server76.Common.Common.WorldSpaceSignature.Savagedivide, 1, false, false, 0, true);
    }


    [Command("social", "*", "playername")]
    public void forcesocial(string playerName)
    {
        var session = accountService.GetAccountByPlayername(playerName);

        // The lobby's current social data is queued to that one session as it is.
        var socialdata = worldState.LobbyService.GetSocialData();
        worldState.QueueService.Queue(session, socialdata);
    }
    [Command("bethsock", "*", "playername")]
    public void bethesdasocket(string playerName)
    {
        var account = accountService.GetAccountByPlayername(playerName);

        // The payload is an empty object; only the system and message numbers vary.
        var json = Server76.Common.Json.Serialize(new
        {
            system = 0x405F,
            message = 0x07D8,
            payload = new { }
        });

        var p = new Pushy();
        // Pushy wraps the JSON in a text-opcode frame, and its bytes are written straight to the
        // account's socket, bypassing the message queue.
        var sendframe = p.GetFrameFromString(json, Pushy.EOpcodeType.Text);
        account.BethesdaSocket.Write(sendframe, 0, sendframe.Length);
    }

    [Command("pushy", "*", "playername")]
    public void pushy(string playerName)
    {
        var session = accountService.GetAccountByPlayername(playerName);

        // The send runs on a background task after a 1000 ms sleep, so the console command returns
        // at once.
        SafeTask.Start(() =>
        {
            Thread.Sleep(1000);

            var json = Server76.Common.Json.Serialize(new
            {
                headers = new
                {
                    psk = Convert.ToBase64String(Certification.PSK),
                },
                ack = 1,
                @event = "lobby.member-leave",
                msg = new
                {
                    sender = 3,
                    msg = "All your base are belong to us",
                    member_id = 3,
                    reason = 1,
                    lobby = new
                    {
                        id = session.LobbyId,
                        leader_id = 1,
                        members = new { },
                        data = new { }
                    },
                    member = new
                    {
                        data = new { },
                        username = "1",
                        state = 1,
                        id = 1
                    },
                    request = new
                    {
                        id = session.AccountInfo.MasterUidAndBuid,
                        account_id = session.AccountInfo.Id,
                        data = new { }
                    },
                    is_confirmed = true,
                    data = new { }
                }
            });


            // The HTTP service is fetched from the service host on each call and sends the JSON
            // over the session's socket with a loopback address.
            var bethService = ServiceHost.GetService<HTTPService>();
            bethService.SendPushy(session.BethesdaSocket, json, session, "127.0.0.1");

        });
    }
    [Command("gametime", "*", "hour")]
    public void syncgametime(float hour)
    {
        // The hour is broadcast to every client; the player's own game time is not stored here.
        worldState.QueueAll(MessageTransformer.New<SyncGameTime>(item =>
        {
            item.Hour = hour;
        }), null);
    }
    [Command("duel", "*", "player")]
    public void activeduel(string player)
    {
        var session = accountService.GetAccountByPlayername(player);

        // The PvP component is enabled, then given flags 0x03 and a combat-target list whose
        // single entry is the actor's own entity ID.
        session.ActiveActor.EnableComponent<PVPCombatSnapshot>();
        session.ActiveActor.UpdateComponent<PVPCombatSnapshot>(item =>
        {
            item.PVP_FLAGS = 0x03;
            item.CombatTargets = new System.Collections.Generic.List<PVPCombatSnapshot.PVPCombatTarget>()
            {
                new PVPCombatSnapshot.PVPCombatTarget()
                {
                    EntityID = session.ActiveActor.EntityId,
                    PVP_FLAGS = 0x03,
                }
            };
        });

        // The player core component gets both PvP switches set to true after the combat component
        // is filled.
        session.ActiveActor.UpdateComponent<PlayerCoreSnapshotComponent>(item =>
        {
            item.PVPLayerEnabled = true;
            item.PVPFlag = true;
        });
    }

    [Command("bounty", "*", "player", "caps")]
    public void bounty(string player, int caps)
    {
        var account = accountService.GetAccountByPlayername(player);
        if (account?.ActiveActor == null)
        {
            return;
        }
        // A positive amount is added through BountyManager with a fixed reason. Zero or a negative
        // amount falls through and clears the bounty instead.
        if (caps > 0)
        {
            worldState.BountyManager.AddBounty(account.ActiveActor, caps, "console command");
            return;
        }
        account.ActiveActor.UpdateComponent<PlayerCoreSnapshotComponent>(item =>
        {
            item.BountyCaps = 0;
            item.PlayerPlacedBountyCaps = 0;
            // Both bounty fields are zeroed first and the wanted state is resynced from them
            // inside the same update.
            BountyManager.SyncWantedState(item);
        });
    }

    [Command("gameseconds", "*", "seconds")]
    public void syncgameseconds(float seconds)
    {
        worldState.QueueAll(MessageTransformer.New<SyncGameSecondsPlayed>(item =>
        {
            item.Seconds = seconds;
        }), null);
    }
    [Command("forceghoul", "*", "player")]
    public void forceghoul(string player)
    {
        var session = accountService.GetAccountByPlayername(player);

        session.ActiveActor.UpdateComponent<ActorCoreSnapshotComponent>(item =>
        {
            item.RaceIndex = RaceList.ghoullevelingeast;
            item.ProcessMe = true;
            item.HasExtraData_LeveledCreature = true;
            item.DeathFade = false; // dont like this workaround
            // ??= keeps any existing leveled-creature data and creates it only when absent.
            item.ExtraData_LeveledCreatures ??= new ExtraDataLeveledCreature();
            // The character's sex picks both the base NPC and the value passed to
            // Header.SetValues, so the two always match.
            if (session.ActiveActor.CharGen.IsFemale)
            {
                item.ExtraData_LeveledCreatures.BaseCreature = NPCs.GhoulLevelingFemale;
                item.ExtraData_LeveledCreatures.BaseDataCreature = NPCs.GhoulLevelingFemale;
                item.Header.SetValues(ComponentActions.Add, item.Header.EntityId, 1, 0x58F4C8, item);
            }
            else
            {
                item.ExtraData_LeveledCreatures.BaseCreature = NPCs.GhoulLevelingMale;
                item.ExtraData_LeveledCreatures.BaseDataCreature = NPCs.GhoulLevelingMale;
                item.Header.SetValues(ComponentActions.Add, item.Header.EntityId, 1, 0x58F4CA, item);
            }
        });
    }
    [Command("objectdmg", "*", "player", "item")]
    public void damageobject(string player, string armor)
    {
        var session = accountService.GetAccountByPlayername(player);
        // The item argument is parsed as hex and passed to ReduceWeaponCondition for the player's
        // active actor.
        uint.TryParse(armor, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out var quest);
        worldState.ItemCondition.ReduceWeaponCondition(session.ActiveActor, quest);
    }
    [Command("spawnmarker", "*", "player")]
    public void forceplayertospawnmarker(string player)
    {
        var session = accountService.GetAccountByPlayername(player);
        // Every reference with this ID is returned, and the loop teleports to the first one close
        // enough.
        var marker = worldState.DataService.QueryByRefrId(338704u);
        foreach (var m in marker)
        {
            float dist = Vector3.Distance(new Vector3(m.positionX, m.positionY, m.positionZ), session.ActiveActor.Position);
            // The radius is 16 * 256 = 4096 units: a marker 3000 units away qualifies, one 5000
            // away does not. With none in range, nothing happens.
            if (dist <= 16 * 256)
            {
                worldState.Teleport(session.ActiveActor, new Vector3(m.positionX, m.positionY, m.positionZ));
                break;
            }
        }
    }
    [Command("curvetable", "*", "formid")]
    public void getcurvetable(string curveid)
    {
        uint.TryParse(curveid, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out var curveTableId);

        var curveTable = worldState.FetchCurveTable(curveTableId);

        Logging.Write(LogLevel.Always, "Curve table data: {0}", curveTable.ToString());
    }
    [Command("curvepoint", "*", "formid", "level")]
    public void getcurvepoint(string curveid, int level)
    {
        uint.TryParse(curveid, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out var curveTableId);

        var curveTable = worldState.FetchCurveTable(curveTableId);

        // Both lookups for the same level are logged: the value interpolated between points and
        // the nearest point stored in the table.
        Logging.Write(LogLevel.Always, $"Exact Curve Point for level {level} is {curveTable.GetInterpolatedPointForLevel(level)}");
        Logging.Write(LogLevel.Always, $"Closest Curve Point in JSON for level {level} is {curveTable.GetCurvePointForLevel(level)}");
    }

    /// <summary>
    /// Static, so one dictionary is shared by every ConsoleCommands instance for the life of the
    /// process.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<uint, uint> lastDynWeatherRadius = new System.Collections.Generic.Dictionary<uint, uint>();

    /// <summary>
    /// Atan2 takes the X difference first, so +Y is north and +X is east. From (0,0) to (1,1) the
    /// angle is 45, which /45 rounds to 1, giving "NE". To (-1,0) it is -90, normalised to 270,
    /// giving index 6, "W". At 350 the index rounds to 8, and % 8 wraps it to "N".
    /// </summary>
    internal static string CompassDirection(Vector3 from, Vector3 to)
    {
        float angle = MathF.Atan2(to.X - from.X, to.Y - from.Y) * 180f / MathF.PI;
        return new[] { "N", "NE", "E", "SE", "S", "SW", "W", "NW" }[(int)MathF.Round((angle % 360f + 360f) % 360f / 45f) % 8];
    }
}
