/*
 * Passes operations panel activations to the active MSiloStartup quest, which tries to destroy the
 * panel through TryDestroyOperationsPanel.
 */
using Server76.Logic.NetworkHandling;
using Server76.Logic.QuestsContainer;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.ESM.SubSignatures;

namespace Server76.Logic.Papyrus.Scripts;

public class MSiloOperationsPanelActivatorScript : ScriptBase
{
	private const uint MSiloStartupQuestId = 5307886u;

	public override void Init()
	{
	}

	public override void Run(AccountSession session, TesObject tesObject)
	{
		HandleActivation(worldStateService, session, tesObject);
	}

	public override void Run(TesObject tesObject)
	{
	}

	public override void Run(Actor actor, TesObject tesObject)
	{
		// An actor without a session does nothing. The quest is then given the session's active
		// actor, not this argument.
		HandleActivation(worldStateService, actor?.Session, tesObject);
	}

	public static void HandleActivation(WorldStateService world, AccountSession session, TesObject panel)
	{
		// Any missing world, actor, panel or quest ends the call. An entry under this id that is
		// not an MSiloStartup is skipped by the as cast below.
		if (world == null || session?.ActiveActor == null || panel == null || !world.QuestManager.ActivePrivateQuests.TryGetValue(MSiloStartupQuestId, out var quest))
		{
			return;
		}
		(quest as MSiloStartup)?.TryDestroyOperationsPanel(session.ActiveActor, panel);
	}

	public override void Dispose()
	{
	}

	public MSiloOperationsPanelActivatorScript(VMAD esmData, WorldStateService worldStateService)
		: base(esmData, worldStateService)
	{
	}
}
