/*
 * Turns a trigger contact into a story-manager event. When an actor enters the Sphere(10000f)
 * contact volume of an activatable marker, OnTriggerEnter finds a game-mode keyword FormID in the
 * record's VMAD properties and logs it. It then sends a script event to
 * worldStateService.StoryManager carrying the actor, that keyword and the marker's EntityId, and
 * clears CanActivate so the marker fires only once. Init and two of the Run overloads log on every
 * call with no once-only flags, and the object-only Run does nothing.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.Common;
using Server76.Common;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts;

public class qp_pve_enable : ScriptBase
{
    public override TrapVolume ContactVolume => TrapVolume.Sphere(10000f);

    public override void Init()
    {
        Logging.Write(LogLevel.Wip, "Init called but method is not yet present.");
    }

    public override void OnTriggerEnter(Actor actor, TesObject tesObject)
    {
        // Returns before any logging or event when the marker has already fired, when no actor is
        // given, or when there is no VMAD data.
        if (!tesObject.CanActivate || actor == null || ESMData == null)
            return;

        uint gameModeKeywordId = ResolveGameModeKeyword();
        Logging.Write(LogLevel.Message,
            "QP_PVE_Enable marker {0} activated for keyword {1}.",
            tesObject.EntityId.ToString("X"),
            gameModeKeywordId.ToString("X"));

        worldStateService.StoryManager.InvokeScriptEvent(new()
        {
            actor = actor,
            keywordID = gameModeKeywordId,
            objectRefID1 = tesObject.EntityId,
        });

        // Clearing CanActivate after the event means the guard above drops every later entry until
        // something sets the flag again.
        tesObject.CanActivate = false;
    }

    /// <summary>
    /// Scans every script entry named qp_pve_enable; a GameModeKeyword found directly or inside a
    /// GameModeData struct array supplies its FormID, and the last match in scan order wins.
    /// Returns 0 when nothing is found, and OnTriggerEnter still sends the event with 0.
    /// </summary>
    private uint ResolveGameModeKeyword()
    {
        uint gameModeKeyword = 0;

        foreach (var script in ESMData.Scripts)
        {
            if (script.Scriptname != "qp_pve_enable")
                continue;

            foreach (var property in script.Properties)
            {
                if (property.Propertyname == "GameModeData")
                {
                    if (property.Data.ScriptArray == null)
                        continue;

                    foreach (var scriptProperties in property.Data.ScriptArray)
                    {
                        if (scriptProperties.Properties == null)
                            continue;

                        foreach (var nestedProperty in scriptProperties.Properties)
                        {
                            if (nestedProperty.Propertyname == "GameModeKeyword" &&
                                nestedProperty.Data.ObjectData != null)
                            {
                                gameModeKeyword = nestedProperty.Data.ObjectData.FormID;
                            }
                        }
                    }

                    // GameModeData is fully handled by the nested scan above, so the direct
                    // GameModeKeyword check below is skipped for it.
                    continue;
                }

                if (property.Propertyname == "GameModeKeyword" && property.Data.ObjectData != null)
                {
                    gameModeKeyword = property.Data.ObjectData.FormID;
                }
            }
        }

        return gameModeKeyword;
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        Logging.Write(LogLevel.Wip,
            "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
            ESMData.Scripts[0].Scriptname.ToString(),
            session.AccountInfo.Username,
            session.AccountInfo.Id.ToString());
    }

    public override void Run(TesObject tesObject)
    {
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Logging.Write(LogLevel.Wip,
            "Attempted to call {0} for actor {1} but method is yet present.",
            ESMData.Scripts[0].Scriptname.ToString(),
            TypeHelpers.ToHex(actor.EntityId));
    }

    public override void Dispose()
    {
    }

    public qp_pve_enable(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
