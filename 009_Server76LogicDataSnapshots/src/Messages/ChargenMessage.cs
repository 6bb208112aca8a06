using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Models;
using System.Text;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Common.BitStream;
using Server76.Common;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.ChargenMessage)]
    public class ChargenMessage : BaseGameNetworkMessage
    {
        public CharacterCustomizationNetworkData CharacterCustomizationData {
            get; set;
        }

        public FormIndexLists.NPCs NpcId {
            get; set;
        }

        public float TimeInChargenSeconds {
            get; set;
        }

        public ChargenMessage(BitStream reader) : base(reader)
        {
            CharacterCustomizationData = new CharacterCustomizationNetworkData(reader);
            NpcId = FormIndexLists.BitStreamExtensions.ReadNPC(reader);
            TimeInChargenSeconds = reader.ReadFloat();
        }

        public ChargenMessage()
        {
            TimeInChargenSeconds = 0f;
            CharacterCustomizationData = new CharacterCustomizationNetworkData();
        }


        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            CharacterCustomizationData.WriteBytes(writer);
            FormIndexLists.BitStreamExtensions.WriteNPC(writer, NpcId);
            writer.WriteFloat(TimeInChargenSeconds);
            return writer.GetBytes();
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine(CharacterCustomizationData.ToString("", 0));
            stringBuilder.AppendLine($"NPC ID: {NpcId.GetDescription()}");
            stringBuilder.AppendLine("TimeInChargenSeconds: " + TimeInChargenSeconds.ToString());
            return stringBuilder.ToString();
        }
    }
}
