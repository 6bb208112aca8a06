/*
 * Keeps the server's per-region sky weather and answers position-to-region queries. The
 * constructor seeds one Weather.WeatherEntry per WeatherRegions value and one
 * SkyWeathersSnapshotComponent per region in a server-only TesObject. The private UpdateWeather
 * writes both, so the entry's Current and the component's CurrentWeatherID move together. Tick
 * drives the periodic UpdateWeather pass, which rolls ambient weather or expires nuke storms;
 * SetWeather and SetNukeWeather change a region on demand, and FlagWeather and GetComponents hand
 * the snapshot to a peer. Separately, climate and discoverable-region polygons are read lazily
 * from REGN records and tested with an even-odd point-in-polygon check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.World.Managers;

public class WeatherManager
{
    /// <summary>
    /// The first and last region of the nuke-zone range (0x26 to 0x2B): the three numbered nuke
    /// zones the nuke storms use (Babylon cycles 38 to 40) and the three regions after them.
    /// </summary>
    private const WeatherRegions FirstNukeZoneRegion = WeatherRegions.NukeZone1;
    private const WeatherRegions LastNukeZoneRegion = WeatherRegions.Unknown2B;

    public const uint WeatherFormID = 0xFE080000;
    /// <summary>
    /// Runtime changes (the periodic roll, nuke expiry, SetNukeWeather) pass this value, while
    /// constructor seeding and SetWeather's default use FlagsStatic; the two differ only in the low
    /// bit.
    /// </summary>
    public const uint FlagsForChanged = 0x7E01; // Flags: Weather hash changed, this is an exterior cell, weather overriden
    public const uint FlagsStatic = 0x7E00; // Flags: This is an exterior cell, weather overriden
    private readonly WorldStateService world;

    /// <summary>
    /// Seconds accumulated by Tick since the last periodic pass; it is reset to 0 rather than
    /// reduced, so any overshoot beyond WeatherChangeSeconds is dropped.
    /// </summary>
    private double lastDelta;
    private const double WeatherChangeSeconds = 300;

    public TesObject objectContainer { get; private set; }

    /// <summary>
    /// Written as ClimateID into every region's component on each update.
    /// </summary>
    private readonly uint WorldClimateId = 351;
    /// <summary>
    /// Field initializers run before the constructor body, so a setting that is not exactly a
    /// WeatherTypes member name makes the case-sensitive Enum.Parse throw at construction.
    /// </summary>
    private readonly WeatherTypes defaultForestWeather =
        (WeatherTypes)Enum.Parse(typeof(WeatherTypes), Settings.Instance.WeatherDefaultForest);

    private readonly WeatherTypes defaultCranberryWeather =
        (WeatherTypes)Enum.Parse(typeof(WeatherTypes), Settings.Instance.WeatherDefaultCranberryBog);

    private readonly WeatherTypes defaultToxicWeather =
        (WeatherTypes)Enum.Parse(typeof(WeatherTypes), Settings.Instance.WeatherDefaultToxicValley);

    private readonly WeatherTypes defaultMireWeather =
        (WeatherTypes)Enum.Parse(typeof(WeatherTypes), Settings.Instance.WeatherDefaultMire);

    private readonly WeatherTypes defaultAshheapWeather =
        (WeatherTypes)Enum.Parse(typeof(WeatherTypes), Settings.Instance.WeatherDefaultAshheap);

    private readonly WeatherTypes defaultSavageWeather =
        (WeatherTypes)Enum.Parse(typeof(WeatherTypes), Settings.Instance.WeatherDefaultSavageDivide);

    /// <summary>
    /// The periodic roll picks uniformly from these seven entries only, so it never selects nuke or
    /// other special weathers.
    /// </summary>
    private static readonly WeatherTypes[] AmbientWeathers = {
        WeatherTypes.NewWeatherClear_i, WeatherTypes.NewWeatherFoggy, WeatherTypes.NewWeatherMisty,
        WeatherTypes.NewWeatherMistyRainy, WeatherTypes.NewWeatherOvercast, WeatherTypes.NewWeatherRadstorm,
        WeatherTypes.NewWeatherRain
    };

    // Climate regions are matched by REGN editor-id substring rather than a
    // fixed FormID list.
    private static readonly (string Token, WeatherRegions Region)[] RegionTokens =
    [
        ("Forest", WeatherRegions.Forest),
        ("Savage", WeatherRegions.SavageDivide),
        ("Cranberry", WeatherRegions.CranberryBog),
        ("Toxic", WeatherRegions.ToxicValley),
        ("Mire", WeatherRegions.Mire),
        ("Ash", WeatherRegions.AshHeap),
    ];

    /// <summary>
    /// Keys are added only in the constructor, so the foreach loops below can mutate entries while
    /// enumerating.
    /// </summary>
    private readonly Dictionary<WeatherRegions, Weather.WeatherEntry> regions = new();
    // Built lazily on first lookup rather than at construction.
    private volatile List<(WeatherRegions Region, List<float[]> Points)> regionPolygons;
    /// <summary>
    /// Guards the one-time build; the volatile field lets the unlocked null check in
    /// EnsureRegionPolygons see a fully built list.
    /// </summary>
    private readonly object regionBuildLock = new();

    // Region-discovery polygons keyed by their parent LOCATION form id.
    // Built lazily under its own lock, mirroring regionPolygons.
    private volatile List<(uint LocationId, List<float[]> Points)> discoverablePolygons;
    private readonly object discoverableBuildLock = new();

    // True once every discoverable region has at least one polygon.
    private bool discoverableIndexComplete;

    public WeatherManager(WorldStateService world)
    {
        Logging.Write(LogLevel.Loading, "Weather Service initializing... ");
        this.world = world;

        // Create our weather-servicing container. The container is just a
        // shell for this service, it is not networked directly.
        objectContainer =
        new TesObject(
            WeatherFormID,
            0xFFFFFFFF,
            PoolTypes.SERVER,
            [ComponentType.SkyWeathersSnapshotComponent],
            false
        )
        {
            isWeather = true
        };

        objectContainer.InitVirtualMachine();

        // Create first pass values for all our regions
        var regionValues = Enum.GetValues(typeof(WeatherRegions));
        // Every WeatherRegions value gets an entry and a component, including the nuke-zone range.
        foreach (uint item in regionValues)
        {
            regions.Add((WeatherRegions)item, new Weather.WeatherEntry(item));
            var weather = regions[(WeatherRegions)item];

            // Gas compact / nuke zones start out clear.
            if (item is >= (uint)FirstNukeZoneRegion and <= (uint)LastNukeZoneRegion)
            {
                // Nuke zones are seeded with hasDynamic true but radius 0 and centre
                // float.MaxValue, which UpdateWeather writes into the component's dynamic fields.
                // NextUpdate is not set here, unlike for the other regions.
                UpdateWeather(
                    item,
                    WeatherTypes.NewWeatherClear_i,
                    0,
                    true,
                    0,
                    float.MaxValue,
                    float.MaxValue,
                    FlagsStatic);
            }
            else
            {
                // Set the default weather for the region.
                var defaultWeather = WeatherTypes.NewWeatherClear_i;
                // Regions outside the six climate cases keep NewWeatherClear_i.
                switch (item)
                {
                    case (int)WeatherRegions.Forest:
                        defaultWeather = defaultForestWeather;
                        break;
                    case (int)WeatherRegions.SavageDivide:
                        defaultWeather = defaultSavageWeather;
                        break;
                    case (int)WeatherRegions.CranberryBog:
                        defaultWeather = defaultCranberryWeather;
                        break;
                    case (int)WeatherRegions.ToxicValley:
                        defaultWeather = defaultToxicWeather;
                        break;
                    case (int)WeatherRegions.Mire:
                        defaultWeather = defaultMireWeather;
                        break;
                    case (int)WeatherRegions.AshHeap:
                        defaultWeather = defaultAshheapWeather;
                        break;
                }

                UpdateWeather(
                    item,
                    defaultWeather,
                    0,
                    false,
                    0,
                    float.MaxValue,
                    float.MaxValue,
                    FlagsStatic);

                // Non-nuke regions first become due 16000 timestamp units from now. Because
                // UpdateWeather() only runs on Tick's 300-second cadence, the change lands on the
                // first pass after that.
                weather.LastUpdate = world.Timestamp;
                weather.NextUpdate = world.Timestamp + 16000u;
            }
        }
    }

    /// <summary>
    /// Only empties the region dictionary; objectContainer and its components are left untouched.
    /// </summary>
    public void Dispose()
    {
        // Clear data.
        regions.Clear();
    }

    /// <summary>
    /// A region is due when NextUpdate is non-zero and not after world.Timestamp. A NextUpdate of 0
    /// therefore means the region is never changed automatically.
    /// </summary>
    public void UpdateWeather()
    {
        foreach (var item in regions)
        {
            if (item.Value.NextUpdate != 0 && item.Value.NextUpdate <= world.Timestamp)
            {
                // Expired nuke zone storms revert to the default clear weather.
                if (item.Key >= FirstNukeZoneRegion && item.Key <= LastNukeZoneRegion)
                {
                    // The revert passes hasDynamic true with radius 0 and centre float.MaxValue.
                    // This overwrites the storm's dynamic centre and radius, and that branch also
                    // zeroes LastWeatherID.
                    UpdateWeather(
                        (uint)item.Key,
                        WeatherTypes.DefaultWeather,
                        0,
                        true,
                        0,
                        float.MaxValue,
                        float.MaxValue,
                        FlagsForChanged);

                    item.Value.LastUpdate = world.Timestamp;
                    item.Value.NextUpdate = 0; // pin at clear until the next explicit nuke
                    Logging.Write(LogLevel.Info, "Weather: nuke zone {0} storm expired, reverting to clear", item.Key);
                    continue;
                }

                var weatherType = AmbientWeathers[MersenneRandom.Random(0, AmbientWeathers.Length)];
                UpdateWeather(
                    (uint)item.Key,
                    weatherType,
                    0,
                    false,
                    0,
                    float.MaxValue,
                    float.MaxValue,
                    FlagsForChanged);
                item.Value.LastUpdate = world.Timestamp;
                // Example: a roll of 300000 at timestamp 1000000 sets NextUpdate to 1300000. The
                // region changes on the first pass where world.Timestamp has reached that value.
                item.Value.NextUpdate = world.Timestamp + (uint)MersenneRandom.Random(240000, 600001);
                Logging.Write(LogLevel.Info, "Weather: region {0} changed to {1}, next change at {2}", item.Key, weatherType, item.Value.NextUpdate);
            }
        }
    }

    /// <summary>
    /// Runs the periodic pass once at least WeatherChangeSeconds have accumulated. For example,
    /// 0.05-second deltas trigger it on the 6000th call, after which the counter restarts from 0.
    /// </summary>
    public void Tick(double deltaSeconds)
    {
        lastDelta += deltaSeconds;

        if (lastDelta < WeatherChangeSeconds)
            return;

        UpdateWeather();

        lastDelta = 0;
    }

    /// <summary>
    /// Makes every non-nuke region due one timestamp unit from now and primes lastDelta so the next
    /// Tick call runs the pass. A region changes on that pass only if world.Timestamp has already
    /// advanced past the new NextUpdate; otherwise it changes on a later pass.
    /// </summary>
    public void ForceWeatherUpdate()
    {
        foreach (var item in regions)
        {
            if ((int)item.Key is >= (int)FirstNukeZoneRegion and <= (int)LastNukeZoneRegion)
                continue;

            item.Value.NextUpdate = world.Timestamp + 1;
        }

        lastDelta = WeatherChangeSeconds;
    }

    /// <summary>
    /// Marks each region's component as updated for this peer, so the peer receives the full
    /// weather set. Components are keyed by the region's numeric value, matching the key used in
    /// UpdateComponent.
    /// </summary>
    public void FlagWeather(AccountSession peer)
    {
        foreach (var region in regions)
        {
            objectContainer.TesObjectComponents[(uint)region.Key].SetUpdated(world, true, peer);
        }
    }

    /// Point-in-polygon test of a position against the climate regions' REGN
    /// polygons. Returns null when the point is outside every climate polygon.
    public WeatherRegions? RegionAt(Vector3 position)
    {
        EnsureRegionPolygons();

        // Returns the first containing polygon in build order, so where polygons overlap, those
        // from REGNs with weather data win over fallback polygons. Z is ignored.
        foreach (var region in regionPolygons)
        {
            if (PointInPolygon(region.Points, position.X, position.Y))
                return region.Region;
        }

        return null;
    }

    private void EnsureRegionPolygons()
    {
        // Double-checked build: the unlocked check is the fast path, and the second check under
        // the lock stops a racing thread from building twice. An empty result, such as when no ESM
        // is loaded, is cached too, after which RegionAt always returns null.
        if (regionPolygons != null)
            return;

        lock (regionBuildLock)
        {
            if (regionPolygons != null)
                return;

            var loaded = new List<(WeatherRegions Region, List<float[]> Points)>();
            var untokened = new List<(WeatherRegions Region, List<float[]> Points)>();

            // Enumerate climate regions by editor id token, not a fixed
            // FormID allowlist.
            foreach (var rawId in world.ESM?.GetRawFormIdsByType("REGN") ?? Array.Empty<uint>())
            {
                var regn = world.DataService.Get<REGN>(rawId);
                // Skips REGNs without areas or without an editor id, since matching is by editor
                // id.
                if (regn?.Regionareas is not { Count: > 0 }
                    || string.IsNullOrEmpty(regn.EditorId))
                    continue;

                // Tokens are tried in RegionTokens order and the loop breaks on the first hit, so
                // an editor id containing both "Forest" and "Ash" counts only as Forest.
                foreach (var (Token, Region) in RegionTokens)
                {
                    if (!regn.EditorId.Contains(Token, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Regions carrying weather data entries take precedence.
                    var bucket = regn.Regiondataentries is { } entries
                        && entries.Any(d => d.Weathertypes != null)
                        ? loaded
                        : untokened;

                    // Areas with fewer than three points cannot enclose anything and are dropped.
                    foreach (var a in regn.Regionareas)
                    {
                        if (a.Points is { Count: >= 3 })
                            bucket.Add((Region, a.Points));
                    }
                    break;
                }
            }

            // Any climate region without weather data entries keeps its other polygons.
            foreach (var (_, Region) in RegionTokens)
            {
                // A climate region with no polygon from a weather-data REGN takes all its polygons
                // from REGNs without weather data. If it has any weather-data polygon, those other
                // polygons are discarded.
                if (!loaded.Any(b => b.Region == Region))
                    loaded.AddRange(untokened.Where(b => b.Region == Region));
            }

            Logging.Write(
                LogLevel.Info,
                "Weather: region polygon lookup built — {0} border polygons across {1} climate regions",
                loaded.Count,
                loaded.Select(b => b.Region).Distinct().Count());

            // Published only after the list is complete, so readers past the null check never see
            // a partial list.
            regionPolygons = loaded;
        }
    }

    /// <summary>
    /// Even-odd ray cast along +X, with [0] as x and [1] as y: each edge straddling y whose
    /// crossing lies right of x flips the result. The straddle test guarantees yj differs from yi,
    /// so the division never divides by zero. Example: for the square (0,0),(10,0),(10,10),(0,10)
    /// and point (5,5), the right edge crosses at x=10 &gt; 5 and flips to inside, while the left
    /// edge crosses at x=0 and does not, so the result is true.
    /// </summary>
    private static bool PointInPolygon(List<float[]> pts, float x, float y)
    {
        bool inside = false;
        for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
        {
            float xi = pts[i][0], yi = pts[i][1];
            float xj = pts[j][0], yj = pts[j][1];
            if ((yi > y) != (yj > y)
                && x < (xj - xi) * (y - yi) / (yj - yi) + xi)
                inside = !inside;
        }
        return inside;
    }

    /// Polygon rings of the discoverable regions, keyed by the parent
    /// LOCATION form id of the REGN's location.
    private void EnsureDiscoverablePolygons()
    {
        if (discoverablePolygons != null)
            return;

        lock (discoverableBuildLock)
        {
            if (discoverablePolygons != null)
                return;

            // A REGN counts when its LCTN's Parentlocation is in this set, and its polygons are
            // stored under that parent id, not under the REGN's own location.
            var discoverable = new HashSet<uint>(DiscoverableRegions);
            var built = new List<(uint LocationId, List<float[]> Points)>();

            foreach (var rawId in world.ESM?.GetRawFormIdsByType("REGN") ?? Array.Empty<uint>())
            {
                var regn = world.DataService.Get<REGN>(rawId);
                // REGNs without areas or with Location 0 are skipped, as are locations the data
                // service cannot resolve.
                if (regn?.Regionareas is not { Count: > 0 }
                    || regn.Location == 0)
                    continue;

                var lctn = world.DataService.Get<LCTN>(regn.Location);
                if (lctn == null || !discoverable.Contains(lctn.Parentlocation))
                    continue;

                foreach (var a in regn.Regionareas)
                {
                    if (a.Points is { Count: >= 3 })
                        built.Add((lctn.Parentlocation, a.Points));
                }
            }

            // The index is trusted only when every discoverable region has
            // at least one polygon.
            discoverableIndexComplete = discoverable.All(
                r => built.Any(b => b.LocationId == r));

            // Example: if five of the six listed parents have polygons, the flag is false and the
            // warning names the missing parent in hex.
            if (discoverableIndexComplete)
            {
                Logging.Write(
                    LogLevel.Info,
                    "Region discovery: parentlocation polygon index built — {0} polygons cover all {1} discoverable regions (fast path active).",
                    built.Count,
                    discoverable.Count);
            }
            else
            {
                Logging.Write(
                    LogLevel.Warning,
                    "Region discovery: parentlocation polygon index incomplete — {0} polygons cover {1}/{2} regions (missing {3}); falling back to the cell-based lookup.",
                    built.Count,
                    built.Select(b => b.LocationId).Distinct().Count(),
                    discoverable.Count,
                    string.Join(",", discoverable.Except(built.Select(b => b.LocationId)).Select(r => r.ToHex())));
            }

            // The flag is assigned before this volatile publish, so a thread that sees a non-null
            // discoverablePolygons also sees the final flag value.
            discoverablePolygons = built;
        }
    }

    /// True when the parentlocation polygon index proved complete for
    /// DiscoverableRegions.
    public bool DiscoverableIndexComplete
    {
        get
        {
            // Forces the lazy build first, because the flag only has meaning after it.
            EnsureDiscoverablePolygons();
            return discoverableIndexComplete;
        }
    }

    /// The discoverable region whose parentlocation polygon contains
    /// `position`, or 0 outside every one. Returns the parent LOCATION form id.
    public uint DiscoverableRegionAt(Vector3 position)
    {
        EnsureDiscoverablePolygons();

        // Returns the first matching polygon's parent id in ESM order, even when the index is
        // incomplete. A result of 0 can therefore mean either outside or uncovered, which
        // DiscoverableIndexComplete tells apart.
        foreach (var (locationId, points) in discoverablePolygons)
        {
            if (PointInPolygon(points, position.X, position.Y))
                return locationId;
        }

        return 0;
    }

    /// Current weather of a region, or the default weather for an unknown region.
    public WeatherTypes CurrentWeather(WeatherRegions region)
        => regions.TryGetValue(region, out var entry) ? entry.Current : WeatherTypes.DefaultWeather;

    /// Name-based so every rain, radstorm and ashstorm weather counts.
    public static bool IsFoulWeather(WeatherTypes weather)
    {
        // Matches on the enum member name: NewWeatherRain, NewWeatherMistyRainy and
        // NewWeatherRadstorm count as foul, NewWeatherOvercast does not. A value with no member
        // name formats as digits and is never foul.
        var name = weather.ToString();
        return name.Contains("Rain", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Radstorm", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Ashstorm", StringComparison.OrdinalIgnoreCase);
    }

    public bool IsFoulWeatherAt(Vector3 position)
    {
        // Positions outside every climate polygon are never foul.
        var region = RegionAt(position);
        return region.HasValue && IsFoulWeather(CurrentWeather(region.Value));
    }

    public T GetRandom<T>() where T : Enum
    {
        // Picks uniformly over Enum.GetValues, so every defined member of T is a candidate.
        var values = Enum.GetValues(typeof(T));
        return (T)values.GetValue(MersenneRandom.Random(0, values.Length));
    }

    public void SetWeather(
        uint      region,
        WeatherTypes weather,
        bool      @dynamic,
        float     dynamicX,
        float     dynamicY,
        uint      radius,
        uint      overrideWeatherID = 0,
        uint      nextUpdate        = 0,
        uint      flags             = FlagsStatic)
    {
        // The argument order differs from SetWeather's: the override id comes third and the radius
        // comes before the centre. The uint radius becomes the float dynamicRadius.
        UpdateWeather(region, weather, overrideWeatherID, @dynamic, radius, dynamicX, dynamicY, flags);

        // region must be a defined WeatherRegions value, or the dictionary indexer throws, by
        // which point the component update above has already run.
        var weatherRegion = regions[(WeatherRegions)region];
        weatherRegion.LastUpdate = world.Timestamp;
        // nextUpdate is relative to now; 0 leaves NextUpdate at 0, so the periodic pass never
        // changes the region by itself.
        weatherRegion.NextUpdate = nextUpdate != 0 ? world.Timestamp + nextUpdate : 0;
    }

    /// Dynamic nuke-zone weather centred on a point.
    public void SetNukeWeather(uint region, System.Numerics.Vector2 center, uint radius)
    {
        // The storm is due 1_800_000 timestamp units later, when the periodic pass reverts the
        // zone to DefaultWeather and pins it. The dynamic centre and radius only take effect for
        // regions in the nuke-zone range.
        SetWeather(
            region,
            WeatherTypes.NewWeatherPostNukeBlast,
            true,
            center.X,
            center.Y,
            radius,
            nextUpdate: 1_800_000,
            flags: FlagsForChanged);
    }

    public IEnumerable<SnapshotEntry> GetComponents(AccountSession peer)
        => objectContainer.GetComponents(peer);

    private void UpdateWeather(
        uint         regionId,
        WeatherTypes weatherType,
        uint         overrideWeatherId,
        bool         hasDynamic    = false,
        float        dynamicRadius = 0,
        float        dynamicX      = float.MaxValue,
        float        dynamicY      = float.MaxValue,
        uint         flags         = FlagsStatic)
    {
        // Unknown region ids still get a component update; only the entry's Current is skipped.
        if (regions.TryGetValue((WeatherRegions)regionId, out var entry))
            entry.Current = weatherType;

        objectContainer.UpdateComponent<SkyWeathersSnapshotComponent>(regionId, item =>
        {
            item.ClimateID = WorldClimateId;
            // Example: changing Foggy to Rain leaves LastWeatherID as Foggy, except in the dynamic
            // nuke branch below, which zeroes it.
            item.LastWeatherID = item.CurrentWeatherID;
            item.CurrentWeatherID = (uint)weatherType;
            item.OverrideWeatherID = overrideWeatherId;
            item.regionFlags = flags;
            // Thunder fields are reset on every update.
            item.LastThunderEventTimestamp = 0;
            item.LastThunderSoundFormID = 0;
            item.LastThunderWeight = 0;
            item.regionCount = 12;

            // Otherwise the component keeps whatever dynamic centre and radius it already had.
            if (hasDynamic
                && regionId >= (uint)FirstNukeZoneRegion
                && regionId <= (uint)LastNukeZoneRegion)
            {
                item.LastWeatherID = 0;

                // A moved centre with an unchanged radius bumps the radius so the change is noticed.
                if (dynamicRadius > 0 && item.HasDynamicRegionData && item.DynamicRegionRadius == dynamicRadius)
                {
                    // Example: a storm at radius 5000 re-centred with radius 5000 is stored as
                    // 5001, while a different radius, or radius 0, is stored unchanged.
                    if (item.DynamicRegionX != dynamicX || item.DynamicRegionY != dynamicY)
                        dynamicRadius++;
                }

                item.HasDynamicRegionData = hasDynamic;
                item.DynamicRegionRadius = dynamicRadius;
                item.DynamicRegionX = dynamicX;
                item.DynamicRegionY = dynamicY;
            }

            // Logs from inside the updater, so the message shows the radius after any bump.
            Logging.Write(
                LogLevel.Loading,
                "Updated region {0} weather to {1}, dynamic: {2} ({3}, {4}, {5})",
                regionId.ToString(),
                weatherType,
                hasDynamic,
                dynamicX,
                dynamicY,
                dynamicRadius);
        }, false, false, null);
    }

    /// <summary>
    /// Parent LOCATION form ids that the discoverable index must cover; they populate the HashSet
    /// in EnsureDiscoverablePolygons.
    /// </summary>
    public static readonly uint[] DiscoverableRegions =
    {
        4770,
        610308,
        1542648,
        17872,
        17889,
        559802,
    };
}
