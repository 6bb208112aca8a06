using Server76.Logic.ESM;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.Signatures;

namespace Server76.Logic.World.Managers;

/// <summary>
/// Interpretation of PACK DATA as a scene actor plan, reduced to the base templates and the
/// targets/locations a scene actor needs, with everything else rejected; pure data view of PACK, no
/// runtime state
/// </summary>
public sealed class ScenePackagePlan {
	/// <summary>Base template EditorID</summary>
	public string Procedure { get; private init; }
	public PackageLocation? Location { get; private init; }
	public uint TargetAlias { get; private init; }
	public PackageTarget? FurnitureTarget { get; private init; }
	/// <summary>Headtrack target for HoldPosition/SitFoundRefAndHeadtrack</summary>
	public PackageTarget? LookTarget { get; private init; }
	/// <summary>
	/// This is also true for SitFoundRefAndHeadtrack, which sets Location and leaves
	/// FurnitureTarget null.
	/// </summary>
	public bool UsesFurniture => Procedure == "Sit" || Procedure == "SitFoundRefAndHeadtrack";

	public bool AlwaysHit { get; private init; }
	public bool DoNoDamage { get; private init; }
	public int Shots { get; private init; }

	public static bool TryCreate(PACK package, PACK template, out ScenePackagePlan plan) {
		plan = null!;
		// Each input needs a UNAM index at the same position; extra UNAMs are ignored.
		if (package == null || template == null || package.UNAMs.Count < package.DataInputValues.Count) {
			return false;
		}
		var inputs = new Dictionary<byte, DataInputValue>();
		//a wrong count misaligns every input after it, and the locals-bearing form misaligns them all
		for (var i = 0; i < package.DataInputValues.Count; i++) {
			if (package.UNAMs[i].Length != 1) {
				return false;
			}
			// A repeated index keeps the later value.
			inputs[package.UNAMs[i][0]] = package.DataInputValues[i];
		}
		// The input at a UNAM index, null when the package has none there.
		DataInputValue Input(byte index) => inputs.GetValueOrDefault(index);
		string editorId = template.EditorId;
		if (editorId is "Travel" or "TravelAndHeadtrack" or "HoldPosition" or "SitFoundRefAndHeadtrack") {
			// The location input sits at 0 for HoldPosition, 3 for SitFoundRefAndHeadtrack and 1
			// for the travel templates. The look target is optional.
			var location = Input(editorId == "HoldPosition" ? (byte)0 : editorId == "SitFoundRefAndHeadtrack" ? (byte)3 : (byte)1)?.Location;
			if (location == null) {
				return false;
			}
			plan = new ScenePackagePlan {
				Procedure = editorId,
				Location = location,
				LookTarget = Input(editorId == "SitFoundRefAndHeadtrack" ? (byte)25 : (byte)4)?.Target
			};
			return true;
		}
		if (editorId is "Sit" or "UseIdleMarker") {
			if (Input(0)?.Target == null) {
				return false;
			}
			plan = new ScenePackagePlan { Procedure = editorId, FurnitureTarget = inputs[0].Target };
			return true;
		}
		if (editorId == "AimWeapon") {
			if (Input(0)?.Location == null || Input(2)?.Target == null) {
				return false;
			}
			plan = new ScenePackagePlan { Procedure = editorId, Location = inputs[0].Location, LookTarget = inputs[2].Target };
			return true;
		}
		if (editorId != "UseWeapon") {
			return false;
		}
		var target = Input(2)?.Target;
		// Only alias targets are accepted, since the plan keeps just the alias id.
		if (Input(0)?.Location == null || target?.Type != PackageTarget.TargetSelectionCode.Alias) {
			return false;
		}
		if (new byte[] { 5, 6, 8, 15, 16, 17 }.Any(id => Input(id)?.BoolValue ?? false)) {
			return false; //these add a different behaviour (ammo refusal, missing weapon.
		}

		//equip, random chance, and either shot count, or a attack timer configured)
		if ((Input(19)?.FloatValue ?? 0) != 0
			|| (Input(20)?.FloatValue ?? 0) != 0
			|| (Input(11)?.IntValue ?? 1) != 1
			|| (Input(12)?.IntValue ?? 1) != 1
			|| (Input(13)?.IntValue ?? 1) != 1) {
			return false;
		}
		plan = new ScenePackagePlan {
			Procedure = editorId, Location = inputs[0].Location, TargetAlias = target.Target,
			AlwaysHit = Input(3)?.BoolValue ?? false, DoNoDamage = Input(7)?.BoolValue ?? false, Shots = 1
		};
		return true;
	}
}
