/*
 * Carries one map position as a System.Numerics Vector2. It is read with ReadVector2 and written
 * with WriteVector2.
 */
using System.Numerics;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestPlaceMapWaypointOnServerMsg)]
    public class RequestPlaceMapWaypointOnServerMsg : BaseGameNetworkMessage
    {
        public Vector2 m_mapPosition { get; set; }

        public RequestPlaceMapWaypointOnServerMsg(BitStream reader) : base(reader)
        {
            // Only the X and Y components travel. How they are encoded is decided by the paired
            // BitStream Vector2 helpers, which must stay matched.
            m_mapPosition = reader.ReadVector2();
        }
        
        public RequestPlaceMapWaypointOnServerMsg() { }
        
        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            
            writer.WriteVector2(m_mapPosition);
            
            return writer.GetBytes();
        }
    }
}
