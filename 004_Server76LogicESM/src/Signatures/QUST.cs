/*
 * Declares three alias data holders with no parsing logic of their own: RefAlias, LocationAlias
 * and RefCollectionAlias, the last holding only a name, an id and a maximum initial fill count.
 */
using Server76.Logic.ESM.SubSignatures;
using System.Collections.Generic;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// Collection properties are get-only and created with the object, so they are never null and
/// callers add to them rather than assign; nullable scalars let an absent value differ from zero.
/// </summary>
public class RefAlias
{
    public string Name { get; set; }
    public uint Id { get; set; }
    public RefAliasFlags Flags { get; set; }
    public int? ForceIntoAliasWhenFilled { get; set; }
    public List<CTDA.ConditionsStruct> Conditions { get; } = new();
    public List<uint> Keywords { get; } = new();
    public uint? ForcedReference { get; set; }
    public uint? UniqueActor { get; set; }
    public List<uint> Factions { get; } = new();
    public int? AliasReference { get; set; }
    public uint? AliasLocationRefType { get; set; }
    public uint? DisplayName { get; set; }
    public int? ClosestToAlias { get; set; }
    public string FromEvent { get; set; }
    public string FromEventData { get; set; }
    public int? NearAlias { get; set; }
    public uint? NearType { get; set; }
    public uint? CreateObject { get; set; }
    public uint? CreateAtAlias { get; set; }
    public uint? CreateLevel { get; set; }
    public uint? ExternalContainerRef { get; set; }
    /// <summary>
    /// Each entry pairs an unsigned id with a signed count.
    /// </summary>
    public List<(uint Id, int Count)> ContainerItems { get; } = new();
    public List<uint> Packages { get; } = new();
}

public class LocationAlias
{
    public string Name { get; set; }
    public uint Id { get; set; }
    /// <summary>
    /// Follows the same convention as RefAlias: null means no value was set, and Conditions is
    /// never null.
    /// </summary>
    public int? ForceIntoAliasWhenFilled { get; set; }
    public uint? SpecificLocation { get; set; }
    public List<CTDA.ConditionsStruct> Conditions { get; } = new();
}

public class RefCollectionAlias
{
    public string Name { get; set; }
    public uint Id { get; set; }
    public byte MaxInitialFillCount { get; set; }
}
