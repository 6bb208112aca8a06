using System.Numerics;
using Server76.Logic.Common;
using Server76.Logic.ESM.Geometry;

namespace Server76.Logic.World.Managers;

// Where a Pack-In member is placed: the child's local position goes through the anchor's
// yaw-only matrix, and the anchor's yaw is added to the child's own rotation.
public static class PackInPlacement
{
	/// <summary>
	/// π/180. Child rotations are stored in degrees.
	/// </summary>
	const float DegreesToRadians = 0.017453292f;

	public static Matrix4x4 AnchorMatrix(Vector3 anchor, float yawRad) =>
		NifGeometryExtractor.ReferenceMatrix(anchor, new Vector3(0, 0, yawRad), 1f);

	public static Placement For(WorldSpaceModel child, Matrix4x4 anchor, float yawRad)
	{
		// The child's position is local to the anchor. The matrix turns it by the yaw and then
		// moves it to the anchor.
		var place = Vector3.Transform(new Vector3(child.positionX, child.positionY, child.positionZ), anchor);

		// Only the Z angle gets the anchor's yaw, because the anchor matrix turns about Z alone.
		var euler = new Vector3(
			child.rotationX * DegreesToRadians,
			child.rotationY * DegreesToRadians,
			child.rotationZ * DegreesToRadians + yawRad);

		// A scale of 0 is read as 1.
		return new Placement(place, euler, child.Scale != 0 ? child.Scale : 1f);
	}

	public readonly struct Placement
	{
		public readonly Vector3 Position;
		public readonly Vector3 RotationRad;
		public readonly float Scale;

		public Placement(Vector3 position, Vector3 rotationRad, float scale)
		{
			Position    = position;
			RotationRad = rotationRad;
			Scale       = scale;
		}
	}

	// Marker bases that are not placed as Pack-In members.
	public static bool IsScaffolding(uint baseFormId) => baseFormId switch
	{
		16        => true,
		52        => true,
		219154    => true,
		2118880   => true,
		2678416   => true,
		_ => false
	};
}
