/*
 * Describes a bendable spline as a snapshot component: rotation, position and half extents as
 * three vectors, then slack, thickness, a detached-end flag and a location id. The reading
 * constructor and GetBytes use the same field order, and the local constructor leaves every field
 * at its default.
 */
using System.Numerics;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components
{
	[ComponentTypeId(ComponentType.BGSBendableSpline_SnapshotComponent)]
	public class BGSBendableSpline_SnapshotComponent : Component
	{
		public float X { get; set; }
		public float Y { get; set; }
		public float Z { get; set; }
		public Vector3 SplineRotation { get; set; }
		public Vector3 SplinePosition { get; set; }
		public Vector3 HalfExtents { get; set; }
		public float Slack { get; set; }
		public float Thickness { get; set; }
		public bool EndDetached { get; set; }
		public uint LocationId { get; set; }


		public BGSBendableSpline_SnapshotComponent(ComponentHeader header, BitStream reader)
			: base(header)
		{
			// Each vector is read as three floats, and C# evaluates constructor arguments left to
			// right, so they fill X, Y, Z in stream order.
			SplineRotation = new Vector3(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
			SplinePosition = new Vector3(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
			HalfExtents = new Vector3(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
			Slack = reader.ReadFloat();
			Thickness = reader.ReadFloat();
			EndDetached = reader.ReadBit();
			LocationId = reader.ReadUInt32();
		}

		/// <summary>
		/// Sets no header and no fields; the arguments are not used.
		/// </summary>
		public BGSBendableSpline_SnapshotComponent(ComponentActions action, uint entity, uint resource)
		{

		}
		public override byte[] GetBytes()
		{
			var bitStream = new BitStream(false);

			// GetBytes relies on WriteVector3 emitting the components in the order the reading
			// constructor consumes them.
			bitStream.WriteVector3(SplineRotation);
			bitStream.WriteVector3(SplinePosition);
			bitStream.WriteVector3(HalfExtents);
			bitStream.WriteFloat(Slack);
			bitStream.WriteFloat(Thickness);
			bitStream.WriteBit(EndDetached);
			bitStream.WriteUInt32(LocationId);
			return bitStream.GetBytes();
		}
	}
}
