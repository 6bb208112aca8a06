using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus;
using Server76.Logic.Papyrus.Enums;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Papyrus.Source;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Managers;
using System.Collections.Concurrent;
using System.Numerics;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.World.Classes
{
    /// <summary>
    ///  ObjRefrNetwork class
    /// </summary>
    public class TesObject : Entity
    {

        /// <summary>
        /// Create empty TesObject
        /// </summary>
        public TesObject(uint entityID, uint resourceId, PoolTypes poolType, List<ComponentType> componentIds = null, bool isActor = false, AccountSession session = null)
        {
            componentIds ??= new List<ComponentType>();
            
            // PoolType is assigned before the zero-id check, so even a rejected object reports its
            // pool.
            PoolType = poolType;
            if (isActor)
            {
                // ToList makes a copy so that the AddRange below cannot grow the shared static
                // list. For actors, the componentIds argument is replaced by the defaults, not
                // merged with them.
                componentIds = defaultActorComponentList.ToList();
                if (session != null)
                    componentIds.AddRange(defaultPlayerComponentList);
            }

            // worldState and IsActor are set before the zero-id check, so a rejected object still
            // has both.
            worldState = ServiceHost.GetService<WorldStateService>();
            IsActor = isActor;

            #region null entityId check
            // With entity id 0 the constructor stops here. EntityId, ResourceId and PEX are left
            // unset and no components are built, so PEX stays null and TesObjectComponents stays
            // empty.
            if (entityID == 0)
            {
                Logging.Write(LogLevel.Error, $"WARNING - Adding entityId 0 to ObjRefrNetwork collection from {StackTrace.WhoCalled(".ctor")}");
                return;
            }
            #endregion

            this.EntityId = entityID;
            this.ResourceId = resourceId;

            this.PEX = new PapyrusVMNode(this);

            BuildComponentList(componentIds);
        }

        /// <summary>
        /// Creates the virtual machine for this object if it doesn't have one yet.
        /// </summary>
        public void InitVirtualMachine()
        {
            if (VirtualMachine == null)
                VirtualMachine = new Papyrus.VMADInterpreter(this, worldState);
        }

        /// <summary>
        /// Evaluates the conditions that run on this object through the papyrus function table.
        /// </summary>
        public bool AreConditionsTrue(List<CTDA.ConditionsStruct> conditions)
        {
            // Starts true, so an empty condition list passes.
            bool result = true;

            foreach (CTDA.ConditionsStruct condition in conditions)
            {
                // The function is looked up for every condition but invoked only for those that
                // run on this object.
                Func<object[], object> function = PEX.GetFunctionByID(condition.Function);

                // Only conditions with Runon 0 are evaluated; the rest never affect the result. &=
                // does not short-circuit, so every such function runs even after one has failed.
                // Each must return a boxed bool, or the cast throws.
                if (condition.Runon == 0)
                    result &= (bool)function.Invoke(new object[] { condition.Paramone, condition.Paramtwo, condition.Paramthree });
            }

            return result;
        }

        /// <summary>
        /// Notifies deletion listeners, disables the object and drops its components.
        /// </summary>
        public virtual void Dispose()
        {
            // Listeners run while the object is still enabled and still holds its components.
            NotifyDeleting();
            Disabled = true;
            // The dictionary is replaced, not cleared. Code still holding the old dictionary keeps
            // its entries.
            TesObjectComponents = new ConcurrentDictionary<uint, WatchedComponent>();
        }

        /// <summary>
        /// Builds components out of a list of components IDs, given a entity ID and resource ID
        /// </summary>
        private void BuildComponentList(List<ComponentType> componentTypeIdGroup)
        {
            // One component type can expand to several component ids, and each gets its own
            // watched entry.
            foreach (uint componentTypeId in componentTypeIdGroup.Select((v) => (uint)v))
            {
                foreach (uint componentId in ComponentTransformer.GetComponentIdsFor(componentTypeId))
                {
                    Component newComp = ComponentTransformer.GetComponent(componentId, EntityId, ResourceId);
                    var watchedComp = new WatchedComponent(ref newComp, this, worldState);

                    // New components are flagged updated so they go out with the first snapshot.
                    watchedComp.SetUpdated(worldState);

                    // TryAdd keeps the first entry if two types expand to the same id.
                    TesObjectComponents.TryAdd(componentId, watchedComp);
                }
            }
        }

        public bool HasComponent<T>()
        {
            uint typeId = ComponentTransformer.GetIDOfType((typeof(T)));

            // An entry whose reference is null counts as absent.
            return TesObjectComponents.ContainsKey(typeId) && TesObjectComponents[typeId].ComponentReference != null;
        }

        /// <summary>
        /// The component stored under T's own id, or null when this object doesn't hold it.
        /// </summary>
        public T GetComponent<T>() where T : Component
        {
            return GetComponent<T>(ComponentTransformer.GetIDOfType(typeof(T)));
        }

        /// <summary>
        /// The component stored under componentId (for types held under several ids), or null.
        /// </summary>
        public T GetComponent<T>(uint componentId) where T : Component
        {
            return TesObjectComponents.TryGetValue(componentId, out var watched) ? watched.ComponentReference as T : null;
        }

        public bool RemoveComponent<T>()
        {
            uint typeid = ComponentTransformer.GetIDOfType((typeof(T)));
            // Removes only the entry stored under the type's own id, not the expanded ids that
            // DisableComponent walks. A removed entry is no longer yielded by GetComponents.
            return TesObjectComponents.TryRemove(typeid, out var comp); ;
        }

        /// <summary>
        /// Becomes a void ref'd component to be sent to clients.
        /// </summary>
        public void DisableComponent<T>()
        {
            uint typeid = ComponentTransformer.GetIDOfType((typeof(T)));
            foreach (uint id in ComponentTransformer.GetComponentIdsFor(typeid))
            {
                // Ids this object does not hold are skipped without a log.
                if (TesObjectComponents.ContainsKey(id))
                {
                    TesObjectComponents[id].Disable();
                    Logging.Write(LogLevel.Verbose, $"Disabled component {(ComponentType)typeid} ({id.ToString()}) on entity {TypeHelpers.ToHex(EntityId)}");
                }
                
            }
        }

        /// <summary>
        /// Enables a specific component by type and id. 
        /// Used when there is multiple of the same component of different ids.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="componentId"></param>
        /// <returns></returns>
        public Component EnableComponent<T>(uint componentId)
        {
            

            // The lookup uses componentId alone, whatever T is.
            if (!TesObjectComponents.TryGetValue(componentId, out var existing))
            {
                Component comp = ComponentTransformer.GetComponent(componentId, EntityId, ResourceId);
                // The new component gets an UPDATE header. Unlike in BuildComponentList, it is not
                // flagged updated here.
                comp.Header.SetValues(ComponentActions.UPDATE, EntityId, componentId, ResourceId, comp);

                var watchedComp = new WatchedComponent(ref comp, this, worldState);

                TesObjectComponents.TryAdd(componentId, watchedComp);
                // The value is read back from the dictionary, so if another thread added this id
                // first, that instance is returned.
                return TesObjectComponents[componentId].ComponentReference;
            }

            // A disabled component stays disabled. Callers get null and must handle it.
            if (existing.IsDisabled)
            {
                Logging.Write(LogLevel.Error, $"Enable call to disabled component {componentId} via {StackTrace.WhoCalled()}!");
                return null;
            }

            return existing.ComponentReference;
        }

        public Component EnableComponent<T>()
        {
            uint typeid = ComponentTransformer.GetIDOfType((typeof(T)));
            return EnableComponent<T>(typeid);
        }

        /// <summary>
        /// Updates a component on the object
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="editableComponent"></param>
        public void UpdateComponent<T>(Action<T> editableComponent, bool isPrivate = false, bool dontFlagUpdate = false, Action onWasUpdated = null) where T : Component
        {
            UpdateComponent(ComponentTransformer.GetIDOfType((typeof(T))), editableComponent, isPrivate, dontFlagUpdate, onWasUpdated);
        }

        /// <summary>
        /// Updates the component held under typeid, for types held under several ids.
        /// </summary>
        public void UpdateComponent<T>(uint typeid, Action<T> editableComponent, bool isPrivate = false, bool dontFlagUpdate = false, Action onWasUpdated = null) where T : Component
        {
            // A missing component is created on demand before it is edited.
            if (!TesObjectComponents.ContainsKey(typeid))
            {
                EnableComponent<T>(typeid);
            }

            WatchedComponent watchedComp = TesObjectComponents[typeid];
            // Edits to a disabled component are dropped without a log.
            if (watchedComp.IsDisabled)
                return;

            #region component null checks

            if(watchedComp.ComponentReference == null)
            {
                Logging.Write(LogLevel.Error, $"Tried to access component id {ComponentTransformer.GetName(typeid)} ({typeid.ToString()})" +
                    $" on entity {TypeHelpers.ToHex(EntityId)} but this component isn't enabled (by {StackTrace.WhoCalled()})");
                return;
            }

            //sets snapshot update info
            watchedComp.ComponentReference.Header.SetValues(ComponentActions.UPDATE, EntityId, typeid,
                ResourceId, watchedComp.ComponentReference);

            // Marked touched before the edit, so the mark stays even if the edit throws.
            watchedComp.BeenTouched = true;

            #endregion

            try
            {
                T componentCasted = (T)watchedComp.ComponentReference;

                // The change goes into the cached bytes but is not announced as an update.
                if (dontFlagUpdate)
                {
                    editableComponent.Invoke(componentCasted);
                    watchedComp.InvalidateSerializedBytes();
                }
                else
                {
                    editableComponent.Invoke(componentCasted);
                    watchedComp.SetUpdated(worldState);

                    // One pending callback per component: TryAdd drops later callbacks until
                    // InvokeCallbacks removes the first.
                    if (onWasUpdated != null)
                        updateTracker.TryAdd(watchedComp.ComponentReference, onWasUpdated);
                }


                // Privacy is applied after the edit, so the update is recorded before the
                // component is made private.
                if (isPrivate)
                    watchedComp.SetPrivate();

                // Once set, HasExtraData is never cleared by this class.
                if (watchedComp.ComponentReference is ExtraDataCoreSnapshotComponent)
                    HasExtraData = true;
              
            } catch(Exception ex)
            {
                // Exceptions from the cast or the edit are logged and swallowed. A half-applied
                // edit stays, and SetUpdated is skipped when the edit throws.
                Logging.Write(LogLevel.Error, $"Error during component update for component {watchedComp.ComponentReference.Header.ComponentId.ToString()} on entity {TypeHelpers.ToHex(EntityId)}, error {ex}");
            }
        }

        public void ThrottleComponents(bool shouldPause = true)
        {
            // Only sets the flag; GetComponents does not read this one.
            PauseDirtyComponentSending = shouldPause;
        }

        public void PauseComponents(bool shouldPause = true)
        {
            // GetComponents yields nothing while this is set, unless the caller is only watching.
            PauseComponentSending = shouldPause;
        }

        /// <summary>
        /// This flags a component on this object to disable self sending. 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        public void DisableSelfSend<T>(bool neverSendSelf = true)
        {
            uint typeid = ComponentTransformer.GetIDOfType((typeof(T)));
            List<uint> components = ComponentTransformer.GetComponentIdsFor(typeid);

            foreach (uint componentType in components)
            {
                if (TesObjectComponents.ContainsKey(componentType))
                {
                    // Also marks the component touched so the change is picked up.
                    TesObjectComponents[componentType].NeverSendSelf = neverSendSelf;
                    TesObjectComponents[componentType].BeenTouched = true;
                }
            }
        }

        /// <summary>
        /// Sets a component to be private. These components will NOT get sent out,
        /// and are useful in cases where different clients should know different things about the entity's state.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        public void SetPrivateComponent<T>(bool isPrivate = true, bool neverSend = false)
        {
            uint typeid = ComponentTransformer.GetIDOfType((typeof(T)));
            List<uint> components = ComponentTransformer.GetComponentIdsFor(typeid);

            foreach (uint componentType in components)
            {
                if (TesObjectComponents.TryGetValue(componentType, out var updateable))
                {
                    // NeverSend is applied before the privacy flag.
                    if (neverSend)
                        updateable.SetNeverSend();

                    updateable.SetPrivate();
                }
            }

            // Logged even when the object holds none of the matching ids.
            Logging.Write(LogLevel.Verbose, $"Setting component {(ComponentType)typeid} ({typeid.ToString()}) to private on entity {TypeHelpers.ToHex(EntityId)}");
        }

        private readonly ConcurrentDictionary<Component, Action> updateTracker = new ConcurrentDictionary<Component, Action>();

        public bool InvokeCallbacks(Component compRef)
        {
            // The callback fires once: it is removed before it runs. The method returns true even
            // when the callback throws.
            if (updateTracker != null && !updateTracker.IsEmpty && updateTracker.TryRemove(compRef, out var action))
            {
                try
                {
                    action?.Invoke();
                }
                catch (Exception ex)
                {
                    Logging.Write(LogLevel.Error, $"Errro during component callback event update - {ex.ToString()}");
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Flags a component as updated
        /// </summary>
        public void FlagComponent<T>(uint componentId = 0)
        {
            // A componentId of 0 means the type's own id. The id must be present, because the
            // indexer throws on a missing key.
            uint typeid = componentId > 0 ? componentId : ComponentTransformer.GetIDOfType(typeof(T));
            TesObjectComponents[typeid].SetUpdated(worldState);
        }

        public void FlagAllComponents()
        {
            foreach (var pair in TesObjectComponents)
            {
                // Components with no reference, or ones marked NeverSend, are never flagged.
                if (pair.Value.ComponentReference == null || pair.Value.NeverSend)
                    continue;

                pair.Value.SetUpdated(worldState);
            }
        }

        public void FlagAllComponents(AccountSession peer, bool updated = true, bool noCallbacks = false)
        {
            foreach (var pair in TesObjectComponents)
            {
                if (pair.Value.ComponentReference == null || pair.Value.NeverSend)
                    continue;

                // Flags apply to this peer only. noCallbacks is passed through to SetUpdated.
                pair.Value.SetUpdated(worldState, updated, peer, noCallbacks);
                
            }
        }

        /// <summary>
        /// Flags a component as updated, allows a specification on the flag.
        /// </summary>
        public void FlagComponent<T>(bool isUpdated, uint componentId = 0)
        {
            uint typeid = componentId > 0 ? componentId : ComponentTransformer.GetIDOfType(typeof(T));
            TesObjectComponents[typeid].SetUpdated(worldState, isUpdated);
        }

        public bool NeedsTick = true;

        private bool _scriptTickResolved;
        private bool _pollsOnUpdate;

        public virtual void Tick(double deltaTime)
        {
            // Nuclear winter objects do nothing unless the server runs in APPA mode. The return
            // comes before the NeedsTick update, so these objects keep being ticked.
            if (IsNuclearWinter && Settings.Instance.ServerMode != WorldTypes.APPA)
                return;

            // Bounds are resolved first because the trap registration below tests Bounds.
            EnsureBoundsAndTriggerRegistered();

            // Script setup runs once per object, and only after the bounds pass has finished.
            if (CompleteBoundsCheck && !_scriptTickResolved)
            {
                _scriptTickResolved = true;

                if (VirtualMachine != null && VirtualMachine.HasScripts)
                    VirtualMachine.InitScriptsOnSpawn();

                // A passive script set with no compiled runtime work needs neither a trap volume
                // nor per-tick polling.
                if (VirtualMachine != null && VirtualMachine.HasScripts
                    && (!VirtualMachine.IsPassive || VirtualMachine.HasCompiledRuntimeWork))
                {
                    var trap = VirtualMachine.ContactVolume;
                    // A trap with zero radius still registers when the object has bounds. Without
                    // a usable trap, the object falls back to polling only if its scripts ask for
                    // it.
                    if (trap != null && (trap.Radius > 0f || Bounds != Vector3.Zero))
                        worldState.ObjectManager.RegisterTrapVolume(this, trap.Radius);
                    else if (VirtualMachine.PollsOnUpdate)
                        _pollsOnUpdate = true;
                }
            }

            // _pollsOnUpdate is only set inside the branch that has already checked VirtualMachine
            // for null.
            if (_pollsOnUpdate)
            {
                VirtualMachine.Update(deltaTime);
            }

            // An object that polls no trap volume and whose bounds are already
            // known has nothing left to do, so it stops ticking.
            if (CompleteBoundsCheck && !_pollsOnUpdate)
                NeedsTick = false;
        }

        /// <summary>Whether this reference's editor id, or its base activator's,
        /// is DefaultBlankTrigger.</summary>
        public bool IsDefaultBlankTriggerVolume()
        {
            if (FormType != WorldSpaceSignature.REFR) // only references
                return false;
            return TriggerBaseEditorId()
                .Equals("DefaultBlankTrigger", StringComparison.OrdinalIgnoreCase);
        }

        public bool IsQuestTriggerVolume()
        {
            return IsTriggerVolume();
        }

        public static bool IsTriggerVolumeEditorId(string editorId)
        {
            if (string.IsNullOrWhiteSpace(editorId))
                return false;

            // Needs "Trigger" plus one of Default, Blank or Empty, in any case.
            // "DefaultBlankTrigger" matches. "RETriggerX" does not, which is why random encounter
            // triggers are checked separately.
            return editorId.Contains("Trigger", StringComparison.OrdinalIgnoreCase)
                && (editorId.Contains("Default", StringComparison.OrdinalIgnoreCase)
                    || editorId.Contains("Blank", StringComparison.OrdinalIgnoreCase)
                    || editorId.Contains("Empty", StringComparison.OrdinalIgnoreCase));
        }

        private bool? _isTriggerVolume;
        private bool? _isRandomEncounterTrigger;

        private bool IsTriggerVolume()
        {
            // Computed on first use and cached for the object's lifetime. Later changes to
            // EditorID or ReferenceFormID do not change the answer.
            return _isTriggerVolume ?? (_isTriggerVolume = ComputeIsTriggerVolume()).Value;
        }

        private bool ComputeIsTriggerVolume()
        {
            if (FormType != WorldSpaceSignature.REFR)
                return false;

            string editorId = EditorID;

            // Fall back to the base activator's editor id.
            if (!IsTriggerVolumeEditorId(editorId))
            {
                // The reference's own editor id did not qualify, so the base activator's editor id
                // is tried next.
                var acti = worldState.DataService.Get<ACTI>(ReferenceFormID);
                if (!IsTriggerVolumeEditorId(acti?.EditorId))
                    return IsRandomEncounterTrigger();
            }
            return true;
        }

        public bool IsRandomEncounterTrigger()
        {
            // Cached after the first call, like the trigger volume flag.
            if (_isRandomEncounterTrigger is bool cachedEncounterTrigger)
                return cachedEncounterTrigger;

            // Only the base activator's editor id counts here, never the reference's own. Anything
            // that is not a REFR is never a random encounter trigger.
            string editorId = FormType == WorldSpaceSignature.REFR
                ? worldState.DataService.Get<ACTI>(ReferenceFormID)?.EditorId
                : null;

            return (_isRandomEncounterTrigger =
                editorId?.StartsWith("RETrigger", StringComparison.OrdinalIgnoreCase) == true).Value;
        }

        private string TriggerBaseEditorId()
        {
            // A placed reference without its own editor id uses its base activator's.
            if (!string.IsNullOrWhiteSpace(EditorID))
                return EditorID;

            // Returns an empty string, never null, when neither editor id exists.
            return worldState.DataService.Get<ACTI>(ReferenceFormID)?.EditorId ?? string.Empty;
        }

        /// <summary>
        /// Resolves the bounds of a non-actor object once and registers it as a
        /// trigger when it is a trigger volume with bounds.
        /// </summary>
        public void EnsureBoundsAndTriggerRegistered()
        {
            // Actors never get bounds or trigger registration from this pass.
            if (IsActor)
                return;

            if (CompleteBoundsCheck)
            {
                // After the pass, every call registers the trigger again. Because Tick calls this
                // method, that repeats for as long as the object keeps ticking.
                if (!IsActor && IsTriggerVolume())
                {
                    if (Bounds != Vector3.Zero)
                        worldState.ObjectManager.RegisterTrigger(this);
                }
                return;
            }

            // Bounds from the placed reference record, if it has them.
            REFR refr = worldState.DataService.Get<REFR>(EntityId)
                   ?? (originalFormID != 0 ? worldState.DataService.Get<REFR>(originalFormID) : null);

            // Looks the record up by entity id first, then by the id the object was originally
            // loaded from.
            if (refr != null && refr.Bounds != null)
                CreateBoundsAndBox(refr);

            // Then the reference's own primitive bounds (XPRM).
            if (Bounds == Vector3.Zero)
                CreateBoundsFromRawXprm();

            // Then the base object's bounds (OBND).
            if (Bounds == Vector3.Zero)
                CreateBoundsFromBaseObnd();

            // Marked complete even when every source left Bounds at zero. The pass is never
            // retried, so a trigger volume with zero bounds is never registered.
            CompleteBoundsCheck = true;

            if (IsTriggerVolume())
            {
                if (Bounds != Vector3.Zero)
                    worldState.ObjectManager.RegisterTrigger(this);
            }
        }

        public override string ToString()
        {
            return $"TESObject {TypeHelpers.ToHex(EntityId)} Pos:{Position}, Loc:{LocationId}, Sig:{FormType}";
        }

        /// <summary>
        /// Gets both NEW and UPDATED components -- Client should always run Game version
        /// because clients can't handle partial component updates. 
        /// </summary>
        public IEnumerable<SnapshotEntry> GetComponents(AccountSession peer, bool justWatching = false)
        {
            // The iterator body runs only when enumerated, so the pause flag is read at that
            // moment. justWatching bypasses the pause.
            if (TesObjectComponents != null && (!PauseComponentSending || justWatching))
            {
                foreach (var componentKvp in TesObjectComponents)
                {
                    // NeverSend entries are never yielded.
                    if (componentKvp.Value.NeverSend)
                        continue;

                    // All other entries are yielded on every call, updated or not, private or not;
                    // the snapshot entry carries these flags per peer.
                    bool wasUpdated = componentKvp.Value.IsUpdated(peer);
                    yield return new SnapshotEntry(componentKvp.Value.IsPrivate, componentKvp.Value.NeverSendSelf,
                        wasUpdated, componentKvp.Value.ComponentReference, componentKvp.Value, this);
                }
            }
        }

        /// <summary>
        /// Set the Position 
        /// </summary>
        /// <param name="cellSpace">The new position</param>
        /// <param name="cellGrid">The cell the object is sitting in. Only used for actors.</param>
        /// <param name="rotation">The new rotation of the object</param>
        /// <param name="locationId">The location ID of the object</param>
        /// <param name="actor">Whether or not this object is an NPC.</param>
        /// <param name="skipUpdateComponent">For performance, sometimes we want to just set position manually and keep the component update out of it.
        ///                                   This is useful when dealing with many position entities, like projectiles.</param>
        public void SetPosition(Vector3 cellSpace, CellGrid cellGrid, Vector3 rotation, uint locationId, Actor actor, bool skipUpdateComponent = false, bool moving = true, MotionSequence seq = MotionSequence.FORWARD)
        {

            if (Disabled)
                return;

            var worldPosition = CellSpaceHelper.ToWorldSpace(cellGrid, cellSpace);

            // Disabled is checked again in this overload, so direct callers get the same guard.
            SetPosition(worldPosition, rotation, locationId, skipUpdateComponent, moving, seq: seq);
        }

        public Vector3? LastAppalachiaPosition { get; private set; } = null;

        /// <summary>
        /// Set the Position 
        /// </summary>
        /// <param name="worldPos">The new position, in world space</param>
        /// <param name="rotation">The new rotation of the object</param>
        /// <param name="locationId">The location ID of the object</param>
        /// <param name="skipUpdateComponent">For performance, sometimes we want to just set position manually and keep the component update out of it.
        ///                                   This is useful when dealing with many position entities, like projectiles or x marker objects.</param>
        public void SetPosition(Vector3 worldPos, Vector3 rotation, uint locationId, bool skipUpdateComponent = false, bool moving = true,
            float delta = 1, bool dontFlagUpdate = false, uint movementType = 3351136, MotionSequence seq = MotionSequence.FORWARD, bool skipCellStreaming = false)
        {
            // A NaN position is rejected outright, so no component, cell or field changes.
            if (Disabled || TypeHelpers.IsNan(worldPos))
                return;

            CellGrid cellgrid = CellGrid.zero;
            Vector3 cellspace = Vector3.Zero;

            // Splits the world position into a cell grid and an offset inside that cell. Both feed
            // the actor motion component and CurrentCell.
            var (grid, space) = CellSpaceHelper.ToCellSpace(worldPos);
            cellgrid = grid;
            cellspace = space;

            if (!skipUpdateComponent)
            {
                // Non-actors carry their world position in the transform component. Actors carry
                // the cell grid plus the in-cell offset in the motion component.
                if (!IsActor)
                {
                    HasTransform = true;
                    UpdateComponent<TESObjectREFRTransformSnapshotComponent>((item) =>
                    {
                        item.Transform = worldPos;
                        item.Angle = rotation;
                        item.LocationId = locationId;
                    }, dontFlagUpdate: dontFlagUpdate);
                }
                else
                {
                    UpdateComponent<RemoteServerActorMotionComponent>((item) =>
                    {
                        // The counter is bumped on every motion update, including ones made with
                        // dontFlagUpdate.
                        item.MotionComponent.NetworkHealthCounter++;
                        item.MotionComponent.Cell = cellgrid;
                        item.MotionComponent.CellSpace = cellspace;
                        item.MotionComponent.LocationId = locationId;
                        item.MotionComponent.Rotation = rotation;
                        item.MotionComponent.Timestamp = worldState.Timestamp;
                        item.MotionComponent.IsMoving = moving;
                        item.MotionComponent.SequenceNumber = (uint)seq;
                        // The movement type is replaced only while moving, so a stop keeps the
                        // last movement type the actor used.
                        if (moving)
                            item.MotionComponent.MovementTypeFormID = movementType;
                    }, dontFlagUpdate: dontFlagUpdate);
                    
                }
            }

            if (IsActor && locationId != LocationId && ((Actor)this).IsSessionBound)
            {
                // Trace the target too: "moved to cell 0" is only decodable
                // when the cell the move resolved to is on the same line.
                Logging.Write(LogLevel.Trace,
                    $"Actor {TypeHelpers.ToHex(EntityId)} location change: loc {TypeHelpers.ToHex(LocationId)} -> {TypeHelpers.ToHex(locationId)} (real cell {TypeHelpers.ToHex(worldState.WorldSim.ResolveLocation(locationId))}), pos {Position} -> {worldPos}");
            }


            // Streaming rule: moving into any location other than Appalachia is a location change.
            // Moving within Appalachia, or into it from elsewhere, is handled as a cell change
            // against the previous CurrentCell. skipCellStreaming bypasses both.
            if (!skipCellStreaming && IsActor && ((Actor)this).IsSessionBound)
            {
                // Inside the main worldspace, streaming follows cell changes.
                if (locationId != LocationId && locationId != WorldStateService.Appalachia)
                    worldState.CellManager.LocationChanged((Actor)this, LocationId, locationId);
                else if (locationId == WorldStateService.Appalachia && cellgrid != CurrentCell)
                    worldState.CellManager.CellChange((Actor)this, CurrentCell, cellgrid);
            }

            if (IsActor)
            {
                // Observe receives the old LocationId and the new one, so it must run before
                // LocationId is overwritten. Dead actors and actors without a session are not
                // observed.
                if (this is Actor interiorActor && interiorActor.IsSessionBound && !interiorActor.IsDead)
                    interiorActor.InteriorRespawn.Observe(LocationId, locationId, worldPos, rotation);
            }

            // The old cell is derived from the old Position, not from CurrentCell. A change of
            // either location or cell marks the object's scope as changed.
            if (locationId != LocationId || cellgrid != CellSpaceHelper.ToCell(Position))
                NoteScopeChanged();

            // Every check above compares the incoming values with the current LocationId, Position
            // and CurrentCell. These assignments must stay after all of them, or streaming,
            // respawn tracking and scope notes would never see a change.
            LocationId = locationId;
            Position = worldPos;
            Rotation = rotation;

            // Moves into other locations leave this value alone, so it keeps the last position
            // seen in the main worldspace.
            if (locationId == WorldStateService.Appalachia)
            {
                LastAppalachiaPosition = worldPos;
            }

            CurrentCell = cellgrid;

            CurrentCellSpace = cellspace;
            // Rotation has just been applied together with the position, so no rotation change is
            // pending.
            DirtyRotation = false;
        }

        /// <summary>
        /// Sets rotation in degrees.
        /// </summary>
        public void SetRotationDegrees(float degreesX, float degreesY, float degreesZ)
        {
            // Degrees are converted to radians, so 90° becomes about 1.5708. moving is false, so
            // actors keep their last movement type.
            SetPosition(Position, new Vector3(degreesX, degreesY, degreesZ) * TypeHelpers.DEGREES_TO_RAD, LocationId, moving: false);
        }

        /// <summary>
        /// Instantly rotates entity to direction.
        /// </summary>
        public void SetRotation(Vector3 rotation, bool byTick = false)
        {
            // A NaN rotation becomes zero rather than being rejected.
            if (TypeHelpers.IsNan(rotation))
                rotation = Vector3.Zero;

            // byTick sets a target to turn toward instead of rotating at once.
            if (byTick)
                RotateTowards = rotation;
            else
                Rotation = rotation;

            // No component is updated here; the flag marks the rotation as pending.
            DirtyRotation = true;
        }


        /// <summary>
        /// Run this object as if it was activated
        /// </summary>
        public void Activate(Actor interactingActor = null)
        {
            // With a null argument, the previous InteractingActor is kept and passed to handlers.
            if (interactingActor != null)
                InteractingActor = interactingActor;

            OnActivated?.Invoke(this, InteractingActor);
        }

        /// <summary>
        /// Called if the object is picked up
        /// </summary>
        /// <param name="interactingActor"></param>
        public void PickedUp(Actor interactingActor = null)
        {
            if (interactingActor != null)
                InteractingActor = interactingActor;

            // The C# event fires before the script OnGrab event.
            OnPickedUp?.Invoke(this, InteractingActor);
            DispatchScriptEvent("OnGrab", InteractingActor);
        }

        public void TriggerOnDying(Actor killer)
        {
            OnDying?.Invoke(killer);
            InitVirtualMachine();
            DispatchScriptEvent("OnEnterBleedout", killer);
        }

        /// <summary>
        /// Dispatches OnExitBleedout to this object's scripts when it is revived.
        /// </summary>
        public void TriggerOnExitBleedout(Actor reviver)
        {
            InitVirtualMachine();
            DispatchScriptEvent("OnExitBleedout", reviver);
        }

        /// <summary>
        /// Dispatches OnRevivedPlayer to this object's scripts and lets its
        /// perks react to the revive.
        /// </summary>
        public void TriggerOnRevivedPlayer(Actor revivee)
        {
            InitVirtualMachine();
            DispatchScriptEvent("OnRevivedPlayer", revivee);

            if (this is Actor a)
                a.AI?.Babylon?.Perks.OnRevive(revivee);
        }

        public void TriggerOnDeath(Actor actor)
        {
            // Order: C# handlers first, then remote script events, then the object's own scripts.
            OnDeath?.Invoke(actor);

            PapyrusRemoteEvents.Raise(this, "OnDeath", actor);

            InitVirtualMachine();
            DispatchScriptEvent("OnDeath", actor);
        }

        /// <summary>
        /// Fires when this object actor takes damage.
        /// </summary>
        public void TriggerOnDamaged(Actor attacker)
        {
            // Damage reaches C# handlers only; no script event is dispatched.
            OnDamaged?.Invoke(attacker);
        }

        /// <summary>
        /// Records a concrete weapon/spell impact. This deliberately carries
        /// provenance so Story Teller combat rules can react to the exact
        /// weapon form without hard-coding an exclusive player weapon.
        /// </summary>
        public void TriggerOnCombatHit(Actor attacker, uint sourceFormId,
            bool isMeleeHit, bool wasBlocked)
        {
            // Only actors take combat hits.
            if (this is not Actor target)
                return;

            InitVirtualMachine();
            VirtualMachine?.DispatchHit(target, attacker, sourceFormId, isMeleeHit, wasBlocked);

            worldState?.EffectsManager?.DispatchCombatHit(
                target, attacker, sourceFormId, isMeleeHit, wasBlocked);

            // IS_DANGEROUS triggers on every hit, and the knockdown entry point only on melee
            // hits.
            attacker?.AI?.Babylon?.Perks.Trigger(EntryPoints.IS_DANGEROUS, target, sourceFormId);
            if (isMeleeHit)
                attacker?.AI?.Babylon?.Perks.Trigger(EntryPoints.IF_ATTACK_WILL_KNOCK_DOWN, target, sourceFormId);
        }

        /// <summary>
        /// Fires OnObjectHit on a placed script host (trigger boxes and the
        /// like). No-op when the target is an actor or there is no attacker.
        /// </summary>
        public void TriggerOnObjectHit(Actor attacker)
        {
            if (this is Actor || attacker == null)
                return;

            InitVirtualMachine();
            VirtualMachine?.DispatchObjectHit(this, attacker);
            worldState?.StoryTellers?.NotifyObjectHit(attacker, this);
        }

        public float ModifyIncomingCombatDamage(Actor attacker, uint sourceFormId,
            bool isMeleeHit, float damage)
        {
            // Non-actors and non-positive damage pass through unchanged, as does any damage when
            // no effects manager exists.
            if (this is not Actor target || damage <= 0f)
                return damage;

            return worldState?.EffectsManager?.ModifyIncomingCombatDamage(
                target, attacker, sourceFormId, isMeleeHit, damage) ?? damage;
        }

        /// <summary>
        /// Records an engine-determined critical strike in the same provenance
        /// event family as ordinary hits.
        /// </summary>
        public void TriggerOnCombatCriticalHit(Actor target, uint sourceFormId,
            bool isMeleeHit)
        {
            // Called on the attacker, so this object is the attacker and the argument is the
            // target.
            if (this is not Actor attacker || target == null)
                return;

            worldState?.EffectsManager?.DispatchCriticalHit(
                attacker, target, sourceFormId, isMeleeHit);
        }

        /// <summary>
        /// A verified kill, fired on the killer's side.
        /// </summary>
        public void TriggerOnActorKill(Actor victim)
        {
            if (this is not Actor killer || victim == null)
                return;

            // HAS_KILLED is triggered with the killer as its argument.
            killer.AI?.Babylon?.Perks.Trigger(EntryPoints.HAS_KILLED, killer);
            killer.AI?.Babylon?.NoticeOpponentDropped(victim, downed: false);
            worldState?.EffectsManager?.DispatchActorKill(killer, victim);
        }

        public void TriggerFurnitureEntered(Actor interactingActor = null)
        {
            if (interactingActor != null)
                InteractingActor = interactingActor;

            OnFurnitureEntered?.Invoke(this, InteractingActor);
            DispatchScriptEvent("OnSit", InteractingActor);
            // Only entering furniture is reported to story tellers.
            worldState?.StoryTellers?.NotifyFurnitureEntered(InteractingActor, this);
        }

        public void TriggerFurnitureExited(Actor interactingActor = null)
        {
            if (interactingActor != null)
                InteractingActor = interactingActor;

            OnFurnitureExited?.Invoke(this, InteractingActor);
            DispatchScriptEvent("OnGetUp", InteractingActor);
        }

        /// <summary>
        /// Skips conditions and just runs the scripts.
        /// </summary>
        public void RunScripts(AccountSession session)
        {
            if (VirtualMachine != null && VirtualMachine.HasScripts)
            {
                VirtualMachine.RunScripts(session);
                // IsActivated is cleared only when scripts actually ran. Clearing it does not note
                // a scope change.
                IsActivated = false;
            }
        }

        /// <summary>
        /// Overload of RunScripts that skips conditions and runs the scripts from an actor's perspective.
        /// </summary>
        public void RunScripts(Actor actor)
        {
            if (VirtualMachine != null && VirtualMachine.HasScripts)
            {
                VirtualMachine.RunScripts(actor);
                IsActivated = false;
            }
        }

        /// <summary>
        /// Initiates the virtual machine and sets up scripts on the object if not ready,
        /// then runs the scripts
        /// </summary>
        public void DispatchScriptEvent(string eventName, Actor actor = null)
        {
            // The virtual machine is created lazily. Objects without scripts ignore the event.
            InitVirtualMachine();

            if (VirtualMachine != null && VirtualMachine.HasScripts)
                VirtualMachine.Dispatch(eventName, actor);
        }

        /// <summary>
        /// Effect-class dispatch (OnEffectFinish): re-applies every script
        /// attached to the finishing magic effect, tagged to its caster.
        /// </summary>
        public void DispatchEffectFinish(Actor target, Actor caster = null)
        {
            this.InitVirtualMachine();
            this.VirtualMachine?.DispatchEffectFinish(target, caster);
        }

        /// <summary>
        /// Effect-class dispatch (OnEffectStart): starts every script on the
        /// effect, tagged with the triggering spell's caster, magnitude and
        /// duration.
        /// </summary>
        public void DispatchEffectStart(Actor target, Actor caster,
            float magnitude, uint duration)
        {
            this.InitVirtualMachine();
            this.VirtualMachine?.DispatchEffectStart(target, caster, magnitude, duration);
        }

        /// <summary>
        /// Container-class event: fired once on the item this object hosts
        /// when it enters an actor's inventory.
        /// </summary>
        public void NotifyAddedToPlayer(Actor actor, uint itemBaseFormId)
        {
            this.InitVirtualMachine();
            this.VirtualMachine?.DispatchAddedToPlayer(actor, itemBaseFormId);
        }

        /// <summary>
        /// Container-class event: a player opened this object's container.
        /// </summary>
        public void NotifyContainerOpening(AccountSession session)
        {
            this.InitVirtualMachine();
            this.VirtualMachine?.DispatchContainerOpening(session);
        }

        /// <summary>
        /// Container-class event: an item left this object's container.
        /// </summary>
        public void NotifyContainerItemRemoved(Actor actor, uint itemBaseFormId)
        {
            this.InitVirtualMachine();
            this.VirtualMachine?.DispatchContainerItemRemoved(actor, itemBaseFormId);
        }

        #region physics stuff

        /// <summary>
        /// Creates a bounds object to use in trigger activation stuff
        /// </summary>
        public void CreateBoundsAndBox(REFR refr)
        {
            // Objects attached with zero scale need to have it force scaled to 1 --
            // most objects in game attach scales of 0 and expect 1.
            if (refr.Scale == 0)
                refr.Scale = 1;

            // Example: record bounds (100, 50, 200) with scale 0 is forced to 1 and gives (100,
            // 50, 200). With scale 2 it gives (200, 100, 400). The forced scale is written back
            // into the record passed in.
            Bounds = TypeHelpers.ToVector3(refr.Bounds) * refr.Scale;
            BoundsRotation = TypeHelpers.ToVector3(refr.Rotation) * TypeHelpers.DEGREES_TO_RAD;
        }

        /// <summary>
        /// Fallback: build the trigger footprint from the reference's raw
        /// XPRM (primitive bounds, 3 floats).
        /// </summary>
        private void CreateBoundsFromRawXprm()
        {
            TESObjectREFR rawRef = worldState.ESM?.GetRawForm(EntityId) as TESObjectREFR;
            if (rawRef == null)
                return;

            byte[] xprm = rawRef.Field("XPRM");
            // Fewer than 12 bytes cannot hold three floats, so the field is ignored.
            if (xprm == null || xprm.Length < 12)
                return;

            // Uses this object's Scale property, not the record's, and treats 0 as 1.
            float scale = Scale == 0 ? 1f : Scale;

            // XPRM stores half-extents.
            Bounds = new Vector3(
                BitConverter.ToSingle(xprm, 0) * 2f,
                BitConverter.ToSingle(xprm, 4) * 2f,
                BitConverter.ToSingle(xprm, 8) * 2f) * scale;
            // Example: half-extents (32, 16, 8) at scale 1 give full bounds of (64, 32, 16).
            BoundsRotation = rawRef.Rotation;
        }

        /// <summary>
        /// Bounds for a generic runtime instance from its resolved base
        /// object's OBND footprint.
        /// </summary>
        private void CreateBoundsFromBaseObnd()
        {
            ESMFormIDToSignature mapping = worldState.DataService
                .GetSignatureByFormID(ReferenceFormID);

            var baseRecord = mapping != null
                ? worldState.DataService.GetSignature(ReferenceFormID, mapping.Signature)
                : null;

            ObjectboundsStruct obnd = baseRecord?.GetValue<ObjectboundsStruct>("Objectbounds");

            if (obnd == null)
                return;

            float scale = Scale == 0 ? 1f : Scale;

            // Abs makes the order of the two values irrelevant. Example: PositionX −32 and Width
            // 32 give an X extent of 64.
            Bounds = new Vector3(
                Math.Abs(obnd.Width - obnd.PositionX),
                Math.Abs(obnd.Depth - obnd.PositionY),
                Math.Abs(obnd.Height - obnd.PositionZ)) * scale;

            if (VirtualMachine != null && VirtualMachine.HasScripts)
                Logging.Write(LogLevel.Verbose, $"OBND footprint for scripted obj {TypeHelpers.ToHex(EntityId)} (base {ReferenceFormID}) = {Bounds}");
        }

        /// <summary>
        /// Gets the trigger box at this object's position with its bounds and
        /// bounds rotation. The height is at least 16 units.
        /// </summary>
        /// <returns></returns>
        public Box GetTriggerBox()
        {
            Vector3 center = Position;
            // Flat volumes still get some height. Example: Bounds.Z of 4 gives a height of 16,
            // while 40 stays 40.
            float height = MathF.Max(Bounds.Z, 16f);
            return new Box(center, Bounds.X, Bounds.Y, height, BoundsRotation.X, BoundsRotation.Y, BoundsRotation.Z);
        }

        /// <summary>
        /// Activate a trigger object.
        /// </summary>
        /// <param name="peer"></param>
        public void ActivateTrigger(AccountSession peer)
        {
            // Propagate script states
            IsActivated = true;
            // The flags are set before ActivateRef so the activation handling already sees them.
            HasTriggered = true;
            CanActivate = true;

            // Trigger the activation
            this.worldState.StateActivators.ActivateRef(peer,
                new RequestActivateRefMsg()
                {
                    forceActivation = true,
                    targetObjectEID = this.EntityId,
                    choiceIndex = 0xFF
                }, 0);

            // peer and peer.ActiveActor must be non-null here, or logging throws after the
            // activation has already run.
            Logging.Write(LogLevel.Verbose, $"DefaultEmptyTrigger {TypeHelpers.ToHex(EntityId)} triggered by peer {TypeHelpers.ToHex(peer.ActiveActor.EntityId)}");
        }

        #endregion

        /// <summary>
        /// Delete the entity
        /// </summary>
        public void Delete(Action onDelete = null, bool noFade = false)
        {
            // The action is queued before the Deleted check, so a repeated Delete call still adds
            // its callback.
            if (onDelete != null)
                DeleteActions.Add(onDelete);

            // The deletion work below runs only once per object.
            if (Deleted)
                return;

            Deleted = true;
            DeleteTime = worldState.Timestamp;
            worldState.ObjectManager.RegisterPendingDeletion(this);

            // A dropped inventory copy is the same REFR after an EID remap and build ownership must
            // not survive a local drop/pickup cycle.
            worldState.WorldSim?.RemoveBuiltObject(EntityId, Position, LocationId);

            
            // The core component carries the deletion to clients. With noFade set, the client
            // skips the fade.
            UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
            {
                item.Deleted = true;
                item.DisableFade = noFade;
            });
                

            Logging.Write(LogLevel.Entities, $"Deleting TESObject {TypeHelpers.ToHex(EntityId)}");
        }

        #region events

        public event Action<TesObject> OnDeleting;

        protected void NotifyDeleting()
        {
            // Subscribers are cleared after the first invoke, so deletion handlers run at most
            // once even if this is called again.
            OnDeleting?.Invoke(this);
            OnDeleting = null;
        }

        public event Action<TesObject, Actor> OnActivated;
        public event Action<Actor> OnDeath;
        public event Action<Actor> OnDying;
        public event Action<Actor> OnDamaged;
        public event Action<TesObject, Actor> OnPickedUp;
        public event Action<TesObject, Actor> OnFurnitureEntered;
        public event Action<TesObject, Actor> OnFurnitureExited;

        /// <summary>
        /// Per-player pickup of a ground object: the object stays in the world
        /// for everyone and acts like a private inventory instance for its
        /// collector. Lazily allocated - the overwhelming majority of objects
        /// are never picked up.
        /// </summary>
        public sealed class PerPlayerPickupState
        {
            /// <summary>N from a container authored COUNT 2+.</summary>
            public short Count = 1;
            /// <summary>characterFormID values that have taken a copy.</summary>
            public readonly System.Collections.Concurrent.ConcurrentDictionary<uint, byte> Taken
                = new System.Collections.Concurrent.ConcurrentDictionary<uint, byte>();
        }

        /// <summary>
        /// Null until first allocated.
        /// </summary>
        public PerPlayerPickupState PerPlayerPickup { get; set; }

        #endregion

        #region fields

        /// <summary>
        /// The position when first spawned. Will be Zero if not.
        /// </summary>
        public Vector3 InitialPosition { get; set; } = Vector3.Zero;

        /// <summary>
        /// This object's initial rotation when spawned.
        /// </summary>
        public float InitialRotation { get; set; }

        /// <summary>
        /// The initial location ID when first started.
        /// </summary>
        public uint InitialLocationId { get; set; }

        /// <summary>
        /// Where the object is, in world space.
        /// </summary>
        public Vector3 Position { get; set; } = Vector3.Zero;

        /// <summary>
        /// Cell space, in meters.
        /// </summary>
        public Vector3 CurrentCellSpace { get; set; } = Vector3.Zero;

        /// <summary>
        /// Rotation currently.
        /// </summary>
        public Vector3 Rotation { get; set; } = Vector3.Zero;

        public Vector3 RotateTowards { get; set; } = Vector3.Zero;

        /// <summary>
        /// Should this player skip streaming it's components to the client?
        /// </summary>
        public bool PauseDirtyComponentSending { get; private set; } = true;

        public bool PauseComponentSending { get; private set; } = false;

        /// <summary>
        /// The papyrus node for this object.
        /// </summary>
        public PapyrusVMNode PEX { get; set; }

        /// <summary>
        /// The components, indexed by their type Id.
        /// </summary>
        public ConcurrentDictionary<uint, WatchedComponent> TesObjectComponents { get; private set; } = new();

        /// <summary>
        /// 
        /// CreatePersist, MultiBound, UseOffsetPer, MotionSnap, ForceRemove, ITMTransfer, C3C5073?
        /// </summary>
        public List<string> ActionStrings { get; set; } = new List<string>();

        /// <summary>
        /// Strings of the actions that must act on this entity. The list indicies of this match the indicies of the ActionStrings.
        /// </summary>
        public List<List<string>> ActionParameters { get; set; } = new List<List<string>>();

        /// <summary>
        /// Whether or not the papyrus script attached should be deleted when the entity is not referenced anymore.
        /// </summary>
        public bool PapyrusDeleteWhenAble { get; set; } = true;

        public float Scale { get; set; } = 1;

        /// <summary>
        /// Whenever we may have touched another object while in a cell.
        /// </summary>
        public CellGrid CurrentCell { get; set; }

        /// <summary>
        /// This object's physical player-accessible bounds.
        /// </summary>
        public Vector3 Bounds { get; set; } = Vector3.Zero;

        public Vector3 BoundsRotation { get; set; } = Vector3.Zero;

        /// <summary>
        /// This object's location ID 
        /// </summary>
        public uint LocationId { get; set; } = 0;

        /// <summary>
        /// Some objects have a parent location ID from when they are read from save files.
        /// </summary>
        public uint ParentLocationId { get; set; } = 0;

        /// <summary>
        /// The form ID the object was originally loaded from.
        /// </summary>
        public uint originalFormID { get; set; } = 0;

        /// <summary>
        /// Whether or not the rotation of the object has changed.
        /// </summary>
        public bool DirtyRotation { get; set; } = false;

        /// <summary>
        /// Whether this object has the ExtraDataCoreSnapshot component.
        /// If so, we serialize everything when sending snapshots.
        /// </summary>
        public bool HasExtraData { get; set; } = false;

        /// <summary>
        /// Has this object been deleted by something?
        /// </summary>
        public bool Deleted { get; private set; } = false;

        /// <summary>
        /// When this object was deleted.
        /// </summary>
        public uint DeleteTime { get; private set; }

        /// <summary>
        /// Actions to run when this object is deleted.
        /// </summary>
        public List<Action> DeleteActions { get; private set; } = new List<Action>();

        /// <summary>
        /// Whether a transform component has been set on this object.
        /// </summary>
        public bool HasTransform { get; private set; }
        
        public bool Disabled { get; set; } = false;

        public bool IsHavokItem { get; set; } = false;

        bool isQuestItem = false;
        public bool IsQuestItem
        {
            get { return isQuestItem; }
            set
            {
                isQuestItem = value;

                // Only setting true notes a scope change; clearing the flag does not.
                if (value)
                    NoteScopeChanged();
            }
        }

        bool isWeatherFlag = false;
        public bool isWeather
        {
            get { return isWeatherFlag; }
            set
            {
                isWeatherFlag = value;

                if (value)
                    NoteScopeChanged();
            }
        }

        bool isNuclearWinter = false;
        public bool IsNuclearWinter
        {
            get { return isNuclearWinter; }
            set
            {
                isNuclearWinter = value;

                if (value)
                    NoteScopeChanged();
            }
        }

        private void NoteScopeChanged()
        {
            // Does nothing when worldState or its ObjectManager is null.
            worldState?.ObjectManager?.NoteScopeChanged(this);
        }

        public bool IsWater { get; set; } = false;

        public bool UsesScripts { get; set; } = false;

        public bool IsDestructible { get; set; } = false;

        public bool HasAnimation { get; set; } = false;

        public uint OriginatingClient { get; set; } = 0;

        /// <summary>
        /// The display messsage form of this entity.
        /// </summary>
        public uint DisplayMessage { get; set; } = 0;

        /// <summary>
        /// For MGEF objects, this is the magic effect type they represent.
        /// </summary>
        public uint MGEFId { get; set; } = 0;

        /// <summary>
        /// For piece of entities, this is the spell ID attached to them.
        /// </summary>
        public uint SpellID { get; set; } = 0;

        /// <summary>
        /// For spell entities, how long the spell lasts.
        /// </summary>
        public uint SpellDuration { get; set; } = 0;

        /// <summary>
        /// For spell entities, the spell's magnitude. UNUSED.
        /// </summary>
        public uint SpellMagnitude { get; set; } = 0;

        /// <summary>
        /// Whenever this person has activated a trigger.
        /// </summary>
        public bool IsActivated
        {
            get { return isActivated; }
            set
            {
                isActivated = value;

                if (value)
                    NoteScopeChanged();
            }
        }

        public byte LastActivationChoice { get; set; } = 0xFF;

        bool isActivated = false;

        /// <summary>
        /// Whenever this object has a script attached to it.
        /// </summary>
        public Papyrus.VMADInterpreter VirtualMachine { get; set; } = null;

        /// <summary>
        /// Papyrus script has requested this object be persistent.
        /// </summary>
        public bool PapyrusForcePersist { get; set; } = false;

        /// <summary>
        /// These objects are cleared out when all clients leave the area unless forced.
        /// </summary>
        public bool AllowAutomaticDeletion => !PapyrusForcePersist && PapyrusDeleteWhenAble;

        public WorldSpaceSignature FormType { get; set; } = 0;

        /// <summary>
        /// This quest's index ID.
        /// </summary>
        public Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests QuestIndex { get; set; } = Common.FormIDRemapper.FormIndexLists.Quests.Unknown;

        /// <summary>
        /// This quest index ID.
        /// </summary>
        public uint QuestInstance { get; set; }

        public bool CanActivate { get; set; } = false;

        /// <summary>
        /// Script has it's conditions validated but activated by something else.
        /// </summary>
        public bool HasTriggered { get; set; } = false;

        /// <summary>
        /// Whether or not this object is a player or not.
        /// </summary>
        public bool IsActor { get; set; } = false;

        /// <summary>
        /// Schematic this object owns.
        /// </summary>
        public uint OwnedBy { get; set; } = 0;

        /// <summary>
        ///  Whenever this object has been updated to clients
        /// </summary>
        public uint LastSnapshotSent { get; set; } = 0;

        /// <summary>
        /// How the FO4Model changes when damaged.
        /// </summary>
        public int DestructibleStage { get; set; } = 0;

        /// <summary>
        /// Time in ms this object is going to err delete itself.
        /// </summary>
        public uint SelfDamageTimer { get; set; } = 0;

        /// <summary>
        /// Reference data form ID this object was created from. Only used in certain older code.
        /// </summary>
        public uint ReferenceFormID { get; set; }

        /// <summary>
        /// So we can add decent discriminination to object ownership
        /// </summary>
        public uint PowerArmorSetKeyword { get; set; } = 0;

        /// <summary>
        /// Helper to the world state.
        /// </summary>
        public WorldStateService worldState { get; private set; }

        bool isLocationScopedPersistent = false;
        public bool IsLocationScopedPersistent
        {
            get { return isLocationScopedPersistent; }
            set
            {
                isLocationScopedPersistent = value;

                if (value)
                    NoteScopeChanged();
            }
        }

        /// <summary>
        /// Level of this object's lock.
        /// </summary>
        public LockLevel LockLevel { get; set; } = LockLevel.Unlocked;

        /// <summary>
        /// Whether or not this object is locked.
        /// </summary>
        public bool IsLocked { get; set; } = false;

        /// <summary>
        /// This object's editor ID.
        /// </summary>
        public string EditorID { get; set; }

        /// <summary>
        /// An actor that interacts with this entity. Usually will be null in most cases, but it's useful for setting animations on.
        /// </summary>
        public Actor InteractingActor { get; set; }

        /// <summary>
        /// Whether the bounds pass has already run for this object.
        /// </summary>
        internal bool CompleteBoundsCheck { get; set; } = false;

        /// <summary>
        /// Whether or not this object instance belongs to one player instance.
        /// For example, most people need to do "Get Power <- ResistClipboardPuzzle" on the battery box to do the
        /// quest. Settign this true means that each different player will have the battery box in a different
        /// location, not the same one.
        /// </summary>
        public bool IsInstanced { get; set; } = false;

        /// <summary>
        /// CUSTOM SERVER SIDE ONLY -- clients always show everyone else's stuff in Amata so if another player picks up a battery, it will be
        /// gone for everyone else.
        /// We load instanced objects up once and we can reuse this flag to double behavior.
        /// </summary>
        public bool ShowOnlyToInstanceOwner { get; set; } = false;

        /// <summary>
        /// The owner of this instanced object.
        /// </summary>
        public uint InstanceOwner { get; set; } = uint.MaxValue;

        /// <summary>
        /// This object's condition.
        /// </summary>
        public float Condition { get; set; } = 100f;

        /// <summary>
        /// The pool this object belongs to.
        /// </summary>
        public PoolTypes PoolType { get; private set; } = PoolTypes.ENTITY;

        /// <summary>
        /// Components added to actors bound to a player session.
        /// </summary>
        static readonly List<ComponentType> defaultPlayerComponentList = new List<ComponentType>()
        {
            ComponentType.PlayerCoreSnapshotComponent,
            ComponentType.PlayerPrivateCoreSnapshotComponent,
            ComponentType.PlayerPrivateQuestComponent,
            ComponentType.PlayerPrivatePositionListSnapshotComponent,
            ComponentType.PlayerPrivateStatsComponent,
            ComponentType.ClientAuthBehaviorComponent,
            ComponentType.ClientAuthPlayerMotionComponent,
            ComponentType.ClientAuthProjectileComponent,
            ComponentType.ClientPlayerCoreSnapshotComponent,
            ComponentType.ClientRealtimeMetricsComponent,
            ComponentType.QuickPlayBabylonDataComponent,
            ComponentType.QuickPlayPrivateBabylonDataComponent,
            ComponentType.QuickPlayPlayerViewDataComponent,
            ComponentType.QuickPlaySpectatorComponent
        };


        #endregion


        /// <summary>
        /// Shared by every actor, and copied before use in the constructor.
        /// </summary>
        static readonly List<ComponentType> defaultActorComponentList =
        [
            ComponentType.ScriptObjectSnapshotComponent,
            ComponentType.ActorCoreSnapshotComponent,
            ComponentType.ActorPerksSnapshotComponent,
            ComponentType.ActorValuesSnapshotComponentRepAll,
            ComponentType.ActorValuesSnapshotComponentRepOne,
            ComponentType.LowPriorityActorValuesSnapshotComponentRepAll,
            ComponentType.LowPriorityActorValuesSnapshotComponentRepOne,
            ComponentType.RemoteServerActorBehaviorComponent,
            ComponentType.RemoteServerActorMotionComponent,
            ComponentType.RemoteServerActorProjectileComponent
        ];
    }
}
