/*
 * Holds workshop and vendor state as plain data classes. A Workshop groups its placed objects, its
 * wires between endpoints, a twelve-value uint array and several flags. A Vendor keys VendingItems
 * entries by uint. VendorSpending pairs a day number with an amount spent.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Structs;

namespace Server76.Logic.World.Managers;

public partial class WorkshopNetworkManager
{
}

public class Workshop
{
    public uint ownerEntityID { get; set; }

    public uint ownerAccountId { get; set; }
    public uint ownerCharacterId { get; set; }
    public Vector3 workshopObjectCenter { get; set; }
    public Vector3 workshopObjectRotation { get; set; }
    public float workshopRadius { get; set; }
    public uint transitionState { get; set; }
    /// <summary>
    /// This list has no initializer, so it stays null until assigned, unlike wires, which starts
    /// empty.
    /// </summary>
    public List<WorkshopObject> objects { get; set; }
    /// <summary>
    /// Each Workshop gets its own twelve-element array of zeros, but the setter accepts an array of
    /// any length.
    /// </summary>
    public uint[] icc { get; set; } = new uint[12];
    public List<WorkshopWire> wires { get; set; } = [];
    public bool PublicWorkShop { get; set; }

    public bool PlayerCAMP { get; set; }

    public bool QuickCAMP { get; set; }
    public uint mapmarkerID { get; set; }
    public uint headingMarkerId { get; set; }
}

public class WorkshopWire
{
    public uint WireEntityId { get; set; }
    public uint Endpoint0 { get; set; }
    public uint Endpoint1 { get; set; }
    public uint ConnectType0 { get; set; }
    public uint ConnectType1 { get; set; }
    public Vector3 Position { get; set; }
    public float ZRotation { get; set; }
}

public class WorkshopObject
{
    public uint objectID { get; set; }
    public TesObject objectData { get; set; }
}

public class Vendor
{
    public uint index { get; set; }
    public uint baseType { get; set; }
    /// <summary>
    /// Each vendor starts with its own empty concurrent dictionary, which allows updates from
    /// several threads without outside locking.
    /// </summary>
    public ConcurrentDictionary<uint, VendingItems> vendorItems { get; set; } = [];
}

public class VendorSpending
{
    public uint Day { get; set; }
    public uint Spent { get; set; }
}

public class VendingItems
{
    public uint baseType { get; set; }
    public uint ServerHandle { get; set; }
    public uint Quantity { get; set; }
    public uint Value { get; set; }
    public uint Slot { get; set; }
    public uint DisplayHandle { get; set; }
    /// <summary>
    /// System.Text.Json skips this property, so after deserialization it holds 0 until it is set
    /// again.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public uint DisplayRefId { get; set; }
}
