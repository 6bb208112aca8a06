/*
 * Supplies only this quest's form id; behavior comes from ENSceneControllerQuestBase.
 */
namespace Server76.Logic.QuestsContainer;

public sealed class ENB_Surveillance_Quest_04_AdditionalForces : ENSceneControllerQuestBase
{
    protected override uint FormId => 3979395;
}
