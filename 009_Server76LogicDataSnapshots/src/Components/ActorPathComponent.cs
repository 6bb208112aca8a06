/*
 * Carries an actor's path-following state as a bit stream. The stream constructor reads the header
 * fields and then a 3-bit node count followed by that many nodes of position and tangent vectors,
 * and GetBytes writes them back in the same order.
 */
using System.Collections.Generic;
using System.Numerics;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components
{
	[ComponentTypeId(ComponentType.ActorPathComponent)]
	public class ActorPathComponent : Component
	{
		public uint CurrentIndex { get; set; }
		public byte IMovementQueryPathFollowing_PathFollowerTurnInPlaceResult { get; set; }
		public byte PathSequenceId { get; set; }
		public bool Failure { get; set; }
		public bool IncompletePath { get; set; }
		public bool TruncatedPath { get; set; }
		public byte SerializeStartIndex { get; set; }
		public byte Size { get; set; }
		public List<RNode> RNodes { get; set; }

		public ActorPathComponent(ComponentHeader header, BitStream reader)
			: base(header)
		{
			RNodes = new List<RNode>();
			CurrentIndex = reader.ReadUInt32();
			IMovementQueryPathFollowing_PathFollowerTurnInPlaceResult = reader.ReadByte(3);
			PathSequenceId = reader.ReadByte();
			Failure = reader.ReadBit();
			IncompletePath = reader.ReadBit();
			TruncatedPath = reader.ReadBit();
			SerializeStartIndex = reader.ReadByte();
			Size = reader.ReadByte(3);
			// Size drives the loop, and each node consumes six floats: position X, Y, Z, then
			// tangent X, Y, Z.
			for (int i = 0; i < Size; i++)
			{
				RNodes.Add(new RNode
				{
					Position = new Vector3(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat()),
					Tangent = new Vector3(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat())
				});
			}
		}

		public ActorPathComponent(ComponentActions action, uint entity, uint resource)
		{
			RNodes = new List<RNode>();
		}

		/// <summary>
		/// Field order must match the stream constructor, since nothing in the stream labels
		/// fields.
		/// </summary>
		public override byte[] GetBytes()
		{
			var bitStream = new BitStream(false);
			bitStream.WriteUInt32(CurrentIndex);
			bitStream.WriteByte(IMovementQueryPathFollowing_PathFollowerTurnInPlaceResult, 3);
			bitStream.WriteByte(PathSequenceId);
			bitStream.WriteBit(Failure);
			bitStream.WriteBit(IncompletePath);
			bitStream.WriteBit(TruncatedPath);
			bitStream.WriteByte(SerializeStartIndex);
			// The count written comes from RNodes.Count, not Size, so code that adds nodes need
			// not update Size; it still goes out in 3 bits, like the read.
			bitStream.WriteByte((byte)RNodes.Count, 3);

			foreach (RNode node in RNodes)
			{
				bitStream.WriteFloat(node.Position.X);
				bitStream.WriteFloat(node.Position.Y);
				bitStream.WriteFloat(node.Position.Z);
				bitStream.WriteFloat(node.Tangent.X);
				bitStream.WriteFloat(node.Tangent.Y);
				bitStream.WriteFloat(node.Tangent.Z);
			}
			return bitStream.GetBytes();
		}

		/// <summary>
		/// Position and Tangent are each serialized as three floats, position first.
		/// </summary>
		public class RNode
		{
			public Vector3 Position { get; set; }

			public Vector3 Tangent { get; set; }
		}
	}
}
