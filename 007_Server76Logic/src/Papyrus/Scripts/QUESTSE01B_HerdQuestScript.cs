using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// The herding quest: a farmhand and a small herd are spawned at a randomly picked farm, and
/// the herd is driven leg by leg along the quest's markers. A scare on the way sends one member
/// off the trail until it is herded back.
/// </summary>
public class QUESTSE01B_HerdQuestScript : ScriptBase
{
    /// <summary>The Shepherd's Crook, placed on the farmhand.</summary>
    public const uint ShepherdsCrookForm = 0x0045582B;

    /// <summary>Linked-ref keyword for a member's current travel target.</summary>
    private const uint BrahminTravelKeyword = 0x00498657;

    /// <summary>Linked-ref keyword for a member's spawn marker.</summary>
    private const uint StartSandboxKeyword = 0x004161D3;

    /// <summary>Linked-ref keyword for the farm sandbox.</summary>
    private const uint FarmSandboxKeyword = 0x00478941;

    /// <summary>Added on the scare and removed the moment a member is calmed.</summary>
    private const uint ScaredKeyword = 0x004787C7;

    /// <summary>Form list of location names the herd members are named from.</summary>
    private const uint BrahminNamesList = 0x0046A567;

    /// <summary>
    /// Message shown to every player with a session when the scare fires.
    /// </summary>
    private const uint ScareMessage = 0x004787CA;

    /// <summary>Radius within which a member counts as having reached the offroad marker.</summary>
    private const float ArriveDistance = 800f;

    private const float FarmArriveDistance = 1000f;

    /// <summary>Location ref type of the herd's spawn markers at the farm.</summary>
    private const uint BrahminSpawnRefType = 0x00536744;

    /// <summary>
    /// Aliases filled with markers at the picked farm; Marker looks them up by these numbers.
    /// </summary>
    private const uint HandySpawnAlias = 3;
    private const uint OffroadAlias = 26;
    private const uint FarmSandboxAlias = 27;

    /// <summary>The collection alias every herd member is added to.</summary>
    private const uint BrahminCollection = 6;

    /// <summary>One (alias, location ref type) per marker the quest aliases at the picked farm.</summary>
    private static readonly (uint Alias, uint Ref)[] LocationRefs =
    {
        (0, 0x0049865C),
        (3, 0x0049865C),
        (15, 0x0049865B),
        (24, 0x004787C8),
        (26, 0x004787C9),
        (16, 0x00498659),
        (34, 0x0046A56B),
        (17, 0x0049865A),
        (27, 0x00478942),
        (21, 0x00468304),
        (22, 0x00468303),
        (32, 0x00468302),
        (18, 0x00468306),
    };

    /// <summary>
    /// The legs of the drive, in order: each leg's marker alias, the stage that starts it, each
    /// member's arrival stage, the stage set once all have arrived, and the arrival radius.
    /// </summary>
    private static readonly Leg[] Legs =
    {
        new(15u, 205, new ushort[] { 210, 220, 230 }, 300, 800f),
        new(24u, 300, new ushort[] { 301, 302, 303 }, 305, 800f),
        new(16u, 305, new ushort[] { 310, 320, 330 }, 400, 800f),
        new(34u, 400, new ushort[] { 410, 420, 430 }, 500, 800f),
        new(17u, 500, new ushort[] { 510, 520, 530 }, 600, 1000f)
    };

    /// <summary>
    /// One leg of the walk.
    /// </summary>
    private sealed record Leg(uint MarkerAlias, ushort Registered, ushort[] Arrival, ushort AllReached, float Radius);

    public sealed class Brahmin
    {
        /// <summary>The member's position in the herd, which picks its arrival stage on each leg.</summary>
        public int Index;
        public uint Alias;

        /// <summary>Objective 21 onward, one per member.</summary>
        public short Objective;

        /// <summary>910 for the first member, +10 for each of the others.</summary>
        public ushort DyingStage;

        public Actor Actor;

        /// <summary>
        /// Sent off the trail by the scare, towards the offroad marker.
        /// </summary>
        public bool Offroad;

        /// <summary>
        /// Off the trail, at the offroad marker, waiting to be herded back.
        /// </summary>
        public bool WaitingToBeHerded;

        /// <summary>
        /// A member with no actor counts as dead and is skipped everywhere.
        /// </summary>
        public bool Dead => Actor == null || Actor.IsDead;
    }

    private readonly List<Brahmin> herd = new();

    /// <summary>Marker reference per alias, resolved at the picked farm.</summary>
    private readonly Dictionary<uint, uint> markers = new();

    /// <summary>Which leg the herd is on: -1 until the drive starts.</summary>
    private int leg = -1;

    private uint farmLocation;
    /// <summary>
    /// Null until spawned and again after Cleanup.
    /// </summary>
    private Actor farmhand;

    public QUESTSE01B_HerdQuestScript(VMAD esmData, WorldStateService worldStateService) : base(esmData,
        worldStateService)
    {
    }

    public override void Init()
    {
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
    }

    public override void Run(TesObject tesObject)
    {
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
    }

    public override void Dispose()
    {
    }

    public IReadOnlyList<Brahmin> Herd => herd;
    public Actor Farmhand => farmhand;
    public uint FarmLocation => farmLocation;

    private uint nameLocation, note, brahminBase;

    /// <summary>E01B_Herd_Perk, the spell the Shepherd's Crook carries.</summary>
    public uint HerdingPerk => GetObjectProperty("E01B_Herd_Perk");

    /// <summary>
    /// Returns 0 for an alias that did not resolve at the picked farm.
    /// </summary>
    public uint Marker(uint alias) => markers.TryGetValue(alias, out var reference) ? reference : 0;

    /// <summary>
    /// Picks a random row of the FarmData property, reads the farm's location, name location,
    /// note and herd base off it, and resolves the quest's markers at that farm.
    /// </summary>
    public bool PickFarm()
    {
        var farmRows = ESMData?.Scripts?.SelectMany(script => script.Properties ?? new List<VMAD.VmadPropertyStruct>())
            .FirstOrDefault(prop => string.Equals(prop.Propertyname, "FarmData", StringComparison.OrdinalIgnoreCase))
            ?.Data?.ScriptArray;
        if (farmRows is not { Count: > 0 })
            return false;

        var row = farmRows[Random.Shared.Next(farmRows.Count)];

        // Returns 0 when the row lacks the field or it holds no form.
        uint Field(string name) => row.Properties?
                .FirstOrDefault(p => string.Equals(p.Propertyname, name, StringComparison.OrdinalIgnoreCase))
                ?.Data?.ObjectData?.FormID
            ?? 0;

        farmLocation = Field("FarmLoc");
        nameLocation = Field("NameLoc");
        note = Field("BookObj");
        brahminBase = Field("Brahmin");

        foreach (var (slot, marker) in LocationRefs)
        {
            // Markers that do not resolve are left out; Marker then gives 0, Position gives null,
            // and Near is never true for them.
            var reference = worldStateService.DataService.GetLocationRefTypeMarker(farmLocation, marker);
            if (reference != 0)
                markers[slot] = reference;
        }

        Logging.Write(LogLevel.Script, "E01B_Herd: farm 0x{0:X8}, brahmin 0x{1:X8}, {2} marker(s)", farmLocation,
            brahminBase, markers.Count);
        // The pick fails without the first leg's marker, since the herd's first travel target and
        // the drive both need it.
        return farmLocation != 0 && markers.ContainsKey(15);
    }

    public void SetUp(IHerdHost host, IReadOnlyList<uint> packages, uint questFormId)
    {
        foreach (var (alias, reference) in markers)
            host.FillAlias(alias, reference);

        SpawnFarmhand(host);
        SpawnHerd(host, packages, questFormId);
    }

    /// <summary>The farmhand: spawned dead at the spawn marker, carrying the crook and the note.</summary>
    private void SpawnFarmhand(IHerdHost host)
    {
        var baseform = GetObjectProperty("E01B_Herd_LvlReaperBot");
        var at = Position(Marker(HandySpawnAlias));
        if (baseform == 0 || at == null)
            return;

        farmhand = Spawn(baseform, at.Value);
        if (farmhand == null)
            return;

        // The override is applied only for a non-empty location name.
        if (worldStateService.DataService.Get<LCTN>(nameLocation)?.Name is { Length: > 0 } nameLocationLabel)
            farmhand.SetDisplayNameOverride(nameLocationLabel);
        // The AI is disabled before the farmhand is set dead.
        farmhand.AI?.SetDisabled();
        farmhand.SetDead("E01B_Herd: Mr. Farmhand's remains", false, true, true, false);

        StockFarmhand();

        if (note != 0)
            worldStateService.Inventories.AddItem(farmhand.EntityId, note, 1, quickIndex: -2, supressFanfare: true,
                transferReason: ItemTransferReason.SETUSERIG_SCRAPINVENTORY);

        host.FillAlias(5, farmhand.EntityId);
    }

    /// <summary>
    /// Gives the farmhand the Shepherd's Crook if he does not carry one.
    /// </summary>
    public void StockFarmhand()
    {
        // Adds a crook only when none is carried, so repeated calls never stack them.
        if (farmhand != null && (farmhand.Inventory?.GetItemCount(ShepherdsCrookForm) ?? 0) == 0)
            worldStateService.Inventories.AddItem(farmhand.EntityId, ShepherdsCrookForm, 1, quickIndex: -2,
                supressFanfare: true, transferReason: ItemTransferReason.SETUSERIG_SCRAPINVENTORY);
    }

    /// <summary>
    /// One member per alias at the farm's spawn markers, each a live member of the collection.
    /// </summary>
    private void SpawnHerd(IHerdHost host, IReadOnlyList<uint> packages, uint questFormId)
    {
        var spawns = worldStateService.DataService.GetLocationRefTypeMarkers(farmLocation, new[] { BrahminSpawnRefType });

        // Names are shuffled per run and dealt from the top, so no two members share one.
        var names = (worldStateService.DataService.Get<FLST>(BrahminNamesList)?.Formids ?? new List<uint>())
            .OrderBy(_ => Random.Shared.Next()).ToList();

        var aliases = new uint[] { 10, 11, 12 };
        for (var i = 0; i < aliases.Length; i++)
        {
            // With fewer spawn markers than members they are reused in turn, or the farmhand's
            // marker is used if there are none. The 60-unit X offset keeps members apart: the
            // third sits 120 units off.
            var at = spawns.Count > 0 ? spawns[i % spawns.Count] : Marker(HandySpawnAlias);
            var position = Position(at);
            var member = position == null || brahminBase == 0
                ? null
                : Spawn(brahminBase, position.Value with { X = position.Value.X + 60f * i });
            if (member == null)
                continue;

            // Members beyond the number of names keep their base name.
            if (i < names.Count && worldStateService.DataService.Get<LCTN>(names[i])?.Name is { Length: > 0 } named)
                member.SetDisplayNameOverride(named);

            member.RuntimeLinkedRefs[StartSandboxKeyword] = at;
            // The first leg's marker is set at spawn, before the drive starts.
            member.RuntimeLinkedRefs[BrahminTravelKeyword] = Marker(15);

            member.QuestAliasPackages = packages.ToList();
            // The quest packages come first, and Distinct drops any later duplicates from the
            // existing spawn packages.
            member.SpawnPackages = packages.Concat(member.SpawnPackages ?? new List<uint>()).Distinct().ToList();
            member.OwningQuestFormId = questFormId;
            // Stage numbers above the ushort range count as not done rather than being cut down to
            // a wrapped stage.
            member.PackageStageDoneResolver = stage => stage <= 0xFFFF && host.IsStageDone((ushort)stage);
            member.PackageAliasResolver = Marker;

            // Index keeps the spawn slot even when an earlier spawn failed, so it always picks the
            // same entry of each leg's Arrival array. Arrival therefore needs one entry per alias.
            herd.Add(new Brahmin
            {
                Index = i, Alias = aliases[i], Objective = (short)(21 + i),
                DyingStage = (ushort)(910 + i * 10), Actor = member
            });
            host.FillAlias(aliases[i], member.EntityId);
            host.FillAlias(BrahminCollection, member.EntityId);
            Repath(member);
        }
    }

    /// <summary>
    /// Starts the first leg and points the herd at its marker.
    /// </summary>
    public void StartDrive(IHerdHost host)
    {
        leg = 0;
        foreach (var brahmin in herd)
            Retarget(brahmin);
    }

    public void Tick(IHerdHost host)
    {
        // Once the drive is under way, each member's objective progress follows its health,
        // refreshed every two seconds.
        var barking = host.IsStageDone(205) && DateTime.UtcNow >= nextBars;
        // Set before the loop, so one two-second window covers every member. nextBars starts at
        // its default, so the first tick after stage 205 reports at once.
        if (barking)
            nextBars = DateTime.UtcNow.AddSeconds(2d);
        foreach (var brahmin in herd.Where(b => barking && !b.Dead))
            if (brahmin.Actor.GetComponent<ActorCoreSnapshotComponent>() is { BaseHealth: > 0 } core)
                host.SetObjectiveProgress(
                    brahmin.Objective,
                    (byte)Math.Clamp(brahmin.Actor.GetCurrentHP() / core.BaseHealth * 255f, 0f, 255f));

        // leg is -1 before the drive and equals Legs.Length after the last leg's stage 600, and
        // neither leg takes part in the drive.
        if (leg < 0 || leg >= Legs.Length)
            return;

        var current = Legs[leg];

        foreach (var brahmin in herd.Where(b => !b.Dead))
        {
            if (brahmin.Offroad)
            {
                // WaitingToBeHerded is set once, so stage 307 is set once per trip off the trail.
                if (!brahmin.WaitingToBeHerded && Near(brahmin.Actor, Marker(OffroadAlias), ArriveDistance))
                {
                    brahmin.WaitingToBeHerded = true;
                    Calm(brahmin.Actor);
                    host.SetStage(307);
                }
            }
            else if (!host.IsStageDone(current.Arrival[brahmin.Index])
                     && Near(brahmin.Actor, Marker(current.MarkerAlias), current.Radius))
            {
                // The stage is checked first, so each member's arrival is set once per leg.
                host.SetStage(current.Arrival[brahmin.Index]);
                Calm(brahmin.Actor);
            }
        }

        var live = herd.Where(b => !b.Dead).ToList();
        // The leg ends only when every live member has its arrival stage and none is off the
        // trail, so a member sent off the trail holds the drive until it is herded back. With the
        // whole herd dead, the drive never advances.
        if (live.Count > 0 && live.All(b => !b.Offroad && host.IsStageDone(current.Arrival[b.Index])))
            Advance(host, current);
    }

    /// <summary>
    /// Sets the finished leg's completion stage and moves the herd on to the next leg.
    /// </summary>
    private void Advance(IHerdHost host, Leg finished)
    {
        host.SetStage(finished.AllReached);
        // After the last leg, leg moves past the end, and Tick and Retarget do nothing from then
        // on.
        leg++;

        // The scare fires only when the second leg ends (stage 305), after leg has moved on to the
        // third.
        if (finished.AllReached == 305)
            Scare(host);

        // Members off the trail keep heading for the offroad marker; Herded retargets them to the
        // current leg.
        foreach (var brahmin in herd.Where(b => !b.Dead && !b.Offroad))
            Retarget(brahmin);
    }

    /// <summary>
    /// Stage 305: shows the message, shakes the players' cameras, plays the howl from the first
    /// live member and flags the herd frightened. The third member is sent off the trail.
    /// </summary>
    private void Scare(IHerdHost host)
    {
        var howl = GetObjectProperty("QSTSheepsquatchHowl");

        var shake = GetObjectProperty("E01B_Herd_CameraShakeSpell");

        foreach (var player in host.Players)
        {
            if (player.Session != null)
                worldStateService.ShowHUDMessage(player.Session, ScareMessage);

            if (shake != 0)
                worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(player, shake);
        }

        if (howl != 0)
            PlaySound(herd.FirstOrDefault(b => !b.Dead)?.Actor, howl);
        foreach (var brahmin in herd.Where(b => !b.Dead))
        {
            // The keyword goes in as an "0x"-prefixed eight-digit hex string, and Calm removes it
            // in the same format.
            brahmin.Actor.KeywordCollection.Add($"0x{ScaredKeyword:X8}");

            // Only the third member leaves the trail, and only if the offroad marker resolved.
            if (brahmin.Index == 2 && Marker(OffroadAlias) != 0)
            {
                brahmin.Offroad = true;
                brahmin.Actor.RuntimeLinkedRefs[BrahminTravelKeyword] = Marker(OffroadAlias);
                Repath(brahmin.Actor);
            }
        }
    }

    /// <summary>
    /// The herding spell landed on a member of the herd.
    /// </summary>
    /// <returns>
    /// False once the member's arrival on the current leg is already set: there is nothing
    /// left to herd.
    /// </returns>
    public bool Herded(IHerdHost host, Brahmin brahmin)
    {
        // The first herding of any member starts the whole drive and does nothing more to that
        // member.
        if (!host.IsStageDone(205))
        {
            host.SetStage(205);
            StartDrive(host);
            return true;
        }

        if (brahmin.Offroad)
        {
            // A member still heading off the trail is only brought back from within 1600 units of
            // the offroad marker, twice ArriveDistance. Farther out, the herding counts but
            // changes nothing.
            if (!brahmin.WaitingToBeHerded && !Near(brahmin.Actor, Marker(OffroadAlias), 1600f))
                return true;

            brahmin.Offroad = false;
            brahmin.WaitingToBeHerded = false;
            host.SetStage(308);
            Retarget(brahmin);
            return true;
        }

        // Returns false when the member has already arrived, so the caller knows there is nothing
        // left to herd.
        if (leg >= 0 && leg < Legs.Length && host.IsStageDone(Legs[leg].Arrival[brahmin.Index]))
            return false;

        Retarget(brahmin);
        return true;
    }

    /// <summary>
    /// Points the live herd at the farm sandbox and calms it.
    /// </summary>
    public void Settle()
    {
        foreach (var brahmin in herd.Where(b => !b.Dead))
        {
            brahmin.Actor.RuntimeLinkedRefs[BrahminTravelKeyword] = Marker(FarmSandboxAlias);
            brahmin.Actor.RuntimeLinkedRefs[FarmSandboxKeyword] = Marker(FarmSandboxAlias);
            Calm(brahmin.Actor);
        }
    }

    /// <summary>
    /// Matches by reference, not by entity id.
    /// </summary>
    public Brahmin BrahminFor(Actor actor) => herd.FirstOrDefault(b => ReferenceEquals(b.Actor, actor));

    public void Cleanup()
    {
        // Already deleted actors are skipped. The herd and farmhand are cleared afterwards, so
        // later calls find nothing.
        foreach (var brahmin in herd)
            if (brahmin.Actor is { Deleted: false })
                brahmin.Actor.Delete();

        if (farmhand is { Deleted: false })
            farmhand.Delete();

        herd.Clear();
        farmhand = null;
    }

    /// <summary>
    /// Points a member at the current leg's marker.
    /// </summary>
    private void Retarget(Brahmin brahmin)
    {
        // Before the drive starts and after it ends there is no leg marker, so the member keeps
        // its current target.
        if (leg < 0 || leg >= Legs.Length)
            return;

        brahmin.Actor.RuntimeLinkedRefs[BrahminTravelKeyword] = Marker(Legs[leg].MarkerAlias);
        Repath(brahmin.Actor);
    }

    private void Calm(Actor actor)
    {
        actor.KeywordCollection.Remove($"0x{ScaredKeyword:X8}");
        Repath(actor);
    }

    /// <summary>
    /// Makes the AI re-evaluate its packages after a linked ref or keyword changed.
    /// </summary>
    private static void Repath(Actor actor) => actor.AI?.ReevaluatePackages(actor.SpawnPackages);

    private bool Near(Actor actor, uint marker, float radius)
    {
        var position = Position(marker);
        return position.HasValue && Vector3.Distance(actor.Position, position.Value) <= radius;
    }

    private Vector3? Position(uint reference)
    {
        if (reference == 0)
            return null;

        // The live object's position first, then the placed reference's.
        if (worldStateService.GetObject(reference) is { Position: var placed } && placed != Vector3.Zero)
            return placed;

        return worldStateService.DataService.Get<REFR>(reference)?.Position is { } p
            ? TypeHelpers.ToVector3(p)
            : null;
    }

    private Actor Spawn(uint baseForm, Vector3 at)
    {
        var data = worldStateService.DataService.GetNPCBaseData(baseForm);
        // Null when the NPC or its race has no entry in the generated form lists.
        if (data == null
            || !Enum.TryParse($"NPC_{TypeHelpers.ToHex(data.FormID)}", out FormIndexLists.NPCs npc)
            || !Enum.TryParse($"RACE_{TypeHelpers.ToHex(data.RaceID)}", out FormIndexLists.RaceList race))
        {
            Logging.Write(LogLevel.Error, "E01B_Herd: cannot resolve NPC base {0}", TypeHelpers.ToHex(baseForm));
            return null;
        }

        // The template NPC falls back to the NPC itself when the default template does not resolve.
        if (!Enum.TryParse($"NPC_{TypeHelpers.ToHex(data.DefaultTemplateID)}", out FormIndexLists.NPCs templateNpc))
            templateNpc = npc;

        var definition = new NPCDefinition
        {
            achrID = 0, position = at, rotation = default, Name = data.FullName,
            npc = npc, templateNPC = templateNpc,
            spawnlocationCell = WorldStateService.Appalachia, realCellID = WorldStateService.Appalachia,
            race = race, npcID = data.FormID, resourceId = data.FormID,
            dialog = new List<ActorDialog>(), health = data.BaseHealth, isUnique = true
        };
        return worldStateService.NPCDataHelper.BuildNPC(definition);
    }

    internal void PlaySound(Actor source, uint sound)
    {
        // Queued to everyone in range of the source, not to a single player.
        if (source == null
            || !Enum.TryParse($"SNDR_{sound:X8}", out FormIndexLists.SoundDescriptors descriptor))
            return;

        // Sent to everyone within 6000 units of the source who already knows it.
        worldStateService.QueueAllInRange(source.Position, 6000f,
            MessageTransformer.New<PlaySoundMsg>(item =>
            {
                item.FormID = descriptor;
                item.SourceEntityID = source.EntityId;
            }), requireEntityBase: source.EntityId);
    }

    private DateTime nextBars;
}
