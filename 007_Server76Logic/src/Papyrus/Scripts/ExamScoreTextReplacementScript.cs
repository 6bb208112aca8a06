/*
 * Supplies the FinalScore token for an exam terminal. It finds the terminal's score actor value,
 * picks the actor taking the exam, and adds that actor's rounded score as the token value.
 */
using System;
using System.Collections.Generic;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts;

public class ExamScoreTextReplacementScript : ScriptBase
{
    public override bool TryGetTerminalTokens(TesObject terminalRef,
        List<Tuple<uint, uint>> textForms, List<Tuple<uint, uint>> textValues)
    {
        uint valueId = EN02_ExamHandlerScript.ScoreActorValue(terminalRef);
        if (valueId == 0)
        {
            return false;
        }

        // The exam taker recorded for this terminal is preferred. The interacting actor is used
        // when none is recorded or the actor lookup fails.
        Actor challenger = null;
        if (EN02_ExamHandlerScript.ExamTakers.TryGetValue(terminalRef.EntityId, out uint challengerId))
        {
            worldStateService.ActorManager.TryGetActor(challengerId, out challenger);
        }
        challenger ??= terminalRef.InteractingActor;

        // If no actor is found, the score stays 0. The rounded float is sent as its raw bit
        // pattern, so a score of 87.6 is stored as the bits of 88.
        float score = 0f;
        challenger?.TryGetDisplayValue(valueId, out score);
        textValues.Add(Tuple.Create(
            DangerRoomManager.TokenKey("FinalScore"),
            BitConverter.SingleToUInt32Bits(MathF.Round(score))));
        return true;
    }

    public override void Dispose()
    {
    }

    public ExamScoreTextReplacementScript(VMAD esmData,
        WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
