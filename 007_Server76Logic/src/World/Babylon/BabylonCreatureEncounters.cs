/*
 * Builds wave timings and creature encounter settings from the properties of the first VMAD script
 * whose name ends in ":DLC01_QP_Babylon_Enable". A missing script or property yields empty lists
 * or zero values. TakeDue reports each wave once, using a completed set that the caller keeps
 * between calls. ForWave picks the encounters allowed in a wave, and Inside tests a point against
 * a storm circle.
 */
using System.Numerics;
using Server76.Logic.ESM.SubSignatures;

namespace Server76.Logic.World.Babylon;

internal sealed class BabylonCreatureEncounters
{
    private static PropertyDataStruct? Prop(IEnumerable<VMAD.VmadPropertyStruct>? fields, string name) => fields?.FirstOrDefault(p => string.Equals(p.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data;
    /// <summary>
    /// Reads Int32 data when the property is typed Int32 and FloatData otherwise; a missing
    /// property gives 0.
    /// </summary>
    private static float Number(IEnumerable<VMAD.VmadPropertyStruct>? fields, string name) { var p = fields?.FirstOrDefault(p => string.Equals(p.Propertyname, name, StringComparison.OrdinalIgnoreCase)); return p?.Propertytype == VMADType.Int32 ? p.Data.Int32Data : p?.Data.FloatData ?? 0f; }
    internal static BabylonCreatureEncounters Read(VMAD? vmad)
    {
        var result = new BabylonCreatureEncounters();
        var script = vmad?.Scripts?.FirstOrDefault(s => s.Scriptname.EndsWith(":DLC01_QP_Babylon_Enable", StringComparison.OrdinalIgnoreCase));
        foreach (var wave in Prop(script?.Properties, "Waves")?.ScriptArray ?? [])
            result.Waves.Add(new(Number(wave.Properties, "SpawnTimeSeconds"), (int)Number(wave.Properties, "NumEncountersToSpawn")));

        foreach (var item in Prop(script?.Properties, "Encounters")?.ScriptArray ?? [])
        {
            var p = item.Properties;
            // A missing object gives FormID 0, and ForWave skips encounters whose Type is 0.
            uint Form(string name) => Prop(p, name)?.ObjectData?.FormID ?? 0;
            bool Flag(string name) => Prop(p, name)?.BooleanData ?? false;
            // Levels are clamped to 1..65535, so a missing MinLevel (0) becomes 1.
            result.Encounters.Add(new(Form("Type"), Form("Marker"), Number(p, "MarkerRadius"), (int)Number(p, "count"),
                (int)Number(p, "MinWave"), (int)Number(p, "MaxWave"), (ushort)Math.Clamp(Number(p, "MinLevel"), 1, ushort.MaxValue), (ushort)Math.Clamp(Number(p, "MaxLevel"), 1, ushort.MaxValue),
                Form("LootList"), Form("AITier"), Flag("MustSpawnInSafeZone"), Flag("MarkerCanSpawnInStorm")));
        }
        return result;
    }
    internal IEnumerable<int> TakeDue(double seconds, HashSet<int> completed)
    {
        for (var i = 0; i < Waves.Count; i++)
            if (seconds >= Waves[i].Seconds && completed.Add(i)) yield return i;
    }
    /// <summary>
    /// MinWave and MaxWave are both inclusive.
    /// </summary>
    internal IEnumerable<Encounter> ForWave(int wave) => Encounters.Where(e => e.Type != 0 && e.Count > 0 && wave >= e.MinWave && wave <= e.MaxWave);
    /// <summary>
    /// Compares only X and Y, using squared distances to avoid a square root.
    /// </summary>
    internal static bool Inside(Vector3 point, StormCircle circle) => Vector2.DistanceSquared(new(point.X, point.Y), circle.Center) <= circle.Radius * circle.Radius;

    internal List<Wave> Waves { get; } = [];
    internal List<Encounter> Encounters { get; } = [];
    internal sealed record Wave(float Seconds, int Count);
    internal sealed record Encounter(uint Type, uint Marker, float Radius, int Count, int MinWave, int MaxWave, ushort MinLevel, ushort MaxLevel, uint Loot, uint Tier, bool SafeOnly, bool MarkerInStorm);
}
