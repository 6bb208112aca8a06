/*
 * Works out which VMAD script data belongs to a world object and routes engine events to the
 * scripts listed there. The constructor picks one source for that data: the MGEF record for spell
 * effect hosts, or the object's base record merged with its own REFR (the REFR's values win). Most
 * dispatch methods first call BindSourceScripts, then try the source-level path through
 * world.PapyrusObjects.BindAndSend. When that path does not handle the event, they fall back to a
 * ported ScriptBase instance that GetScript builds from ScriptCache and keeps per interpreter. The
 * vmad field is set only during construction, so the cached script instances, the cached event
 * info and the two one-shot flags never need refreshing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Papyrus.Source;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.ESM.SubSignatures;

namespace Server76.Logic.Papyrus
{
    /// <summary>
    /// Handles interpretation of VMAD blocks into Papyrus Interpreter
    /// </summary>
    public class VMADInterpreter
    {
        // VMAD sourced from cell reference or base form game data
        private readonly VMAD vmad;
        /// <summary>
        /// Supplies DataService for record lookups during construction and PapyrusObjects for
        /// binding and sending source-level events.
        /// </summary>
        private readonly WorldStateService world;
        /// <summary>
        /// The object the scripts act on. It is passed as the self argument to every source-level
        /// and ported script call.
        /// </summary>
        public TesObject Parent { get; private set; }

        /// <summary>
        /// Cached event info gathered from every script attached to the object
        /// </summary>
        ScriptEventInfo _eventInfo;

        /// <summary>
        /// Every dispatcher checks this first, so a null vmad never reaches a vmad.Scripts loop.
        /// </summary>
        public bool HasScripts => vmad != null && vmad.Scripts.Count > 0;
        /// <summary>
        /// Yields an empty sequence when no VMAD was resolved, so callers can loop over it without
        /// a null check.
        /// </summary>
        public IEnumerable<VMAD.ScriptStruct> Scripts => vmad?.Scripts ?? Enumerable.Empty<VMAD.ScriptStruct>();

        /// <summary>Read a VMAD Bool property of an attached script.</summary>
        public bool GetBooleanProperty(string scriptName, string propertyName, bool defaultValue = false)
        {
            // Script and property names are matched case-insensitively, and only properties of
            // type Bool count. A property with the right name but another type is skipped, so the
            // default is returned. If names repeat, the first match wins.
            var prop = vmad?.Scripts?.FirstOrDefault(s => string.Equals(s.Scriptname, scriptName,
                           StringComparison.OrdinalIgnoreCase))?
                       .Properties?.FirstOrDefault(p => p.Propertytype == VMADType.Bool
                           && string.Equals(p.Propertyname, propertyName, StringComparison.OrdinalIgnoreCase));
            // A missing script, a missing property or missing Data all fall through to
            // defaultValue.
            return prop?.Data?.BooleanData ?? defaultValue;
        }
        /// <summary>
        /// Keyed by the script name with colons removed and the text lowercased, so each script
        /// gets one instance per interpreter.
        /// </summary>
        readonly Dictionary<string, ScriptBase> cachedScripts = new Dictionary<string, ScriptBase>();

        /// <summary>
        /// Resolves vmad once. Effect hosts read their MGEF. Other objects read their base record
        /// (an actor's baseNPCType form if it has one), and the object's REFR can then add to or
        /// override that.
        /// </summary>
        public VMADInterpreter(TesObject tesObject, WorldStateService worldStateService)
        {
            world = worldStateService;
            Parent = tesObject;
            // Example: ReferenceFormID 0 with ResourceId 0x1234 in the SPELL pool gives 0x1234.
            // ReferenceFormID 0x500 gives 0x500 whatever the pool.
            var forId = ResolveEffectHostForm(tesObject.ReferenceFormID, tesObject.ResourceId,
                                              tesObject.PoolType == Server76.Logic.World.Managers.PoolTypes.SPELL);
            // Reference 0 plus SPELL PoolType is an effect host: the VMAD
            // comes from the MGEF whose FormID is the pool's ResourceId.
            if (tesObject.ReferenceFormID == 0u
                && tesObject.PoolType == Server76.Logic.World.Managers.PoolTypes.SPELL)
            {
                // The effect-host branch returns before the snapshot component is enabled and
                // before any REFR merge. A missing MGEF leaves vmad null.
                var mgef = world.DataService.Get<MGEF>(forId);
                vmad = mgef?.Virtualmachineadapter;
                return;
            }

            // A non-default baseNPCType replaces the form to read, unless its FormID is 0, in
            // which case the resolved id is kept.
            if (tesObject is Actor actor && actor.baseNPCType != default)
            {
                var remappedBaseFormId = actor.baseNPCType.GetFormID();
                if (remappedBaseFormId != 0u)
                    forId = remappedBaseFormId;
            }

            // First finds which record signature the form uses, then fetches the typed record. An
            // unknown form or a missing record leaves vmad null and skips the REFR step too.
            var formIdSig = world.DataService.GetSignatureByFormID(forId);
            if (formIdSig != null)
            {
                var sig = formIdSig.Signature;
                var formSig = world.DataService.GetSignature(forId, sig);
                if (formSig == null)
                    return;
                vmad = formSig.GetValue<VMAD>("Virtualmachineadapter");

                // The script snapshot component is enabled whenever any VMAD ends up on the
                // object, here for a base-record VMAD and below for a REFR-only one.
                if (vmad is not null)
                    Parent.EnableComponent<Server76.Logic.Data.Snapshots.Components.ScriptObjectSnapshotComponent>();

                // The REFR is looked up by the object's EntityId first.
                var reference = world.DataService.Get<REFR>(tesObject.EntityId);
                // Objects without their own REFR fall back to the record
                // their originalFormID points to.
                if (reference == null && tesObject.originalFormID != 0u && tesObject.originalFormID != tesObject.EntityId)
                    reference = world.DataService.Get<REFR>(tesObject.originalFormID);
                // A REFR VMAD is used alone when the base record has none. When both exist they
                // are merged, and the reference values take priority.
                if (reference != null)
                {
                    var refVmad = reference.Virtualmachineadapter;
                    if (refVmad != null)
                    {
                        if (vmad == null)
                        {
                            vmad = refVmad;
                            Parent.EnableComponent<Server76.Logic.Data.Snapshots.Components.ScriptObjectSnapshotComponent>();
                        }
                        else
                        {
                            vmad = MergeBaseAndReferenceVmad(vmad, refVmad);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns referenceFormId whenever it is nonzero. When it is zero, effect hosts get
        /// resourceId and everything else gets 0.
        /// </summary>
        public static uint ResolveEffectHostForm(uint referenceFormId, uint resourceId, bool isEffectHost)
        {
            if (referenceFormId == 0u)
            {
                if (!isEffectHost)
                    return 0u;
                return resourceId;
            }
            return referenceFormId;
        }

        /// <summary>
        /// Builds a new VMAD and leaves the base script list untouched, because that list is
        /// copied. Reference scripts with a new name are appended; same-named ones are merged
        /// property by property. Example: base A{x=1,y=2} merged with reference A{Y=5,z=3} gives
        /// A{x=1,Y=5,z=3}.
        /// </summary>
        internal static VMAD MergeBaseAndReferenceVmad(VMAD baseVmad, VMAD referenceVmad)
        {
            var merged = new VMAD
            {
                Version = referenceVmad.Version != 0 ? referenceVmad.Version : baseVmad.Version,
                Objectformat = referenceVmad.Objectformat != 0 ? referenceVmad.Objectformat : baseVmad.Objectformat,
                Scripts = baseVmad.Scripts.ToList()
            };

            foreach (var referenceScript in referenceVmad.Scripts)
            {
                // Names are compared case-insensitively against the merged list, which also holds
                // reference scripts appended earlier. Two reference scripts with the same name
                // therefore merge into one entry.
                var existingIndex = merged.Scripts.FindIndex(script =>
                    string.Equals(script.Scriptname, referenceScript.Scriptname, StringComparison.OrdinalIgnoreCase));
                if (existingIndex < 0)
                {
                    merged.Scripts.Add(referenceScript);
                    continue;
                }

                var existing = merged.Scripts[existingIndex];
                // Copies the existing properties so the base script's list is not changed. A null
                // property list is treated as empty.
                var properties = new List<VMAD.VmadPropertyStruct>(existing.Properties ?? new List<VMAD.VmadPropertyStruct>());
                foreach (var referenceProperty in referenceScript.Properties ?? new List<VMAD.VmadPropertyStruct>())
                {
                    // A replaced property keeps its position in the list; a new property goes at
                    // the end.
                    var propertyIndex = properties.FindIndex(property =>
                        string.Equals(property.Propertyname, referenceProperty.Propertyname, StringComparison.OrdinalIgnoreCase));
                    if (propertyIndex >= 0)
                        properties[propertyIndex] = referenceProperty;
                    else
                        properties.Add(referenceProperty);
                }

                // Id and FormID keep the existing values when the reference has 0. Name, status,
                // source and alias id always come from the reference, and Propertycount is
                // recounted from the merged list.
                merged.Scripts[existingIndex] = new VMAD.ScriptStruct
                {
                    Id = referenceScript.Id != 0 ? referenceScript.Id : existing.Id,
                    FormID = referenceScript.FormID != 0 ? referenceScript.FormID : existing.FormID,
                    Scriptname = referenceScript.Scriptname,
                    Status = referenceScript.Status,
                    Propertycount = (ushort)properties.Count,
                    Properties = properties,
                    Source = referenceScript.Source,
                    AttachedAliasId = referenceScript.AttachedAliasId
                };
            }

            // Recounted so the count matches the merged list after any scripts were appended.
            merged.Scriptcount = (short)merged.Scripts.Count;
            return merged;
        }

        /// <summary>
        /// Built on first access by combining PapyrusEventCatalog entries for every attached
        /// script, then cached. Parsed is set if any script parsed. NeedsUpdate and HasContactEvent
        /// are ORed across scripts, and all events are collected.
        /// </summary>
        public ScriptEventInfo EventInfo
        {
            get
            {
                if (_eventInfo != null)
                    return _eventInfo;

                var info = new ScriptEventInfo();
                if (vmad?.Scripts != null)
                    foreach (var s in vmad.Scripts)
                    {
                        var si = PapyrusEventCatalog.For(s.Scriptname);
                        if (si.Parsed) info.Parsed = true;
                        info.NeedsUpdate |= si.NeedsUpdate;
                        info.HasContactEvent |= si.HasContactEvent;
                        foreach (var ev in si.Events) info.Events.Add(ev);
                    }
                return _eventInfo = info;
            }
        }

        /// <summary>
        /// An object with no scripts is never reported as passive, whatever EventInfo holds.
        /// </summary>
        public bool IsPassive => HasScripts && EventInfo.IsPassive;

        public bool HasContactEvent => HasScripts && EventInfo.HasContactEvent;

        /// <summary>True if any attached script has real runtime work to do.</summary>
        public bool HasCompiledRuntimeWork => HasScripts && vmad.Scripts.Any(script =>
            ScriptCache.HasRuntimeWork(script.Scriptname.Replace(":", "").ToLowerInvariant()));

        /// <summary>
        /// Update ESM Script object, dispatches OnUpdate to the attached scripts
        /// </summary>
        public void Update(double deltaTime)
        {
            // deltaTime is not used; each tick simply dispatches OnUpdate.
            Dispatch("OnUpdate");
        }

        /// <summary>
        /// Fan an engine event out to every script attached to this object. Source
        /// scripts bind first; the others get the ported call as a fallback,
        /// switched on the event name.
        /// </summary>
        public void Dispatch(string eventName,
            Actor actor = null,
            AccountSession session = null)
        {
            // Source scripts are bound before the loop so that BindAndSend can find them for each
            // attached script.
            if (!HasScripts)
                return;

            BindSourceScripts();

            // An explicit actor wins over the session's active actor. The result can be null and
            // is passed on as null.
            var eventActor = actor ?? session?.ActiveActor;
            foreach (var t in vmad.Scripts)
            {
                // Source path first; when it does not handle the event the
                // ported script below gets it.
                if (world.PapyrusObjects.BindAndSend(Parent, t.Scriptname, eventName,
                        new object[] { eventActor }))
                    continue;

                // The ported fallback needs a Parent, so without one the script is skipped.
                if (Parent is null)
                    continue;

                // Event names not listed here do nothing on the ported path. Inside a case,
                // continue moves on to the next attached script.
                switch (eventName)
                {
                    case "OnActivate":
                        var activate = GetScript(t.Scriptname);
                        if (activate is null) continue;
                        if (session != null) activate.Run(session, Parent);
                        else if (actor != null) activate.Run(actor, Parent);
                        // The parameterless Run is called in every case. When a session or actor
                        // applies, it runs after that overload.
                        activate.Run(Parent);
                        break;
                    case "OnUpdate":
                        var periodic = GetScript(t.Scriptname);
                        if (periodic is null) continue;
                        periodic.Run(Parent);
                        break;
                    // The trigger and death handlers receive eventActor, which may be null.
                    case "OnTriggerEnter":
                        var triggerIn = GetScript(t.Scriptname);
                        if (triggerIn is null) continue;
                        triggerIn.OnTriggerEnter(eventActor, Parent);
                        break;
                    case "OnTriggerLeave":
                        var triggerOut = GetScript(t.Scriptname);
                        if (triggerOut is null) continue;
                        triggerOut.OnTriggerLeave(eventActor, Parent);
                        break;
                    case "OnDeath":
                        var death = GetScript(t.Scriptname);
                        if (death is null) continue;
                        death.OnActorDeath(eventActor, Parent);
                        break;
                    case "OnWorkshopObjectPlaced":
                        var placed = GetScript(t.Scriptname);
                        if (placed is null) continue;
                        placed.OnWorkshopObjectPlaced(eventActor, Parent);
                        break;
                    // OnSit maps to OnFurnitureEntered. OnGetUp and OnExitFurniture below both map
                    // to OnFurnitureExited.
                    case "OnSit":
                        var sit = GetScript(t.Scriptname);
                        if (sit is null) continue;
                        sit.OnFurnitureEntered(eventActor, Parent);
                        break;
                    case "OnGetUp":
                    case "OnExitFurniture":
                        var stand = GetScript(t.Scriptname);
                        if (stand is null) continue;
                        stand.OnFurnitureExited(eventActor, Parent);
                        break;
                }
            }
        }

        /// <summary>
        /// Uses only the ported path: no source binding, and no check on actor.
        /// </summary>
        public void DispatchLimbCrippled(Actor actor, AI.LimbType limb)
        {
            if (!HasScripts)
                return;
            foreach (var t in vmad.Scripts)
                GetScript(t.Scriptname)?.OnLimbCrippled(actor, limb);
        }

        /// <summary>
        /// Only scripts whose name equals scriptName (case-insensitive) are asked. The first one
        /// whose OnClientRMI returns true ends the search with true; otherwise the result is false.
        /// </summary>
        public bool DispatchClientRMI(AccountSession session, string scriptName, string functionName)
        {
            if (!HasScripts || string.IsNullOrEmpty(scriptName))
                return false;
            foreach (var t in vmad.Scripts)
                if (string.Equals(t.Scriptname, scriptName, StringComparison.OrdinalIgnoreCase) &&
                    (GetScript(t.Scriptname)?.OnClientRMI(session, Parent, functionName) == true))
                    return true;
            return false;
        }

        /// <summary>
        /// The source-level arguments are the menu item id cast to int, the terminal base id, the
        /// terminal reference and the active actor.
        /// </summary>
        public void DispatchMenuItemRun(AccountSession session, TesObject terminalRef, uint menuItemId, uint terminalBaseId)
        {
            if (!HasScripts)
                return;
            BindSourceScripts();
            foreach (var t in vmad.Scripts)
                if (!world.PapyrusObjects.BindAndSend(Parent, t.Scriptname, "OnMenuItemRun",
                        new object[] { (int)menuItemId, terminalBaseId, terminalRef, session?.ActiveActor }))
                    GetScript(t.Scriptname)?.OnMenuItemRun(session, terminalRef, menuItemId, terminalBaseId);
        }

        /// <summary>
        /// Binds the source scripts but only calls the ported OnTerminalEnter.
        /// </summary>
        public void DispatchTerminalEnter(AccountSession session, TesObject terminalRef, uint terminalBaseId)
        {
            if (!HasScripts)
                return;
            BindSourceScripts();
            foreach (var t in vmad.Scripts)
                GetScript(t.Scriptname)?.OnTerminalEnter(session, terminalRef, terminalBaseId);
        }

        /// <summary>Fan a holotape play/stop to this object's Papyrus scripts (Pip-Boy).</summary>
        public void DispatchHolotape(AccountSession session, bool playing)
        {
            if (!HasScripts)
                return;
            BindSourceScripts();
            foreach (var t in vmad.Scripts)
            {
                // playing chooses between the holotape start and end handlers for each script.
                var s = GetScript(t.Scriptname);
                if (playing) s?.OnHolotapePlay(session, Parent);
                else s?.OnHolotapeEnd(session, Parent);
            }
        }

        // Fan OnRead to this object's Papyrus scripts.
        public void DispatchRead(AccountSession session)
        {
            if (!HasScripts)
                return;
            BindSourceScripts();
            // Scripts that the source path does not handle fall back to the ported OnRead.
            foreach (var t in vmad.Scripts)
                if (!world.PapyrusObjects.BindAndSend(Parent, t.Scriptname,
                        "OnRead", new object[] { session?.ActiveActor }))
                    GetScript(t.Scriptname)?.OnRead(session, Parent);
        }

        public void DispatchAddedToPlayer(Actor actor, uint itemBaseFormId)
        {
            // A null actor is ignored; only ported scripts receive this event.
            if (!HasScripts || actor == null)
                return;
            foreach (var t in vmad.Scripts)
                GetScript(t.Scriptname)?.OnAddedToPlayer(actor, Parent, itemBaseFormId);
        }

        public void DispatchContainerOpening(AccountSession session)
        {
            // Needs a session with an active actor, but the handlers receive the session itself.
            if (!HasScripts || session?.ActiveActor is null)
                return;
            foreach (var t in vmad.Scripts)
                GetScript(t.Scriptname)?.OnContainerOpening(session, Parent);
        }

        /// <summary>Per-script container-item-removed hook.</summary>
        public void DispatchContainerItemRemoved(Actor actor, uint itemBaseFormId)
        {
            // An item form id of 0 is ignored along with a null actor.
            if (!HasScripts || actor == null || itemBaseFormId == 0)
                return;
            foreach (var t in vmad.Scripts)
                GetScript(t.Scriptname)?.OnContainerItemRemoved(actor, Parent, itemBaseFormId);
        }

        // Every script on this object receives OnEffectFinish.
        public void DispatchEffectFinish(Actor target, Actor caster = null)
        {
            // caster may be null and is passed on unchanged to both paths.
            if (!HasScripts || target == null)
                return;
            BindSourceScripts();
            foreach (var t in vmad.Scripts)
                if (!world.PapyrusObjects.BindAndSend(Parent, t.Scriptname,
                        "OnEffectFinish", new object[] { target, caster }))
                    GetScript(t.Scriptname)?.OnEffectFinish(target, Parent, caster);
        }

        public void DispatchConsumableUsed(Actor target, uint consumableFormId)
        {
            // Skipped for a null target or a consumable id of 0.
            if (!HasScripts || target == null || consumableFormId == 0)
                return;
            foreach (var t in vmad.Scripts)
                GetScript(t.Scriptname)?.OnConsumableUsed(target, Parent, consumableFormId);
        }

        /// <summary>Magic-effect VMAD OnEffectStart: runs when a spell/effect lands on <paramref name="target"/>.</summary>
        public void DispatchEffectStart(Actor target, Actor caster, float magnitude, uint duration)
        {
            // magnitude and duration are passed to each ported script without change.
            if (!HasScripts || target == null)
                return;
            foreach (var t in vmad.Scripts)
                GetScript(t.Scriptname)?.OnEffectStart(target, Parent, caster, magnitude, duration);
        }

        public void DispatchCriticalHit(Actor attacker, Actor target, uint sourceFormId, bool isMeleeHit)
        {
            // Needs both actors. Parent is passed as the object the scripts act on, separate from
            // the target.
            if (!HasScripts || attacker == null || target == null)
                return;
            foreach (var t in vmad.Scripts)
                GetScript(t.Scriptname)?.OnCriticalHit(attacker, Parent, target, sourceFormId, isMeleeHit);
        }

        public void DispatchActorKill(Actor killer, Actor victim)
        {
            // Needs both killer and victim. Only ported scripts receive this event.
            if (!HasScripts || killer == null || victim == null)
                return;
            foreach (var t in vmad.Scripts)
                GetScript(t.Scriptname)?.OnActorKill(killer, Parent, victim);
        }

        public void DispatchActorDeath(Actor victim)
        {
            if (!HasScripts || victim == null)
                return;
            foreach (var t in vmad.Scripts)
                GetScript(t.Scriptname)?.OnActorDeath(victim, Parent);
        }

        public void DispatchLegendaryMagicEffectEvent(Actor owner, uint senderEffectId, Actor target, Actor caster,
            int eventType, uint eventArg1, uint eventArg2, uint eventArg3)
        {
            // Skipped for a null owner or a sender effect id of 0. The three event arguments are
            // passed on as given.
            if (!HasScripts || owner is null || senderEffectId == 0)
                return;
            foreach (var t in vmad.Scripts)
                GetScript(t.Scriptname)?.OnLegendaryMagicEffectEvent(owner, Parent, senderEffectId,
                    target, caster, eventType, eventArg1, eventArg2, eventArg3);
        }

        /// <summary>
        /// The source-level OnHit receives ten arguments, with fixed values in the slots this
        /// method has no data for. isMeleeHit reaches only the ported OnHit.
        /// </summary>
        public void DispatchHit(Actor target, Actor attacker, uint sourceFormId, bool isMeleeHit, bool wasBlocked)
        {
            if (!HasScripts || target == null)
                return;
            BindSourceScripts();
            foreach (var t in vmad.Scripts)
                if (!world.PapyrusObjects.BindAndSend(Parent, t.Scriptname, "OnHit",
                        new object[] { target, attacker, sourceFormId, null, false, false, false, wasBlocked, false, string.Empty }))
                    GetScript(t.Scriptname)?.OnHit(target, Parent, attacker, sourceFormId, isMeleeHit, wasBlocked);
        }

        /// <summary>
        /// Ported handlers receive the hit target and the attacker but not Parent.
        /// </summary>
        public void DispatchObjectHit(TesObject target, Actor attacker)
        {
            if (!HasScripts || target == null || attacker == null)
                return;
            foreach (var t in vmad.Scripts)
                GetScript(t.Scriptname)?.OnObjectHit(target, attacker);
        }

        /// <summary>
        /// Each script receives the damage left after the previous script and is clamped at 0.
        /// Scripts without a ported class leave it unchanged. Example: 100, script A returns 60,
        /// script B returns -10, result 0. Later scripts are still called once damage reaches 0.
        /// </summary>
        public float DispatchIncomingDamage(Actor target, Actor attacker, uint sourceFormId, bool isMeleeHit, float damage)
        {
            if (!HasScripts || target == null || damage <= 0)
                return damage;
            foreach (var t in vmad.Scripts)
                damage = Math.Max(0f, GetScript(t.Scriptname)?.ModifyIncomingDamage(target, Parent, attacker,
                    sourceFormId, isMeleeHit, damage) ?? damage);
            return damage;
        }

        /// <summary>
        /// Every script is asked, with no early stop, so all of them can add tokens. The result is
        /// true if any script reported a change.
        /// </summary>
        public bool TryGetTerminalTokens(TesObject terminalRef, List<Tuple<uint, uint>> textForms, List<Tuple<uint, uint>> textValues)
        {
            if (!HasScripts)
                return false;
            var changed = false;
            foreach (var t in vmad.Scripts)
                if (GetScript(t.Scriptname)?.TryGetTerminalTokens(terminalRef, textForms, textValues) == true)
                    changed = true;
            return changed;
        }

        /// <summary>
        /// The first script, in attachment order, that returns a value decides the result. The
        /// result is null when none does.
        /// </summary>
        public float? TerminalActorValue(TesObject terminalRef, uint actorValue)
        {
            if (!HasScripts)
                return null;
            foreach (var t in vmad.Scripts)
            {
                var value = GetScript(t.Scriptname)?.TerminalActorValue(terminalRef, actorValue);
                if (value.HasValue)
                    return value;
            }
            return null;
        }

        /// <summary>the trap volume of the first attached script that has one</summary>
        public TrapVolume ContactVolume
        {
            get
            {
                // Returns the first non-null volume in attachment order, or null.
                if (!HasScripts)
                    return null;
                foreach (var t in vmad.Scripts)
                {
                    var volume = GetScript(t.Scriptname)?.ContactVolume;
                    if (volume != null)
                        return volume;
                }
                return null;
            }
        }

        /// <summary>true when any attached script polls on update</summary>
        public bool PollsOnUpdate
        {
            get
            {
                // True as soon as any ported script reports PollsOnUpdate.
                if (!HasScripts)
                    return false;
                foreach (var t in vmad.Scripts)
                    if (GetScript(t.Scriptname)?.PollsOnUpdate == true)
                        return true;
                return false;
            }
        }

        /// <summary>
        /// Run Script, will set Script ScriptName in correct spot and run the script as needed
        /// </summary>
        /// <param name="ScriptName"></param>
        public void RunScript(string ScriptName, AccountSession session)
        {
            // The source path runs first with OnActivate. The fallback needs a script, a Parent
            // and a session; if any is missing, an error is logged, including when only the script
            // class is missing.
            if (Parent != null && session != null && RunSourceScript(ScriptName, session.ActiveActor, "OnActivate"))
                return;
            var script = GetScript(ScriptName);
            if (script != null && Parent != null && session != null)
                script.Run(session, Parent);
            else
                Logging.Write(LogLevel.Error, "Script {0} attempted on a null object", ScriptName);
        }
        public void RunScript(string ScriptName, Actor actor)
        {
            // Same as the session overload, but the ported Run receives the actor directly.
            if (Parent != null && actor != null && RunSourceScript(ScriptName, actor, "OnActivate"))
                return;
            var script = GetScript(ScriptName);
            if (script != null && Parent != null && actor != null)
                script.Run(actor, Parent);
            else
                Logging.Write(LogLevel.Error, "Script {0} attempted on a null object", ScriptName);
        }
        public void RunScript(string ScriptName)
        {
            // The source path here sends OnQuestInit with a null actor.
            if (Parent != null && RunSourceScript(ScriptName, null, "OnQuestInit"))
                return;
            var script = GetScript(ScriptName);
            if (script != null && Parent != null)
                script.Run(Parent);
            else
                Logging.Write(LogLevel.Error, "Script {0} attempted on a null object", ScriptName);
        }

        /// <summary>
        /// The first attached script whose instance is that terminal type decides the result. An
        /// object with no scripts, or no such script, returns false.
        /// </summary>
        public bool TryBotTerminalReward(Actor actor, TesObject terminal)
        {
            foreach (var script in Scripts)
                if (GetScript(script.Scriptname) is p76_DLC01DLC01_BabylonTerminal botTerminal)
                    return botTerminal.TryBotReward(actor, terminal);
            return false;
        }

        /// <summary>
        /// Normalizes the name, for example "Foo:Bar" becomes "foobar", and builds the instance
        /// from vmad and world. A name with no class in ScriptCache logs an error and returns null.
        /// Misses are not cached, so every later call looks the name up again and logs again.
        /// </summary>
        private ScriptBase GetScript(String ScriptName)
        {
            var keyForScript = ScriptName.Replace(":", "").ToLower();
            if (!cachedScripts.TryGetValue(keyForScript, out var instance))
            {
                var type = ScriptCache.Get(keyForScript);
                if (type != null)
                {
                    instance = TypeHelpers.GetInstance<ScriptBase>(type, vmad, world);
                    cachedScripts.TryAdd(keyForScript, instance);
                    Logging.Write(LogLevel.Verbose, "Caching script ref for obj {0}, script {1}",
                        TypeHelpers.ToHex(Parent.EntityId), ScriptName);
                }
                else
                    Logging.Write(LogLevel.Error, "Script {0} on object {1} type not found! Check that the papyrus script class exists!", ScriptName, TypeHelpers.ToHex(Parent.EntityId));
            }
            return instance;
        }

        // Run the source-level path: bind the source scripts to this object, then
        // send the event.
        private bool RunSourceScript(string scriptName, Actor actor, string eventName)
        {
            // Returns whether the source-level path handled the event, which lets RunScript skip
            // the ported fallback.
            BindSourceScripts();
            return world.PapyrusObjects.BindAndSend(Parent, scriptName, eventName, new object[] { actor });
        }

        // Binds the object once to every VMAD script that has a Papyrus source.
        private bool sourceScriptsBound;
        private void BindSourceScripts()
        {
            // This early exit does not set the flag, so a later call can still bind once Parent
            // and scripts are present.
            if (sourceScriptsBound || Parent is null || vmad?.Scripts is null)
                return;
            // The flag is set before binding, so each object is bound at most once.
            sourceScriptsBound = true;
            // Only non-blank names that have source in PapyrusSourceRepository are bound; the rest
            // are left to the ported path.
            var names = vmad.Scripts
                .Select(item => item.Scriptname ?? string.Empty)
                .Where(name => !string.IsNullOrWhiteSpace(name) &&
                    PapyrusSourceRepository.Shared.TryGet(name, out _));
            world.PapyrusObjects.BindForm(Parent, names);
        }

        /// <summary>
        /// One-shot OnSpawn seam: fires OnObjectSpawn on every attached script that
        /// needs spawn initialization, the first time this is called.
        /// </summary>
        private bool scriptsSpawnInitialized;
        public void InitScriptsOnSpawn()
        {
            // The flag is set only after these guards pass, so an early call with no Parent does
            // not use up the one-shot initialization.
            if (scriptsSpawnInitialized || !HasScripts || Parent == null)
                return;
            scriptsSpawnInitialized = true;
            foreach (var t in vmad.Scripts)
            {
                // Uses the same key normalization as GetScript. Only scripts that ScriptCache
                // marks for spawn init get OnObjectSpawn.
                var key = t.Scriptname.Replace(":", "").ToLower();
                if (ScriptCache.NeedsSpawnInit(key))
                    GetScript(t.Scriptname)?.OnObjectSpawn(Parent);
            }
        }

        public void RunScripts(AccountSession session)
        {
            // Both overloads send OnActivate through Dispatch, so source scripts run before the
            // ported fallback.
            Dispatch("OnActivate", session: session);
        }
        public void RunScripts(Actor actor)
        {
            Dispatch("OnActivate", actor: actor);
        }

        /// <summary>
        /// Check if an object has a script whose name contains <paramref name="scriptName"/>
        /// </summary>
        /// <returns></returns>
        public bool HasScript(string scriptName)
        {
            // A substring match, not an equality check: "Door" matches "SecretDoorScript". An
            // object with no VMAD returns false.
            return vmad?.Scripts.Any(item => item.Scriptname.Contains(scriptName, StringComparison.OrdinalIgnoreCase)) == true;
        }

    }
}
