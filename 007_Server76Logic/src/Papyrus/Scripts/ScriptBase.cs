/*
 * Native script handlers that are bound to an object derive from this base. It holds the object's
 * optional script metadata and the world-state service, which every helper uses. The event hooks
 * do nothing by default, so a subclass overrides only the events it handles. The protected lookup
 * helpers scan every script's property list in order and compare names case-insensitively. A
 * lookup that finds no usable match returns a fallback, and missing metadata is treated as an
 * empty script list. SetClientScriptState and the story-event check go through the world-state
 * service to reach clients, quest data and story tellers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Server76.Common;
using Server76.Logic.AI;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Base helper for native mirrors of Fallout 76 object scripts.  Script
    /// properties are read from the ESM script metadata.
    /// </summary>
    public abstract class ScriptBase : IScript
    {
        /// <summary>
        /// May be null, in which case every property helper below returns its fallback (0, -1, an
        /// empty array, an empty string or the supplied default).
        /// </summary>
        public VMAD? ESMData { get; private set; }
        public WorldStateService worldStateService { get; private set; }
        /// <summary>
        /// Subclasses that react to contact supply a volume here, as the trigger-enter script does
        /// with Footprint; the base supplies none.
        /// </summary>
        public virtual TrapVolume ContactVolume => null;
        public virtual bool PollsOnUpdate => false;

        public ScriptBase(VMAD? esmData, WorldStateService worldStateService)
        {
            ESMData = esmData;
            this.worldStateService = worldStateService;
            // The log line lists the script names joined with commas, or shows the class name when
            // there is no script list.
            Logging.Write(LogLevel.DEBUG,
                "ScriptBase constructed for {0}",
                ESMData?.Scripts == null ? GetType().Name : string.Join(",", ESMData.Scripts.Select(item => item.Scriptname)));
        }

        /// <summary>
        /// Each hook below is a no-op or returns a neutral value unless a subclass overrides it.
        /// </summary>
        public virtual void Init() { }
        public virtual void OnObjectSpawn(TesObject tesObject) { }
        public virtual void OnActorDeath(Actor deadActor, TesObject tesObject) { }
        public virtual void OnWorkshopObjectPlaced(Actor placer, TesObject tesObject) { }
        public virtual void OnFurnitureEntered(Actor actor, TesObject furniture) { }
        public virtual void OnFurnitureExited(Actor actor, TesObject furniture) { }
        public virtual void OnTriggerEnter(Actor actor, TesObject tesObject) { }
        public virtual void OnLimbCrippled(Actor actor, LimbType limb) { }
        /// <summary>
        /// Returns false unless a subclass overrides it.
        /// </summary>
        public virtual bool OnClientRMI(AccountSession session, TesObject tesObject, string functionName) => false;
        public virtual void OnTriggerLeave(Actor actor, TesObject tesObject) { }
        public virtual void OnMenuItemRun(AccountSession session, TesObject terminalRef, uint menuItemId, uint terminalBaseId) { }
        public virtual void OnTerminalEnter(AccountSession session, TesObject terminalRef, uint terminalBaseId) { }
        public virtual void OnHolotapePlay(AccountSession session, TesObject noteHost) { }
        public virtual void OnHolotapeEnd(AccountSession session, TesObject noteHost) { }
        public virtual void OnRead(AccountSession session, TesObject bookHost) { }
        public virtual void OnAddedToPlayer(Actor actor, TesObject itemHost, uint itemBaseFormId) { }
        public virtual void OnContainerItemRemoved(Actor actor, TesObject container, uint itemBaseFormId) { }
        public virtual void OnContainerOpening(AccountSession session, TesObject container) { }
        public virtual void OnConsumableUsed(Actor actor, TesObject effectHost, uint consumableFormId) { }
        public virtual void OnEffectStart(Actor target, TesObject effectHost, Actor? caster, float magnitude, uint duration) { }
        public virtual void OnHit(Actor target, TesObject hitHost, Actor? attacker, uint sourceFormId, bool isMeleeHit, bool wasBlocked) { }
        public virtual void OnObjectHit(TesObject target, Actor attacker) { }
        public virtual void OnLegendaryMagicEffectEvent(Actor owner, TesObject listenerHost, uint senderEffectId, Actor target, Actor? caster, int eventType, uint eventArg1, uint eventArg2, uint eventArg3) { }
        public virtual void OnCriticalHit(Actor attacker, TesObject effectHost, Actor target, uint sourceFormId, bool isMeleeHit) { }
        public virtual void OnActorKill(Actor killer, TesObject effectHost, Actor victim) { }
        /// <summary>
        /// By default the damage passes through unchanged, so overriders return the adjusted amount
        /// rather than a delta.
        /// </summary>
        public virtual float ModifyIncomingDamage(Actor target, TesObject effectHost, Actor attacker, uint sourceFormId, bool isMeleeHit, float damage) => damage;
        public virtual void OnEffectFinish(Actor target, TesObject effectHost) { }
        /// <summary>
        /// Forwards to the two-argument overload, so a subclass that overrides only that overload
        /// still sees calls that carry a caster.
        /// </summary>
        public virtual void OnEffectFinish(Actor target, TesObject effectHost, Actor caster) { OnEffectFinish(target, effectHost); }
        public virtual void Run(AccountSession session, TesObject tesObject) { }
        /// <summary>
        /// Unlike the other Run overloads, this one logs a warning when it is not overridden; both
        /// ids are written in hex, and a null actor or host gives a null id.
        /// </summary>
        public virtual void Run(Actor actor, TesObject tesObject) => Logging.Write(LogLevel.WARNING, "Attempted to call Run(Actor, TesObject) on script class {0} for actor {1}, host {2}, but the method is not overridden.", GetType().FullName, actor?.EntityId.ToHex(), tesObject?.EntityId.ToHex());
        public virtual void Run(TesObject tesObject) { }
        public virtual void Dispose() { }
        /// <summary>
        /// A null result means this script supplies no value for the terminal actor value.
        /// </summary>
        public virtual System.Nullable<float> TerminalActorValue(TesObject terminalRef, uint actorValue) => null;
        /// <summary>
        /// Returns false and leaves both lists unchanged unless a subclass overrides it.
        /// </summary>
        public virtual bool TryGetTerminalTokens(TesObject terminalRef, List<Tuple<uint, uint>> textForms, List<Tuple<uint, uint>> textValues) => false;

        /// <summary>
        /// Gives callers in the same assembly access to the protected single-argument object
        /// lookup.
        /// </summary>
        internal uint GetObjectPropertyPublic(string propertyName) => GetObjectProperty(propertyName);

        /// <summary>
        /// Queues a GoToState RMI to all clients through QueueAll, carrying the state name as one
        /// parameter tagged 2. The call does nothing when the entity id is zero or the script name
        /// is empty.
        /// </summary>
        protected void SetClientScriptState(uint entity, string state, string scriptName)
        {
            if (entity == 0 || string.IsNullOrEmpty(scriptName))
                return;

            worldStateService.QueueAll(MessageTransformer.New<Server76.Logic.Data.Snapshots.Messages.ScriptRMIMsgToClient>(item =>
            {
                item.ScriptRMIMsg = new()
                {
                    m_entityId = entity,
                    m_functionName = "GoToState",
                    m_scriptName = scriptName,
                    paramValues = new List<Tuple<byte, object>> { new(2, state) }
                };
            }));
        }

        /// <summary>
        /// Makes three checks in order and returns true on the first hit: a completed quest, an
        /// actor value at or above 1, and an active quest keyword. For example, if
        /// QuestCompletedActorValue is set and the actor shows 1.0 for it, the result is true
        /// without the keyword check running.
        /// </summary>
        protected bool StoryEventAlreadyHandled(Actor actor)
        {
            // The quest form id is first turned into an index by the data service, because
            // completedQuestIndexes holds indexes rather than form ids.
            uint queryId = GetObjectProperty("QuestCompletionToCheck");
            if (queryId != 0 &&
                actor.completedQuestIndexes.Contains(worldStateService.DataService.GetQUSTIndex(queryId)))
                return true;

            uint avId = GetObjectProperty("QuestCompletedActorValue");
            if (avId != 0 &&
                actor.TryGetDisplayValue(avId, out float value) &&
                value >= 1f)
                return true;

            uint activeQuestKeyword = GetObjectProperty("QuestActiveKeyword");
            // StoryTellers may be null; comparing with true makes that case count as not handled.
            return activeQuestKeyword != 0 &&
                   worldStateService.StoryTellers?.ActorHasActiveQuestKeyword(actor, activeQuestKeyword) == true;
        }
        /// <summary>
        /// Returns the form id of the first property whose name matches and whose object data
        /// carries a nonzero form id. A property with a matching name but no form id is skipped,
        /// and the search goes on. The property type is not checked, and the result is 0 when
        /// nothing matches.
        /// </summary>
        protected uint GetObjectProperty(string propertyName)
        {
            foreach (ScriptStruct script in ESMData?.Scripts ?? new())
                foreach (var property in script.Properties)
                    if (string.Equals(property.Propertyname, propertyName, StringComparison.OrdinalIgnoreCase) &&
                        property.Data?.ObjectData?.FormID is { } formId && formId != 0)
                        return formId;
            return 0;
        }

        /// <summary>
        /// Same search; the fallback stands in when no property carries a form.
        /// </summary>
        protected uint GetObjectProperty(string propertyName, uint fallback)
            => GetObjectProperty(propertyName) is var formId && formId != 0 ? formId : fallback;

        /// <summary>
        /// Returns true when any raw keyword on the source form equals either melee keyword
        /// property. A source id of 0 returns false before any lookup.
        /// </summary>
        protected bool MatchesMeleeWeapon(uint sourceFormId)
        {
            if (sourceFormId == 0)
                return false;

            var meleeKeywords = new[]
            {
                GetObjectProperty("WeaponTypeMelee1H"),
                GetObjectProperty("WeaponTypeMelee2H")
            };

            return worldStateService.DataService.GetRawKeywords(sourceFormId).Any(keyword =>
                meleeKeywords.Contains(keyword));
        }

        /// <summary>
        /// Returns the Alias of the first property with a matching name that has object data,
        /// whatever its form id. The result is -1 when no such property exists.
        /// </summary>
        protected int GetAliasProperty(string propertyName)
        {
            foreach (var script in ESMData?.Scripts ?? new())
                foreach (var property in script.Properties)
                    if (string.Equals(property.Propertyname, propertyName, StringComparison.OrdinalIgnoreCase) &&
                        property.Data?.ObjectData is { } data)
                        return data.Alias;

            return -1;
        }

        /// <summary>
        /// The search stops at the first FormidArray property with a matching name, even when its
        /// array is null or empty. Negative aliases are dropped and the rest are cast to uint.
        /// </summary>
        protected IReadOnlyList<uint> GetAliasArrayProperty(string propertyName)
        {
            foreach (var script in ESMData?.Scripts ?? new())
                foreach (var property in script.Properties)
                    if (string.Equals(property.Propertyname, propertyName, StringComparison.OrdinalIgnoreCase) &&
                        property.Propertytype == VMADType.FormidArray)
                        return property.Data?.ObjectDataArray?
                            .Where(item => item.Alias >= 0)
                            .Select(item => (uint)item.Alias)
                            .ToArray() ?? Array.Empty<uint>();

            return Array.Empty<uint>();
        }

        /// <summary>
        /// Works like the alias array lookup, but yields form ids and drops zero entries; a null
        /// array gives an empty result.
        /// </summary>
        protected IReadOnlyList<uint> GetObjectArrayProperty(string propertyName)
        {
            foreach (ScriptStruct script in ESMData?.Scripts ?? new())
                foreach (VmadPropertyStruct property in script.Properties)
                    if (string.Equals(property.Propertyname, propertyName, StringComparison.OrdinalIgnoreCase) &&
                        property.Propertytype == VMADType.FormidArray)
                        return property.Data?.ObjectDataArray?
                            .Where(item => item.FormID != 0)
                            .Select(item => item.FormID)
                            .ToArray() ?? Array.Empty<uint>();

            return Array.Empty<uint>();
        }

        /// <summary>
        /// Only scripts whose name equals this class's type name, compared case-insensitively, are
        /// searched. The first Object-typed property whose form's record signature equals the
        /// argument is returned, or 0 when none matches.
        /// </summary>
        protected uint GetObjectPropertyBySignature(Server76.Common.Common.WorldSpaceSignature signature)
        {
            string scriptName = GetType().Name;
            foreach (ScriptStruct script in ESMData?.Scripts ?? new())
            {
                if (!string.Equals(script.Scriptname, scriptName, StringComparison.OrdinalIgnoreCase))
                    continue;

                foreach (VmadPropertyStruct property in script.Properties)
                {
                    // Properties that are not Object-typed give 0 here and are skipped.
                    uint formId = property.Propertytype == VMADType.Object ? property.Data?.ObjectData?.FormID ?? 0 : 0;
                    if (formId != 0 && worldStateService.DataService.GetSignatureByFormID(formId)?.Signature == signature)
                        return formId;
                }
            }
            return 0;
        }

        /// <summary>
        /// Uses 0 as the fallback.
        /// </summary>
        protected float GetFloatProperty(string propertyName) => GetFloatProperty(propertyName, 0f);
        /// <summary>
        /// Both the name and the Float type must match; a property with the same name but another
        /// type is passed over.
        /// </summary>
        protected float GetFloatProperty(string propertyName, float fallback)
        {
            foreach (ScriptStruct script in ESMData?.Scripts ?? new())
                foreach (var property in script.Properties)
                    if (string.Equals(property.Propertyname, propertyName, StringComparison.OrdinalIgnoreCase) &&
                        property.Propertytype == VMADType.Float && property.Data != null)
                        return property.Data.FloatData;
            return fallback;
        }
        /// <summary>
        /// No type check is made: the first property with a matching name and non-null data wins,
        /// and a null string becomes empty.
        /// </summary>
        protected string GetStringProperty(string propertyName)
        {
            foreach (ScriptStruct script in ESMData?.Scripts ?? new())
                foreach (var property in script.Properties)
                    if (string.Equals(property.Propertyname, propertyName, StringComparison.OrdinalIgnoreCase) &&
                        property.Data != null)
                        return property.Data.LenStringData ?? string.Empty;
            return string.Empty;
        }
        /// <summary>
        /// A match requires both the Int type and non-null data; otherwise the fallback is
        /// returned.
        /// </summary>
        protected int GetIntProperty(string propertyName, int fallback = 0)
        {
            foreach (ScriptStruct script in ESMData?.Scripts ?? new())
                foreach (var property in script.Properties)
                    if (string.Equals(property.Propertyname, propertyName, StringComparison.OrdinalIgnoreCase) &&
                        property.Propertytype == VMADType.Int && property.Data != null)
                        return property.Data.Int32Data;
            return fallback;
        }
        /// <summary>
        /// A match requires both the Bool type and non-null data; otherwise the fallback is
        /// returned.
        /// </summary>
        protected bool GetBooleanProperty(string propertyName, bool fallback = false)
        {
            foreach (ScriptStruct script in ESMData?.Scripts ?? new())
                foreach (var property in script.Properties)
                    if (string.Equals(property.Propertyname, propertyName, StringComparison.OrdinalIgnoreCase) &&
                        property.Propertytype == VMADType.Bool && property.Data != null)
                        return property.Data.BooleanData;
            return fallback;
        }
    }
}
