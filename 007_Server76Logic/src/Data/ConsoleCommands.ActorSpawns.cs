/*
 * Console commands, each tagged with a Command attribute giving its name and argument labels, that
 * let an operator spawn projectiles, objects and creatures and drive actor animation, pose, stance
 * and position. Each command parses its text arguments, with ids read as hexadecimal. It then
 * finds its target in one of two ways: through accountService by username, taking that session's
 * ActiveActor, or through ResolveActor, using the parsed id and the raw text. The work itself goes
 * to worldState: ObjectManager creates objects, Spawners creates creatures and plays animations,
 * and TimerService schedules delayed or repeating follow-ups. Actor components are changed in
 * place through UpdateComponent callbacks, and outcomes are reported only through Logging.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.Commands;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System.Globalization;
using System.Numerics;
using Stance = Server76.Common.Common.ActorStance;

namespace Server76.Logic.Data;

public partial class ConsoleCommands
{
    /// <summary>
    /// Builds a projectile by hand at the named player's actor. It takes a pooled id, adds a
    /// destructible component so the projectile can be damaged and a projectile physics component
    /// with zero velocity, then sets a timer that damages it later. If the session is missing or
    /// formid is not hex, nothing happens and nothing is logged.
    /// </summary>
    [Command("spawn.proj", "*", "Spawns projectile near the player", "playername", "formid")]
    public void SpawnProj(string playerName, string formid)
    {
        AccountSession? accountSession = accountService.GetAccountSessionByUsername(playerName);
        // formid is read as hex without a prefix, so "1A2B" gives 0x1A2B, while "0x1A2B" fails
        // under NumberStyles.HexNumber. Both the parse and the session lookup must succeed to go
        // further.
        if (uint.TryParse(formid, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint formID) && accountSession != null)
        {
            if (accountSession.ActiveActor != null)
            {
                Logging.Write(LogLevel.INFO, "Spawning projectile at {0},{1},{2}",accountSession.ActiveActor.Position.X, accountSession.ActiveActor.Position.Y, accountSession.ActiveActor.Position.Z);
                // The entity id comes from the PROJECTILE pool rather than from the form id, so
                // repeating the command with the same formid spawns distinct objects.
                uint projId = worldState.PoolService.GetFreeID(PoolTypes.PROJECTILE);
                // The parsed form id fills both id slots after projId. Rotation is the actor's
                // rotation scaled by DegToRad, and position is the actor's own position. The actor
                // is recorded as shooter, with a projectile index of 1.
                var proj = worldState.ObjectManager.CreateAndSpawnObject(projId, formID, formID, 1, accountSession.ActiveActor.Rotation*TypeHelpers.DegToRad, accountSession.ActiveActor.Position, accountSession.ActiveActor.LocationId,
                    projectileShooterId: accountSession.ActiveActor.EntityId, projectileIndex: 1);
                // Each component is enabled before it is updated, so the update callback below
                // writes into a component that is already present.
                proj.EnableComponent<DestructibleObjectSnapshotComponent>();
                proj.UpdateComponent<DestructibleObjectSnapshotComponent>(item =>
                {
                    // The delayed damage of 10 below is larger than this starting Health of 5.
                    item.Health = 5;
                    item.IgnoreDamage = false;
                    item.RefrDestroyed = false;
                });
                proj.EnableComponent<ProjectilePhysicsSnapshotComponent>();
                proj.UpdateComponent<ProjectilePhysicsSnapshotComponent>(item =>
                {
                    item.HavokAuthorityReady = true;
                    // One physics entry at the actor's position, with zero velocity, rotation and
                    // drag, so no motion is given to the projectile here.
                    item.PhysicsInfo = new List<PhysicsSnapshotComponent.HavokPhysicsInfo>() {
                        new PhysicsSnapshotComponent.HavokPhysicsInfo()
                        {
                            HavokActivatedCacheA = true,
                            Position = accountSession.ActiveActor.Position,
                            Velocity = new Vector3(0,0,0),
                            Rotation = new Vector3(0, 0, 0),
                            Drag = 0f
                        }
                    };
                    item.LocationID = accountSession.ActiveActor.LocationId;
                    // The event sequence number is a fixed value. The flags after it mark the
                    // projectile as not exploded and not disarmed, with no final impact result.
                    item.EventSeqNumber = 17;
                    item.TriggeredExplosionTimer = false;
                    item.DisarmedProjectile = false;
                    item.HasFinalImpactResults = false;
                    item.SyncType = ProjectileSyncType.PerFrame;
                    item.ImpactLocation = new Vector3(0,0,0);
                    item.ImpactRotationEuler = new Vector3(0,0,0);
                });
                // The callback captures projId and proj, so it damages this same projectile when
                // the timer created with value 5 fires.
                worldState.TimerService.CreateTimer(5, (id) =>
                {
                    worldState.ObjectManager.DamageDestructible(projId, proj, 10, false);
                });
                // Returning here means the "Could not find user" line below is written only when
                // the session exists but has no active actor.
                return;
            }
            Logging.Write(LogLevel.INFO, "Could not find user");
        }
    }

    /// <summary>
    /// Spawns an object from a REFR record found by form id. The player only has to exist and have
    /// an active actor; the player's position is not used. The object goes to the zero position
    /// with zero rotation, in the Appalachia location.
    /// </summary>
    [Command("spawn.refr", "*", "Spawns object near the player", "playername", "formid")]
    public void SpawnRefr(string playerName, string formid)
    {
        AccountSession? accountSession = accountService.GetAccountSessionByUsername(playerName);
        if (uint.TryParse(formid, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint formID) && accountSession != null)
        {
            if (accountSession.ActiveActor != null)
            {
                // A form id with no REFR record yields null, and the command ends without a log
                // line.
                REFR? refr = worldState.DataService.Get<REFR>(formID);
                if (refr != null)
                {
                    // The form id also serves as the new object's entity id. The resource id comes
                    // from the data service lookup, and the base form comes from the record's
                    // Reference field.
                    var newRefr = worldState.ObjectManager.CreateAndSpawnObject(formID, worldState.DataService.GetResourceIDByFormID(formID), refr.Reference, 1, new Vector3(), new Vector3(), WorldStateService.Appalachia);
                    // The spawned object is marked activated right after creation.
                    newRefr.IsActivated = true;
                }
            }
            else
            {
                Logging.Write(LogLevel.INFO, "Could not find user");
            }
        }
    }

    /// <summary>
    /// Spawns an object at the absolute x, y, z given, placed in the player's current location. The
    /// form id is used as both entity id and base form, with 0 in the slot between them. The
    /// coordinates are unsigned, so only non-negative positions can be given.
    /// </summary>
    [Command("spawn.object2", "*", "Spawns object near the player", "playername", "formid")]
    public void SpawnObject2(string playerName, string formid, uint x, uint y, uint z)
    {
        AccountSession? accountSession = accountService.GetAccountSessionByUsername(playerName);
        if (uint.TryParse(formid, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint formID) && accountSession != null)
        {
            if (accountSession.ActiveActor != null)
            {
                worldState.ObjectManager.CreateAndSpawnObject(formID, 0, formID, 1, new Vector3(), new Vector3(x, y, z), accountSession.ActiveActor.LocationId);
                // The coordinates logged here are the player actor's position, not the x, y, z
                // used for the spawn.
                Logging.Write(LogLevel.INFO, "Spawning object at {0},{1},{2}",accountSession.ActiveActor.Position.X, accountSession.ActiveActor.Position.Y, accountSession.ActiveActor.Position.Z);
                return;
            }
            Logging.Write(LogLevel.INFO, "Could not find user");
        }
    }

    /// <summary>
    /// Asks an actor to use a furniture item. The parse results are not checked: a failed parse
    /// leaves its id at 0, and that 0 is still passed on.
    /// </summary>
    [Command("server.usefurn", "*", "Actor use furn item", "actor", "formid")]
    public void UseFurn(string actor, string formid)
    {
        uint.TryParse(actor, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint npcFormID);
        uint.TryParse(formid, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint idleFormID);

        // ResolveActor receives both the parsed id and the original text. A null result ends the
        // command with no log line here.
        var npc = ResolveActor(npcFormID, actor);
        if (npc == null)
        {
            return;
        }

        // The actor and the second parsed id are handed to Spawners together.
        worldState.Spawners.ActorUseFurniture(npc, idleFormID);
        Logging.Write(LogLevel.INFO, "Requesting actor {0} to use {1}", actor, formid);
    }

    /// <summary>
    /// This command and the later creature spawn commands share one shape. Each looks up the
    /// session by username, hands the session (or its actor's position and location) to a Spawners
    /// method, and logs the actor's position. A missing session ends silently; a session with no
    /// active actor logs "Could not find user".
    /// </summary>
    [Command("spawn.chicken", "*", "Spawns chicken near the player", "playername")]
    public void SpawnAChickenAtActor(string playerName)
    {
        AccountSession? accountSession = accountService.GetAccountSessionByUsername(playerName);
        if (accountSession != null)
        {
            if (accountSession.ActiveActor != null)
            {
                // Only the session is passed, so the spawn position is decided inside Spawners.
                // The logged coordinates are the player actor's, not the chicken's.
                worldState.Spawners.SpawnAChickenAtActor(accountSession);
                Logging.Write(LogLevel.INFO, "Spawning chicken at {0},{1},{2}",accountSession.ActiveActor.Position.X, accountSession.ActiveActor.Position.Y, accountSession.ActiveActor.Position.Z);
                return;
            }
            Logging.Write(LogLevel.INFO, "Could not find user");
        }
    }

    [Command("spawn.eyebot", "*", "Spawns eyebot near the player", "playername")]
    public void SpawnEyebotAtActor(string playerName)
    {
        AccountSession? accountSession = accountService.GetAccountSessionByUsername(playerName);
        if (accountSession != null)
        {
            if (accountSession.ActiveActor != null)
            {
                // Same flow as the chicken command, with the eyebot spawner method.
                worldState.Spawners.SpawnEyebotAtActor(accountSession);
                Logging.Write(LogLevel.INFO, "Spawning eyebot at {0},{1},{2}", accountSession.ActiveActor.Position.X, accountSession.ActiveActor.Position.Y, accountSession.ActiveActor.Position.Z);
                return;
            }
            Logging.Write(LogLevel.INFO, "Could not find user");
        }
    }

    [Command("spawn.ghoul", "*", "Spawns Scorched near the player", "playername")]
    public void SpawnGhoul(string playerName)
    {
        AccountSession? accountSession = accountService.GetAccountSessionByUsername(playerName);
        if (accountSession != null)
        {
            if (accountSession.ActiveActor != null)
            {
                // The Ghoul spawner is called with the session alone, like the other creature
                // commands.
                worldState.Spawners.SpawnAGhoulAtActor(accountSession);
                Logging.Write(LogLevel.INFO, "Spawning Ghoul at {0},{1},{2}", accountSession.ActiveActor.Position.X, accountSession.ActiveActor.Position.Y, accountSession.ActiveActor.Position.Z);
                return;
            }
            Logging.Write(LogLevel.INFO, "Could not find user");
        }
    }

    [Command("spawn.handy", "*", "Spawns Handy near the player", "playername","AIName")]
    public void SpawnHandy(string playerName)
    {
        AccountSession? accountSession = accountService.GetAccountSessionByUsername(playerName);
        if (accountSession != null)
        {
            if (accountSession.ActiveActor != null)
            {
                // Passes the fixed name "Mr. Handy" and a new default-constructed argument. Only
                // playerName is read by this method.
                worldState.Spawners.SpawnAHandyAtActor(accountSession, "Mr. Handy", new());
                Logging.Write(LogLevel.INFO, "Spawning Handy at {0},{1},{2}",accountSession.ActiveActor.Position.X, accountSession.ActiveActor.Position.Y, accountSession.ActiveActor.Position.Z);
                return;
            }
            Logging.Write(LogLevel.INFO, "Could not find user");
        }
    }

    [Command("spawn.mothman", "*", "Spawns Mothman near the player", "playername","AIName")]
    public void SpawnMothman(string playerName)
    {
        AccountSession? accountSession = accountService.GetAccountSessionByUsername(playerName);
        if (accountSession != null)
        {
            if (accountSession.ActiveActor != null)
            {
                // Same flow as the other creature commands, with the Mothman spawner method.
                worldState.Spawners.SpawnAMothmanAtActor(accountSession);
                Logging.Write(LogLevel.INFO, "Spawning Mothman at {0},{1},{2}", accountSession.ActiveActor.Position.X, accountSession.ActiveActor.Position.Y, accountSession.ActiveActor.Position.Z);
                return;
            }
            Logging.Write(LogLevel.INFO, "Could not find user");
        }
    }

    [Command("spawn.sheepsquatch", "*", "Spawns a squatch near the player", "playername")]
    public void SpawnSquatch(string playerName)
    {
        AccountSession? accountSession = accountService.GetAccountSessionByUsername(playerName);
        if (accountSession != null)
        {
            if (accountSession.ActiveActor != null)
            {
                // Same flow as the other creature commands, with the Sheepsquatch spawner method.
                worldState.Spawners.SpawnASheepsquatchAtActor(accountSession);
                Logging.Write(LogLevel.INFO, "Spawning Squatch at {0},{1},{2}", accountSession.ActiveActor.Position.X, accountSession.ActiveActor.Position.Y, accountSession.ActiveActor.Position.Z);
                return;
            }
            Logging.Write(LogLevel.INFO, "Could not find user");
        }
    }

    [Command("spawn.protectron", "*", "Spawns a protectron near the player", "playername")]
    public void SpawnProtectron(string playerName)
    {
        AccountSession? accountSession = accountService.GetAccountSessionByUsername(playerName);
        if (accountSession != null)
        {
            if (accountSession.ActiveActor != null)
            {
                // Same flow as the other creature commands, with the Protectron spawner method.
                worldState.Spawners.SpawnProtectron(accountSession);
                Logging.Write(LogLevel.INFO, "Spawning protectron at {0},{1},{2}", accountSession.ActiveActor.Position.X, accountSession.ActiveActor.Position.Y, accountSession.ActiveActor.Position.Z);
                return;
            }
            Logging.Write(LogLevel.INFO, "Could not find user");
        }
    }

    [Command("server.idle", "*", "Idle animations", "npcid", "formid")]
    public void ForceIdleAnimation(string npcid, string formid)
    {
        // Both ids must parse as hex for anything to happen. Unlike several later commands, a
        // parsed 0 is not rejected here.
        if (uint.TryParse(npcid, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint npcFormID) &&
            uint.TryParse(formid, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint idleFormID))
        {
            var npc = ResolveActor(npcFormID, npcid);
            if (npc == null)
            {
                return;
            }
            // Sends the idle with the fixed action id 0x13002. server.pose uses the same action id
            // with this call.
            worldState.Spawners.ForceIdleAnimation(npc, 0x13002u, idleFormID);
            Logging.Write(LogLevel.INFO, "Idle animation {0} sent to {1}", npcid, formid);
        }
    }


    /// <summary>
    /// Sets the actor's rotation to the given angles in degrees, as absolute values. A non-hex or
    /// zero entity id logs "Unknown actor".
    /// </summary>
    [Command("server.rotate", "*", "change rotation of actor in degrees", "entityid", "x", "y", "z")]
    public void RotateActor(string npcid, float x, float y, float z)
    {
        // The parse and the nonzero test are combined, so both "0" and "zz" go to the else branch.
        if (uint.TryParse(npcid, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint formID) &&
            formID > 0)
        {
            var actor = ResolveActor(formID, npcid);
            if (actor == null)
            {
                return;
            }
            // The three floats go straight to SetRotationDegrees without conversion.
            actor.SetRotationDegrees(x, y, z);
            Logging.Write(LogLevel.INFO, "Changing actor {0} rotation by {1}/{2}/{3}", npcid, x, y, z);
        }
        else
        {
            Logging.Write(LogLevel.INFO, "Unknown actor {0}", npcid);
        }
    }


    [Command("server.move", "*", "add to/subtract from position of actor", "entityid", "x", "y", "z")]
    public void MoveActor(string npcid, float x, float y, float z)
    {
        if (uint.TryParse(npcid, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint formID) &&
            formID > 0)
        {
            var actor = ResolveActor(formID, npcid);
            if (actor == null)
            {
                return;
            }
            // The offsets are added to the current position. For example, an actor at (100, 200,
            // 50) moved by (10, 0, -5) ends at (110, 200, 45). The actor keeps its current
            // location id, and Vector3.Zero fills the middle argument.
            actor.SetPosition(new Vector3(actor.Position.X + x, actor.Position.Y + y, actor.Position.Z + z), Vector3.Zero, actor.LocationId);
            Logging.Write(LogLevel.INFO, "Changing actor {0} position to {1}/{2}/{3}", npcid, actor.Position.X + x, actor.Position.Y + y, actor.Position.Z + z);
        }
        else
        {
            Logging.Write(LogLevel.INFO, "Unknown actor {0}", npcid);
        }
    }


    [Command("server.movepeer", "*", "add to/subtract from position of actor", "entityid", "x", "y", "z")]
    public void MovePeer(string npcid, float x, float y, float z)
    {
        // Here the first argument is a username, not a hex id. The actor is that session's
        // ActiveActor.
        var accountSession = accountService.GetAccountSessionByUsername(npcid);
        // The null-conditional check covers both a missing session and a session with no active
        // actor, with a single message.
        if (accountSession?.ActiveActor == null)
        {
            Logging.Write(LogLevel.INFO, "Could not find user");
            return;
        }
        // Teleports to x, y, z as an absolute position, unlike server.move, which adds offsets.
        // The null-forgiving operator relies on the check just above.
        worldState.Teleport(accountSession.ActiveActor!, new Vector3(x, y, z), false);
        Logging.Write(LogLevel.INFO, "Changing actor {0} position to {1}/{2}/{3}", npcid, accountSession.ActiveActor!.Position.X + x, accountSession.ActiveActor.Position.Y + y, accountSession.ActiveActor.Position.Z + z);
    }

    /// <summary>
    /// Makes an actor switch stance repeatedly on a timer created with value 3 and repeat enabled,
    /// until 60 switches have been made.
    /// </summary>
    [Command("server.teabag", "*", "change actor stance", "entityid")]
    public void ActorStance(string npcid)
    {
        if (uint.TryParse(npcid, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint formID) &&
            formID > 0)
        {
            var actor = ResolveActor(formID, npcid);
            if (actor == null)
            {
                return;
            }
            // count lives in the closure and is shared by every tick of the timer, so each firing
            // continues from the previous total.
            int count = 0;
            worldState.TimerService.CreateTimer(3, (id) =>
            {
                actor.UpdateComponent<RemoteServerActorBehaviorComponent>(item =>
                {
                    // Standing becomes Crouching, and any other stance becomes Standing. After 60
                    // switches, an even number, an actor that started Standing ends Standing,
                    // while one that started in any other stance ends Crouching.
                    item.BehaviorComponent.ActorStance = (item.BehaviorComponent.ActorStance == Stance.Standing) ? Stance.Crouching : Stance.Standing;
                    if (++count >= 60)
                    {
                        // The timer deletes itself by its own id once the 60th switch is made.
                        worldState.TimerService.Delete(id);
                    }
                });
            }, repeat: true);
            Logging.Write(LogLevel.INFO, "Teabagging active for {0}", npcid);
        }
        else
        {
            Logging.Write(LogLevel.INFO, "Unknown actor {0}", npcid);
        }
    }

    /// <summary>
    /// Sets a photo-mode facial expression id on the actor's behavior component. The actor id and
    /// the expression id are each checked as nonzero hex in turn, and each check has its own log
    /// message.
    /// </summary>
    [Command("server.face.expression", "*", "change actor stance", "entityid", "formid")]
    public void ChangeFacialExpression(string npcid, string formid)
    {
        if (uint.TryParse(npcid, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint formID) &&
            formID > 0)
        {
            if (uint.TryParse(formid, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint faceexpressionformID) &&
            faceexpressionformID > 0)
            {
                var actor = ResolveActor(formID, npcid);
                if (actor == null)
                {
                    return;
                }
                actor.UpdateComponent<RemoteServerActorBehaviorComponent>(item =>
                {
                    item.BehaviorComponent.PhotoModeFacialExpression = faceexpressionformID;
                    // KeywordFormIDIndex1 is set to the fixed 790, the same value server.pose
                    // writes.
                    item.BehaviorComponent.KeywordFormIDIndex1 = 790u;
                });
                Logging.Write(LogLevel.INFO, "Facial expression for {0} set to {1}", npcid, formid);
            }
            else
            {
                Logging.Write(LogLevel.INFO, "Unknown formId {0}", formid);
            }
        }
        else
        {
            Logging.Write(LogLevel.INFO, "Unknown actor {0}", npcid);
        }
    }

    /// <summary>
    /// Poses an actor in two steps. First it writes the action id, idle id and a fixed sequence id
    /// into the behavior component, with the weapon not drawn and culled. Then it sends the same
    /// action and idle through ForceIdleAnimation.
    /// </summary>
    [Command("server.pose", "*", "change actor stance", "entityid", "formid")]
    public void PoseActor(string npcid,string formid)
    {
        if (uint.TryParse(npcid, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint formID) &&
            formID > 0)
        {
            if (uint.TryParse(formid, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint idleformID) &&
            idleformID > 0)
            {
                var actor = ResolveActor(formID, npcid);
                if (actor == null)
                {
                    return;
                }
                // The component update comes before the animation request, so the stored behavior
                // already holds the idle when the request is sent.
                actor.UpdateComponent<RemoteServerActorBehaviorComponent>(item =>
                {
                    item.BehaviorComponent.NetAction_ActionId = 0x13002;
                    item.BehaviorComponent.NetAction_IdleFormID = idleformID;
                    item.BehaviorComponent.KeywordFormIDIndex1 = 790u;
                    item.BehaviorComponent.NetAction_SequenceId = 0x17;
                    item.BehaviorComponent.WeaponDrawn = false;
                    item.BehaviorComponent.WeaponIsCulled = true;
                });
                worldState.Spawners.ForceIdleAnimation(actor, 0x13002, idleformID); 
                Logging.Write(LogLevel.INFO, "Photomode pose for {0} set to {1}", npcid, formid);
            }
            else
            {
                Logging.Write(LogLevel.INFO, "Unknown formId {0}", formid);
            }
        }
        else
        {
            Logging.Write(LogLevel.INFO, "Unknown formId {0}", npcid);
        }
    }

    /// <summary>
    /// This overload takes the action id as its own argument, passed between the actor and the
    /// idle. A failed parse leaves its id at 0. Only the actor and idle ids are required to be
    /// nonzero, so an unparsable animid is sent as action 0.
    /// </summary>
    [Command("server.anim", "*", "Idle animations", "npcid", "formid", "formid")]
    public void ForceIdleAnimation(string npcid, string animid,string formid)
    {
        uint.TryParse(npcid, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint npcFormID);
        uint.TryParse(formid, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint idleFormID);
        uint.TryParse(animid, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint animFormID);

        if (npcFormID > 0 && idleFormID > 0)
        {
            var npc = ResolveActor(npcFormID, npcid);
            if (npc == null)
            {
                return;
            }

            // The order of arguments is actor, then action id, then idle id, matching the
            // fixed-action calls elsewhere in this file.
            worldState.Spawners.ForceIdleAnimation(npc, animFormID, idleFormID);
            Logging.Write(LogLevel.INFO, "Idle animation {1},{2} sent to {0}", npcid, formid,animid);
        }
    }

    /// <summary>
    /// Works like server.idle but uses a different fixed action id, and both ids must be nonzero
    /// hex.
    /// </summary>
    [Command("server.emote", "*", "Idle animations", "npcid", "formid")]
    public void ForceEmoteAnimation(string npcid, string formid)
    {
        if (uint.TryParse(npcid, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint npcFormID) &&
            npcFormID > 0)
        {
            if (uint.TryParse(formid, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint idleFormID) &&
            idleFormID > 0)
            {
                var actor = ResolveActor(npcFormID, npcid);
                if (actor == null)
                {
                    return;
                }

                // 0x52409E takes the place of the 0x13002 used by server.idle and server.pose.
                worldState.Spawners.ForceIdleAnimation(actor, 0x52409Eu, idleFormID);
                Logging.Write(LogLevel.INFO, "Emote animation {1} sent to {0}", npcid, formid);
            }
            else
            {
                Logging.Write(LogLevel.INFO, "Unknown formId {0}", formid);
            }
        }
        else
        {
            Logging.Write(LogLevel.INFO, "Unknown formId {0}", npcid);
        }
    }

    [Command("server.toggleweapon", "*", "draw weapon", "npcid")]
    public void ToggleDrawWeapon(string npcid)
    {
        // Only the hex parse is checked, so "0" is still passed on to ResolveActor.
        if (uint.TryParse(npcid, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint npcFormID))
        {
            var npc = ResolveActor(npcFormID, npcid);
            if (npc == null)
            {
                return;
            }
            // The actor alone is passed; the draw or holster choice is made inside Spawners.
            worldState.Spawners.ToggleDrawWeapon(npc);
            Logging.Write(LogLevel.INFO, "Toggle weapon sent to {0}", npcid);
        }
    }

    [Command("spawn.vaultdweller", "*", "Spawns a vaultdweller near the player", "playername")]
    public void SpawnDweller(string playerName)
    {
        AccountSession? accountSession = accountService.GetAccountSessionByUsername(playerName);
        if (accountSession != null)
        {
            if (accountSession.ActiveActor != null)
            {
                // Unlike the other creature commands, CreateBot receives only the actor's position
                // and location id, not the session. The new bot is therefore created at the
                // player's exact position.
                worldState.Spawners.CreateBot(accountSession.ActiveActor.Position, accountSession.ActiveActor.LocationId);
                Logging.Write(LogLevel.INFO, "Spawning dweller at {0},{1},{2}", accountSession.ActiveActor.Position.X, accountSession.ActiveActor.Position.Y, accountSession.ActiveActor.Position.Z);
                return;
            }
            Logging.Write(LogLevel.INFO, "Could not find user");
        }
    }

    [Command("spawn.supermutantghoul", "*", "Spawns a squatch near the player", "playername")]
    public void SpawnSuperGhoul(string playerName)
    {
        AccountSession? accountSession = accountService.GetAccountSessionByUsername(playerName);
        if (accountSession != null)
        {
            if (accountSession.ActiveActor != null)
            {
                // Same flow as the other creature commands, with the super mutant ghoul spawner
                // method.
                worldState.Spawners.SpawnASuperMutantGhoulAtActor(accountSession);
                Logging.Write(LogLevel.INFO, "Spawning Super Mutant Ghoul at {0},{1},{2}", accountSession.ActiveActor.Position.X, accountSession.ActiveActor.Position.Y, accountSession.ActiveActor.Position.Z);
                return;
            }
            Logging.Write(LogLevel.INFO, "Could not find user");
        }
    }

    [Command("spawn.suicider", "*", "Spawns a suicider near the player", "playername")]
    public void SpawnSuicider(string playerName)
    {
        AccountSession? accountSession = accountService.GetAccountSessionByUsername(playerName);
        if (accountSession != null)
        {
            if (accountSession.ActiveActor != null)
            {
                // Same flow as the other creature commands, with the suicider spawner method.
                worldState.Spawners.SpawnASuicider(accountSession);
                Logging.Write(LogLevel.INFO, "Spawning Suicider at {0},{1},{2}", accountSession.ActiveActor.Position.X, accountSession.ActiveActor.Position.Y, accountSession.ActiveActor.Position.Z);
                return;
            }
            Logging.Write(LogLevel.INFO, "Could not find user");
        }
    }

    [Command("spawn.glowingone", "*", "Spawns a Bloated Glowing One near the player", "playername")]
    public void SpawnBloatedGlowingOne(string playerName)
    {
        AccountSession? accountSession = accountService.GetAccountSessionByUsername(playerName);
        if (accountSession != null)
        {
            if (accountSession.ActiveActor != null)
            {
                // Same flow as the other creature commands, with the Bloated Glowing One spawner
                // method.
                worldState.Spawners.SpawnABloatedGlowingOneAtActor(accountSession);
                Logging.Write(LogLevel.INFO, "Spawning Bloated Glowing One at {0},{1},{2}", accountSession.ActiveActor.Position.X, accountSession.ActiveActor.Position.Y, accountSession.ActiveActor.Position.Z);
                return;
            }
            Logging.Write(LogLevel.INFO, "Could not find user");
        }
    }
}
