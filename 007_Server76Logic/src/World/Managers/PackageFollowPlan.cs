using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.World.Managers;

// An accompaniment package — Escort, FollowTo, Range, Follow — judged from its procedures
// and the data inputs the package carries.
public sealed class PackageFollowPlan
{
	public enum FollowKind { Follow, FollowTo, Range, Escort }

	public FollowKind Kind   { get; private init; }
	public PackageTarget Leader { get; private init; } = null!;

	// Where FollowTo / Escort is headed. Follow/Range carry none.
	public PackageLocation? Destination { get; private init; }

	// The near and far follow radii the package carries.
	public float MinDistance { get; private init; }
	public float MaxDistance { get; private init; }
	const float DefaultMinDistance = 128f;
	const float DefaultMaxDistance = 256f;
	const uint PlayerRef = 20;

	public static bool TryCreate(PACK package, PACK? template, out PackageFollowPlan? plan)
	{
		plan = null;

		if (package == null)
			return false;

		// Procedure names match ignoring case. The template's procedures are added to the
		// package's own.
		var procedures = new HashSet<string>(package.Procedures, StringComparer.OrdinalIgnoreCase);

		if (template != null)
			procedures.UnionWith(template.Procedures);

		// When several are present, Escort beats FollowTo, which beats Range, which beats Follow.
		var kind = procedures.Contains("Escort")    ? FollowKind.Escort
				 : procedures.Contains("FollowTo")  ? FollowKind.FollowTo
				 : procedures.Contains("Range")     ? FollowKind.Range
				 : procedures.Contains("Follow")    ? FollowKind.Follow
				 : (FollowKind?)null;

		// Any of these procedures rules the package out, even alongside a follow procedure.
		if (kind is null || procedures.Overlaps(NotAFollower))
			return false;

		// The template's input names, when it has any, replace the package's own rather than
		// merging with them.
		var names = template?.InputNames.Count > 0 ? template.InputNames : package.InputNames;
		var inputs = new List<(string Name, DataInputValue Value)>();

		// Values and UNAMs pair by position and stop at the shorter list. Only one-byte UNAMs
		// count, and an unnamed index gets "", which only the any-ref fallback can pick.
		for (var i = 0; i < package.DataInputValues.Count && i < package.UNAMs.Count; i++)
		{
			var index = package.UNAMs[i];

			if (index is not { Length: 1 })
				continue;

			inputs.Add((names.TryGetValue(index[0], out var name) ? name : "", package.DataInputValues[i]));
		}

		// The Leader slot: the ref the follower walks to.
		var leader = kind == FollowKind.Escort
			? Reference(HasRef, inputs, n => Labeled(n, "escort"))
			: Reference(HasRef, inputs,
					n => Labeled(n, "leader"),
					n => Labeled(n, "follow"),
					n => Labeled(n, "actor 1"),
					n => Labeled(n, "target"))
				?? inputs.Select(input => input.Value).FirstOrDefault(HasRef);

		// HasRef already demands a Target, so this only fails when no ref input was found.
		if (leader?.Target == null)
			return false;

		// The radii are read from float inputs by their names; a missing far radius falls
		// back to any max radius the package carries, then to the default.
		const float min = DefaultMinDistance;
		var minimum = Radius(min, inputs, [n => Labeled(n, "follow") && MinRadius(n), MinRadius]);
		const float max = 0f;
		// Starts at 0 so a missing far radius can be told apart and sent to the fallback below.
		var maximum = Radius(max, inputs, [n => Labeled(n, "follow") && MaxRadius(n), MaxRadius]);

		// MaxRadius rejects names containing "maxradius", so such inputs are read only here.
		if (maximum == 0)
			maximum = Radius(DefaultMaxDistance, inputs, [n => Labeled(n, "max") && Labeled(n, "radius")]);

		// MaxDistance is never below MinDistance. For example, min 300 with max 200 gives 300 for
		// both.
		plan = new PackageFollowPlan
		{
			Kind    = kind.Value,
			Leader  = leader.Target,
			Destination = kind is FollowKind.FollowTo or FollowKind.Escort
				? Reference(HasPlace, inputs, n => Labeled(n, "destination"), n => Labeled(n, "travel"))?.Location
				: null,
			MinDistance = Math.Min(minimum, Math.Max(maximum, minimum)),
			MaxDistance = Math.Max(maximum, minimum)
		};

		return true;
	}

	// True when the name contains every part, ignoring case.
	internal static bool Labeled(string name, params string[] parts) =>
		parts.All(part => name.Contains(part, StringComparison.OrdinalIgnoreCase));

	// The first input of the wanted kind whose name matches, trying the matchers in order.
	static DataInputValue? Reference(
		Func<DataInputValue, bool> kindOk, List<(string Name, DataInputValue Value)> inputs, params Func<string, bool>[] matchers)
	{
		// Matcher order outranks input order: an input matched by an earlier matcher wins over one
		// listed earlier.
		foreach (var matches in matchers)
			foreach (var (name, value) in inputs)
				if (kindOk(value) && matches(name))
					return value;

		return null;
	}

	internal static bool HasRef(DataInputValue value) => value.Target != null;
	internal static bool HasFloat(DataInputValue value) => string.Equals(value.Type, "Float", StringComparison.OrdinalIgnoreCase);
	internal static bool HasPlace(DataInputValue value) => value.Location != null;

	// A radius the package names. None, or zero, keeps the fallback; a negative value
	// reads with its sign dropped.
	static float Radius(float fallback, List<(string Name, DataInputValue Value)> inputs, Func<string, bool>[] matchers)
	{
		var input = Reference(HasFloat, inputs, matchers);

		if (input == null)
			return fallback;

		return input.FloatValue == 0 ? fallback : Math.Abs(input.FloatValue);
	}

	internal static bool MinRadius(string name) =>
		Labeled(name, "min") && (Labeled(name, "dist") || Labeled(name, "radius"));

	internal static bool MaxRadius(string name) =>
		Labeled(name, "max") && (Labeled(name, "dist") || Labeled(name, "radius"))
		&& !Labeled(name, "maxradius");

	// Where the leader really is. For the player ref that is the nearest living player in
	// the follower's location; otherwise the leader ref, when it is in the same location.
	public Actor? ResolveLeader(WorldStateService world, Actor follower, Func<uint, uint>? alias = null)
	{
		var reference = PackageDestination.Reference(null, Leader, alias, keyword =>
			follower.RuntimeLinkedRefs.TryGetValue(keyword, out var id) && id != 0
				? id
				: (world.ESM?.GetRawTyped<REFR>(follower.originalFormID, "ACHR") ?? world.DataService.Get<REFR>(follower.originalFormID))
					?.Linkedreferences.TryGetValue(keyword, out var link) == true ? link : 0);

		// Target type 6 stands for the follower itself.
		if (Leader.Type == 6)
			return follower;

		// No living player in the follower's location gives null.
		if (reference == PlayerRef)
			return world.ActorManager.GetPeers()
				.Select(peer => peer?.ActiveActor)
				.Where(player => player != null && !player.IsDead && player.LocationId == follower.LocationId)
				.OrderBy(player => Vector3.DistanceSquared(player!.Position, follower.Position))
				.FirstOrDefault();

		if (reference == 0 || reference == uint.MaxValue)
			return null;

		var anchor = world.ActorManager.GetActor(reference);

		// A leader in another location gives null rather than that actor.
		return anchor != null && anchor.LocationId == follower.LocationId ? anchor : null;
	}

	// Procedures that rule a package out as a follower.
	static readonly string[] NotAFollower = ["Sandbox", "Sleep", "Wait", "FindByLinkChain"];
}
