using System;
using System.Numerics;
using Server76.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Common.Common;

namespace Server76.Logic.World.Managers;

public static class PackageDestination
{
	// How a package location/target names its ref. Location and target use their own
	// type codes: a location gives 0/4 as a direct ref, 6 as a linked ref and 8 as an
	// alias; a target gives 0 as a direct ref, 3/6 as a linked ref and 4 as an alias.
	// Anything else resolves to 0.
	public static uint Reference(PackageLocation? location, PackageTarget? target,
		Func<uint, uint>? alias, Func<uint, uint>? linked)
	{
		// A location, when given, decides alone. The target is never read then, even when the
		// location's type resolves to 0.
		if (location != null)
			return location.Type switch
			{
				0 or 4 => location.Target,
				6 => linked?.Invoke(location.Target) ?? 0,
				8 => alias?.Invoke(location.Target) ?? 0,
				_ => 0,
			};

		return target?.Type switch
		{
			0 => target.Target,
			3 or 6 => linked?.Invoke(target.Target) ?? 0,
			4 => alias?.Invoke(target.Target) ?? 0,
			_ => 0,
		};
	}

	// Resolves the position (and rotation, and furniture where there is one) a package
	// location or target points at. Unresolved returns false.
	internal static bool TryResolve(WorldStateService world, Actor actor,
		PackageLocation? location, PackageTarget? target, Func<uint, uint>? alias,
		out Vector3 position, out Vector3? rotation, out uint furniture)
	{
		// The outs are set before any return, so a false result leaves a zero position, a null
		// rotation and no furniture.
		position = default;
		rotation = null;
		furniture = 0;

		// Location types 3 and 12 point at the actor itself.
		if (location?.Type == 3 || location?.Type == 12)
		{
			position = location.Type == 3
				? actor.InitialPosition // placement, not where they walked to
				: actor.Position;

			return true;
		}

		// For a linked ref, a nonzero runtime link wins. Otherwise the actor's placed record
		// supplies the keyword's link, and no record or no link gives 0.
		var reference = Reference(location, target, alias,
			keyword => actor.RuntimeLinkedRefs.TryGetValue(keyword, out var id) && id != 0
				? id
				: (world.ESM?.GetRawTyped<REFR>(actor.originalFormID, "ACHR") ?? world.DataService.Get<REFR>(actor.originalFormID))
					?.Linkedreferences.TryGetValue(keyword, out var link) == true ? link : 0);

		// Both 0 and uint.MaxValue mean the ref did not resolve.
		if (reference == 0 || reference == uint.MaxValue)
			return false;

		// A ref may be an actor or a world object; either has a position.
		var entity = world.ActorManager.GetActor(reference) ?? world.GetObject(reference);

		// A ref found in another location is not the one meant here.
		if (entity != null && entity.LocationId != actor.LocationId)
			entity = null;

		// Last in-world try is an object spawned from this form in the actor's own location.
		entity ??= world.ObjectManager.GetByOriginalFormId(reference, actor.LocationId);

		if (entity != null)
		{
			position = entity.Position;
			rotation = entity.Rotation;

			if (entity.FormType == WorldSpaceSignature.FURN)
				furniture = entity.EntityId;

			return true;
		}

		// Not spawned anywhere: use the placed record's stored coordinates. Fewer than three
		// values fails, and a short rotation leaves rotation null.
		var placed = world.ESM?.GetRawTyped<REFR>(reference, "REFR");

		if (placed?.Position is not { Length: >= 3 } at)
			return false;

		position = new Vector3(at[0], at[1], at[2]);

		if (placed.Rotation is { Length: >= 3 } to)
			rotation = new Vector3(to[0], to[1], to[2]);

		return true;
	}
}
