/*
 * Runs a vault hand scanner as a chain of networked animation states. An activation moves a
 * scanner resting in blue, green or red into a scan state. After the scan animation it shows green
 * or red, and it can return to blue through a reset state. Each state number comes from a
 * NetState_ script property, with the constants as fallback. Access checks run in order: a global
 * override, then an actor keyword, then an object keyword. Timing uses the base class's After and
 * AnimSeconds.
 */
using System;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.Papyrus.Scripts;

public class VaultHandScannerScript : VaultRaidScriptBase
{
    /// <summary>
    /// Default state numbers, used only when the matching NetState_ property is missing or
    /// negative.
    /// </summary>
    private const uint Blue = 0;
    private const uint Green = 1;
    private const uint Red = 2;
    private const uint ScanBlueToGreen = 3;
    private const uint ScanBlueToRed = 4;
    private const uint ResetGreenToBlue = 5;
    private const uint ResetRedToBlue = 6;
    private const double HoldSeconds = 1.0;

    public VaultHandScannerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }

    protected override string ScriptName => nameof(VaultHandScannerScript);

    /// <summary>
    /// A negative property value falls back, so NetState_Red = -1 yields 2, while NetState_Red = 7
    /// yields 7.
    /// </summary>
    private uint NetState(string name, uint fallback)
    {
        var value = GetIntProperty(name, (int)fallback);
        return value < 0 ? fallback : (uint)value;
    }

    public override void OnObjectSpawn(TesObject tesObject)
    {
        // Only an object with no state yet is put into blue, so a state it already holds is not
        // overwritten.
        if (tesObject != null && !GetState(tesObject).HasValue)
        {
            SetState(tesObject, NetState("NetState_Blue", Blue), false);
        }
    }

    protected override void OnActivated(Actor? actor, TesObject source)
    {
        // An object that has no state yet is treated as blue.
        var state = GetState(source) ?? NetState("NetState_Blue", Blue);
        // Activations during a scan or reset state are dropped, so a press mid-animation cannot
        // restart the chain.
        if (state != NetState("NetState_Blue", Blue) && state != NetState("NetState_Green", Green) && state != NetState("NetState_Red", Red))
        {
            return;
        }

        var autoReset = GetBooleanProperty("shouldAutoReset", true);
        var granted = HasAccess(actor, source);

        var scanState = granted ? NetState("NetState_ScanBlueToGreen", ScanBlueToGreen) : NetState("NetState_ScanBlueToRed", ScanBlueToRed);
        var result = granted ? NetState("NetState_Green", Green) : NetState("NetState_Red", Red);
        var reset = granted ? NetState("NetState_ResetGreenToBlue", ResetGreenToBlue) : NetState("NetState_ResetRedToBlue", ResetRedToBlue);
        // HoldSeconds * 1.5 (1.5 seconds) is passed to AnimSeconds along with the animation name;
        // the reset passes HoldSeconds.
        var resultingSeconds = AnimSeconds(source, granted ? "ScanGreen01" : "ScanRed01", HoldSeconds * 1.5);
        var resetSeconds = AnimSeconds(source, granted ? "ResetGreen01" : "ResetRed01", HoldSeconds);

        SetState(source, scanState, true);
        if (!granted && actor != null)
        {
            CallClient(actor, source, "HandScanner_PlayFailureSound");
        }

        // With the 1.5 s and 1.0 s values and auto reset on, the result shows at 1.5 s, the reset
        // starts at 2.5 s and blue returns at 3.5 s.
        After(resultingSeconds, () =>
        {
            SetState(source, result, true);
            if (granted)
            {
                ActivateLinkedByProperty(actor, source, "LinkedRefToActivate");
            }

            if (autoReset)
            {
                After(HoldSeconds, () =>
                {
                    SetState(source, reset, true);
                    After(resetSeconds, () => SetState(source, NetState("NetState_Blue", Blue), true));
                });
            }
        });
    }

    private bool HasAccess(Actor? actor, TesObject source)
    {
        var globalOverride = GetObjectProperty("DisableAccessRestrictions");
        // A nonzero value in the configured global grants access before any keyword is checked.
        if (globalOverride != 0 && worldStateService.GlobalValues.GetValue((FormIDRemapper.FormIndexLists.Globals)worldStateService.DataService.GetGLOBIndex(globalOverride)) != 0)
        {
            return true;
        }

        var actorKeyword = GetObjectProperty("requiredKeyword");
        // A required actor keyword is matched as "0x" plus eight hex digits, and a null actor
        // fails this check.
        if (actorKeyword != 0 && actor?.HasKeyword($"0x{actorKeyword:X8}") != true)
        {
            return false;
        }

        var objectKeyword = GetObjectProperty("RequiredObjectKeyword");
        // The object keyword passes if the reference's raw keywords contain it or if
        // IsObjectKeywordActive reports it.
        return objectKeyword == 0
            || worldStateService.DataService.GetRawKeywords(source.ReferenceFormID).Contains(objectKeyword)
            || IsObjectKeywordActive(objectKeyword, source);
    }
}
