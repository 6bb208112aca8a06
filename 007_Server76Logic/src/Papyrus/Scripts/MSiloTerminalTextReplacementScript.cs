/*
 * Serves silo control terminals from the state of the active MSiloStartup quest, and forwards
 * terminal menu use, terminal entry and actor value queries to that quest. TryGetTerminalTokens
 * picks the site from the terminal's cell. It then adds title and name forms, a robot slot line
 * when the quest reports a slot for the terminal's position, launch preparation and security
 * percentages, and storage core counts. Each value has a default for when the quest is not active.
 */
using System;
using System.Collections.Generic;
using Server76.Logic.NetworkHandling;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.QuestsContainer;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts;

public class MSiloTerminalTextReplacementScript : ScriptBase
{
	/// <summary>
	/// Message form ids for the four robot states, chosen in the robot state token below.
	/// </summary>
	private const uint RobotStatusActiveMsg = 5442530u;

	private const uint RobotStatusBusyMsg = 3749035u;

	private const uint RobotStatusInactiveMsg = 3748806u;

	private const uint RobotStatusDestroyedMsg = 5442531u;

	/// <summary>
	/// Keys are terminal location ids; a terminal in any other cell gets no tokens and the method
	/// returns false.
	/// </summary>
	private static readonly Dictionary<uint, (uint Title, uint Name, uint SiteId)> SitesByCell = new Dictionary<uint, (uint, uint, uint)>
	{
		[17140u] = (Title: 5439318u, Name: 5442537u, SiteId: 598446u),
		[4467145u] = (Title: 5439320u, Name: 5442535u, SiteId: 598547u),
		[4467146u] = (Title: 5439319u, Name: 5442536u, SiteId: 598548u)
	};

	/// <summary>
	/// Indexed by the robot slot index; a slot index of 5 or more adds no robot lines.
	/// </summary>
	private static readonly uint[] RobotNameMsgs = new uint[5] { 5442525u, 5442526u, 5442529u, 5442527u, 5442528u };

	private const uint MSiloStartupQuestId = 5307886u;

	public override void OnMenuItemRun(AccountSession session, TesObject terminalRef, uint menuItemId, uint terminalBaseId)
	{
		MSiloStartup.For(worldStateService)?.UsePuzzleTerminal(session?.ActiveActor, terminalRef, menuItemId, terminalBaseId);
	}

	public override void OnTerminalEnter(AccountSession session, TesObject terminalRef, uint terminalBaseId)
	{
		MSiloStartup.For(worldStateService)?.OnTerminalOpened(session?.ActiveActor, terminalRef);
	}

	public override float? TerminalActorValue(TesObject terminalRef, uint actorValue)
	{
		return MSiloStartup.For(worldStateService)?.TerminalActorValue(terminalRef, actorValue);
	}

	public override bool TryGetTerminalTokens(TesObject terminalRef, List<Tuple<uint, uint>> textForms, List<Tuple<uint, uint>> textValues)
	{
		void AddForm(string token, uint mesg)
		{
			// A zero form id adds nothing, so that token is left unset.
			if (mesg != 0)
			{
				textForms.Add(Tuple.Create(DangerRoomManager.TokenKey(token), mesg));
			}
		}
		void AddValue(string token, float value)
		{
			// Values travel as the raw IEEE 754 bit pattern of the float, so 1f becomes
			// 0x3F800000.
			textValues.Add(Tuple.Create(DangerRoomManager.TokenKey(token), BitConverter.SingleToUInt32Bits(value)));
		}
		if (terminalRef == null || !SitesByCell.TryGetValue(terminalRef.LocationId, out var site))
		{
			return false;
		}
		AddForm("MSiloTitleBar", site.Title);
		AddForm("MSiloTitleName", site.Name);
		float launchPrep = 0f;
		if (worldStateService.QuestManager.ActivePrivateQuests.TryGetValue(MSiloStartupQuestId, out var prepQuest) && prepQuest is MSiloStartup prepStartup)
		{
			launchPrep = prepStartup.GetLaunchPrepPercent(site.SiteId);
			if (prepStartup.TryGetRobotSlotStatus(site.SiteId, terminalRef.Position, out var index, out var occupied, out var damaged, out var switchedOn) && index < RobotNameMsgs.Length)
			{
				// The index is shown one-based, so slot index 0 displays as 1.
				AddValue("MSiloControlRobotIndex", index + 1);
				AddForm("MSiloControlRobotName", RobotNameMsgs[index]);
				// Damage takes priority over everything else. Otherwise an empty slot reads
				// inactive, and an occupied slot reads active if switched on and busy if not; for
				// example, occupied and off gives RobotStatusBusyMsg.
				AddForm("MSiloControlRobotState", damaged ? RobotStatusDestroyedMsg : (!occupied ? RobotStatusInactiveMsg : (switchedOn ? RobotStatusActiveMsg : RobotStatusBusyMsg)));
			}
		}
		// MathF.Round rounds halves to even, so 42.5 shows as 42 and 43.5 as 44. The same percent
		// is written under two token names.
		AddValue("MSiloControlLaunchPrepPercent", MathF.Round(launchPrep));
		AddValue("LaunchPrepProgress", MathF.Round(launchPrep));
		// Without an active quest, security reads 100 and the cores read 0 of 15.
		float security = 100f;
		if (worldStateService.QuestManager.ActivePrivateQuests.TryGetValue(MSiloStartupQuestId, out var securityQuest) && securityQuest is MSiloStartup securityStartup)
		{
			security = securityStartup.GetOperationsSecurityPercent(site.SiteId);
		}
		AddValue("MSiloOperationsValue", MathF.Round(security));
		SiloSite siloSite = null;
		if (worldStateService.QuestManager.ActivePrivateQuests.TryGetValue(MSiloStartupQuestId, out var siteQuest) && siteQuest is MSiloStartup siteStartup)
		{
			siloSite = siteStartup.SiteState(site.SiteId);
		}
		AddValue("MSiloFacilitiesCoresTotal", siloSite?.StorageCoresMax ?? 15);
		AddValue("MSiloFacilitiesCoresCurrent", siloSite?.StorageCoresReplaced ?? 0);
		return true;
	}

	public override void Init()
	{
	}

	public override void Run(AccountSession session, TesObject tesObject)
	{
	}

	public override void Run(TesObject tesObject)
	{
	}

	public override void Run(Actor actor, TesObject tesObject)
	{
	}

	public override void Dispose()
	{
	}

	public MSiloTerminalTextReplacementScript(VMAD esmData, WorldStateService worldStateService)
		: base(esmData, worldStateService)
	{
	}
}
