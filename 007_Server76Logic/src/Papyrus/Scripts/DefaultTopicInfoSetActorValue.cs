/*
 * Changes an actor value on dialogue actors through the static Fire method, while the instance
 * overrides do nothing. Fire walks every attached script entry named after this class and reads
 * its properties: which value to change, the amount, whether to set or add, and who receives the
 * change, namely the speaker, the target or nearby players. A per-entry set of entity ids makes
 * each actor change at most once for each entry. The private getters look up a property by
 * case-insensitive name and fall back when it or its data is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public sealed class DefaultTopicInfoSetActorValue : ScriptBase
{
    private const string ScriptName = nameof(DefaultTopicInfoSetActorValue);

    /// <summary>
    /// Returns true if at least one actor was changed. A null world or a VMAD without scripts
    /// returns false.
    /// </summary>
    public static bool Fire(WorldStateService world, VMAD vmad, Actor speaker, Actor? target)
    {
        if (world is null || vmad?.Scripts is null)
            return false;

        bool changed = false;
        foreach (var script in vmad.Scripts.Where(s => string.Equals(s.Scriptname, ScriptName, StringComparison.OrdinalIgnoreCase)))
        {
            // OnEnd defaults to true, so only entries that explicitly store false are skipped.
            if (!GetBool(script, "OnEnd", true))
                continue;

            uint actorValue = GetObject(script, "ValueToModify");
            // Entries without a ValueToModify form are skipped.
            if (actorValue is 0)
                continue;

            float value = GetFloat(script, "NewValue", 1f);
            bool set = GetBool(script, "SetActorValueToNewValue", true);
            bool setSpeaker = GetBool(script, "SetOnSpeaker", true);
            bool setTarget = GetBool(script, "SetOnTarget", false);
            bool setNearby = GetBool(script, "SetOnNearbyPlayers", false);

            // Prevents a second change when the speaker is also the target or appears among the
            // nearby players.
            var recipients = new HashSet<uint>();

            void Change(Actor? actor)
            {
                if (actor is null || !recipients.Add(actor.EntityId))
                    return;

                // In add mode the amount is added to the current value, falling back to the plain
                // amount when the actor has no value. For example, with old 3, NewValue 1 and set
                // false, the result is 4.
                float replacement = set ? value :
                    actor.TryGetDisplayValue(actorValue, out float old) ? old + value : value;

                // The short argument is clamped into range. For example, 40000 becomes 32767 and
                // -40000 becomes -32768.
                actor.SetActorValue(actorValue, replacement, replacement != 0, 0, 0, 0, (short)Math.Clamp((int)replacement, short.MinValue, short.MaxValue));
                changed = true;
            }

            if (setSpeaker) Change(speaker);
            if (setTarget) Change(target);

            // Defaults to 1000 units, replaced by the global's value when NearbyDistance names an
            // existing GLOB.
            if (setNearby && speaker is not null)
            {
                float distance = GetFloat(script, "DefaultNearbyDistance", 1000f);
                uint distanceGlobal = GetObject(script, "NearbyDistance");
                if (distanceGlobal is not 0 && world.DataService.Get<GLOB>(distanceGlobal) is not null)
                    distance = world.GlobalValues.GetValue((Server76.Logic.Common.FormIDRemapper.FormIndexLists.Globals)world.DataService.GetGLOBIndex(distanceGlobal));

                foreach (var session in world.ActorManager.GetPeers())
                {
                    var actor = session?.ActiveActor;
                    // Players must share the speaker's LocationId and be within the straight-line
                    // distance, and the speaker's own session is dropped by the recipient set.
                    if (actor is not null && actor.LocationId == speaker.LocationId && System.Numerics.Vector3.Distance(actor.Position, speaker.Position) <= distance)
                        Change(actor);
                }
            }
        }

        return changed;
    }

    private static VMAD.VmadPropertyStruct? Find(VMAD.ScriptStruct script, string name) =>
        script.Properties?.FirstOrDefault(p => string.Equals(p.Propertyname, name, System.StringComparison.OrdinalIgnoreCase));

    private static uint GetObject(VMAD.ScriptStruct script, string name) => Find(script, name)?.Data?.ObjectData?.FormID ?? 0;
    private static float GetFloat(VMAD.ScriptStruct script, string name, float fallback) => Find(script, name)?.Data?.FloatData ?? fallback;
    private static bool GetBool(VMAD.ScriptStruct script, string name, bool fallback) => Find(script, name)?.Data?.BooleanData ?? fallback;

    public override void Init() {}
    public override void Run(AccountSession session, TesObject tesObject) {}
    public override void Run(TesObject tesObject) {}
    public override void Run(Actor actor, TesObject tesObject) {}
    public override void Dispose() {}

    public DefaultTopicInfoSetActorValue(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) {}
}
