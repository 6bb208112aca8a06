using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.Snapshots.Messages;
using System;
using Server76.Logic.Common.BitStream;
namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.BuildPathForGuideEffect)]
    public class BuildPathForGuideEffect : BaseGameNetworkMessage
    {

        public BuildPathForGuideEffect(BitStream reader) : base(reader)
        {

        }

        public BuildPathForGuideEffect()
        {

        }

        public override byte[] GetBytes()
        {
            return Array.Empty<byte>();
        }
    }
}
