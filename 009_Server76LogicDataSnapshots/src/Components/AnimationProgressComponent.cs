/*
 * Carries animation progress as a snapshot component: an event string, a controller string,
 * progress, duration and a reverse flag, read and written in that order.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components
{
	[ComponentTypeId(ComponentType.AnimationProgressComponent)]
	public class AnimationProgressComponent : Component
	{
		public string AnimEventStr { get; set; } = "";

		public string ProgressController { get; set; } = "";

		public float Progress { get; set; }

		public float Duration { get; set; }

		public bool Reverse { get; set; }

		public AnimationProgressComponent(ComponentHeader header, BitStream reader)
			: base(header)
		{
			// Strings are read without a length argument, while GetBytes passes 64 for each.
			AnimEventStr = reader.ReadCString();
			ProgressController = reader.ReadCString();
			Progress = reader.ReadFloat();
			Duration = reader.ReadFloat();
			Reverse = reader.ReadBit();
		}

		public AnimationProgressComponent(ComponentActions action, uint entity, uint resource)
		{
			Header.SetValues(action, entity, 71, resource, this);
		}
		/// <summary>
		/// The parameterless constructor leaves the header untouched; the strings stay empty from
		/// their initializers.
		/// </summary>
		public AnimationProgressComponent()
		{

		}
		public override byte[] GetBytes()
		{
			var bitStream = new BitStream(false);
			bitStream.WriteCString(AnimEventStr, 64);
			bitStream.WriteCString(ProgressController, 64);
			bitStream.WriteFloat(Progress);
			bitStream.WriteFloat(Duration);
			bitStream.WriteBit(Reverse);
			return bitStream.GetBytes();
		}
	}
}
