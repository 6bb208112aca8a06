/*
 * Declares two actor-value snapshot components that share all parsing and writing with
 * ActorValueBaseComponent. They differ only in their component type id and the header value passed
 * to the base constructor, 4 for RepAll and 20 for RepOne.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components
{
	[ComponentTypeId(ComponentType.ActorValuesSnapshotComponentRepAll)]
	public class ActorValuesSnapshotComponentRepAll : ActorValueBaseComponent
	{
		public ActorValuesSnapshotComponentRepAll(ComponentHeader header, BitStream reader)
			: base(header, reader)
		{
		}

		public ActorValuesSnapshotComponentRepAll(ComponentActions action, uint entity, uint resource)
			: base(action, entity, resource, 4)
		{
		}
		/// <summary>
		/// The payload is written entirely by the base class into a fresh stream, then packed into
		/// bytes.
		/// </summary>
		public override byte[] GetBytes()
		{
			var writer = new BitStream(false);
			WriteBytes(writer);
			return writer.GetBytes();
		}
	}

	[ComponentTypeId(ComponentType.ActorValuesSnapshotComponentRepOne)]
	public class ActorValuesSnapshotComponentRepOne : ActorValueBaseComponent
	{
		public ActorValuesSnapshotComponentRepOne(ComponentHeader header, BitStream reader)
			: base(header, reader)
		{
		}

		public ActorValuesSnapshotComponentRepOne(ComponentActions action, uint entity, uint resource)
			: base(action, entity, resource, 20)
		{
		}
		public override byte[] GetBytes()
		{
			var writer = new BitStream(false);
			WriteBytes(writer);
			return writer.GetBytes();
		}
	}
}
