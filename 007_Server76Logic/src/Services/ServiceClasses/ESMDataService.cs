/*
 * Serves game-data lookups for the server by reading records from the raw ESM through ESMService
 * and turning them into model objects such as WorldSpaceModel, NPC, faction, armor,
 * weapon-template, leveled-list, container, recipe and dialogue models. Most methods resolve
 * ESMService lazily on first use and return null, zero or an empty collection when a record is
 * missing. Derived indexes are cached in fields and built once, either on first demand or in
 * LoadIndices; these include map markers, dialogue by quest, NPC-to-quest maps, per-type ordinal
 * tables and recipe maps. A SQLite store, opened by Init or InitializeDatabase, holds non-record
 * types such as string and curve tables. The generic Get, Query and GetAll helpers send record
 * types to the raw ESM and everything else to the store. LoadIndices must run once the ESM is
 * ready, because the sorted form-id lists it fills back the index-to-form translations and the
 * recipe maps.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Common.Storage;
using Server76.Logic.Common;
using Server76.Logic.Data;
using Server76.Logic.Data.Models.DBModels;
using Server76.Logic.ESM;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Papyrus.Enums;
using Server76.Logic.World.Classes;
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using System.Reflection;
using ActorValueComponentLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists.ActorValueComponentLists;
using ActorValueInfoForm = Server76.Logic.Data.Models.ESMModels.FormTypes.ActorValueInfoForm;
using ActorValues = Server76.Logic.Common.FormIDRemapper.FormIndexLists.ActorValues;

namespace Server76.Logic.Services.ServiceClasses
{
    public partial class ESMDataService : ServiceBase
    {
        /// <summary>
        /// Base object id whose placed references AllMapMarkers collects as map markers.
        /// </summary>
        private const uint MapMarkerBaseObject = 0x10;
        /// <summary>
        /// Filled once by AllMapMarkers and never reset, including by Close, so every later call
        /// sees the same list.
        /// </summary>
        private List<MapMarkersModel>?                                                        mapMarkerCache;
        /// <summary>
        /// Zero-based OMOD load-order positions filled by BuildOmodIndex during LoadIndices; while
        /// null, GetIndexOfoMod answers 0 for every id.
        /// </summary>
        private Dictionary<uint, ushort>?                                              omodIndexCache;
        /// <summary>
        /// Keyed by faction form id; it also stores null for ids without a FACT record, so failed
        /// lookups are not repeated.
        /// </summary>
        private readonly ConcurrentDictionary<uint, NPCFactionModel> cachedFactions = new();
        /// <summary>
        /// Lazily built map from quest id to every DIAL topic naming that quest; both NPC dialogue
        /// indexes and the quest dialogue lookups read it.
        /// </summary>
        private Dictionary<uint, List<NPCDialogueData>>?                                      dialByQuestCache;
        /// <summary>
        /// Lazily built NPC base form to chosen dialogue quest, filled by NpcDialogueQuestIndex.
        /// </summary>
        private Dictionary<uint, NpcDialogueQuestRef>?                                        npcDialogueQuestCache;
        /// <summary>
        /// Lazily built NPC base form to the sorted quest ids whose dialogue lines name that NPC.
        /// </summary>
        private Dictionary<uint, IReadOnlyList<uint>>?                                        npcLineDialogueQuestCache;
        /// <summary>
        /// Per ref-type union of location markers over all locations, filled on demand by
        /// GetAllLocationRefTypeMarkers.
        /// </summary>
        private readonly ConcurrentDictionary<uint, IReadOnlyList<uint>>                      worldRefTypeMarkers = new();
        /// <summary>
        /// Name passed by Init; InitializeDatabase keeps only the name part and adds ".db" under
        /// ServerDataPath.
        /// </summary>
        public const string   DatabaseName   = "Server76Cache";
        /// <summary>
        /// Null until InitializeDatabase opens it and again after Close; the store-backed helpers
        /// below dereference it directly.
        /// </summary>
        private      SqliteStore store;
        /// <summary>
        /// Asset path to curve table, set by LoadCurveTables; while null, ResolveCurveTable queries
        /// the store by form id instead.
        /// </summary>
        private Dictionary<string, CurveTable>? curveTablesByPath;
        /// <summary>
        /// Resolved through ServiceHost with the ??= pattern in most methods, so whichever method
        /// runs first performs the lookup for all others.
        /// </summary>
        private ESMService esmService;
        /// <summary>
        /// Workbench keyword read from each recipe's BNAM field to the COBJ ids using it; built in
        /// LoadIndices.
        /// </summary>
        private Dictionary<uint, List<uint>>? cobjByWorkbenchKeyword;
        /// <summary>
        /// Created object read from GNAM to the COBJ ids producing it, excluding recipes with a
        /// nonzero LRNM byte; built in LoadIndices and reset by Close.
        /// </summary>
        private Dictionary<uint, List<uint>>? cobjByLearnRecipeFrom;
        /// <summary>
        /// Memoizes ResolvePowerArmorPieces per set keyword and preference, since each miss scans
        /// every ARMO record.
        /// </summary>
        private readonly ConcurrentDictionary<(uint setKeyword, bool preferBabylon), List<uint>> powerArmorSetCache = new();
        /// <summary>
        /// Memoizes BuildScrapComponents per item form id.
        /// </summary>
        private readonly ConcurrentDictionary<uint, List<(uint ItemFormId, uint Count)>> scrapComponentsCache = new();
        /// <summary>
        /// Memoizes FindComponentQuantity per component and keyword pair.
        /// </summary>
        private readonly ConcurrentDictionary<(uint componentId, uint keywordId), uint> quantityKeywordCache = new();

        /// <summary>
        /// The signature-to-type map is built from the assemblies already loaded when the service
        /// is constructed; types from assemblies loaded later are not added.
        /// </summary>
        public ESMDataService()
        {
            SignatureObjectCache = BuildSignatureMapAllAssemblies();
        }

        /// <summary>
        /// Returns position, rotation and WorldStateService.Appalachia for a placed reference, or
        /// two zero vectors and location 0 when the id maps to neither a REFR nor an ACHR.
        /// </summary>
        public (Vector3, Vector3, uint) GetLocation(uint mapMarkerId)
        {
            var refr = QueryByFormID(mapMarkerId);
            if (refr != null)
                return (refr.GetPosition(), refr.GetRotation(), WorldStateService.Appalachia);

            return (Vector3.Zero, Vector3.Zero, 0);
        }

        /// <summary>
        /// Returns the cached marker list, building it on first call from every reference placed
        /// from MapMarkerBaseObject.
        /// </summary>
        private List<MapMarkersModel> AllMapMarkers()
        {
            if (mapMarkerCache != null) return mapMarkerCache;

            var svc = esmService ??= ServiceHost.GetService<ESMService>(true)!;
            // Without an ESMService the id list is empty, and that empty list is still cached.
            var ids = svc?.GetRawReferenceIdsByBaseObject(MapMarkerBaseObject) ?? new List<uint>();
            var list = new List<MapMarkersModel>(ids.Count);
            foreach (var id in ids)
            {
                var refr = QueryByFormID(id);
                // References that cannot be mapped are skipped rather than stored with zero
                // coordinates.
                if (refr == null) continue;
                list.Add(new MapMarkersModel
                {
                    FormID = id,
                    EditorID = refr.editorID,
                    PositionX = refr.positionX, PositionY = refr.positionY, PositionZ = refr.positionZ,
                    RotationX = refr.rotationX, RotationY = refr.rotationY, RotationZ = refr.rotationZ,
                });
            }

            return mapMarkerCache = list;
        }

        /// <summary>
        /// Picks a random map marker and prefers the position of the marker's first linked
        /// reference as the spawn point; it falls back to the marker's own position when that link
        /// is missing or unresolvable, and to zeros with location 0 when no marker comes back.
        /// </summary>
        public (Vector3, Vector3, uint) GetRandomLocation()
        {
            var newLocation = AllMapMarkers().Random();
            if (newLocation != null)
            {
                var refr = QueryByFormID(newLocation.FormID);
                if (refr != null)
                {
                    // Only the first linked reference is considered, whatever its keyword.
                    if (refr.references.Count > 0)
                    {
                        var spawnpoint = QueryByFormID(refr.references[0].Reference);
                        if (spawnpoint != null)
                        {
                            return (
                                new Vector3(spawnpoint.positionX, spawnpoint.positionY, spawnpoint.positionZ),
                                new Vector3(spawnpoint.rotationX, spawnpoint.rotationY, spawnpoint.rotationZ),
                                WorldStateService.Appalachia
                            );
                        }
                    }
                }

                return (
                    new Vector3(newLocation.PositionX, newLocation.PositionY, newLocation.PositionZ),
                    new Vector3(newLocation.RotationX, newLocation.RotationY, newLocation.RotationZ),
                    WorldStateService.Appalachia
                );
            }

            return (Vector3.Zero, Vector3.Zero, 0);
        }

        /// <summary>
        /// Returns markers inside an axis-aligned square of side range centred on position in X and
        /// Y, with exclusive bounds and Z ignored. For position (100, 200) and range 50 a marker
        /// passes when X lies in (75, 125) and Y in (175, 225). The query is lazy over the cached
        /// list.
        /// </summary>
        public IEnumerable<MapMarkersModel> LocationsNear(Vector3 position, uint locationId, int range)
        {
            // Dividing by 2f keeps the half-width fractional, so a range of 5 gives 2.5 rather
            // than 2.
            var minX = position.X - range / 2f;
            var maxX = position.X + range / 2f;
            var minY = position.Y - range / 2f;
            var maxY = position.Y + range / 2f;
            return AllMapMarkers().Where(item =>
                item.PositionX > minX && item.PositionX < maxX && item.PositionY > minY &&
                item.PositionY < maxY);
        }

        /// <summary>
        /// Only "1" or "true" in any letter case give true; null, whitespace and every other string
        /// give false.
        /// </summary>
        private bool ReadBool(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return false;
            return v == "1" || v.ToLower() == "true";
        }

        /// <summary>
        /// Null or whitespace gives 0; other text goes to float.Parse, which uses the current
        /// culture and throws FormatException when the text is not a number.
        /// </summary>
        private float ReadFloat(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return 0;
            return float.Parse(v);
        }

        /// <summary>
        /// Maps one placed reference to a WorldSpaceModel, trying the REFR record first and then
        /// the ACHR record; null when neither exists or no ESMService is available.
        /// </summary>
        public WorldSpaceModel QueryByFormID(uint formid)
        {
            var esm  = esmService ??= ServiceHost.GetService<ESMService>(true)!;
            var refr = esm?.GetRawTyped<REFR>(formid, "REFR") ?? esmService?.GetRawTyped<ACHR>(formid, "ACHR");
            if (refr != null) return MapReferenceToWorldSpace(refr);

            return null;
        }

        /// <summary>
        /// Copies a raw reference into a WorldSpaceModel, filling cell, location, base-object
        /// signature, transform, lock data and linked references.
        /// </summary>
        private WorldSpaceModel MapReferenceToWorldSpace(REFR refr)
        {
            var node     = esmService?.GetRawNode(refr.FormID);
            // The raw node's parent object is used as the containing cell; an unknown node gives
            // cell 0.
            var cellId   = node?.ParentObjectFormId ?? 0u;
            // The signature comes from the base object's record tag; a zero base, or a tag that is
            // not a WorldSpaceSignature name, yields ACHR.
            var sig = refr.Reference != 0
                ? System.Enum.TryParse(esmService?.GetRawNode(refr.Reference)?.Tag, out WorldSpaceSignature s)
                    ? s
                    : WorldSpaceSignature.ACHR
                : WorldSpaceSignature.ACHR;
            // Position and rotation are raw arrays; any component missing from a null or short
            // array becomes 0 below.
            var position = refr.Position;
            var rotation = refr.Rotation;

            // Without lock data the lock level defaults to Novice1 and the key to 0.
            var model = new WorldSpaceModel
            {
                FormID            = refr.FormID,
                referenceFormID   = refr.Reference,
                signature         = sig,
                Scale             = refr.Scale,
                layerId           = refr.Layer,
                resourceId        = node?.ResourceId ?? 0u,
                editorID          = refr.EditorId,
                cellGridX         = refr.CellX,
                cellGridY         = refr.CellY,
                CellId            = cellId,
                locationId        = ResolveWorldspaceLocation(cellId),
                positionX         = position != null && position.Length > 0 ? position[0] : 0,
                positionY         = position != null && position.Length > 1 ? position[1] : 0,
                positionZ         = position != null && position.Length > 2 ? position[2] : 0,
                rotationX         = rotation != null && rotation.Length > 0 ? rotation[0] : 0,
                rotationY         = rotation != null && rotation.Length > 1 ? rotation[1] : 0,
                rotationZ         = rotation != null && rotation.Length > 2 ? rotation[2] : 0,
                isLocked          = false,
                LockLevel         = refr.Lockdata?.Level ?? LockLevel.Novice1,
                LockKeyId         = refr.Lockdata?.Key ?? 0,
            };

            // Each linked reference becomes an entry owned by this reference's form id and keyed
            // by its link keyword; GetRandomLocation reads the first one.
            if (refr.Linkedreferences != null)
                foreach (var kvp in refr.Linkedreferences)
                    model.references.Add(new LinkedReference
                    {
                        FormID    = refr.FormID,
                        keyword   = kvp.Key,
                        Reference = kvp.Value
                    });

            return model;
        }

        /// <summary>
        /// Cell 0, unknown cells and exterior cells report WorldStateService.Appalachia; only a
        /// cell flagged IsInteriorCell reports its own id as location.
        /// </summary>
        private uint ResolveWorldspaceLocation(uint cellId)
        {
            if (cellId == 0) return WorldStateService.Appalachia;
            var cell = esmService?.GetRawTyped<CELL>(cellId, "CELL");
            return cell != null && cell.Flags.HasFlag(CellFlags.IsInteriorCell)
                ? cellId
                : WorldStateService.Appalachia;
        }

        /// <summary>
        /// All placed references of a base object, mapped and stripped of nulls; the query is lazy,
        /// so each enumeration repeats every lookup.
        /// </summary>
        public IEnumerable<WorldSpaceModel> QueryByRefrId(uint formId)
        {
            var refs = (esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawReferenceIdsByBaseObject(formId);
            return refs?.Select(QueryByFormID).Where(m => m != null) ?? Enumerable.Empty<WorldSpaceModel>();
        }

        /// <summary>
        /// Mapped children of a cell, built eagerly into a list; an unknown cell gives an empty
        /// list.
        /// </summary>
        public List<WorldSpaceModel> QueryObjectsByCell(uint cellId)
        {
            var svc      = esmService ??= ServiceHost.GetService<ESMService>(true)!;
            var children = svc?.GetRawCellChildren(cellId);
            if (children == null) return new List<WorldSpaceModel>();
            return children.Select(c => QueryByFormID(c.FormId)).Where(m => m != null).ToList();
        }

        /// <summary>
        /// Filters a cell's children by base object before mapping, so only matching references are
        /// looked up; the result is lazy.
        /// </summary>
        public IEnumerable<WorldSpaceModel> QuerySpecificObjectsByCell(uint cellId, uint baseId)
        {
            var svc      = esmService ??= ServiceHost.GetService<ESMService>(true)!;
            var children = svc?.GetRawCellChildren(cellId);
            if (children == null) return Enumerable.Empty<WorldSpaceModel>();
            return children.Where(c => c.BaseObject == baseId)
                .Select(c => QueryByFormID(c.FormId)).Where(m => m != null);
        }

        /// <summary>
        /// Placed references on one layer, mapped lazily and stripped of nulls.
        /// </summary>
        public IEnumerable<WorldSpaceModel> QueryObjectsByLayer(uint layerId)
        {
            var refs = (esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawReferenceIdsByLayer(layerId);
            return refs?.Select(QueryByFormID).Where(m => m != null) ?? Enumerable.Empty<WorldSpaceModel>();
        }

        /// <summary>
        /// Pairs each reference id with the base id passed in, without loading any reference.
        /// </summary>
        public IEnumerable<(uint refId, uint baseId)> GetObjectsByBaseType(uint baseID)
        {
            var refs = (esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawReferenceIdsByBaseObject(baseID);
            return refs?.Select(id => (id, baseID)) ?? Enumerable.Empty<(uint, uint)>();
        }

        /// <summary>
        /// A missing form is logged at Always level and yields resource id 0.
        /// </summary>
        public uint GetResourceIDByFormID(uint formid)
        {
            var form = (esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawForm(formid);
            if (form != null)
                return form.ResourceId;
            Logging.Write(LogLevel.Always, "GetResourceID: Could not find resourceID for formID {0}! This item will NOT be visible",
                          formid.ToHex());

            return 0;
        }
        
        /// <summary>
        /// Gives each OMOD its zero-based position in load order, so the first OMOD gets 0, the
        /// same value GetIndexOfoMod returns for unknown ids. A repeated id keeps its later
        /// position.
        /// </summary>
        private void BuildOmodIndex()
        {
            var dict = new Dictionary<uint, ushort>();
            var omodIds = (esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawFormIdsByTypeLoadOrder("OMOD");
            
            if (omodIds != null)
            {
                ushort idx = 0;
                foreach (var formId in omodIds)
                    dict[formId] = idx++;
            }
            omodIndexCache = dict;
        }
        
        /// <summary>
        /// GetOModFormByWireIndex is the inverse: it adds 1 to enter the one-based load-order
        /// table, so wire index 0 maps back to the first OMOD.
        /// </summary>
        public ushort GetIndexOfoMod(uint oModID)
        {
            return omodIndexCache?.TryGetValue(oModID, out var index) == true ? index : (ushort)0;
        }
        
        /// <summary>
        /// Builds an oModModel from an OMOD record; null when the record is missing, and a model
        /// with no properties when it has no property data.
        /// </summary>
        public oModModel GetOModData(uint omodId)
        {
            var mod = (esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawTyped<OMOD>(omodId, "OMOD");
            if (mod == null)
                return null;
            var data = new oModModel
            {
                FormID = mod.FormID,
                index = GetIndexOfoMod(omodId)
                
            };
            if (mod.Data?.Properties == null)
                return data;
            foreach (var property in mod.Data.Properties)
            {
                // Which property enum applies depends on the form type the mod targets: NPC_, ARMO
                // and WEAP values are cast from their enums, while MSTT and every other type read
                // raw numbers. All of them are then stored as ActorProperty.
                uint actorProperty = mod.Data.FormTypeSig switch
                {
                    OMOD.OModFormType.NPC_ => (uint)property.ActorProperty,
                    OMOD.OModFormType.ARMO => (uint)property.ArmorProperty,
                    OMOD.OModFormType.WEAP => (uint)property.WeaponProperty,
                    OMOD.OModFormType.MSTT => property.MovableProperty,
                    _                      => property.NoneProperty
                };
                data.properties.Add(new oModProperty
                {
                    property = (ActorProperty)actorProperty,
                    itemID = property.Value1FormID,
                    functionType = property.FunctionType,
                    Quantity = (uint)property.Value2
                });
            }
            return data;
        }

        /// <summary>
        /// Health of a destructible: the value of its health global when that id is set and the
        /// value is positive, otherwise the header's health; 0 without a header.
        /// </summary>
        public float ResolveDestructibleHealth(DEST? destructible)
        {
            if (destructible?.Header == null) return 0f;
            if (destructible.Healthglobal != 0)
            {
                var health = Get<GLOB>(destructible.Healthglobal)?.Fltv;
                if (health is > 0) return health.Value;
            }
            return destructible.Header.Health;
        }
        
        /// <summary>
        /// Parses destructible data directly from the raw DEST, HGLB and DSTD fields of a form;
        /// null when the form or its DEST field is missing.
        /// </summary>
        public DestructibleModel GetDestructibleInfo(uint referenceFormID)
        {
            var form = (esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawForm(referenceFormID);
            var destBytes = form?.Field("DEST");
            if (destBytes == null)
                return null;
            // The first four bytes of DEST are read as a signed integer health; a shorter field
            // gives 0.
            float health = destBytes.Length >= 4 ? BitConverter.ToInt32(destBytes, 0) : 0;
            var hglbBytes = form.Field("HGLB");
            // The global named by HGLB overrides the health only when its value is positive.
            if (hglbBytes != null && hglbBytes.Length >= 4)
            {
                var h = Get<GLOB>(BitConverter.ToUInt32(hglbBytes, 0));
                if (h?.Fltv is > 0) health = h.Fltv;
            }
            var stages = new List<DestructibleModelStage>();
            foreach (var b in form.AllFields("DSTD"))
            {
                // Stage fields shorter than 12 bytes are skipped.
                if (b == null || b.Length < 12) continue;
                // Byte 0 is a percentage of total health: with health 200 and byte 0 equal to 25
                // the stage health is 50. Byte 3 holds four flag bits, and the integers at offsets
                // 4 and 8 hold self-damage per second and the explosion form.
                stages.Add(new DestructibleModelStage
                {
                    Health = health * b[0] / 100f,
                    CapDamage = (b[3] & 0x1) != 0,
                    Disable = (b[3] & 0x2) != 0,
                    Destroy = (b[3] & 0x4) != 0,
                    IgnoreExternalDamage = (b[3] & 0x8) != 0,
                    SelfDamagePerSec = BitConverter.ToInt32(b, 4),
                    Explosion = BitConverter.ToUInt32(b, 8)
                });
            }
            return new DestructibleModel { FormID = referenceFormID, Health = health, Stages = stages };
        }

        /// <summary>
        /// Flattens an LVLI into one row per entry, repeating the list-level limits, globals and
        /// counts on every row; null when the record is missing.
        /// </summary>
        public LeveledItemListModel GetLeveledItemInfo(uint lvliReferenceId)
        {
            var lvli = (esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawTyped<LVLI>(lvliReferenceId, "LVLI");
            if (lvli == null)
                return null;
            uint maxValue = (uint)lvli.Maxvalue;
            uint maxCount = lvli.Maxcount;
            return new LeveledItemListModel
            {
                formID = lvli.FormID,
                Flags = lvli.Flags,
                MaxValue = maxValue,
                MaxCount = maxCount,
                LVLIData = lvli.Leveleditemlistentries.Select(e => new WS_LVLI
                {
                    MaxValue = maxValue,
                    MaxCount = maxCount,
                    ChanceNone = lvli.Chancenone,
                    LVLO_ReferenceId = e.Reference,
                    LVLO_BaseData_ReferenceId = e.Basedata?.Reference ?? 0,
                    BaseData_Level = e.Basedata?.Level ?? 0,
                    BaseData_Count = e.Basedata?.Count ?? 0,
                    BaseData_ChanceNone = e.Basedata?.Chancenone ?? 0,
                    LVOV_ChanceNone = e.Chancenonevalue,
                    LVIV_Quantity = (uint)e.Quantity,
                    LVLV_MinLevel = (uint)e.Minimumlevel,
                    LVMG = lvli.Maxglobal,
                    LVMT = lvli.Maxcurvetable,
                    LVLG = lvli.Chancenoneglobal,
                    LVSG = lvli.Epiclootchance,
                    TotalLVLIItems = lvli.Count
                }).ToList()
            };
        }

        /// <summary>
        /// Reads CNTO fields as 8-byte pairs of item form id and count; it returns null rather than
        /// an empty model when the form is missing or holds no usable entry.
        /// </summary>
        public ContainerContentsModel GetContainerInfo(uint baseId)
        {
            var form = (esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawForm(baseId);
            if (form == null) return null;
            var cont = new List<WorldContainerItems>();
            foreach (var b in form.AllFields("CNTO"))
            {
                if (b == null || b.Length < 8) continue;
                cont.Add(new WorldContainerItems
                {
                    FormID = BitConverter.ToUInt32(b, 0),
                    Quantity = BitConverter.ToUInt32(b, 4)
                });
            }

            if (cont.Count == 0) return null;
            return new ContainerContentsModel
            {
                FormID = baseId,
                ContainerItems = cont,
                TotalItemsInContainer = (uint)cont.Count
            };
        }

        /// <summary>
        /// Null when the outfit or its item list is missing; TotalItems counts listed items,
        /// duplicates included.
        /// </summary>
        public NPCDefaultOutfitModel GetNPCOutfit(uint outfitId)
        {
            var otft = (esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawTyped<OTFT>(outfitId, "OTFT");
            if (otft?.Items == null) return null;
            return new NPCDefaultOutfitModel
            {
                FormID = otft.FormID,
                nPCOutfitItems = otft.Items.Select(i => new NPCOutfitItems { ItemID = i }).ToList(),
                TotalItems = (uint)otft.Items.Count
            };
        }

        /// <summary>
        /// Returns an empty model for form id 0, null for an id with no NPC_ record, and a filled
        /// model otherwise; the raw NPC getter is tried before the generic Get.
        /// </summary>
        public NPCBaseDataModel GetNPCBaseData(uint formId)
        {
            var model = new NPCBaseDataModel();
            if (formId != 0)
            {
                var npc = (esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawNpc(formId) ?? Get<NPC_>(formId);
                if (npc != null)
                {
                    // The race supplies DialogueQuest and MeleeWeaponID further down.
                    var race = esmService?.GetRawTyped<RACE>(npc.Race, "RACE") ?? Get<RACE>(npc.Race);
                    model.BaseHealth = npc.Dnam.Basehealth;
                    model.AIData = new AIData
                    {
                        Aggression = (Server76.Common.Common.AIDT_Aggression)npc.Aidata.Aggression,
                        Confidence = (Server76.Common.Common.AIDT_Confidence)npc.Aidata.Confidence,
                        Assistance = (Server76.Common.Common.AIDT_Assistance)npc.Aidata.Assistance,
                        NoSlowApproach = npc.Aidata.Noslowapproach,
                        Mood = (Server76.Common.Common.AIDT_Mood)npc.Aidata.Mood,
                        Morality = (Server76.Common.Common.AIDT_Morality)npc.Aidata.Morality,
                        Aggro = new AIDT_Aggro
                        {
                            AggroRadiusBehavior = npc.Aidata.Aggro.Aggroradiusbehavior,
                            Attack = npc.Aidata.Aggro.Attack,
                            WarnAttack = npc.Aidata.Aggro.Warnattack,
                            Unused = npc.Aidata.Aggro.Unused,
                            Warn = npc.Aidata.Aggro.Warn
                        },
                        EnergyLevel = npc.Aidata.Energylevel
                    };
                    model.DefaultOutfitID = npc.Defaultoutfit;
                    model.ACBS_Flags = (NPC_ACBS_Flags)(int)npc.Configuration.Flags;
                    model.ClassID = npc.Class;
                    model.CombatStyle = npc.Combatstyle;
                    model.DeathItemID = npc.Deathitem;
                    model.DefaultPackageList = npc.Defaultpackagelist;
                    model.DialogueQuest = race.Dialoguequest;
                    // Missing factions, keywords, perks and properties become empty lists, so
                    // consumers of the model need no null checks for them.
                    if (npc.Factions != null)
                        model.Factions = npc.Factions.Select(item => new Faction
                        {
                            FormID = item.Key,
                            Rank = item.Value
                        }).ToList();
                    else
                        model.Factions = new List<Faction>();

                    model.FullName = npc.Name;
                    model.EditorId = npc.EditorId;
                    model.HealthCurveTable = npc.Healthcurvetable;
                    model.Keywords = npc.Keywordslist?.Keywords?.ToList() ?? new List<uint>();
                    model.MeleeWeaponID = race.Unarmedweapon;
                    model.namingInstanceId = npc.Instancenaming;
                    if (npc.Perks != null)
                        model.Perks = new List<uint>(npc.Perks.Keys);
                    else
                        model.Perks = new List<uint>();
                    if (npc.Properties != null)
                        model.Properties = npc.Properties.Select(property => new NPC_Property
                        {
                            ActorValue = property.Actorvalue,
                            CurveTable = property.Curvetable,
                            Value = property.Value
                        }).ToList();
                    else
                        model.Properties = new List<NPC_Property>();
                    model.RaceID = npc.Race;
                    model.ShortName = npc.Shortname;
                    model.templateFlags = (UseTemplateActors)npc.Configuration.Usetemplateactors;
                    model.DefaultTemplateID = npc.Defaulttemplate;
                    model.XPCurveTable = npc.Xpcurvetable;
                    model.FormID = npc.FormID;
                }
                else
                {
                    model = null;
                }
            }

            return model;
        }

        /// <summary>
        /// Returns cached faction data, including a cached null for unknown ids; otherwise builds
        /// it once from the FACT record.
        /// </summary>
        public NPCFactionModel GetFactionData(uint formId)
        {
            if (cachedFactions.TryGetValue(formId, out var cached))
                return cached;
            var faction = (esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawTyped<FACT>(formId, "FACT");
            NPCFactionModel data;
            if (faction != null)
            {
                data = new NPCFactionModel
                {
                    FormID = faction.FormID,
                    Relations = faction.Relations?.Select(r => new FactionRelation
                    {
                        FormID = r.Faction,
                        Modifier = (uint)r.Modifier,
                        GroupCombatReaction = (GroupCombatReaction)r.Groupcombatreaction
                    }).ToList() ?? new List<FactionRelation>(),
                    CrimeMurder = faction.Crimevalues?.Murder ?? 0,
                    CrimeAssault = faction.Crimevalues?.Assault ?? 0
                };
            }
            else
            {
                data = null;
            }

            // TryAdd keeps whichever result is stored first when two threads build the same id at
            // once.
            cachedFactions.TryAdd(formId, data);
            return data;
        }

        /// <summary>
        /// Parses the raw OBTS fields of a form into object-mod entries tagged with their
        /// combination index; null when the form is missing or yields no entries.
        /// </summary>
        public NPCObjectModificationModel GetNPCOModData(uint formId)
        {
            var form = (esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawForm(formId);
            if (form == null)
                return null;
            var buffer = new NPCObjectModificationModel
            {
                FormID             = formId,
                ObjectModifications = new List<NPCOMod>()
            };
            // The combination counter advances for every OBTS field, short ones included, so
            // CombinationIndex equals the field's position among all OBTS fields.
            uint combo = 0;
            foreach (var fieldBuffer in form.AllFields("OBTS"))
            {
                if (fieldBuffer is { Length: >= 16 })
                {
                    // The field starts with a 32-bit entry count; the byte at offset 15 gives how
                    // many 4-byte items to skip after the 16-byte header, plus 2 further bytes.
                    // Entries follow in 7-byte steps, each a 32-bit OMOD id and an attach-point
                    // byte. With byte 15 equal to 2, entries start at 16 + 8 + 2 = 26.
                    var count = BitConverter.ToUInt32(fieldBuffer, 0);
                    var offset = 16 + 4 * fieldBuffer[15] + 2;
                    // The loop stops at the declared count or the end of the buffer, whichever
                    // comes first, so a truncated field yields fewer entries instead of an
                    // exception.
                    for (uint i = 0; i < count && offset + 7 <= fieldBuffer.Length; i++, offset += 7)
                        buffer.ObjectModifications.Add(new NPCOMod
                        {
                            OModID  = BitConverter.ToUInt32(fieldBuffer, offset),
                            AttachPoint  = fieldBuffer[offset + 4],
                            ItemIndex = i,
                            CombinationIndex = combo
                        });
                }

                combo++;
            }

            if (buffer.ObjectModifications.Count == 0) return null;
            buffer.TotalItems = (uint)buffer.ObjectModifications.Count;
            return buffer;
        }

        /// <summary>
        /// Keeps the mods of one combination only; null when the form has no mods at all, but an
        /// empty model when none match the combination.
        /// </summary>
        public NPCObjectModificationModel GetNPCOModDataFilterByCombo(uint formId, uint combination)
        {
            var full = GetNPCOModData(formId);
            var filtered = new NPCObjectModificationModel
            {
                FormID             = formId,
                ObjectModifications = new List<NPCOMod>()
            };
            if (full != null)
            {
                foreach (var m in full.ObjectModifications)
                    if (m.CombinationIndex == combination)
                        filtered.ObjectModifications.Add(m);
                filtered.TotalItems = (uint)filtered.ObjectModifications.Count();
                return filtered;
            }
            return null;
        }

        /// <summary>
        /// Lists the dialogue topics of a holotape's scene in phase order; null when the NOTE is
        /// missing, empty when it has no scene or no topic-bearing actions.
        /// </summary>
        public HolotapeSceneModel GetHolotapeData(uint noteId)
        {
            var svc = esmService ??= ServiceHost.GetService<ESMService>(true)!;
            var note = svc?.GetRawTyped<NOTE>(noteId, "NOTE");
            if (note == null) return null;
            var model = new HolotapeSceneModel
            {
                FormID = noteId, SceneId = note.Scene, SceneDialogue = new List<SceneDialogueData>()
            };
            var scen = note.Scene != 0 ? svc.GetRawTyped<SCEN>(note.Scene, "SCEN") : null;
            if (scen?.Actions != null)
                foreach (var action in scen.Actions)
                {
                    // Only dialogue and radio actions carry topics; other action types, and
                    // actions with topic 0, are dropped.
                    var topic = action.Type switch
                    {
                        SceneActionType.Dialogue => action.DialogueActionPayload?.Topic ?? 0,
                        SceneActionType.Radio => action.RadioActionPayload?.Topic ?? 0,
                        _ => 0u
                    };
                        if (topic != 0)
                            model.SceneDialogue.Add(new SceneDialogueData
                            {
                                FormID = note.Scene, DialogueTopicId = topic, ActionIndex = action.Index,
                                StartPhase = action.StartPhase,
                                EndPhase = action.EndPhase
                            });
                }

            // Sorting by start phase, then end phase, then action index keeps actions that share a
            // phase in scene order.
            model.SceneDialogue = model.SceneDialogue.OrderBy(d => d.StartPhase).ThenBy(d => d.EndPhase)
                .ThenBy(d => d.ActionIndex).ToList();
            return model;
        }

        /// <summary>
        /// Child INFO ids of a DIAL topic; null when there are none.
        /// </summary>
        public TopicToInfoData GetDialogueData(uint dialogId)
        {
            var kids = (esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawChildFormIds(dialogId, "INFO");
            if (kids == null || kids.Count == 0) return null;
            return new TopicToInfoData { FormID = dialogId, InfoId = kids.ToList() };
        }

        /// <summary>
        /// Armor model from an ARMO record; missing armor data gives value, weight and health of 0,
        /// and missing lists become empty.
        /// </summary>
        public ArmorModel GetArmorData(uint armorId)
        {
            var armo = (esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawTyped<ARMO>(armorId, "ARMO");
            if (armo == null)
                return null;
            var model = new ArmorModel
            {
                FormID = armo.FormID
            };
            model.Keywords = armo.Keywordslist?.Keywords ?? new List<uint>();
            model.DamageResistances = armo.Resistances?.Select(r => new DamageResistances
            {
                FormID = armo.FormID,
                DamageType = r.Damagetype,
                Value = r.Value,
                CurveTable = r.Curvetable
            }).ToList() ?? new List<DamageResistances>();
            model.Value = (uint)(armo.Armordata?.Value ?? 0);
            model.Weight = armo.Armordata?.Weight ?? 0;
            model.Health = armo.Armordata?.Health ?? 0;
            return model;
        }

        /// <summary>
        /// True only when the id has an ARMO record.
        /// </summary>
        public bool IsItemArmor(uint armorId)
        {
            var armo = (esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawTyped<ARMO>(armorId, "ARMO");
            return armo != null;
        }

        /// <summary>
        /// Finds the record type through GetSignatureByFormID and reads the weight from that type's
        /// data block; unsupported types and missing records give 0.
        /// </summary>
        public float GetItemWeight(uint formId)
        {
            var sig = GetSignatureByFormID(formId)?.Signature;
            if (sig != null)
                switch (sig)
                {
                    case WorldSpaceSignature.WEAP:
                        return Get<WEAP>(formId)?.Data?.Weight ?? 0f;
                    case WorldSpaceSignature.ARMO:
                        return Get<ARMO>(formId)?.Armordata?.Weight ?? 0f;
                    case WorldSpaceSignature.ALCH:
                        return Get<ALCH>(formId)?.Weight ?? 0f;
                    case WorldSpaceSignature.AMMO:
                        return Get<AMMO>(formId)?.Data?.Weight ?? 0f;
                    case WorldSpaceSignature.MISC:
                        return Get<MISC>(formId)?.Data?.Weight ?? 0f;
                    case WorldSpaceSignature.BOOK:
                        return Get<BOOK>(formId)?.Data?.Weight ?? 0f;
                    case WorldSpaceSignature.NOTE:
                        return Get<NOTE>(formId)?.Data?.Weight ?? 0f;
                    case WorldSpaceSignature.INGR:
                        return Get<INGR>(formId)?.Data?.Weight ?? 0f;
                    case WorldSpaceSignature.KEYM:
                        return Get<KEYM>(formId)?.Data?.Weight ?? 0f;
                }

            return 0f;
        }

        /// <summary>
        /// Tests a fixed keyword form id through DoesArmorHaveKeyword, so non-armor forms give
        /// false; the same holds for the two methods below.
        /// </summary>
        public bool IsItemCostume(uint formId)
        {
            return DoesArmorHaveKeyword(formId, 4510875);
        }

        public bool IsItemMask(uint formId)
        {
            return DoesArmorHaveKeyword(formId, 4510874);
        }

        public bool IsItemHat(uint formId)
        {
            return DoesArmorHaveKeyword(formId, 1240808);
        }

        /// <summary>
        /// Checks only ARMO keyword lists; any other record type, or a missing keyword list, gives
        /// false.
        /// </summary>
        public bool DoesArmorHaveKeyword(uint formId, uint keywordID)
        {
            var armo = (esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawTyped<ARMO>(formId, "ARMO");
            return armo?.Keywordslist?.Keywords?.Contains(keywordID) ?? false;
        }

        /// <summary>
        /// One DIAL topic as NPCDialogueData, or null when missing.
        /// </summary>
        public NPCDialogueData GetNPCDialogueData(uint dialogId)
        {
            var dial = (esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawTyped<DIAL>(dialogId, "DIAL");
            return dial != null ? DialToModel(dialogId, dial) : null;
        }

        /// <summary>
        /// A quest's topics as (topic id, data) pairs in the order DialByQuest met them; an unknown
        /// quest gives an empty list.
        /// </summary>
        public List<KeyValuePair<uint, NPCDialogueData>> GetNPCDialogueDataByQuest(uint questId)
        {
            return DialByQuest().TryGetValue(questId, out var list)
                ? list.Select(d => new KeyValuePair<uint, NPCDialogueData>(d.FormID, d)).ToList()
                : new List<KeyValuePair<uint, NPCDialogueData>>();
        }

        /// <summary>
        /// Scans every DIAL record once and groups it by owning quest, skipping topics with quest
        /// 0; without an ESMService the empty map is cached for good.
        /// </summary>
        private Dictionary<uint, List<NPCDialogueData>> DialByQuest()
        {
            if (dialByQuestCache != null) return dialByQuestCache;
            var map = new Dictionary<uint, List<NPCDialogueData>>();
            if ((esmService ??= ServiceHost.GetService<ESMService>(true)!) is { } svc)
                foreach (var id in svc.GetRawFormIdsByType("DIAL"))
                {
                    var dial = svc.GetRawTyped<DIAL>(id, "DIAL");
                    if (dial == null || dial.Quest == 0) continue;
                    if (!map.TryGetValue(dial.Quest, out var list)) map[dial.Quest] = list = new List<NPCDialogueData>();
                    list.Add(DialToModel(id, dial));
                }

            return dialByQuestCache = map;
        }

        /// <summary>
        /// Copies a DIAL record, turning its subtype code into a display name through SnamToName.
        /// </summary>
        private static NPCDialogueData DialToModel(uint id, DIAL d)
        {
            return new NPCDialogueData
            {
                FormID       = id,
                QuestID      = d.Quest,
                Priority     = (uint)d.Priority,
                TopicFlags   = d.Topicflags,
                Category     = (uint)d.Category,
                SubType      = (uint)d.Subtype,
                SubtypeName  = SnamToName(d.Subtypename)
            };
        }

        /// <summary>
        /// Four-character subtype codes to display names; several codes share a name, such as
        /// Custom or Attack, and codes not listed here pass through as their raw characters.
        /// </summary>
        private static readonly Dictionary<string, string> DialSubtypeNames = new()
        {
            ["ACYI"] = "Accept Yield",     ["ALIL"] = "Alert Idle",
            ["ALKL"] = "Ally Killed",      ["ALTC"] = "Alert To Combat",
            ["ALTN"] = "Alert To Normal",  ["ASKF"] = "Retrieve",
            ["ASKG"] = "Attack",           ["ASNC"] = "Assault NC",
            ["ASSA"] = "Assault",          ["ATCK"] = "Attack",
            ["AVTH"] = "Avoid Threat",     ["BASH"] = "Bash",
            ["BGST"] = "Suppressive Fire", ["BLED"] = "Bleed Out",
            ["BLOC"] = "Block",            ["BREA"] = "Enter Sprint Breath",
            ["BRIB"] = "Move",             ["COLO"] = "Combat To Lost",
            ["COTN"] = "Combat To Normal", ["CRIL"] = "Crippled Limb",
            ["CUST"] = "Custom",           ["DEOB"] = "Destroy Object",
            ["DETH"] = "Death",            ["DFDA"] = "Detect Friend Die",
            ["FLAT"] = "Follow",           ["FLBK"] = "Retreat",
            ["FLEE"] = "Flee",             ["FRJT"] = "Reject",
            ["FVDL"] = "Custom",           ["GBYE"] = "Goodbye",
            ["GIFF"] = "Inspect",          ["GREE"] = "Greeting",
            ["GRNT"] = "Combat Grunt",     ["HEAL"] = "Heal",
            ["HELO"] = "Hello",            ["HIT_"] = "Hit",
            ["IDAT"] = "Shared Info",      ["IDLE"] = "Idle",
            ["INTI"] = "Call",             ["LOIL"] = "Lost Idle",
            ["LOTC"] = "Lost To Combat",   ["LOTN"] = "Lost To Normal",
            ["LWBS"] = "Leave Water Breath", ["MUNC"] = "Murder NC",
            ["MURD"] = "Murder",           ["NOTA"] = "Normal To Alert",
            ["NOTC"] = "Normal To Combat", ["NOTI"] = "Notice Corpse",
            ["NOTL"] = "Normal To Lost",   ["OBCO"] = "Observe Combat",
            ["ORAV"] = "Order Move Up",    ["ORFB"] = "Order Fallback",
            ["ORFL"] = "Order Flank",      ["ORTC"] = "Order Take Cover",
            ["OUTB"] = "Outof Breath",     ["PAFI"] = "Player Aquire Featured Item",
            ["PATT"] = "Paired Attack",    ["PIRN"] = "Playerin Iron Sights",
            ["POAT"] = "Power Attack",     ["PURS"] = "Pursue Idle Topic",
            ["RELE"] = "Release",          ["RQST"] = "Cover Me",
            ["RUMO"] = "Rumors",           ["SCCH"] = "Scene Choice",
            ["SCEN"] = "Custom",           ["STAY"] = "Stay",
            ["STEA"] = "Steal",            ["STFN"] = "Steal From NC",
            ["TAUT"] = "Taunt",            ["THGR"] = "Throw Grenade",
            ["TRAN"] = "Trespass Against NC", ["TRES"] = "Trespass",
            ["WFPI"] = "Waiting For Player Input",
        };

        /// <summary>
        /// Reinterprets the 32-bit subtype as four ASCII characters in the machine's byte order,
        /// which is little-endian on common platforms. A value whose bytes from lowest to highest
        /// spell I, D, L, E becomes "IDLE" and then "Idle".
        /// </summary>
        private static string SnamToName(int snam)
        {
            var chars = System.Text.Encoding.ASCII.GetString(BitConverter.GetBytes(snam));
            return DialSubtypeNames.TryGetValue(chars, out var name) ? name : chars;
        }

        /// <summary>
        /// Reads a float game setting by editor id; the fallback is returned when the service or
        /// setting is missing or the editor id does not start with 'f'.
        /// </summary>
        public float GetGameSettingFloat(string editorId, float fallback = 0f)
        {
            var svc = esmService ??= ServiceHost.GetService<ESMService>(true)!;
            if (svc == null) return fallback;
            var formId = svc.GetRawFormIdByEditorId(editorId, "GMST");
            if (formId == 0) return fallback;
            var gmst = svc.GetRawTyped<GMST>(formId, "GMST");
            return gmst?.EditorId != null && gmst.EditorId.StartsWith("f") ? gmst.DataF : fallback;
        }

        // GMST editor ids are type-prefixed: i for int, u for unsigned.
        public int GetGameSettingInt(string editorId, int fallback = 0)
        {
            var svc = esmService ??= ServiceHost.GetService<ESMService>(true)!;
            if (svc == null) return fallback;
            var formId = svc.GetRawFormIdByEditorId(editorId, "GMST");
            if (formId == 0) return fallback;
            var gmst = svc.GetRawTyped<GMST>(formId, "GMST");
            if (gmst?.EditorId == null) return fallback;
            // Any other first letter, such as that of a float setting, returns the fallback;
            // unsigned values go through an unchecked int cast.
            return gmst.EditorId[0] switch { 'i' => gmst.DataI, 'u' => (int)gmst.DataU, _ => fallback };
        }

        /// <summary>
        /// The dialogue quest of a race, or null when the race is missing.
        /// </summary>
        public NPCRaceToDialogRef GetNPCRaceDialogueData(uint raceId)
        {
            var race = (esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawTyped<RACE>(raceId, "RACE");
            return race != null
                ? new NPCRaceToDialogRef { FormID = raceId, QuestID = race.Dialoguequest }
                : null;
        }

        /// <summary>
        /// The quest chosen for an NPC base form by NpcDialogueQuestIndex; null for 0 and for NPCs
        /// without one.
        /// </summary>
        public NpcDialogueQuestRef GetNpcDialogueQuest(uint npcBaseForm)
        {
            if (npcBaseForm == 0) return null;
            return NpcDialogueQuestIndex().TryGetValue(npcBaseForm, out var questRef) ? questRef : null;
        }

        /// <summary>
        /// HasAlias is false only for entries made from dialogue-line speakers, which also carry
        /// AliasId 0 and no package list.
        /// </summary>
        public sealed class NpcDialogueQuestRef
        {
            public uint QuestID;
            public uint AliasId;
            public bool HasAlias = true;
            public List<uint> Packages;
        }

        /// <summary>
        /// Sorted quest ids whose dialogue lines name the NPC; an empty array for 0 or an unknown
        /// NPC.
        /// </summary>
        public IReadOnlyList<uint> GetNpcLineDialogueQuests(uint npcBaseForm)
        {
            if (npcBaseForm == 0) return Array.Empty<uint>();
            return NpcLineDialogueQuestIndex().TryGetValue(npcBaseForm, out var quests) ? quests : Array.Empty<uint>();
        }

        /// <summary>
        /// For each quest that owns DIAL topics, gathers the NPC bases named by each dialogue
        /// line's GetIsIdForms and by its speaker; without an ESMService an empty map is cached.
        /// </summary>
        private Dictionary<uint, IReadOnlyList<uint>> NpcLineDialogueQuestIndex()
        {
            if (npcLineDialogueQuestCache != null) return npcLineDialogueQuestCache;
            var questsByNpc = new Dictionary<uint, HashSet<uint>>();
            if ((esmService ??= ServiceHost.GetService<ESMService>(true)!) is { } svc)
                foreach (var questId in DialByQuest().Keys)
                    foreach (var line in svc.GetRawQuestDialogue(questId))
                    {
                        IEnumerable<uint> speakers = line.GetIsIdForms;
                        if (line.Speaker != 0) speakers = speakers.Append(line.Speaker);
                        // Zero ids are dropped, and Distinct stops a speaker also listed in
                        // GetIsIdForms from being handled twice; the HashSet already removes
                        // repeated quests.
                        foreach (var npcBase in speakers.Where(value => value != 0).Distinct())
                        {
                            if (!questsByNpc.TryGetValue(npcBase, out var quests)) questsByNpc[npcBase] = quests = new HashSet<uint>();
                            quests.Add(questId);
                        }
                    }

            // Sorting ascending makes both GetNpcLineDialogueQuests and the fallback in
            // NpcDialogueQuestIndex see the lowest quest id first.
            return npcLineDialogueQuestCache = questsByNpc.ToDictionary(
                pair => pair.Key,
                pair => (IReadOnlyList<uint>)pair.Value.OrderBy(value => value).ToArray());
        }

        /// <summary>
        /// Maps each NPC base form to the quest and alias that speak for it, first through quest
        /// reference aliases and then through dialogue-line speakers; it relies on DialByQuest and
        /// NpcLineDialogueQuestIndex.
        /// </summary>
        private Dictionary<uint, NpcDialogueQuestRef> NpcDialogueQuestIndex()
        {
            if (npcDialogueQuestCache != null) return npcDialogueQuestCache;
            var index = new Dictionary<uint, NpcDialogueQuestRef>();
            var svc = esmService ??= ServiceHost.GetService<ESMService>(true)!;
            if (svc == null) return npcDialogueQuestCache = index;
            var npcQuests = new Dictionary<uint, List<NpcDialogueQuestRef>>();
            // Only quests owning at least one DIAL topic are considered, and ids without a QUST
            // record are skipped.
            foreach (var questId in DialByQuest().Keys)
            {
                if (svc.GetRawTyped<QUST>(questId, "QUST") is not { } qst) continue;
                foreach (var alias in qst.RefAliases)
                    foreach (var npcBase in AliasNpcKeys(svc, qst, alias))
                    {
                        // One NPC may collect several candidates from different aliases or quests;
                        // all are kept for the choice below.
                        if (npcBase == 0) continue;
                        if (!npcQuests.TryGetValue(npcBase, out var quests)) npcQuests[npcBase] = quests = new List<NpcDialogueQuestRef>();
                        quests.Add(new NpcDialogueQuestRef { QuestID = questId, AliasId = alias.Id, Packages = alias.Packages });
                    }
            }

            // The first candidate whose quest has an ambient line attributable to the NPC wins,
            // else the first candidate in DialByQuest and alias order. With candidates from quests
            // A then B where only B has a matching Idle line, B is chosen.
            foreach (var (npcBase, quests) in npcQuests)
                index[npcBase] = quests.FirstOrDefault(owner => HasAttributableAmbientLine(svc, owner, npcBase)) ?? quests[0];

            // NPCs reached only as dialogue-line speakers are added after alias owners, using
            // their lowest quest id and no alias.
            foreach (var (npcBase, lineQuests) in NpcLineDialogueQuestIndex())
                if (!index.ContainsKey(npcBase) && lineQuests.Count > 0)
                    index[npcBase] = new NpcDialogueQuestRef { QuestID = lineQuests[0], AliasId = 0, HasAlias = false };
            return npcDialogueQuestCache = index;
        }

        /// <summary>
        /// NPC base forms an alias stands for: its unique actor, its forced reference and that
        /// reference's base, and the base of the location ref-type marker it is attached to.
        /// </summary>
        private IEnumerable<uint> AliasNpcKeys(ESMService svc, QUST qst, RefAlias alias)
        {
            if (alias.UniqueActor is uint uniqueActor && uniqueActor != 0)
                yield return uniqueActor;

            if (alias.ForcedReference is uint forced && forced != 0)
            {
                // The forced reference itself is yielded as well as its base, so a lookup by
                // reference id matches too.
                yield return forced;
                var forcedBase = BaseOfPlacedRef(svc, forced);
                if (forcedBase != 0)
                    yield return forcedBase;
            }

            // AliasReference is matched against the quest's location alias ids; a missing location
            // alias gives location 0, which makes both marker and base 0, so nothing is yielded.
            if (alias.AliasReference is int linked && linked >= 0 &&
                alias.AliasLocationRefType is uint refType && refType != 0)
            {
                var location = qst.LocAliases?.FirstOrDefault(l => (int)l.Id == linked)?.SpecificLocation ?? 0;
                var markerBase = BaseOfPlacedRef(svc, LocationRefTypeMarker(svc, location, refType));
                if (markerBase != 0)
                    yield return markerBase;
            }
        }

        /// <summary>
        /// ACHR/REFR NAME -> placed base form; 0 when the reference is anything else.
        /// </summary>
        private static uint BaseOfPlacedRef(ESMService svc, uint refId)
        {
            if (refId == 0) return 0;
            var node = svc.GetRawNode(refId);
            if (node is not { Tag: "ACHR" or "REFR" }) return 0;
            try
            {
                // The first NAME field of at least 4 bytes decides; an exception while reading
                // fields is swallowed and gives 0.
                foreach (var f in node.Fields())
                    if (f.Type == SigNAME && f.Data.Length >= 4) return BitConverter.ToUInt32(f.Data, 0);
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// The LCSR/ACSR marker reference of the given type on a location; 0 when none.
        /// </summary>
        public uint GetLocationRefTypeMarker(uint lctnFormId, uint refType)
        {
            if ((esmService ??= ServiceHost.GetService<ESMService>(true)!) is { } svc) return LocationRefTypeMarker(svc, lctnFormId, refType);
            return 0;
        }

        /// <summary>
        /// Collects markers of any requested ref type in field order, keeping duplicates; empty
        /// when the id is 0, no types are given or the node is not an LCTN.
        /// </summary>
        public IReadOnlyList<uint> GetLocationRefTypeMarkers(uint lctnFormId, params uint[] refTypes)
        {
            var markers = new List<uint>();
            if (lctnFormId == 0 || refTypes == null || refTypes.Length == 0) return markers;
            if ((esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawNode(lctnFormId) is not { Tag: "LCTN" } loc) return markers;
            var refTypeSet = new HashSet<uint>(refTypes);
            try
            {
                foreach (var f in loc.Fields())
                    if (f.Type == SigLCSR || f.Type == SigACSR)
                        for (var o = 0; o + 16 <= f.Data.Length; o += 16)
                            if (refTypeSet.Contains(BitConverter.ToUInt32(f.Data, o)))
                                markers.Add(BitConverter.ToUInt32(f.Data, o + 4));
            }
            catch { }

            // An exception while reading fields keeps the markers found so far.
            return markers;
        }

        /// <summary>
        /// Union over every location in LCTNIndex, cached per ref type; LCTNIndex is filled by
        /// LoadIndices, so a call before that caches an empty array for the type.
        /// </summary>
        public IReadOnlyList<uint> GetAllLocationRefTypeMarkers(uint refType)
        {
            if (refType == 0) return Array.Empty<uint>();
            return worldRefTypeMarkers.GetOrAdd(refType, type => LCTNIndex
                .SelectMany(location => GetLocationRefTypeMarkers(location, type))
                .Distinct()
                .ToArray());
        }

        /// <summary>
        /// Same row scan as GetLocationRefTypeMarkers, but stops at the first row of the type and
        /// returns 0 on no match or on a read exception.
        /// </summary>
        private static uint LocationRefTypeMarker(ESMService svc, uint lctnFormId, uint refType)
        {
            if (lctnFormId == 0) return 0;
            if (svc.GetRawNode(lctnFormId) is not { Tag: "LCTN" } loc) return 0;
            try
            {
                foreach (var f in loc.Fields())
                    if (f.Type == SigLCSR || f.Type == SigACSR)
                        for (var o = 0; o + 16 <= f.Data.Length; o += 16)
                            if (BitConverter.ToUInt32(f.Data, o) == refType) return BitConverter.ToUInt32(f.Data, o + 4);
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Four-character signatures packed once for comparing raw field types.
        /// </summary>
        private static readonly uint SigNAME = ESM.Raw.TESForm.ToSig("NAME");
        private static readonly uint SigLCSR = ESM.Raw.TESForm.ToSig("LCSR");
        private static readonly uint SigACSR = ESM.Raw.TESForm.ToSig("ACSR");
        /// <summary>
        /// Display names from DialSubtypeNames that HasAttributableAmbientLine treats as ambient
        /// lines.
        /// </summary>
        private static readonly string[] AmbientSubtypeNames = { "Idle", "Hello", "Greeting" };

        /// <summary>
        /// Does the alias's quest volunteer an ambient/idle/greeting line for this exact person
        /// (through the alias itself, or by speaker base id)?
        /// </summary>
        private bool HasAttributableAmbientLine(ESMService svc, NpcDialogueQuestRef candidate, uint npcBaseForm)
        {
            if (!DialByQuest().TryGetValue(candidate.QuestID, out var topics)) return false;
            var ambientTopics = topics.Where(t => AmbientSubtypeNames.Contains(t.SubtypeName)).Select(t => t.FormID).ToHashSet();
            if (ambientTopics.Count == 0) return false;
            // A line counts when its topic is ambient and it is forced onto this alias, spoken by
            // this base, or gated on it by GetIsIdForms; AliasId is cast to int to compare with
            // ForcedAlias.
            return svc.GetRawQuestDialogue(candidate.QuestID).Any(l =>
                ambientTopics.Contains(l.Topic) && (l.ForcedAlias == (int)candidate.AliasId || l.Speaker == npcBaseForm || l.GetIsIdForms.Contains(npcBaseForm)));
        }

        /// <summary>All constructible objects gated by an entitlement (CTDA param1 = entitlement id).</summary>
        public IEnumerable<KeyValuePair<uint, ConstructibleObjectModel>> GetCOBJByEntitlement(uint entitlementId)
        {
            var svc = esmService ??= ServiceHost.GetService<ESMService>(true)!;
            if (svc == null) return Enumerable.Empty<KeyValuePair<uint, ConstructibleObjectModel>>();
            // Loads and scans every COBJ record on each enumeration; nothing is cached and the
            // result is lazy.
            return svc.GetRawFormIdsByType("COBJ").Select(id => svc.GetRawTyped<COBJ>(id, "COBJ"))
                .Where(cobj => cobj?.Conditions != null && cobj.Conditions.Any(c => c.Function == 859 && c.Paramone == entitlementId))
                .Select(cobj => new KeyValuePair<uint, ConstructibleObjectModel>(cobj.FormID, new ConstructibleObjectModel
                    {
                        FormID = cobj.FormID,
                        EntitlementID = entitlementId,
                        CreatedObjectID = cobj.Createdobject
                    }));
        }

        /// <summary>
        /// Carries only the form id and the record type from the node's tag, with ACHR for unknown
        /// tags; null when no node exists.
        /// </summary>
        public ObjectBoundaryModel GetObjectBoundaryData(uint baseObjectId)
        {
            var esm = esmService ??= ServiceHost.GetService<ESMService>(true)!;
            var node = esm?.GetRawNode(baseObjectId);
            if (node == null)
                return null;
            var sigtype = Enum.TryParse<WorldSpaceSignature>(node.Tag, out var s)
                ? s
                : WorldSpaceSignature.ACHR;
            return new ObjectBoundaryModel
            {
                FormID = baseObjectId, formType = sigtype,
            };
        }

        /// <summary>
        /// Returns the same cached list AllMapMarkers builds.
        /// </summary>
        public IEnumerable<MapMarkersModel> GetAllMarkers()
        {
            return AllMapMarkers();
        }

        /// <summary>
        /// Resolves a CELL by editor id into a model with no position; null when no cell has that
        /// editor id.
        /// </summary>
        public WorldSpaceModel GetLocationByName(string cellName)
        {
            var esm = esmService ??= ServiceHost.GetService<ESMService>(true)!;
            var id = esm?.GetRawFormIdByEditorId(cellName, "CELL") ?? 0;
            if (id == 0)
                return null;
            return new WorldSpaceModel
            {
                FormID = id, CellId = id, signature = WorldSpaceSignature.CELL, editorID = cellName,
                locationId = ResolveWorldspaceLocation(id)
            };
        }

        /// <summary>
        /// Template index is the position in the weapon's template list, and each template lists
        /// the mod ids it includes; null when the weapon or its templates are missing.
        /// </summary>
        public WeaponTemplateModel GetWeaponTemplates(uint weapId)
        {
            var wp = (esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawTyped<WEAP>(weapId, "WEAP");
            if (wp?.Objecttemplate == null) return null;
            var model = new WeaponTemplateModel { FormID = wp.FormID };
            for (var i = 0; i < wp.Objecttemplate.Count; i++)
            {
                var obte = wp.Objecttemplate[i];
                model.Templates.Add(new WeaponTemplate
                {
                    templateIndex = (uint)i,
                    templateName = obte.Name,
                    oMods = obte.Objectmodtemplateitem?.Includes?.Select(inc => inc.Mod).ToList() ?? new List<uint>(),
                });
            }

            return model;
        }

        /// <summary>
        /// One entry per keyword per template, tagged with template index and name.
        /// </summary>
        public WeaponTemplateKeywordModel GetWeaponTemplateKeywords(uint weapId)
        {
            var wp = (esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawTyped<WEAP>(weapId, "WEAP");
            if (wp?.Objecttemplate == null) return null;
            var model = new WeaponTemplateKeywordModel
            {
                FormID = wp.FormID, Keywords = new List<WeaponTemplateKeyword>()
            };
            for (var i = 0; i < wp.Objecttemplate.Count; i++)
            {
                var obte = wp.Objecttemplate[i];
                if (obte.Objectmodtemplateitem?.Keywords != null)
                    foreach (var keyword in obte.Objectmodtemplateitem.Keywords)
                        model.Keywords.Add(new WeaponTemplateKeyword
                        {
                            templateIndex = (uint)i,
                            templateName = obte.Name,
                            Keyword = keyword
                        });
            }

            return model;
        }

        /// <summary>
        /// Holds only the single filter keyword of the list; null when the list or filter is
        /// missing.
        /// </summary>
        public LeveledItemKeywordModel GetLeveledItemKeywords(uint lvliId)
        {
            var lvli = (esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawTyped<LVLI>(lvliId, "LVLI");
            if (lvli?.Filterkeywordchances == null) return null;
            return new LeveledItemKeywordModel
            {
                FormID = lvli.FormID, Keywords = new List<uint> { lvli.Filterkeywordchances.Keyword }
            };
        }

        /// <summary>
        /// Null unless the OMOD is a collection with includes; each included mod's attach point is
        /// read from its own OMOD record, 0 when that record is missing, and index is its position
        /// in the collection.
        /// </summary>
        public OModCollectionModel GetOModCollection(uint omodId)
        {
            var svc = esmService ??= ServiceHost.GetService<ESMService>(true)!;
            var mod = svc?.GetRawTyped<OMOD>(omodId, "OMOD");
            if (mod is not { IsModCollection: true })
                return null;
            var includes = mod.Data?.Includes;
            if (includes == null || includes.Count == 0)
                return null;
            return new OModCollectionModel
            {
                FormID = omodId,
                OMods = includes.Select((inc, ordinal) => new OModModel
                {
                    oModID = inc.Mod,
                    index = (uint)ordinal,
                    attachPointKeyword = Get<OMOD>(inc.Mod)?.Data?.AttachPoint ?? 0,
                    minlevel = inc.MinimumLevel,
                    optional = inc.Optional,
                }).ToList()
            };
        }

        /// <summary>
        /// Picks one ARMO piece per power-armor slot for a set keyword, returned in
        /// PowerArmorSlotKeywords order and cached per keyword and preference; keyword 0 gives a
        /// fresh empty list without caching.
        /// </summary>
        public List<uint> ResolvePowerArmorPieces(uint setKeyword, bool preferBabylon)
        {
            if (setKeyword == 0)
                return new List<uint>();
            return powerArmorSetCache.GetOrAdd((setKeyword, preferBabylon), key =>
            {
                var svc = esmService ??= ServiceHost.GetService<ESMService>(true)!;
                var keywordlist = (ESM.Raw.TESForm.ToSig("KWDA"));
                var candidates = new Dictionary<uint, List<(uint form, string editorId, uint flags)>>();
                // Each ARMO's first KWDA field is read raw as a packed array of 32-bit keyword
                // ids.
                foreach (var formId in svc.GetRawFormIdsByType("ARMO"))
                {
                    if (svc.GetRawNode(formId) is not { } node) continue;
                    byte[] keyword = null;
                    foreach (var field in node.Fields())
                        if (field.Type == keywordlist) { keyword = field.Data; break; }
                    if (keyword == null) continue;
                    var belongs = false;
                    uint slot = 0;
                    // A form belongs when any keyword equals the set keyword, and its slot is the
                    // last slot keyword in its list; forms missing either are dropped.
                    for (var o = 0; o + 4 <= keyword.Length; o += 4)
                    {
                        var id = BitConverter.ToUInt32(keyword, o);
                        if (id == key.setKeyword) belongs = true;
                        else if (Array.IndexOf(PowerArmorSlotKeywords, id) >= 0) slot = id;
                    }
                    if (!belongs || slot == 0) continue;
                    if (!candidates.TryGetValue(slot, out var group)) candidates[slot] = group = new List<(uint, string, uint)>();
                    group.Add((formId, node.EditorId ?? "", node.Flags));
                }

                var pieces = new List<uint>();
                foreach (var slot in PowerArmorSlotKeywords)
                {
                    if (!candidates.TryGetValue(slot, out var group) || group.Count == 0) continue;
                    // Candidates with the record flag of value 4 clear are preferred; when every
                    // candidate has it set, the whole group is used.
                    var visible = group.Where(c => (c.flags & 4) == 0).ToList();
                    // Names whose Babylon match equals the preference sort first, then shorter
                    // editor ids. With preferBabylon false, "PA_Arm" beats both "Babylon_PA_Arm"
                    // and "PA_Arm_Rusted".
                    var best = (visible.Count > 0 ? visible : group)
                        .OrderByDescending(c => c.editorId.Contains("Babylon", StringComparison.OrdinalIgnoreCase) == key.preferBabylon)
                        .ThenBy(c => c.editorId.Length).First();
                    pieces.Add(best.form);
                }
                Logging.Write(LogLevel.Verbose, "Resolved PA set keyword {0} (babylon={1}) to {2} pieces", key.setKeyword.ToHex(), key.preferBabylon, pieces.Count);
                return pieces;
            });
        }
        
        // Recipe components as (item form, required quantity): CVPA when present, else MCQP
        // with its quantity resolved. CVPA rows are 12 bytes wide.
        public List<(uint ItemFormId, uint Count)> GetScrapComponents(uint itemFormId)
        {
            return scrapComponentsCache.GetOrAdd(itemFormId, BuildScrapComponents);
        }

        /// <summary>
        /// Maps a bobblehead or magazine pickup to its potion by editor id. Names containing
        /// "recipe" or "_mod_", or ending in "_Potion", are rejected; a trailing "_Pickup" or
        /// "_Book" is removed and "_Potion" appended. "BobbleHead_Luck_Pickup" looks up ALCH
        /// "BobbleHead_Luck_Potion"; any failed test or missing ALCH gives 0.
        /// </summary>
        public uint GetCollectibleEffectAlch(uint pickupFormId)
        {
            var svc = esmService ??= ServiceHost.GetService<ESMService>(true)!;
            var edid = svc?.GetRawForm(pickupFormId)?.Field("EDID");
            if (edid == null) return 0;
            // EDID is a zero-terminated byte string; the text ends at the first zero byte, or at
            // the end when none is found.
            var terminator = Array.IndexOf(edid, (byte)0);
            var source = System.Text.Encoding.ASCII.GetString(edid, 0, terminator < 0 ? edid.Length : terminator);
            var name = source.StartsWith("Babylon_", StringComparison.OrdinalIgnoreCase) ? source["Babylon_".Length..] : source;
            var magazine = name.StartsWith("Magazine", StringComparison.OrdinalIgnoreCase);
            if (!name.StartsWith("BobbleHead", StringComparison.OrdinalIgnoreCase) && !magazine) return 0;
            if (source.IndexOf("recipe", StringComparison.OrdinalIgnoreCase) >= 0 ||
                source.IndexOf("_mod_", StringComparison.OrdinalIgnoreCase) >= 0 ||
                source.EndsWith("_Potion", StringComparison.OrdinalIgnoreCase)) return 0;
            // The replacement runs on the unstripped text, so a "Babylon_" prefix stays in the
            // looked-up id.
            var alchId = System.Text.RegularExpressions.Regex.Replace(source, @"_(Pickup|Book)$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase) + "_Potion";
            return svc.GetRawFormIdByEditorId(alchId, "ALCH");
        }

        /// <summary>
        /// Same prefix rules as GetCollectibleEffectAlch without the potion lookup; the recipe and
        /// "_mod_" tests run on the name after a "Babylon_" prefix is stripped.
        /// </summary>
        public bool IsCollectibleBook(uint bookFormId)
        {
            var svc = esmService ??= ServiceHost.GetService<ESMService>(true)!;
            var edid = svc?.GetRawForm(bookFormId)?.Field("EDID");
            if (edid == null) return false;
            var terminator = Array.IndexOf(edid, (byte)0);
            var source = System.Text.Encoding.ASCII.GetString(edid, 0, terminator < 0 ? edid.Length : terminator);
            var name = source.StartsWith("Babylon_", StringComparison.OrdinalIgnoreCase) ? source["Babylon_".Length..] : source;
            if (!name.StartsWith("Magazine", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("BobbleHead", StringComparison.OrdinalIgnoreCase)) return false;
            return name.IndexOf("recipe", StringComparison.OrdinalIgnoreCase) < 0 && name.IndexOf("_mod_", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Builds the component list for GetScrapComponents; a missing form, or one with neither
        /// field, gives an empty list that is still cached.
        /// </summary>
        private List<(uint ItemFormId, uint Count)> BuildScrapComponents(uint itemFormId)
        {
            var componentPairs = new List<(uint ItemFormId, uint Count)>();
            var form = (esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawForm(itemFormId);
            if (form == null) return componentPairs;

            // When CVPA is present it alone is used and MCQP is not read.
            var cvpa = form.Field("CVPA");
            if (cvpa != null)
            {
                // Only the first 8 bytes of each row are read, so a last row of 8 to 11 bytes
                // still counts.
                for (var o = 0; o + 8 <= cvpa.Length; o += 12)
                    componentPairs.Add((BitConverter.ToUInt32(cvpa, o), BitConverter.ToUInt32(cvpa, o + 4)));
                return componentPairs;
            }

            var mcqp = form.Field("MCQP");
            if (mcqp == null)
                return componentPairs;
            // MCQP rows are 8 bytes: a component id, then a keyword whose quantity is looked up on
            // that component.
            for (var o = 0; o + 8 <= mcqp.Length; o += 8)
            {
                var component = BitConverter.ToUInt32(mcqp, o);
                componentPairs.Add((component, ResolveQuantityKeyword(component, BitConverter.ToUInt32(mcqp, o + 4))));
            }

            return componentPairs;
        }

        private uint ResolveQuantityKeyword(uint componentId, uint keywordId)
        {
            return quantityKeywordCache.GetOrAdd((componentId, keywordId), FindComponentQuantity);
        }

        /// <summary>
        /// Searches the component's own CVPA rows for the keyword and returns that row's count, at
        /// least 1; a row of (keyword, 0) gives 1, (keyword, 3) gives 3. A missing component, CVPA
        /// or matching row also gives 1.
        /// </summary>
        private uint FindComponentQuantity((uint componentId, uint keywordId) key)
        {
            var form = (esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawForm(key.componentId);
            var cvpa = form?.Field("CVPA");
            if (cvpa != null)
                for (var o = 0; o + 8 <= cvpa.Length; o += 12)
                    if (BitConverter.ToUInt32(cvpa, o) == key.keywordId)
                        return Math.Max(1, BitConverter.ToUInt32(cvpa, o + 4));
            return 1;
        }

        /// <summary>
        /// Copies a CSTY record section by section, replacing a missing section with a
        /// default-constructed one so callers never meet a null section; null when the record is
        /// missing.
        /// </summary>
        public CombatStyle GetCombatStyleData(uint combatStyleID)
        {
            var csty = (esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawTyped<CSTY>(combatStyleID, "CSTY");
            if (csty == null)
                return null;
            var general = csty.General;
            var melee = csty.Melee;
            var closeRange = csty.Closerange;
            var longRange = csty.Longrange;
            var flight = csty.Flight;
            return new CombatStyle
            {
                FormID = csty.FormID,
                General = general == null
                    ? new CSTY_CSGD_General()
                    : new CSTY_CSGD_General
                    {
                        OffensiveMult = general.Offsensivemult,
                        DefensiveMult = general.Defensivemult,
                        GroupOffensiveMult = general.Groupoffensivemult,
                        EquipmentScoreMult_Melee = general.Meleeequipmentscoremult,
                        EquipmentScoreMult_Magic = general.Magicequipmentscoremult,
                        EquipmentScoreMult_Ranged = general.Rangedequipmentscoremult,
                        EquipmentScoreMult_Shout = general.Shoutequipmentscoremult,
                        EquipmentScoreMult_Unarmed = general.Unarmedequipmentscoremult,
                        EquipmentScoreMult_Staff = general.Staffequipmentscoremult,
                        AvoidThreatChance = general.Avoidthreatchance,
                        DodgeThreatChance = general.Dodgethreatchance,
                        EvadeThreatChance = general.Evadethreatchance
                    },
                Melee = melee == null
                    ? new CSTY_CSME_Melee()
                    : new CSTY_CSME_Melee
                    {
                        AttackStageredMult = melee.Attackstaggeredmult,
                        PowerAttackStaggeredMult = melee.Powerattackstaggeredmult,
                        PowerAttackBlockingMult = melee.Powerattackblockedmult,
                        BashMult = melee.Bashmult,
                        BashRecoiledMult = melee.Bashrecoiledmult,
                        BashAttackMult = melee.Bashattackmult,
                        BashPowerAttackMult = melee.Bashpowerattackmult,
                        SpecialAttackMult = melee.Specialattackmult,
                        BlockWhenStaggeredMult = melee.Blockwhenstaggeredmult,
                        AttackWhenStaggeredMult = melee.Attackwhenstaggeredmult
                    },
                CSRA_RangedAccuracyMult = csty.Rangedaccuracymult,
                CloseRange = closeRange == null
                    ? new CSTY_CSCR_CloseRange()
                    : new CSTY_CSCR_CloseRange
                    {
                        Dueling_CircleMult = closeRange.Duelingcirclemult,
                        Dueling_FallbackMult = closeRange.Duelingfallbackmult,
                        Flanking_FlankDistance = closeRange.Flankingflankdistance,
                        Flanking_StalkTime = closeRange.Flankingstalktime,
                        Charging_ChargeDistance = closeRange.Chargingchargedistance,
                        Charging_ThrowProbability = closeRange.Chargingthrowprobability,
                        Charging_SprintFastProbability = closeRange.Chargingsprintfastprobability,
                        Charging_SideswipeProbability = closeRange.Chargingsideswipeprobability,
                        Charging_DisengageProbability = closeRange.Chargingdisengageprobability,
                        Charging_ThrowMaxTargets = closeRange.Chargingthrowmaxtargets,
                        Flanking_FlankVariance = closeRange.Flankvariance
                    },
                LongRange = longRange == null
                    ? new CSTY_LongRange()
                    : new CSTY_LongRange
                    {
                        StrafeMult = longRange.Strafemult,
                        AdjustRangeMult = longRange.Adjustrangemult,
                        CrouchMult = longRange.Croucemult,
                        WaitMult = longRange.Waitmult,
                        RangeMult = longRange.Rangemult
                    },
                CSCV_CoverSearchDistanceMult = csty.Coversearchdistancemult,
                Flight = flight == null
                    ? new CSTY_CSFL_Flight()
                    : new CSTY_CSFL_Flight
                    {
                        HoverChance = flight.Hoverchance,
                        DiveBombChance = flight.Divebombchance,
                        GroundAttackChance = flight.Groundattackchance,
                        HoverTime = flight.Hovertime,
                        GroundAttackTime = flight.Groundattacktime,
                        PerchAttackChance = flight.Perchattackchance,
                        PerchAttackTime = flight.Perchattacktime,
                        FlyingAttackChance = flight.Flyingattackchance,
                        Unknown1 = flight.Unknown1,
                        FlyingStrafeAttackAltitudeMin = flight.Strafeattackaltitudemin,
                        FlyingStrafeAttackAltitudeMax = flight.Strafeattackaltitudemax
                    },
                DataFlags = (CSTY_DataFlags)(int)csty.Flags
            };
        }

        /// <summary>
        /// True only after InitializeDatabase has opened the store and created its tables; Close
        /// sets it back to false.
        /// </summary>
        public bool Loaded { get; private set; }

        /// <summary>
        /// Name passed to the last InitializeDatabase call, set even when opening then fails.
        /// </summary>
        public string Filename { get; private set; } = string.Empty;

        /// <summary>
        /// First 32-bit value of the base form's INRD field, cached per id including 0 for forms
        /// without one; id 0 returns 0 without caching.
        /// </summary>
        public uint GetInstanceNamingRule(uint baseFormId)
        {
            if (baseFormId == 0)
                return 0;
            return instanceNamingRuleCache.GetOrAdd(baseFormId, id =>
            {
                var record = (esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawNode(id);
                foreach (var field in record?.Fields() ?? Enumerable.Empty<EsmField>())
                    if (field.Tag == "INRD" && field.Data.Length >= 4)
                        return BitConverter.ToUInt32(field.Data, 0);
                return 0;
            });
        }

        /// <summary>
        /// For each naming-rule group, picks the lowest-priority name whose required keywords all
        /// appear in keywords, joins the chosen texts with spaces and replaces '*' with baseName.
        /// Texts "Heavy" and "*" with baseName "Rifle" give "Heavy Rifle"; with no texts or no '*',
        /// baseName comes back unchanged.
        /// </summary>
        public string BuildInstanceName(uint baseFormId, string baseName, ICollection<uint> keywords)
        {
            var ruleFormId = GetInstanceNamingRule(baseFormId);
            if (ruleFormId == 0) return baseName;
            var rule = Get<INNR>(ruleFormId);
            if (rule?.Namingrules == null || rule.Namingrules.Count == 0) return baseName;
            var literals = new List<string>();
            foreach (var @case in rule.Namingrules)
            {
                INNR.NamesStruct best = null;
                foreach (var name in @case.Names ?? new List<INNR.NamesStruct>())
                {
                    var required = name.Keywordslist?.Keywords;
                    // A name with no required keywords always matches; one with required keywords
                    // never matches when keywords is null.
                    if (required is { Count: > 0 } && (keywords == null || !required.All(keywords.Contains))) continue;
                    // Strict less-than keeps the earliest name among equal priorities.
                    if (best == null || name.Priority < best.Priority) best = name;
                }

                if (!string.IsNullOrEmpty(best?.Text))
                    literals.Add(best.Text);
            }

            if (literals.Count == 0) return baseName;
            var template = string.Join(" ", literals);
            return template.Contains('*') ? template.Replace("*", baseName).Trim() : baseName;
        }

        /// <summary>
        /// Rebuilds the path map from every CurveTable in the store, letting tables from the given
        /// mod archives take precedence.
        /// </summary>
        internal void LoadCurveTables(HashSet<string> modArchives)
        {
            curveTablesByPath = SelectCurveAssets(GetAll<CurveTable>(), modArchives);
        }

        /// <summary>
        /// One curve table per asset path; tables from mod archives sort last so they win.
        /// </summary>
        internal static Dictionary<string, CurveTable> SelectCurveAssets(IEnumerable<CurveTable> tables, HashSet<string> modArchives)
        {
            var result = new Dictionary<string, CurveTable>(StringComparer.OrdinalIgnoreCase);
            // Only tables with an asset path and at least one curve point enter. Because false
            // sorts before true, mod-archive tables come last, and each later table overwrites an
            // earlier one for the same path; within each group the last archive name in
            // case-insensitive, then ordinal, order wins.
            foreach (var table in tables.Where(t =>
                         !string.IsNullOrEmpty(t.AssetPath) && t.curve is { Count: > 0 })
                     .OrderBy(t => modArchives.Contains(t.ArchiveName))
                     .ThenBy(t => t.ArchiveName, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(t => t.ArchiveName, StringComparer.Ordinal))
                result[table.AssetPath] = table;
            return result;
        }

        /// <summary>
        /// Before LoadCurveTables it asks the store by form id, giving null when no store is open;
        /// afterwards it maps the CURV record's file paths through the loaded dictionary.
        /// </summary>
        public CurveTable ResolveCurveTable(uint formId)
        {
            if (formId == 0) return null;
            if (curveTablesByPath == null)
                return store?.Single<CurveTable>(table => table.FormID == formId);
            return ResolveCurveAsset(Get<CURV>(formId), curveTablesByPath);
        }

        /// <summary>
        /// The JSON path is tried first, then the legacy curve path, both normalized; null when the
        /// record is null or neither path matches.
        /// </summary>
        internal static CurveTable ResolveCurveAsset(CURV record, Dictionary<string, CurveTable> assets)
        {
            var jsonPath = CurveTable.NormalizeAssetPath(record?.Jsonfilepath);
            if (jsonPath != null && assets.TryGetValue(jsonPath, out var asset))
                return asset;
            var legacyPath = CurveTable.NormalizeAssetPath(record?.Curvefilepath);
            return legacyPath != null && assets.TryGetValue(legacyPath, out asset) ? asset : null;
        }

        /// <summary>
        /// Closes any open state first; an exception while opening or creating tables is logged and
        /// leaves Loaded false.
        /// </summary>
        public void InitializeDatabase(string dbFile)
        {
            Close();
            Filename = dbFile;
            try
            {
                // Only the file name without extension is kept, so "Server76Cache" becomes
                // Server76Cache.db inside ServerDataPath.
                var path = Path.Combine(Settings.Instance.ServerDataPath, Path.GetFileNameWithoutExtension(dbFile) + ".db");
                Logging.Write(LogLevel.Verbose, "Connecting to local DB at {0}", path);
                store = new SqliteStore(path, false);
                PrecreateTables();
                Loaded = true;
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Always, "Error during initialization of database! - error: {0}", ex);
            }
        }

        /// <summary>
        /// Creates any missing table for the types in Tables.
        /// </summary>
        private void PrecreateTables()
        {
            foreach (var t in Tables) store.CreateTableIfNotExists(t);
        }
        
        /// <summary>
        /// Types whose tables must exist in the store before it is used.
        /// </summary>
        private static readonly Type[] Tables =
        {
            typeof(BA2String), typeof(BA2HashXRef), typeof(CurveTable), typeof(DictionaryModel),
            typeof(IndexedArchive), typeof(CSVMetaDataTag), typeof(GlobalSetting)
        };

        /// <summary>
        /// Per signature, form ids in load order with one-based positions, leaving 0 for none.
        /// </summary>
        private readonly ConcurrentDictionary<WorldSpaceSignature, (List<uint> ids, Dictionary<uint, ushort> indexByFormId)> sigOrdinalCache = new();
        /// <summary>
        /// Per signature, form ids sorted by value with one-based positions; LoadIndices warms the
        /// PERK entry and Close clears the whole cache.
        /// </summary>
        private readonly ConcurrentDictionary<WorldSpaceSignature, (List<uint> ids, Dictionary<uint, ushort> indexByFormId)> sigWireCache = new();

        /// <summary>
        /// Builds the load-order table for a signature on first request; with no service the table
        /// is empty.
        /// </summary>
        private (List<uint> ids, Dictionary<uint, ushort> indexByFormId) SignatureOrdinals(WorldSpaceSignature sig) => sigOrdinalCache.GetOrAdd(sig, s =>
        {
            var ids = ((esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawFormIdsByTypeLoadOrder(s.ToString()) ?? Array.Empty<uint>()).ToList();
            var indexByFormId = new Dictionary<uint, ushort>(ids.Count);
            ushort next = 0;
            // Pre-increment gives the first id ordinal 1; a repeated id keeps its later ordinal.
            foreach (var id in ids) indexByFormId[id] = ++next;
            return (ids, indexByFormId);
        });

        /// <summary>
        /// Load-order ordinal of a form within its own record type; 0 for id 0, an unknown tag, or
        /// an id missing from the table.
        /// </summary>
        public ushort GetIndexByFormID(uint formId)
        {
            if (formId == 0) return 0;
            var tag = (esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawNode(formId)?.Tag;
            if (tag == null || !Enum.TryParse<WorldSpaceSignature>(tag, out var sig)) return 0;
            return SignatureOrdinals(sig).indexByFormId.TryGetValue(formId, out var idx) ? idx : (ushort)0;
        }

        /// <summary>
        /// Inverse of GetIndexByFormID; 0 for index 0 or past the end.
        /// </summary>
        public uint GetFormIDByIndex(uint index, WorldSpaceSignature signature)
        {
            if (index == 0) return 0;
            var ids = SignatureOrdinals(signature).ids;
            return index > ids.Count ? 0 : ids[(int)index - 1];
        }

        private (List<uint> ids, Dictionary<uint, ushort> indexByFormId) SignatureWireOrdinals(WorldSpaceSignature sig) => sigWireCache.GetOrAdd(sig, s =>
        {
            var ids = ((esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawFormIdsByType(s.ToString()) ?? Array.Empty<uint>()).ToList();
            // Sorting by value makes wire indices independent of load order: ids 0x30, 0x10, 0x20
            // become 0x10 at 1, 0x20 at 2 and 0x30 at 3.
            ids.Sort();
            var indexByFormId = new Dictionary<uint, ushort>(ids.Count);
            ushort next = 0;
            foreach (var id in ids) indexByFormId[id] = ++next;
            return (ids, indexByFormId);
        });

        /// <summary>
        /// Value-sorted ordinal within the given signature; 0 for id 0 or an id not in that table.
        /// </summary>
        public ushort GetWireIndexByFormID(uint formId, WorldSpaceSignature signature)
        {
            if (formId == 0) return 0;
            return SignatureWireOrdinals(signature).indexByFormId.TryGetValue(formId, out var idx) ? idx : (ushort)0;
        }

        /// <summary>
        /// Inverse of GetWireIndexByFormID; 0 for index 0 or past the end.
        /// </summary>
        public uint GetFormIDByWireIndex(uint index, WorldSpaceSignature signature)
        {
            var ids = SignatureWireOrdinals(signature).ids;
            return index < 1 || index > ids.Count ? 0 : ids[(int)index - 1];
        }

        /// <summary>
        /// One is added to enter the one-based load-order table, matching BuildOmodIndex's
        /// zero-based positions.
        /// </summary>
        public uint GetOModFormByWireIndex(ushort wireIndex) =>
            GetFormIDByIndex(wireIndex + 1u, WorldSpaceSignature.OMOD);

        /// <summary>
        /// Record type and load-order index of a form; Index stays 0 when the id is not in the
        /// table, and the whole result is null for id 0 or an unknown tag.
        /// </summary>
        public ESMFormIDToSignature GetSignatureByFormID(uint formId)
        {
            if (formId == 0) return null;
            var tag = (esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawNode(formId)?.Tag;
            if (tag == null || !Enum.TryParse<WorldSpaceSignature>(tag, out var sig)) return null;
            SignatureOrdinals(sig).indexByFormId.TryGetValue(formId, out var idx);
            return new ESMFormIDToSignature { FormID = formId, Signature = sig, Index = idx };
        }

        /// <summary>
        /// Form id of the exterior cell at a grid position in a worldspace; 0 when there is none.
        /// </summary>
        public uint GetExteriorCellId(uint worldspaceId, int x, int y)
        {
            return (esmService ??= ServiceHost.GetService<ESMService>(true)!)?
                .GetExteriorCellAtGrid(worldspaceId, x, y)?.FormID ?? 0;
        }

        /// <summary>
        /// Signature to concrete TESForm subclass, filled by the constructor and read by
        /// GetSignature.
        /// </summary>
        private Dictionary<WorldSpaceSignature, Type> SignatureObjectCache { get; set; } = new();

        /// <summary>
        /// Raw keyword ids of a form, or an empty list without a service.
        /// </summary>
        public List<uint> GetRawKeywords(uint formId)
        {
            return (esmService ??= ServiceHost.GetService<ESMService>(true)!)?.GetRawKeywords(formId) ?? new List<uint>();
        }

        private readonly ConcurrentDictionary<uint, uint> instanceNamingRuleCache = new();

        /// <summary>
        /// Scans every non-dynamic loaded assembly for concrete TESForm subclasses whose simple
        /// name is a WorldSpaceSignature name.
        /// </summary>
        private static Dictionary<WorldSpaceSignature, Type> BuildSignatureMapAllAssemblies()
        {
            var map = new Dictionary<WorldSpaceSignature, Type>();
            var assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToArray();
            foreach (var asm in assemblies)
            {
                Type[] types;
                try
                {
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // An assembly that loads only in part still contributes the types that did
                    // load.
                    types = ex.Types.Where(t => t != null).ToArray();
                }

                foreach (var t in types)
                {
                    if (t.IsAbstract || !typeof(ESM.ESMProcessor.TESForm).IsAssignableFrom(t)) continue;
                    // The type name must equal the enum name exactly, letter case included.
                    if (!Enum.TryParse<WorldSpaceSignature>(t.Name, ignoreCase: false, out var sig)) continue;
                    // Two different types with the same signature name throw, which fails
                    // construction of the service.
                    if (map.TryGetValue(sig, out var existing) && existing != t)
                        throw new InvalidOperationException($"Duplicate type for {sig}: {existing.FullName} vs {t.FullName}");
                    map[sig] = t;
                }
            }
            return map;
        }

        /// <summary>
        /// Opens the store under DatabaseName after closing any previous state.
        /// </summary>
        public override void Init()
        {
            Close();
            InitializeDatabase(DatabaseName);
        }

        /// <summary>
        /// Fills the sorted form-id lists and the derived recipe, OMOD and actor-value data; with
        /// the raw ESM not yet ready, GetAll yields nothing and every list stays empty.
        /// </summary>
        public void LoadIndices()
        {
            Logging.Write(LogLevel.Verbose, "Loading indices..");

            // Each list holds one record type's form ids in ascending order; a position plus one,
            // or plus three for KYWD, is the index the matching Get*Index method hands out.
            KYWDIndex = (from co in GetAll<KYWD>() select co.FormID).Order().ToList();
            ENTMIndex = (from co in GetAll<ENTM>() select co.FormID).Order().ToList();
            COBJIndex = (from co in GetAll<COBJ>() select co.FormID).Order().ToList();
            QUSTIndex = (from co in GetAll<QUST>() select co.FormID).Order().ToList();
            RACEIndex = (from co in GetAll<RACE>() select co.FormID).Order().ToList();
            NPC_Index = (from co in GetAll<NPC_>() select co.FormID).Order().ToList();
            MESGIndex = (from co in GetAll<MESG>() select co.FormID).Order().ToList();
            PCRDIndex = (from co in GetAll<PCRD>() select co.FormID).Order().ToList();
            // PERK keeps no list of its own; its value-sorted table is warmed here for
            // GetPERKIndex.
            SignatureWireOrdinals(WorldSpaceSignature.PERK);
            GLOBIndex = (from co in GetAll<GLOB>() select co.FormID).Order().ToList();
            LCTNIndex = (from co in GetAll<LCTN>() select co.FormID).Order().ToList();
            // Both recipe maps iterate COBJIndex, so they must follow its assignment above.
            BuildWorkbenchRecipeIndex();
            BuildRecipeLearningIndex();
            BuildOmodIndex();
            // The actor values that the snapshot components replicate come from the AVIF records.
            foreach (var avif in GetAll<AVIF>())
                ActorValues.actorValueList[avif.FormID] = new ActorValueInfoForm(avif.EditorId, avif.Name, avif.Abbreviation,
                    avif.Defaultvalue, avif.Minvalue, avif.Maxvalue, (uint)avif.Flags, (uint)avif.Type, (uint)avif.NetworkFlags,
                    avif.Actorvaluekeyword, avif.Associatedlist, avif.FormID);
            // Runs after every AVIF record has been copied into the actor value list.
            ActorValueComponentLists.ProcessActorValues();
        }

        /// <summary>
        /// Disposing the service closes the store and resets the indexes.
        /// </summary>
        public override void Dispose()
        {
            Close();
        }

        /// <summary>
        /// The store-backed helpers below need an open store; after Close the store field is null.
        /// </summary>
        public void Add<T>(T obj)
        {
            store.Save(obj);
        }

        public void AddBulk<T>(IEnumerable<T> objs)
        {
            store.InsertAll(objs);
        }

        /// <summary>
        /// The column list applies only to store types; record types ignore it and come from the
        /// raw ESM.
        /// </summary>
        public T Get<T>(uint id, List<string>? columns)
        {
            if (IsSignatureType<T>())
                return Get<T>(id);
            return store.SingleById<T>(id, columns);
        }

        /// <summary>
        /// Record types are those deriving from the ESM processor's TESForm; everything else is a
        /// store type.
        /// </summary>
        private static bool IsSignatureType<T>() => typeof(ESM.ESMProcessor.TESForm).IsAssignableFrom(typeof(T));

        /// <summary>
        /// One record by form id: a signature type from the raw ESM (default until it is ready, or
        /// when the id holds a record of another type), any other type from the store.
        /// </summary>
        public T Get<T>(uint id)
        {
            if (!IsSignatureType<T>())
                return store.SingleById<T>(id, null);
            var svc = RawSvcFor<T>();
            return svc != null ? (T)(object)svc.GetRawTypedByType(typeof(T), id) : default;
        }

        /// <summary>Every record of a signature type in load order, parsed from the raw ESM.</summary>
        private static IEnumerable<T> RawAll<T>(ESMService svc) =>
            svc.GetRawFormIdsByTypeLoadOrder(typeof(T).Name)
                .Select(id => svc.GetRawTypedByType(typeof(T), id))
                .Where(form => form != null)
                .Cast<T>();

        /// <summary>ESM-backed signature service when this runtime is signature-sourced, else null.</summary>
        private ESMService RawSvcFor<T>()
        {
            if (!IsSignatureType<T>()) return null;
            var svc = esmService ??= ServiceHost.GetService<ESMService>(true)!;
            return svc is { RawEsmReady: true } ? svc : null;
        }

        /// <summary>
        /// Record types compile the expression and test every record in load order; other types
        /// pass the expression to the store.
        /// </summary>
        public List<T> Query<T>(System.Linq.Expressions.Expression<Func<T, bool>> query)
        {
            if (IsSignatureType<T>())
            {
                var svc = RawSvcFor<T>();
                return svc != null ? RawAll<T>(svc).Where(query.Compile()).ToList() : new List<T>();
            }
            return store.Select(query);
        }

        /// <summary>
        /// Same routing as Query, stopping at the first match; false when the raw ESM is not ready.
        /// </summary>
        public bool Exists<T>(System.Linq.Expressions.Expression<Func<T, bool>> query)
        {
            if (IsSignatureType<T>())
            {
                var svc = RawSvcFor<T>();
                return svc != null && RawAll<T>(svc).Any(query.Compile());
            }
            return store.Exists(query);
        }

        /// <summary>
        /// Lazy for record types, and empty when the raw ESM is not ready.
        /// </summary>
        public IEnumerable<T> GetAll<T>()
        {
            if (IsSignatureType<T>())
            {
                var svc = RawSvcFor<T>();
                return svc != null ? RawAll<T>(svc) : Array.Empty<T>();
            }
            return store.Select<T>();
        }

        /// <summary>
        /// Row shape for the raw SQL in GetStringTable.
        /// </summary>
        public class StringRow
        {
            public long FormID { get; set; }
            public string Text { get; set; }
        }

        /// <summary>
        /// Strings of one locale keyed by form id; a later row with the same id overwrites an
        /// earlier one, and the 64-bit id is cast to uint.
        /// </summary>
        public Dictionary<uint, string> GetStringTable(string locale)
        {
            var dict = new Dictionary<uint, string>();
            foreach (var row in store.SqlList<StringRow>("SELECT FormID, Text FROM BA2String WHERE Locale = @locale", new { locale }))
                dict[(uint)row.FormID] = row.Text;
            return dict;
        }

        public void Update<T>(T record)
        {
            store.Update(record);
        }

        /// <summary>
        /// For record types, the first match in load order, or default when none matches or the ESM
        /// is not ready.
        /// </summary>
        public T QueryOne<T>(System.Linq.Expressions.Expression<Func<T, bool>> query)
        {
            if (IsSignatureType<T>())
            {
                var svc = RawSvcFor<T>();
                return svc != null ? RawAll<T>(svc).FirstOrDefault(query.Compile()) : default;
            }
            return store.Single(query);
        }

        /// <summary>
        /// Returns the number of rows the store reports as deleted.
        /// </summary>
        public int DeleteWhere<T>(System.Linq.Expressions.Expression<Func<T, bool>> predicate) => store.DeleteWhere(predicate);

        public void Delete<T>(T obj)
        {
            store.Delete(obj);
        }

        /// <summary>
        /// Deletes every stored row of T.
        /// </summary>
        public void Purge<T>()
        {
            store.DeleteAll<T>();
        }

        /// <summary>
        /// Slot keywords; their order sets the order of the pieces ResolvePowerArmorPieces returns.
        /// </summary>
        private static readonly uint[] PowerArmorSlotKeywords =
        {
            0x00188174, 0x00188179, 0x00188175, 0x00188177, 0x00188176, 0x00188178,
        };

        /// <summary>
        /// Disposes the store, swallowing any error, then resets the store, curve map, sorted
        /// lists, wire-order cache and learned-recipe map; the dialogue, faction, load-order and
        /// power-armor caches are left as they are.
        /// </summary>
        public void Close()
        {
            try
            {
                store?.Dispose();
            }
            catch
            {
            }

            store = null;
            curveTablesByPath = null;
            Loaded = false;
            COBJIndex = new List<uint>();
            MESGIndex = new List<uint>();
            PCRDIndex = new List<uint>();
            KYWDIndex = new List<uint>();
            ENTMIndex = new List<uint>();
            QUSTIndex = new List<uint>();
            GLOBIndex = new List<uint>();
            RACEIndex = new List<uint>();
            NPC_Index = new List<uint>();
            LCTNIndex = new List<uint>();
            sigWireCache.Clear();
            cobjByLearnRecipeFrom = null;
            // Forces a collection so the released store and lists are reclaimed at once.
            GC.Collect();
        }

        /// <summary>
        /// Ascending COBJ form ids filled by LoadIndices; its one-based positions are the COBJ
        /// indices.
        /// </summary>
        private List<uint> COBJIndex { get; set; } = new();

        /// <summary>
        /// Since COBJIndex is sorted, every id below 0x01000000 comes first, so indices 1 through
        /// this count refer to them; the count is recomputed on every call.
        /// </summary>
        public uint ClientCobjCount => (uint)COBJIndex.Count(form => form < 0x01000000);

        public bool IsClientCobjIndex(uint index) => index >= 1 && index <= ClientCobjCount;

        /// <summary>
        /// One-based position found by linear search; 0 when the id is absent.
        /// </summary>
        public uint GetCOBJIndex(uint formID)
        {
            return (uint)(COBJIndex.IndexOf(formID) + 1);
        }

        /// <summary>
        /// 0 for index 0 or past the end.
        /// </summary>
        public uint GetCOBJForm(uint index)
        {
            return index < 1 || index > COBJIndex.Count ? 0 : COBJIndex[(int)index - 1];
        }

        /// <summary>
        /// Groups COBJ ids by the first 32-bit value of their BNAM field, skipping recipes whose
        /// BNAM is short or 0.
        /// </summary>
        private void BuildWorkbenchRecipeIndex()
        {
            var svc = esmService ??= ServiceHost.GetService<ESMService>(true)!;
            var byKeyword = new Dictionary<uint, List<uint>>();
            if (svc != null)
                foreach (var id in COBJIndex)
                    if (svc.GetRawForm(id)?.Field("BNAM") is { Length: >= 4 } bnam)
                    {
                        var keyword = BitConverter.ToUInt32(bnam, 0);
                        if (keyword == 0) continue;
                        if (!byKeyword.TryGetValue(keyword, out var recipes))
                            byKeyword[keyword] = recipes = new List<uint>();
                        recipes.Add(id);
                    }

            cobjByWorkbenchKeyword = byKeyword;
        }

        /// <summary>
        /// Concatenates the recipes of each keyword in input order; a null input or an unbuilt
        /// index gives an empty list.
        /// </summary>
        public IReadOnlyList<uint> GetRecipesForWorkbench(IEnumerable<uint> workbenchKeywords)
        {
            var result = new List<uint>();
            if (cobjByWorkbenchKeyword == null || workbenchKeywords == null) return result;
            foreach (var keyword in workbenchKeywords)
                if (cobjByWorkbenchKeyword.TryGetValue(keyword, out var recipes))
                    result.AddRange(recipes);
            return result;
        }

        /// <summary>
        /// Recipes whose created object, as read from GNAM, equals the given id; empty for 0, an
        /// unbuilt index or no match.
        /// </summary>
        public IReadOnlyList<uint> GetRecipesLearnedFrom(uint sourceFormId)
        {
            return sourceFormId != 0 && cobjByLearnRecipeFrom != null && cobjByLearnRecipeFrom.TryGetValue(sourceFormId, out var recipes)
                ? recipes
                : Array.Empty<uint>();
        }

        /// <summary>
        /// Recipes are kept when GNAM names a nonzero object and LRNM is missing or has a zero
        /// first byte; a nonzero first LRNM byte excludes the recipe.
        /// </summary>
        private void BuildRecipeLearningIndex()
        {
            var svc = esmService ??= ServiceHost.GetService<ESMService>(true)!;
            var byCreated = new Dictionary<uint, List<uint>>();
            if (svc != null)
                foreach (var id in COBJIndex)
                {
                    var form = svc.GetRawForm(id);
                    if (form?.Field("GNAM") is not { Length: >= 4 } gnam) continue;
                    var created = BitConverter.ToUInt32(gnam, 0);
                    if (created == 0) continue;
                    var lrnm = form.Field("LRNM");
                    if (lrnm is { Length: >= 1 } && lrnm[0] != 0) continue;
                    if (!byCreated.TryGetValue(created, out var recipes))
                        byCreated[created] = recipes = new List<uint>();
                    recipes.Add(id);
                }

            cobjByLearnRecipeFrom = byCreated;
        }

        /// <summary>
        /// Ascending MESG form ids filled by LoadIndices.
        /// </summary>
        private List<uint> MESGIndex { get; set; } = new();
        /// <summary>
        /// One-based position of a race, 0 when absent; the NPC_, QUST, MESG, PCRD, LCTN and GLOB
        /// index methods below follow the same rule.
        /// </summary>
        public uint GetRACEIndex(uint formID)
        {
            return (uint)(RACEIndex.IndexOf(formID) + 1);
        }

        /// <summary>
        /// Index 0 and index 1 both give the first race, and an index past the end gives 0 through
        /// ElementAtOrDefault; GetNPC_Form behaves the same.
        /// </summary>
        public uint GetRACEForm(uint index)
        {
            int formIndex = (int)index;
            if (formIndex > 0)
                formIndex--;
            return RACEIndex.ElementAtOrDefault(formIndex);
        }

        public uint GetNPC_Index(uint formID)
        {
            return (uint)(NPC_Index.IndexOf(formID) + 1);
        }

        public uint GetNPC_Form(uint index)
        {
            int formIndex = (int)index;
            if (formIndex > 0)
                formIndex--;
            return NPC_Index.ElementAtOrDefault(formIndex);
        }
        
        public uint GetQUSTIndex(uint formID)
        {
            return (uint)(QUSTIndex.IndexOf(formID) + 1);
        }
        
        /// <summary>
        /// 0 for index 0 or past the end.
        /// </summary>
        public uint GetQUSTForm(uint index)
        {
            return index < 1 || index > QUSTIndex.Count ? 0 : QUSTIndex[(int)index - 1];
        }
        
        public uint GetMESGIndex(uint formID)
        {
            return (uint)(MESGIndex.IndexOf(formID) + 1);
        }

        /// <summary>
        /// ElementAt throws ArgumentOutOfRangeException for index 0 or past the end; GetPCRDForm,
        /// GetENTMByIndex, GetLCTNForm and GetGLOBForm share this behaviour.
        /// </summary>
        public uint GetMESGForm(uint index)
        {
            return MESGIndex.ElementAt((int)index - 1);
        }
        private List<uint> PCRDIndex { get; set; } = new();

        public uint GetPCRDIndex(uint formID)
        {
            return (uint)(PCRDIndex.IndexOf(formID) + 1);
        }

        public uint GetPCRDForm(uint index)
        {
            return PCRDIndex.ElementAt((int)index - 1);
        }

        private List<uint> QUSTIndex { get; set; } = new();
        private List<uint> KYWDIndex { get; set; } = new();
        /// <summary>
        /// Keyword indices start at 3: GetKYWDIndex returns position plus 3 and this subtracts 3,
        /// so index 3 is the first keyword and anything below 3 or past the end throws.
        /// </summary>
        public uint GetKYWDByIndex(uint index)
        {
            return KYWDIndex.ElementAt((int)index - 3);
        }

        /// <summary>
        /// 0 when the keyword is absent, so 0 never collides with a real keyword index.
        /// </summary>
        public uint GetKYWDIndex(uint formID)
        {
            var ix = KYWDIndex.IndexOf(formID);
            return ix >= 0 ? (uint)ix + 3 : 0;
        }

        private List<uint> ENTMIndex { get; set; } = new();

        public uint GetENTMByIndex(uint index)
        {
            return ENTMIndex.ElementAt((int)index - 1);
        }

        private List<uint> LCTNIndex { get; set; } = new();

        public uint GetLCTNIndex(uint formID)
        {
            return (uint)(LCTNIndex.IndexOf(formID) + 1);
        }

        public uint GetLCTNForm(uint index)
        {
            return LCTNIndex.ElementAt((int)index - 1);
        }

        /// <summary>
        /// Uses the value-sorted PERK table, not load order.
        /// </summary>
        public uint GetPERKIndex(uint formID, WorldTypes tmpWorldType = WorldTypes.Raw)
        {
            return GetWireIndexByFormID(formID, WorldSpaceSignature.PERK);
        }

        private List<uint> GLOBIndex { get; set; } = new();

        public uint GetGLOBIndex(uint formID)
        {
            return (uint)(GLOBIndex.IndexOf(formID) + 1);
        }

        public uint GetGLOBForm(uint index)
        {
            return GLOBIndex.ElementAt((int)index - 1);
        }

        private List<uint> RACEIndex { get; set; } = new();

        private List<uint> NPC_Index { get; set; } = new();

        /// <summary>
        /// Looks up the concrete type for the signature and reads the record as that type; null
        /// when the signature is unmapped, the id is 0, the raw ESM is not ready or no record
        /// exists.
        /// </summary>
        public ESM.ESMProcessor.TESForm GetSignature(uint itemFormID, WorldSpaceSignature sig)
        {
            if (!SignatureObjectCache.TryGetValue(sig, out var conType) || conType == null) return null;
            var esm = esmService ??= ServiceHost.GetService<ESMService>(true)!;
            if (itemFormID != 0 && esm is { RawEsmReady: true })
            {
                var rawTyped = esm.GetRawTypedByType(conType, itemFormID);
                if (rawTyped != null) return rawTyped;
            }
            return null;
        }
    }

}
