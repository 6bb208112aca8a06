/*
 * Turns weapon, ammo, projectile, explosion, sound and OMOD records into cached WeaponAmmoMapModel
 * entries, then uses them to compute per-hit damage for a given inventory item. The constructor
 * fills the cache by calling GetWeapon for each WEAP record, and the damage methods later read the
 * cached model. Those methods take the level from the item's first ExtraDataObjectInstance and
 * walk its enabled mods through recursive OMOD appliers that follow includes. Each damage call
 * builds its own seen set, so an OMOD reached twice in one call applies once. Missing curves
 * resolve to null and are logged once per curve.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.World.Managers;

public class WeaponInfoManager
{
    private readonly WorldStateService world;
    /// <summary>
    /// Weapon models keyed by WEAP FormID. GetWeapon fills it and the constructor pre-fills it, so
    /// GetWeaponsOfType, which reads only this cache, sees every weapon.
    /// </summary>
    private readonly Dictionary<uint, WeaponAmmoMapModel> cachedWeapons = new();
    // CurveTables that the ESM lacks. Without this the caller sees a bare `null` and the
    // weapon then deals flat base damage with no hint why. Logged once per curve.
    private readonly ConcurrentDictionary<uint, byte> _loggedMissingCurves = new();

    /// <summary>
    /// Resolves a curve that other data RELIES on — a missing one is logged, never silent.
    /// Returning null still means "contributes nothing", but now it is visible:
    /// CurveTables with no curve rows count as missing as well.
    /// </summary>
    private CurveTable? ResolveCurve(uint curveFormId, string context)
    {
        // A zero curve id means "no curve" and returns null quietly, without a log line.
        if (curveFormId == 0)
            return null;

        var curve = world.FetchCurveTable(curveFormId);
        if (curve?.curve == null || curve.curve.Count == 0)
        {
            // TryAdd succeeds only for the first caller with this id, so each missing curve is
            // logged once for the life of the manager.
            if (_loggedMissingCurves.TryAdd(curveFormId, 0))
                Logging.Write(LogLevel.INFO, "[WeaponDamage] {0}: CurveTable {1} NOT FOUND/empty — level scaling contributes 0 (weapon does flat base only)",
                    context, curveFormId.ToString("X"));
            return null;
        }
        return curve;
    }
    /// <summary>
    /// The world must be assigned before the loop, because GetWeapon reads world.DataService. Every
    /// WEAP record is resolved here, so the later lookups are cache hits.
    /// </summary>
    public WeaponInfoManager(WorldStateService world)
    {
        this.world = world;
        foreach (var weap in world.DataService.GetAll<WEAP>())
        {
            GetWeapon(weap.FormID);
        }
    }

    // Built on first use rather than in the constructor.
    private Dictionary<string, uint>? sndrByEditorId;
    /// <summary>
    /// Editor IDs match case-insensitively. Records with empty IDs are skipped, and if two records
    /// share an ID, TryAdd keeps the first one enumerated.
    /// </summary>
    private Dictionary<string, uint> SndrByEditorId()
    {
        if (sndrByEditorId is { } cached)
            return cached;
        var byEditor = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
        foreach (var sound in world.DataService.GetAll<SNDR>())
        {
            if (!string.IsNullOrEmpty(sound.EditorId))
                byEditor.TryAdd(sound.EditorId, sound.FormID);
        }
        return sndrByEditorId = byEditor;
    }

    /// <summary>
    /// True when the SNDR never finishes on its own — a looping flag, a rate-keyed
    /// sample, or anything that recurses into a block that is. A fire sound
    /// with no stop cue cannot end; the dedicated must tell the client, or the weapon
    /// sings forever.
    /// </summary>
    internal static bool SoundLoops(SNDR? sound, Func<uint, SNDR?> resolve, HashSet<uint>? visited = null)
    {
        if (sound is null)
            return false;
        visited ??= [];
        // The visited set stops cycles. For A → B → A, the second visit to A returns false instead
        // of recursing forever, and a block reached twice is judged only once.
        if (!visited.Add(sound.FormID))
            return false;
        if (sound.Values?.Looping > 0 || sound.Ratesoffire.Count > 0)
            return true;
        // The Data link is followed only when it is non-zero. A loop found anywhere below makes
        // the parent loop too.
        if (sound.Data?.FormID > 0 && SoundLoops(resolve(sound.Data.FormID), resolve, visited))
            return true;
        // Any() stops at the first looping descriptor. A null descriptor list counts as
        // non-looping.
        return sound.Descriptors?.Any(id => SoundLoops(resolve(id), resolve, visited)) == true;
    }

    public WeaponAmmoMapModel? GetWeapon(uint itemFormID)
    {
        // Already computed?
        if (cachedWeapons.TryGetValue(itemFormID, out var cached))
            return cached;

        // Reached only on a cache miss. An unknown FormID returns null and nothing is cached, so a
        // later call for it queries again.
        var weap = world.DataService.QueryOne<WEAP>(item => item.FormID == itemFormID);
        if (weap == null) return null;

        // Obtain ammo related to the weapon
        var ammo = world.DataService.QueryOne<AMMO>(item => item.FormID == weap.Data.Ammo);

        // By default a weapon is hitscan with no projectile record. The branches below may change
        // both values.
        var isProjectile = false;
        var projectileFormID = 0u;
        var baseDamage = weap.Data.Basedamage;
        var secondaryDamage = weap.Data.Secondarydamage;

        // An animation override projectile wins over the ammo's projectile. The Exists check means
        // the id points at a real PROJ, and the weapon then counts as a projectile whether or not
        // it explodes.
        if (weap.Animdatav3 != null && weap.Animdatav3.Overrideprojectile != 0
            && world.DataService.Exists<PROJ>(item => item.FormID == weap.Animdatav3.Overrideprojectile))
        {
            isProjectile = true;
            projectileFormID = weap.Animdatav3.Overrideprojectile;
        }
        else if (ammo?.Dnam != null && ammo.Dnam.Projectile != 0)
        {
            var projectile = world.DataService.QueryOne<PROJ>(item => item.FormID == ammo.Dnam.Projectile);
            // With an ammo projectile, the FormID is kept so ProjectileInfo is filled in.
            // IsProjectile turns true only when that projectile has an explosion, so a
            // non-exploding bullet keeps reach-based range and its WEAP attack delay.
            if (projectile?.Data != null)
            {
                projectileFormID = ammo.Dnam.Projectile;
                if (projectile.Data.Explosion != 0)
                    isProjectile = true;
            }
        }

        // A sound index of 0 means "no sound" on the wire. Each index stays 0 unless its record
        // resolves below.
        ushort firstSound = 0;
        ushort secondSound = 0;
        ushort thirdSound = 0;
        var firstLoops = false;
        var secondLoops = false;
        var attackSound = weap.Data.Soundlevel?.Attacksound ?? 0;
        // The attack sound is used only when its FormID really is an SNDR. Any other record type
        // leaves every sound slot empty.
        if (attackSound != 0 && world.DataService.GetSignatureByFormID(attackSound)?.Signature == WorldSpaceSignature.SNDR)
        {
            firstSound = world.DataService.GetWireIndexByFormID(attackSound, WorldSpaceSignature.SNDR);
            SNDR? Lookup(uint id) => world.DataService.Get<SNDR>(id);
            var fireSoundRecord = world.DataService.QueryOne<SNDR>(item => item.FormID == attackSound);
            firstLoops = SoundLoops(fireSoundRecord, Lookup);
            // SNDR↔SNDR has no ESM link — only the editor-ID domain carries the link.
            if (!string.IsNullOrEmpty(fireSoundRecord?.EditorId))
            {
                // "Dist" is tried before "Distant". For a fire sound "XFire", "XFireDist" wins
                // over "XFireDistant" when both exist.
                if (SndrByEditorId().TryGetValue(fireSoundRecord.EditorId + "Dist", out var distant)
                    || SndrByEditorId().TryGetValue(fireSoundRecord.EditorId + "Distant", out distant))
                    secondSound = world.DataService.GetWireIndexByFormID(distant, WorldSpaceSignature.SNDR);
                // The loop flag is read only when a distant index resolved. Otherwise it stays
                // false.
                if (secondSound != 0)
                    secondLoops = SoundLoops(Lookup(distant), Lookup);
                // "EquipGun{Proto}MLSaw{Ammo}Fire" -> "EquipGun{Proto}MLSaw{Ammo}ReloadMagOut".
                var fireAt = fireSoundRecord.EditorId.IndexOf("Fire", StringComparison.Ordinal);
                // fireAt > 0 requires "Fire" somewhere after the first character, and only its
                // first occurrence is cut. A looping reload cue is left out, so ReloadSoundIdx
                // stays 0.
                if (fireAt > 0 && SndrByEditorId().TryGetValue(fireSoundRecord.EditorId[..fireAt] + "ReloadMagOut", out var magOut)
                    && !SoundLoops(Lookup(magOut), Lookup))
                    thirdSound = world.DataService.GetWireIndexByFormID(magOut, WorldSpaceSignature.SNDR);
            }
        }

        // Several values are derived here. A 0.35 s delay becomes 350 ms, and a reach of 1.0 gives
        // 1.0 × 100 + 64 = 164 range units, while projectile weapons get a fixed 2000. Secondary
        // damage below 0 becomes 0, and the first projectile count found across v3, v2 and the
        // base animation data is raised to at least 1.
        var weapInfo = new WeaponAmmoMapModel
        {
            Name = weap.Name,
            AmmoId = ammo?.FormID ?? 0,
            FormID = itemFormID,
            BaseDmg = baseDamage, 
            DamageFalloffStart = weap.Data.Minrange,
            DamageFalloffEnd = weap.Data.Maxrange,
            OutOfRangeDamageMult = weap.Data.Outofrangemult,
            SecondaryDmg = MathF.Max(0f, secondaryDamage),
            IsProjectile = isProjectile,
            ProjectileInfo = projectileFormID > 0 ? GetExplosionInfo(projectileFormID) : null,
            WeaponType = (WeaponTypes)weap.Data.Weapontype,
            Flags = weap.Data.Flags,
            // Serialized as an unsigned millisecond time, so the fraction truncates.
            AttackDelay = (uint)(weap.Data.Attackdelayseconds * 1000f),
            AttackDuration = weap.Data.Animationattackseconds,
            AttackRange = isProjectile ? 2000f : weap.Data.Reach * 100f + 64f,
            Conditionlossscale = weap.Conditionlossscale,
            CritDamageMult = weap.Criticaldata?.Critdamagemult ?? 1f,
            CritEffect = weap.Criticaldata?.Criteffect ?? 0,
            // Per damage-type condition scale curves, keyed per type.
            // A weapon repeating a type keeps its LAST curve.
            DamageTypeConditionScales = (weap.Damagetypeconditionscales ?? [])
                .Where(d => d.Type != 0 && d.Curvetable != 0)
                .GroupBy(d => d.Type)
                .ToDictionary(g => g.Key, g => g.Last().Curvetable),
            Objecteffect = weap.Objecteffect,
            DamageCurve = weap.Damagecurve,
            MinDurabilityCurve = weap.Mindurabilitycurve,
            MaxDurabilityCurve = weap.Maxdurabilitycurve,
            BashScaleCurve = weap.Secondarydamagescale,
            DamageTypes = weap.Damagetypes?.Select(d => new WeaponDamageTypeInfo
            {
                DamageType = d.Damagetype,
                Value = d.Value,
                Curve = d.Curvetable,
            })
                .ToList() ?? [],
            ClipSize = Math.Max(0, (int)weap.Data.Capacity),
            ProjectilesPerShot = Math.Max(1, (int)(
                weap.Animdatav3?.Projectilecount
                ?? weap.Animdatav2?.Projectilecount
                ?? weap.Animdata?.Projectilecount
                ?? 1)),
            NpcReloadDelayMs = (uint)MathF.Max(0f, weap.Data.Npcreloaddelay * 1000f),
            FireSoundIdx = firstSound,
            FireSoundDistantIdx = secondSound,
            FireSoundLoops = firstLoops,
            FireSoundDistantLoops = secondLoops,
            ReloadSoundIdx = thirdSound
        };
        // Weights are computed after the model exists, because they read its BaseDmg, DamageTypes
        // and DamageCurve.
        weapInfo.DamageTypeWeights = ComputeDamageTypeWeights(weapInfo);

        // Projectile weapons fire at the projectile's relaunch interval.
        if (weapInfo.IsProjectile)
            weapInfo.AttackDelay = (uint)(weapInfo.ProjectileInfo!.RelaunchInterval * 1000f);

        // The TryGetValue at the top means this key is absent, so Add does not throw on this path.
        cachedWeapons.Add(weap.FormID, weapInfo);

        return weapInfo;
    }

    /// <summary>
    /// Mod effects are applied on top of the level-scaled base. For example, levelBase 40 with
    /// bonusMult 0.25 and typedAdd 10 gives 40 × 1.25 + 10 = 60. A negative total is clamped to 0.
    /// </summary>
    public float GetTotalDamage(WeaponAmmoMapModel weap, InventoryItemNetworkData item)
    {
        if (weap == null) return 0;

        var level = DamageLevel(item);

        var totalDmg = weap.BaseDmg;
        var levelBase = LevelScaledBase(weap, level);
        var levelSecondary = weap.SecondaryDmg;
        var bonusMult = 0f;
        var typedAdd = 0f;

        // Only the first ExtraDataObjectInstance is read. With no instance or no mod list, the
        // result is the plain level-scaled base.
        var ammoForm = (item?.ExtraDataList ?? [])
                            .OfType<ExtraDataObjectInstance>()
                            .FirstOrDefault();
        if (ammoForm?.ModList != null)
        {
            // One seen set covers all installed mods, so an OMOD included by two of them still
            // applies once.
            var seen = new HashSet<uint>();
            foreach (var mod in ammoForm.ModList)
            {
                if (mod.ModData_Disabled)
                    continue;

                var omodId = world.DataService.GetOModFormByWireIndex(mod.index);
                // AttackDamage properties modify levelBase directly. A Set therefore replaces the
                // curve-scaled value, and an Add stacks on it.
                ApplyOmodDamage(omodId, level, ref levelBase, ref levelSecondary,
                    ref bonusMult, ref typedAdd, seen, 0);
            }
        }

        // bonusMult sums across mods, so two +0.25 bonuses give ×1.5 rather than ×1.5625. Typed
        // additions are not multiplied.
        var final = levelBase * (1f + bonusMult) + typedAdd;
        Logging.Write(LogLevel.DEBUG,
            "[WeaponDamage] {0} lvl {1}: staticBase={2:0.#} curve({3})={4:0.#} -> base={5:0.#} bash={6:0.#} bonusMult={7:0.###} typedAdd={8:0.#} => total={9:0.#}{10}",
            weap.FormID.ToString("X"), level, totalDmg, weap.DamageCurve.ToString("X"), WeaponCurveDamage(weap.DamageCurve, level),
            levelBase, levelSecondary, bonusMult, typedAdd, final,
            weap.DamageCurve == 0 ? " [WEAP has no DamageCurve]" : "");
        return MathF.Max(0, final);
    }

    /// <summary>
    /// Mods are not applied here. Bash is the static floored SecondaryDmg, and a null weapon gives
    /// (0, 0).
    /// </summary>
    public (float baseDmg, float bash) GetLevelScaledDamage(WeaponAmmoMapModel weap, int level)
    {
        return weap != null ? (LevelScaledBase(weap, level), weap.SecondaryDmg) : (0f, 0f);
    }

    /// <summary>
    /// Damage a single projectile carries: the shot's damage spread evenly over its
    /// pellets.
    /// </summary>
    internal static float PerProjectileDamage(float shotDamage, int projectileCount)
        => MathF.Max(0f, shotDamage) / Math.Max(1, projectileCount);

    /// <summary>
    /// Projectiles per shot: the weapon's own count with OMOD projectile-count
    /// properties applied, clamped to 1..256.
    /// </summary>
    public int GetProjectileCount(WeaponAmmoMapModel weapon, InventoryItemNetworkData item)
    {
        // The count is held as a float so MulAdd fractions carry through all mods. The final int
        // cast truncates, so 2.9 becomes 2, and the result is then clamped to 1..256.
        float count = Math.Max(1, weapon?.ProjectilesPerShot ?? 1);
        var seen = new HashSet<uint>();
        var mods = (item?.ExtraDataList ?? [])
                        .OfType<ExtraDataObjectInstance>()
                        .FirstOrDefault()?.ModList ?? [];
        foreach (var mod in mods)
        {
            if (mod.ModData_Disabled) continue;
            ApplyProjectileCount(world.DataService.GetOModFormByWireIndex(mod.index), ref count, seen, 0);
        }
        return Math.Clamp((int)count, 1, 256);
    }

    private void ApplyProjectileCount(uint form, ref float count, HashSet<uint> seen, int depth)
    {
        // depth > 4 allows the top OMOD plus four nested include levels. Zero ids and OMODs
        // already in seen are skipped.
        if (form == 0 || depth > 4 || !seen.Add(form)) return;
        var omod = world.DataService.Get<OMOD>(form);
        // Only weapon-type OMODs contribute. Other form types, and their includes, are ignored.
        if (omod?.Data == null || omod.Data.FormTypeSig != OMOD.OModFormType.Weapon) return;
        foreach (var p in omod.Data.Properties ?? [])
        {
            if (p.WeaponProperty == OMOD.WeaponProperties.NumProjectiles)
                count = ApplyOmodNumeric(count, p);
        }
        foreach (var inc in omod.Data.Includes ?? [])
            ApplyProjectileCount(inc.Mod, ref count, seen, depth + 1);
    }

    /// <summary>
    /// The full shot damage, mods included, is divided by the modded pellet count. For example, 60
    /// over 8 pellets gives 7.5 each. A negative shot damage gives 0, and a count of 0 is treated
    /// as 1.
    /// </summary>
    public float GetProjectileDamage(WeaponAmmoMapModel weapon, InventoryItemNetworkData item)
        => PerProjectileDamage(GetTotalDamage(weapon, item), GetProjectileCount(weapon, item));

    /// <summary>
    /// Negative strength counts as 0, and the result is floored at 0. With base 1 and 0.1 per
    /// point, strength 5 gives 1.5.
    /// </summary>
    internal static float StrengthDamageMultiplier(float strength, float baseMultiplier, float perPoint)
        => MathF.Max(0f, baseMultiplier + MathF.Max(0f, strength) * perPoint);

    /// <summary>Weapon damage scaled by the attacker's strength, per the game settings.</summary>
    public float GetMeleeDamage(WeaponAmmoMapModel weapon, InventoryItemNetworkData item, float strength)
        => GetTotalDamage(weapon, item) * StrengthDamageMultiplier(strength,
            world.DataService.GetGameSettingFloat("fDamageStrengthBase", 1f),
            world.DataService.GetGameSettingFloat("fDamageStrengthMult", 0.1f));

    /// <summary>
    /// The multiplier a ranged weapon's out-of-range rule puts on a roll at this
    /// distance: 1.0 inside <c>DamageFalloffStart</c>, then a linear blend towards
    /// <c>OutOfRangeDamageMult</c> that is reached at <c>DamageFalloffEnd</c>.
    /// Weapons with no falloff end return 1.0.
    /// </summary>
    internal static float RangedDamageMultiplier(WeaponAmmoMapModel? weapon, float distance)
    {
        // Melee weapons and weapons with no positive falloff end take full damage at every
        // distance.
        if (weapon == null || !weapon.IsRangedWeapon() || weapon.DamageFalloffEnd <= 0)
            return 1f;
        // A negative start is treated as 0, and an end below the start is raised to meet it.
        var start = MathF.Max(0f, weapon.DamageFalloffStart);
        var end = MathF.Max(start, weapon.DamageFalloffEnd);
        if (distance <= start)
            return 1f;
        // With start 100, end 300 and a multiplier of 0.5, a distance of 200 gives a ratio of 0.5
        // and a result of 0.75. When start equals end, any distance past it takes the full
        // multiplier at once.
        var hitRatio = end > start ? Math.Clamp((distance - start) / (end - start), 0f, 1f) : 1f;
        // The multiplier is clamped to 0..1, so falloff can only reduce damage and never boost it.
        return 1f + (Math.Clamp(weapon.OutOfRangeDamageMult, 0f, 1f) - 1f) * hitRatio;
    }

    public float GetBashDamage(WeaponAmmoMapModel weap, InventoryItemNetworkData item)
    {
        if (weap == null) return 0;
        // Bash uses the same effective level as the main damage.
        var level = DamageLevel(item);
        float secondaryMod = 1f;
        // No SecondaryScaleFactor is no multiplier, not a multiplier of zero.
        if (ResolveCurve(weap.BashScaleCurve, "WEAP bash SecondaryScaleFactor") is { } bashCurve)
            secondaryMod = MathF.Max(0f,
                (float)bashCurve.GetInterpolatedPointForLevel(MathF.Max(level, bashCurve.FirstNonZeroLevel())));
        // Modded secondary damage is floored at 0 before the curve factor is applied. For example,
        // 20 bash with a curve value of 1.5 gives 30.
        return MathF.Max(0, ModdedSecondaryDamage(weap, item, level)) * secondaryMod;
    }

    public float GetCriticalDamageMultiplier(WeaponAmmoMapModel weap, InventoryItemNetworkData item)
    {
        if (weap == null) return 1f;
        var mult = weap.CritDamageMult;
        var ammoForm = (item?.ExtraDataList ?? []).OfType<ExtraDataObjectInstance>().FirstOrDefault();
        if (ammoForm?.ModList is { } mods)
        {
            // The level is passed to each OMOD, but the crit properties read only their numeric
            // values.
            var level = DamageLevel(item);
            var seen = new HashSet<uint>();
            foreach (var mod in mods)
            {
                if (mod.ModData_Disabled) continue;
                ApplyOmodCritMult(world.DataService.GetOModFormByWireIndex(mod.index), level, ref mult, seen, 0);
            }
        }
        // A result below 1 is raised to 1, so mods can never make a critical hit weaker than a
        // normal one.
        return MathF.Max(1f, mult);
    }

    /// <summary>
    /// Applies a weapon OMOD's critical damage properties, following its includes.
    /// </summary>
    private void ApplyOmodCritMult(uint omodId, int level, ref float mult, HashSet<uint> seen, int depth)
    {
        if (omodId == 0 || depth > 4 || !seen.Add(omodId)) return;
        var omod = world.DataService.Get<OMOD>(omodId);
        if (omod?.Data == null || omod.Data.FormTypeSig != OMOD.OModFormType.Weapon) return;
        foreach (var p in omod.Data.Properties ?? [])
        {
            if (p.WeaponProperty == OMOD.WeaponProperties.CritDamage)
                mult = ApplyOmodNumeric(mult, p);
        }
        foreach (var inc in omod.Data.Includes ?? [])
            ApplyOmodCritMult(inc.Mod, level, ref mult, seen, depth + 1);
    }

    /// <summary>
    /// The weapon's secondary damage with the installed mods' SecondaryDamage
    /// properties applied.
    /// </summary>
    private float ModdedSecondaryDamage(WeaponAmmoMapModel weap, InventoryItemNetworkData item, int level)
    {
        // The base slot of ApplyOmodDamage is fed addSec, so AttackDamage properties land there
        // instead of changing the secondary value.
        var addSec = 0f;
        var totalSec = weap.SecondaryDmg;
        // Only the secondary damage is read; the other accumulations are discarded.
        var discard1 = 0f;
        var discard2 = 0f;

        var ammoForm = (item?.ExtraDataList ?? [])
                            .OfType<ExtraDataObjectInstance>()
                            .FirstOrDefault();
        // Without mods, the result is the floored static SecondaryDmg.
        if (ammoForm?.ModList == null)
            return totalSec;

        var seen = new HashSet<uint>();
        foreach (var mod in ammoForm.ModList)
        {
            if (mod.ModData_Disabled)
                continue;

            var omodId = world.DataService.GetOModFormByWireIndex(mod.index);
            ApplyOmodDamage(omodId, level, ref addSec, ref totalSec,
                ref discard1, ref discard2, seen, 0);
        }

        return totalSec;
    }

    /// <summary>
    /// Level-scaled BASE damage — the larger of the static base and curve(level), plus
    /// each typed block. A typed block sharing the weapon's own damage curve is taken
    /// out of the base.
    /// </summary>
    private float LevelScaledBase(WeaponAmmoMapModel weap, int level)
    {
        // A missing curve gives 0, so the static base wins. For example, a base of 30 with a curve
        // value of 40 at this level gives 40.
        var curve = WeaponCurveDamage(weap.DamageCurve, level);
        var baseDmg = MathF.Max(weap.BaseDmg, curve);
        var typed = 0f;
        foreach (var dt in weap.DamageTypes)
        {
            var typedCurve = WeaponCurveDamage(dt.Curve, level);
            // Each typed block takes the larger of its static value and its curve value at this
            // level.
            var typedDmg = MathF.Max(dt.Value, typedCurve);
            // A block on the weapon's own curve would otherwise be counted twice. For example, a
            // base of 40 with such a block worth 12 gives 28 + 12 = 40, while a block on another
            // curve adds its 12 on top.
            if (dt.Curve != 0 && dt.Curve == weap.DamageCurve)
                baseDmg = MathF.Max(0, baseDmg - typedDmg);
            typed += typedDmg;
        }
        return baseDmg + typed;
    }

    /// <summary>
    /// Per-DAMAGE-TYPE share of the weapon's damage per shot. What remains of the
    /// base after the typed blocks goes to the physical damage type.
    /// </summary>
    private static Dictionary<uint, float> ComputeDamageTypeWeights(WeaponAmmoMapModel weap)
    {
        // An empty map means the weapon has no typed split. The caller is then left to treat all
        // damage by its own default.
        if (weap.DamageTypes.Count == 0)
            return new Dictionary<uint, float>();

        // The weights use static values, not level-scaled curve values, so they are fixed per
        // weapon.
        var baseDmg = weap.BaseDmg;
        var typed = new Dictionary<uint, float>();
        foreach (var dt in weap.DamageTypes)
        {
            // Non-positive blocks are ignored. Repeated types are summed into one entry.
            if (dt.Value <= 0f) continue;
            if (dt.Curve != 0 && dt.Curve == weap.DamageCurve)
                baseDmg = MathF.Max(0, baseDmg - dt.Value);
            typed[dt.DamageType] = typed.GetValueOrDefault(dt.DamageType) + dt.Value;
        }
        // Total weight = remaining base + every typed block.
        var total = baseDmg + typed.Values.Sum();
        if (total <= 0 || typed.Count == 0)
            return new Dictionary<uint, float>();

        // For example, a base of 50 and an energy block of 10 on the weapon's curve leave a base
        // of 40 and a total of 50. That gives energy 0.2 and physical 0.8.
        var weights = typed.ToDictionary(kv => kv.Key, kv => kv.Value / total);
        if (baseDmg > 0)
            weights[ArmorInfoManager.DamageTypePhysical] = baseDmg / total;
        return weights;
    }

    private float WeaponCurveDamage(uint curveFormId, int level)
    {
        var curve = ResolveCurve(curveFormId, "WEAP DamageCurve");
        if (curve == null)
            return 0f;
        // Levels below the curve's FirstNonZeroLevel are raised to it before interpolation. For
        // example, level 0 on a curve whose FirstNonZeroLevel is 5 reads the value at 5.
        return (float)curve.GetInterpolatedPointForLevel(MathF.Max(level, curve.FirstNonZeroLevel()));
    }

    public static int GetItemLevel(InventoryItemNetworkData? item)
        => (item?.ExtraDataList?.OfType<ExtraDataObjectInstance>().FirstOrDefault()?.ItemInstanceLevel) ?? 0;

    /// <summary>Nuclear Winter mode = global damage level 50 override.</summary>
    public const int NuclearWinterDamageLevel = 50;

    internal static int ResolveDamageLevel(int itemLevel, bool nuclearWinter)
        => nuclearWinter ? NuclearWinterDamageLevel : itemLevel;

    /// <summary>
    /// Effective damage level: item level, unless the Nuclear Winter world flag forces 50.
    /// </summary>
    public int DamageLevel(InventoryItemNetworkData item)
        => ResolveDamageLevel(GetItemLevel(item), world?.WorldType == WorldTypes.NuclearWinter);

    /// <summary>
    /// Applies a weapon OMOD's damage properties — base, secondary, typed damage and
    /// damage bonus multiplier — following its includes.
    /// </summary>
    private void ApplyOmodDamage(uint omodId, int level, ref float baseDmg, ref float secondaryDmg,
        ref float bonusMult, ref float typedAdd, HashSet<uint> seen, int depth)
    {
        // Uses the same guards as the other OMOD walkers: zero id, depth past 4, or an OMOD
        // already in seen.
        if (omodId == 0 || depth > 4 || !seen.Add(omodId)) return;
        var omod = world.DataService.Get<OMOD>(omodId);
        if (omod?.Data == null || omod.Data.FormTypeSig != OMOD.OModFormType.Weapon) return;
        foreach (var p in omod.Data.Properties ?? [])
        {
            switch (p.WeaponProperty)
            {
                case OMOD.WeaponProperties.AttackDamage:
                    baseDmg = ApplyOmodNumeric(baseDmg, p);
                    break;
                case OMOD.WeaponProperties.SecondaryDamage:
                    secondaryDmg = ApplyOmodNumeric(secondaryDmg, p);
                    break;
                case OMOD.WeaponProperties.DamageTypeValues:
                {
                    var curve = ResolveCurve(p.CurveTable, "OMOD typed damage curve");
                    // With a curve, the value is read at the raw level, without raising it to
                    // FirstNonZeroLevel. Without a curve, Value2 is added as is.
                    typedAdd += curve == null ? (float)p.Value2 : (float)curve.GetInterpolatedPointForLevel(level);
                    break;
                }
                case OMOD.WeaponProperties.DamageBonusMult:
                    // Value1 and the curve value both add to the shared bonus. A missing curve
                    // contributes 0.
                    bonusMult += (float)p.Value1 + CurveValueForLevel(p.CurveTable, level);
                    break;
            }
        }
        foreach (var inc in omod.Data.Includes ?? [])
            ApplyOmodDamage(inc.Mod, level, ref baseDmg, ref secondaryDmg, ref bonusMult, ref typedAdd, seen, depth + 1);
    }

    /// <summary>
    /// The weapon's own object effect plus every enchantment its installed mods add.
    /// </summary>
    public List<uint> GetEffectiveOnHitEnchantments(WeaponAmmoMapModel weap, InventoryItemNetworkData item)
    {
        // The weapon's own effect comes first, so it keeps first place in the result.
        var effects = new List<uint>();
        if (weap != null && weap.Objecteffect != 0)
            effects.Add(weap.Objecteffect);

        var ammoForm = (item?.ExtraDataList ?? [])
                            .OfType<ExtraDataObjectInstance>()
                            .FirstOrDefault();
        if (ammoForm?.ModList != null)
        {
            var seen = new HashSet<uint>();
            foreach (var mod in ammoForm.ModList)
            {
                if (mod.ModData_Disabled)
                    continue;

                var omodId = world.DataService.GetOModFormByWireIndex(mod.index);
                CollectOmodEnchantments(omodId, effects, seen, 0);
            }
        }

        // Zero ids are removed. Distinct keeps the first occurrence of each id in insertion order.
        return effects.Where(e => e != 0).Distinct().ToList();
    }

    private void CollectOmodEnchantments(uint omodId, List<uint> into, HashSet<uint> seen, int depth)
    {
        if (omodId == 0 || depth > 4 || !seen.Add(omodId)) return;
        var omod = world.DataService.Get<OMOD>(omodId);
        if (omod?.Data == null || omod.Data.FormTypeSig != OMOD.OModFormType.Weapon) return;
        foreach (var p in omod.Data.Properties ?? [])
        {
            // Only enchantment properties with a non-zero form are collected. Other properties of
            // the OMOD are ignored here.
            if (p.WeaponProperty == OMOD.WeaponProperties.Enchantments && p.Value1FormID != 0)
                into.Add(p.Value1FormID);
        }
        foreach (var inc in omod.Data.Includes ?? [])
            CollectOmodEnchantments(inc.Mod, into, seen, depth + 1);
    }

    private float CurveValueForLevel(uint curveFormId, int level)
    {
        var curve = ResolveCurve(curveFormId, "OMOD DamageBonusMult curve");
        if (curve == null)
            return 0f;
        // No level floor is applied here, unlike WeaponCurveDamage.
        return (float)curve.GetInterpolatedPointForLevel(level);
    }

    /// <summary>
    /// Property order matters. A Set after an Add discards the Add. MulAdd on 40 with Value1 0.2
    /// and Value2 5 gives 40 × 1.2 + 5 = 53. Unknown function types leave the value unchanged.
    /// </summary>
    internal static float ApplyOmodNumeric(float current, OMOD.OmodProperty p)
    {
        switch ((OMOD.OmodFunctionTypeNumeric)p.FunctionType)
        {
            case OMOD.OmodFunctionTypeNumeric.Set:
                return (float)p.Value1;
            case OMOD.OmodFunctionTypeNumeric.Add:
                return current + (float)p.Value1;
            case OMOD.OmodFunctionTypeNumeric.MulAdd:
                return current * (1f + (float)p.Value1) + (float)p.Value2;
            default:
                return current;
        }
    }

    public List<WeaponAmmoMapModel> GetWeaponsOfType(WeaponTypes randomType)
    {
        // Only cached weapons are candidates. Weapons with no name, or with neither base damage
        // nor typed damage, are excluded.
        return cachedWeapons.Values
            .Where(item => item.WeaponType == randomType && item.IsPlayable && !string.IsNullOrEmpty(item.Name)
                           && (item.BaseDmg > 0 || item.DamageTypes.Count > 0))
            .ToList();
    }

    public ProjectileExplSoundMapModel? BuildExplosionModel(uint explId)
    {
        // A zero id or an EXPL without data returns null rather than an empty model.
        if (explId == 0)
            return null;

        var expl = world.DataService.Get<EXPL>(explId);
        if (expl?.Data == null)
            return null;

        // The explosion id is stored as both FormID and ExplosionId, and the type is always
        // Missile.
        return new ProjectileExplSoundMapModel
        {
            FormID = explId,
            ExplosionId = explId,
            ExplosionRadius = expl.Data.Outerradius,
            ExplosionInnerRadius = expl.Data.Innerradius,
            ExplosionDamage = expl.Data.Damage,
            BaseWeapDmgMult = expl.Data.Baseweapdmgmult,
            ExplosionDamageCurve = expl.Data.Damagecurvetable,
            SoundId = expl.Data.Soundone,
            Type = ProjType.Missile
        };
    }

    public ProjectileExplSoundMapModel? GetExplosionInfo(uint projectileId)
    {
        var proj = world.DataService.QueryOne<PROJ>(item => item.FormID == projectileId);
        // Null is returned only when the PROJ is missing. A projectile without a usable explosion
        // still gets a model with zeroed explosion fields.
        if (proj == null)
            return null;

        var explosionRadius = 0f;
        var explosionInnerRadius = 0f;
        var explosionDamage = 0f;
        var baseWeapDmgMult = 0f;
        var explosionDamageCurve = 0u;
        if (proj.Data.Explosion != 0)
        {
            var expl = world.DataService.QueryOne<EXPL>(item => item.FormID == proj.Data.Explosion);
            if (expl?.Data != null)
            {
                explosionRadius = expl.Data.Outerradius;
                explosionInnerRadius = expl.Data.Innerradius;
                explosionDamage = expl.Data.Damage;
                baseWeapDmgMult = expl.Data.Baseweapdmgmult;
                explosionDamageCurve = expl.Data.Damagecurvetable;
            }
        }

        return new ProjectileExplSoundMapModel
        {
            CollisionLayer = proj.Data.Collisionlayer,
            CollisionRadius = proj.Data.Collisionradius,
            ConeSpread = proj.Data.Conespread,
            ExplosionId = proj.Data.Explosion,
            ExplosionRadius = explosionRadius,
            ExplosionInnerRadius = explosionInnerRadius,
            ExplosionDamage = explosionDamage,
            BaseWeapDmgMult = baseWeapDmgMult,
            ExplosionDamageCurve = explosionDamageCurve,
            Flags = (ProjFlags)proj.Data.Flags,
            FormID = proj.FormID,
            Gravity = proj.Data.Gravity,
            ImpactForce = proj.Data.Impactforce,
            Lifetime = proj.Data.Lifetime,
            ExplosionTimerTrigger = proj.Data.Explosiontimertrigger,
            ExplosionProximityTrigger = proj.Data.Explosionproximitytrigger,
            Range = proj.Data.Range,
            RelaunchInterval = proj.Data.Relaunchinterval,
            SoundId = proj.Data.Sound,
            Speed = proj.Data.Speed,
            Type = (ProjType)proj.Data.Type,
            VATSProjectile = proj.Data.Vatsprojectile
        };
    }
}
