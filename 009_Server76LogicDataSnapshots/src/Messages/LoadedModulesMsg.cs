/*
 * Lists loaded modules under one 32-bit ID: a 16-bit count, then each Module, which reads and
 * writes its own status and two strings. The outer message handles the count and the order, while
 * Module handles each entry. Both of them work through the same stream in turn.
 */
using Server76.Common.Common;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common;


namespace Server76.Logic.Data.Snapshots.Messages;
[MessageTypeId(MessageType.LoadedModulesMsg)]
public class LoadedModulesMsg : BaseGameNetworkMessage
{
    public uint ID { get; set; }
    public string Version { get; set; }
    public uint ModuleCount { get; set; }
    public List<Module> Modules { get; set; } = new();

    public LoadedModulesMsg(BitStream reader) : base(reader)
    {
        ID = reader.ReadUInt32();

        // The count is read as 16 bits even though ModuleCount is a uint, and the list's capacity
        // is set from it.
        ModuleCount = reader.ReadUInt16();
        Modules = new((int)ModuleCount);
        for (int i = 0; i < ModuleCount; i++)
        {
            Modules.Add(new Module(reader));
        }
    }

    public LoadedModulesMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();

        writer.WriteUInt32(ID);

        // The written count comes from Modules.Count, not ModuleCount. More than 65535 modules
        // would wrap it.
        writer.WriteUInt16((ushort)Modules.Count);
        foreach (var module in Modules)
        {
            module.Write(writer);
        }
        return writer.GetBytes();
    }

    public class Module : ObjectToStringBase
    {
        public uint SignatureStatus { get; set; }
        public string Path { get; set; }
        public string Name { get; set; }

        public Module(BitStream reader)
        {
            SignatureStatus = reader.ReadUInt(Exponents.GetBitSizeForMaxValue(3f, 23));
            Path = reader.ReadNullTerminatedString();
            Name = reader.ReadNullTerminatedString();
        }


        public void Write(BitStream bs)
        {
            bs.WriteUInt(SignatureStatus, Exponents.GetBitSizeForMaxValue(3f, 23));
            bs.WriteCString(Path, 64);
            bs.WriteCString(Name, 64);
        }
    }
}
