/*
 * Recognises keypad scripts in a VMAD record and pulls out the keypad's preset code and link
 * keyword. An instance has no runtime behaviour of its own, and subclasses such as the container
 * keypad inherit these static helpers.
 */
using System.Linq;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// A keypad's VMAD carries a <c>presetCode</c> and a <c>LinkKeyword</c>.
/// </summary>
public class DefaultKeypadScript : ScriptBase
{
	/// <summary>
	/// PresetCode is -1 when no matching script or no Int-typed presetCode property is found.
	/// LinkKeyword is 0 when the property is absent or has no object data.
	/// </summary>
	public readonly struct KeypadInfo
	{
		public int PresetCode { get; init; }
		public uint LinkKeyword { get; init; }
	}

	/// <summary>
	/// True for the keypad family of scripts, excluding door keypads.
	/// </summary>
	public static bool IsKeypad(VMAD vmad)
	{
		if (vmad?.Scripts == null)
			return false;
		foreach (VMAD.ScriptStruct script in vmad.Scripts)
		{
			string name = script?.Scriptname?.ToString();
			if (string.IsNullOrEmpty(name))
				continue;
			// Both tests are case-insensitive substring checks. "DefaultKeypadContainerScript"
			// passes, while "DefaultKeypadDoorScript" is skipped because it also contains "door".
			// The first script that qualifies returns true.
			if (name.IndexOf("keypad", System.StringComparison.OrdinalIgnoreCase) < 0)
				continue;
			if (name.IndexOf("door", System.StringComparison.OrdinalIgnoreCase) >= 0)
				continue;
			return true;
		}
		return false;
	}

	public static KeypadInfo Read(VMAD vmad)
	{
		// Only these three names are read, compared ignoring case. A script that IsKeypad accepts
		// under any other name therefore reads as PresetCode -1.
		VMAD.ScriptStruct script = vmad?.Scripts?.FirstOrDefault(s =>
			string.Equals(s.Scriptname, "DefaultKeypadScript", System.StringComparison.OrdinalIgnoreCase) ||
			string.Equals(s.Scriptname, "DefaultKeypadTimedSwitchScript",
				System.StringComparison.OrdinalIgnoreCase) ||
			string.Equals(s.Scriptname, "DefaultKeypadContainerScript", System.StringComparison.OrdinalIgnoreCase));
		if (script?.Properties == null)
			return new KeypadInfo { PresetCode = -1 };

		int preset = -1;
		uint link = 0;
		foreach (VMAD.VmadPropertyStruct property in script.Properties)
		{
			// presetCode counts only when typed Int. LinkKeyword takes the FormID of its object
			// data whatever the property type. If a property repeats, the last occurrence wins.
			if (property.Propertyname == "presetCode" && property.Propertytype == VMADType.Int && property.Data != null)
				preset = property.Data.Int32Data;
			else if (property.Propertyname == "LinkKeyword")
				link = property.Data?.ObjectData?.FormID ?? 0;
		}

		return new KeypadInfo { PresetCode = preset, LinkKeyword = link };
	}

	public override void Dispose()
	{
	}

	public DefaultKeypadScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
	{
	}
}
