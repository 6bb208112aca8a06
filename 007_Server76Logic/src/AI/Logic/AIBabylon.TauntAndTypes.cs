using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Babylon;
using Server76.Logic.World.Classes;

namespace Server76.Logic.AI.Logic;

/// <summary>
/// Battle Royale brain for one bot: it follows the storm circle, searches containers and uses storm terminals.
/// </summary>
public partial class AIBabylon
{
    /// <summary>
    /// One turn of the Taunt state. Phases, in order:
    /// 1. Approach — walk to the tea-bag spot until the approach budget runs out.
    /// 2. Bag — crouch for 0.3–0.45 s and stand for 0.25–0.4 s until no crouches are left.
    /// 3. Emote — play the taunt's emote; <see cref="TickTauntEmote"/> holds it.
    /// </summary>
    private void TickTaunt(float dt)
    {
        var plan = taunt;
        if (plan is null)
        {
            FinishTaunt();
            return;
        }

        var actor = node.Actor;
        switch (tauntPhase)
        {
            case TauntPhase.Approach:
                tauntPhaseTime -= dt;
                if (tauntPhaseTime <= 0f)
                {
                    FinishTaunt("could not reach the body");
                    break;
                }

                // Distance is measured on the ground plane, so a height difference never stops the
                // arrival.
                if (Vector2.Distance(actor.Position.ToVector2(), plan.Spot.ToVector2()) > TauntReach)
                {
                    break;   // still closing in
                }

                node.Walker.StopWalking();
                tauntPhase = TauntPhase.Bag;
                // A zero timer makes the first Bag tick crouch at once instead of waiting.
                tauntPhaseTime = 0f;
                break;
            case TauntPhase.Bag:
                actor.SetRotation(actor.Position.LookAt(plan.Spot) with { Y = 0f }, true);
                PublishLook(plan.Spot);
                PulseNetworkClock();
                tauntPhaseTime -= dt;
                if (tauntPhaseTime > 0f)
                {
                    break;
                }

                // A crouch counts only when the bot stands back up, so Crouches = 3 gives three
                // crouch-and-stand cycles, about 1.65 to 2.55 s in all, before the emote.
                if (tauntCrouched)
                {
                    actor.SetSneaking(false);
                    tauntCrouched = false;
                    tauntCrouchesLeft--;
                    tauntPhaseTime = MersenneRandom.Random(0.25f, 0.4f);
                }
                else if (tauntCrouchesLeft > 0)
                {
                    actor.SetSneaking(true);
                    tauntCrouched = true;
                    tauntPhaseTime = MersenneRandom.Random(0.3f, 0.45f);
                }
                else
                {
                    // Aim is released before the emote, which then gets a fixed 4 s budget.
                    ReleaseAim();
                    tauntPhase = TauntPhase.Emote;
                    tauntPhaseTime = 4f;
                    tauntEmoting = true;
                    actor.worldState.PlayEmote(actor, plan.Emote);
                }

                break;
        }
    }

    /// <summary>
    /// The emote phase of a taunt: hold the emote until the budget ends, the bot comes under fire, is no
    /// longer safely inside the travel circle, or sees a live opponent. Any of them ends the taunt.
    /// Returns false when no taunt emote is running.
    /// </summary>
    private bool TickTauntEmote(float dt)
    {
        if (state != AIState.Taunt || tauntPhase != TauntPhase.Emote)
        {
            return false;
        }

        PulseNetworkClock();
        tauntPhaseTime -= dt;
        // Bleeding-out opponents are ignored, so the downed victim under the bot does not cut its
        // own taunt short.
        var threatened = UnderFire
            || !IsSafelyInside(TravelCircle(), node.Actor.Position)
            || node.Detector.VisibleActors.Any(a => IsOpponent(a) && !a.IsBleedingOut);
        if (tauntPhaseTime > 0f && !threatened)
        {
            return true;
        }

        // A timer that runs out with no threat passes no reason, so a normal ending is not logged.
        FinishTaunt(threatened ? "interrupted" : null);
        // True here means the tick belonged to the taunt, even when this tick ended it.
        return true;
    }

    private void FinishTaunt(string? reason = null)
    {
        // Cleanup runs before the state check, so crouch, emote and plan are cleared even if the
        // state already moved on.
        EndTaunt();
        if (reason is not null)
        {
            Logging.Write(LogLevel.Debug, "NW bot {0}: tea-bag stopped ({1})", node.Actor.EntityId.ToHex(), reason);
        }

        if (state != AIState.Taunt)
        {
            return;
        }

        node.Walker.StopWalking();
        state = AIState.Idle;
        thinkTimer = 0f;
    }

    private void EndTaunt()
    {
        if (tauntEmoting)
        {
            node.Actor.StopBabylonEmote();
            networkClockTail = 0.5f;
            tauntEmoting = false;
        }

        if (tauntCrouched)
        {
            node.Actor.SetSneaking(false);
            tauntCrouched = false;
        }

        if (taunt is not null)
        {
            // The victim is stamped on every ending, whether finished, interrupted or failed.
            tauntRolls[taunt.Victim.EntityId] = node.Actor.worldState.Timestamp;
        }

        // Cleared last because the line above still reads the victim from it.
        taunt = null;
    }

    /// <summary>One house piece the bot will place.</summary>
    internal readonly record struct HousePiece(HousePieceKind Kind, uint BaseForm, Vector3 Position, float Yaw);

    /// <summary>What a house piece is.</summary>
    internal enum HousePieceKind { Foundation, Wall, Doorway, Door, Roof, Kit }

    /// <summary>
    /// A house the bot is building, in the plot's own frame.
    /// </summary>
    internal sealed class BotHouse
    {
        public Vector3 Center;
        public float Yaw;
        public int Width, Depth;       // tiles: 256 units each
        public float DoorX;            // local X of the door along the front wall
        public Vector3 CampSpot;
        public float PorchZ;
        public List<HousePiece> Pieces = new();
        public int NextPiece;
        public bool CampPlaced;
        public uint DoorId;                       // the door, once placed
        public readonly List<uint> Walls = new(); // walls, in the order built

        /// <summary>
        /// Width 3 tiles gives 3 * 256 * 0.5 = 384 units from centre to side wall.
        /// </summary>
        public float HalfW => Width * 256f * 0.5f;
        public float HalfD => Depth * 256f * 0.5f;
        /// <summary>
        /// Yaw 0 gives Forward (0, 1, 0) and Right (1, 0, 0), with Z as up.
        /// </summary>
        public Vector3 Forward => new(MathF.Sin(Yaw), MathF.Cos(Yaw), 0f);
        public Vector3 Right => new(MathF.Cos(Yaw), -MathF.Sin(Yaw), 0f);

        public Vector3 Local(float x, float y, float z = 0f) => Center + Right * x + Forward * y + Vector3.UnitZ * z;

        /// <summary>
        /// This inverts Local for the ground plane because Right and Forward are unit length and
        /// perpendicular.
        /// </summary>
        public Vector2 ToLocal(Vector3 world)
        {
            var d = world - Center;
            return new Vector2(Vector3.Dot(d, Right), Vector3.Dot(d, Forward));
        }

        public bool Contains(Vector3 world, float margin = 0f)
        {
            var l = ToLocal(world);
            // The margin widens only the footprint. Height is always Center.Z minus MaxSiteRelief
            // up to Center.Z + 256.
            return MathF.Abs(l.X) <= HalfW + margin && MathF.Abs(l.Y) <= HalfD + margin
                && world.Z >= Center.Z - MaxSiteRelief && world.Z <= Center.Z + 256f;
        }

        /// <summary>Just outside the door wall, at porch height.</summary>
        public Vector3 Porch { get { var p = Local(DoorX, HalfD + 160f); p.Z = PorchZ; return p; } }
        /// <summary>
        /// This point lies inside the front wall, while Porch lies outside it.
        /// </summary>
        public Vector3 Threshold => Local(DoorX, HalfD - MaxSiteRelief);
        public Vector3 Post => Local(DoorX, -HalfD + 80f);   // against the back wall, opposite the door
        public IEnumerable<Vector3> Corners
        {
            get
            {
                // Each corner is pulled 64 units in from both edges. The back pair comes first,
                // then the door-side pair.
                var x = HalfW - 64f;
                var y = HalfD - 64f;
                yield return Local(-x, -y);
                yield return Local(x, -y);
                yield return Local(-x, y);
                yield return Local(x, y);
            }
        }
        public bool Complete => NextPiece >= Pieces.Count;
        /// <summary>
        /// A house can be Built before it is Complete. Built needs one wall and a placed roof.
        /// </summary>
        public bool Built => Walls.Count > 0 && Pieces.Take(NextPiece).Any(p => p.Kind == HousePieceKind.Roof);
        public float BlockedTime;
    }

    /// <summary>What the bot still lacks to fight.</summary>
    internal readonly record struct GearReadiness(bool HasRangedWeapon, bool HasAmmoReserve, bool HasArmor)
    {
        /// <summary>
        /// True when any one of the three is missing.
        /// </summary>
        public bool NeedsSupplies => !HasRangedWeapon || !HasAmmoReserve || !HasArmor;
    }

    private sealed class TerminalCache
    {
        public uint At;
        public TesObject[] Items = Array.Empty<TesObject>();
    }

    internal sealed class TauntPlan
    {
        public Actor Victim;
        public Vector3 Spot;
        public uint Until;
        public int Crouches;
        public uint Emote;
    }

    internal enum AIState
    {
        Idle,
        MoveToCircle,
        Retreat,
        Fight,
        Loot,
        InvestigateSound,
        Roam,
        Survey,
        Hunt,
        TakeCover,
        Interact,
        Taunt,
        Build,
        Garrison,
    }

    internal enum AttackStyle
    {
        Rifle,
        Tuber,
        Sniper,
        Shotgun,
        Melee,
        LongRange,
    }

    internal enum TauntPhase
    {
        Approach,
        Bag,
        Emote,
    }
}
