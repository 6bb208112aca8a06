/*
 * Holds the run state of one Papyrus script: the world, the object and actor it runs on, its quest
 * and quest instance, and the properties and variables bound to it. A latent call sets
 * SuspendExecution along with the pending animation or wait fields, and ClearPendingLatent resets
 * all of them together. QuestActors picks which actors a quest script affects.
 */
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Source;

public sealed class PapyrusExecutionContext
{
    public WorldStateService World { get; init; }
    public TesObject Self { get; init; }
    public Actor Actor { get; init; }
    /// <summary>
    /// Null when no actor is set.
    /// </summary>
    public AccountSession Session => Actor?.Session;
    public Quests QuestIndex { get; init; }
    public uint QuestInstanceId { get; init; }
    public ushort CurrentStage { get; set; }
    public bool SuspendExecution { get; set; }
    public TesObject PendingAnimationObject { get; set; }
    public string PendingAnimationSequence { get; set; }
    public double PendingAnimationFallbackSeconds { get; set; }
    public double PendingAnimationPaddingSeconds { get; set; }
    public double PendingWaitSeconds { get; set; }

    public void ClearPendingLatent()
    {
        SuspendExecution = false;
        PendingAnimationObject = null;
        PendingAnimationSequence = null;
        PendingAnimationFallbackSeconds = 0d;
        PendingAnimationPaddingSeconds = 0d;
        PendingWaitSeconds = 0d;
    }

    /// <summary>
    /// Yields only the bound actor when one is set. Otherwise it yields each peer's active actor
    /// that holds an instance of the quest. It yields nothing when there is no world or the quest
    /// index is zero.
    /// </summary>
    public IEnumerable<Actor> QuestActors()
    {
        if (Actor is not null)
        {
            yield return Actor;
            yield break;
        }

        if (World is null || QuestIndex == 0)
            yield break;

        foreach (var peer in World.ActorManager.GetPeers())
        {
            if (peer?.ActiveActor?.GetQuestInstance(QuestIndex) is not null)
                yield return peer.ActiveActor;
        }
    }

    /// <summary>
    /// Names match ignoring case. Object properties go to Properties as resolved IDs, and all other
    /// values go here.
    /// </summary>
    public Dictionary<string, object> Variables { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, uint> Properties { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<ushort> StagesDone { get; } = new();
}
