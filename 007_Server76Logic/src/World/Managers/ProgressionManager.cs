/*
 * Turns XP awards into a player's new experience total and level, and pushes the results to the
 * client and to other world systems. ApplyXP scales the award, looks up the level in XPCurve
 * through CalculatePlayerLevel, queues a HUD update, then on a level gain grants rewards and
 * requests a save. XPCurve is empty until CalculateCumulativeExperience fills it from the curve
 * table. Until then, each lookup returns 0.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using WorldType = Server76.Logic.Common.WorldTypes;

namespace Server76.Logic.World.Managers
{
	public class ProgressionManager
	{
		private readonly WorldStateService world;
		ESMDataService DataService => world.DataService;
		NetworkQueueManager QueueService => world.QueueService;
		WorldType WorldType => world.WorldType;
		PerkCardHandler perkCardHandler => world.perkCardHandler;
		public List<CurvePoint> XPCurve { get; private set; } = new();

		public ProgressionManager(WorldStateService worldStateService)
		{
			this.world = worldStateService;
		}

		public void ApplyXP(AccountSession session, int xpadded, XPSource source = XPSource.Other)
		{
			// A zero award returns before any HUD message, challenge stat or save request.
			if (xpadded == 0) return;
			if (session == null) return;
			float xpMult = world.Difficulty.XpMultFor(source);
			// The lunchbox multiplier applies only to gains, so XP losses are scaled by difficulty
			// alone.
			if (xpadded > 0 && session.ActiveActor != null)
			{
				xpMult *= EconomyLunchboxEffectScript.XpMultiplier(
					session.ActiveActor.LunchboxExpirationsUtc, DateTime.UtcNow);
			}
			// Rounding keeps the sign and never rounds an award down to zero. For example, 10 at
			// ×1.5 gives 15, while 1 at ×0.2 rounds to 0 and is raised to 1.
			if (xpMult != 1f)
				xpadded = Math.Sign(xpadded) * Math.Max(1, (int)MathF.Round(Math.Abs(xpadded) * xpMult));
			session.PlayerSession.Level = Actor.NormalizePlayerLevel(session.PlayerSession.Level);
			int originalXP = Math.Max(0, session.PlayerSession.ExperiencePoints);
			// Totals are clamped at 0, so a loss larger than the current XP leaves 0.
			int TotalXP = Math.Max(0, originalXP + xpadded);

			// The +1 turns the curve's "last level passed" into the current level. With cumulative
			// points (1,100) and (2,250), 50 XP gives level 1, 150 XP gives level 2 and 300 XP
			// gives level 3.
			int level = Actor.NormalizePlayerLevel(CalculatePlayerLevel(TotalXP, XPCurve) + 1);

			Logging.Write(LogLevel.DEBUG, "Level for {0} XP should be {1}", TotalXP, level);

			QueueService.Queue(session, MessageTransformer.New<HUDExperienceUpdateEventMsg>(item =>
			{
				item.HasValue = true;
				item.PlayerLevel = Convert.ToUInt32(session.PlayerSession.Level);
				item.InitialExperiencePoints = originalXP;
				item.ExperiencePointsAdded = xpadded;
			}));

			session.ActiveActor.SetExperiencePoints(TotalXP);

			// XP milestone challenges (counts total earned, not final XP).
			if (xpadded > 0)
				world.ChallengeManager?.RecordStat(
					session.ActiveActor, "Experience Gained", (uint)xpadded);

			// Level only moves upward here, so losing XP never lowers the stored level.
			if (level > session.PlayerSession.Level)
			{
				int previousLevel = session.PlayerSession.Level;

				session.ActiveActor.SetActorValue(812u, 0, false, 0, 0, 0, (short)level);

				session.PlayerSession.Level = level;

				session.ActiveActor.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(item =>
				{
					item.HighestLevelAchieved = (ushort)session.PlayerSession.Level;
					// Level-up rewards grow by the number of levels crossed, not by one.
					item.PerkCardLevelUpRewards += (ushort)(level - previousLevel);
				});

				if (WorldType != WorldType.Public_TestLab)
				{
					// Each level crossed in a multi-level jump is checked on its own for a pack.
					for (int newLevel = previousLevel + 1; newLevel <= level; newLevel++)
					{
						if (PerkCardHandler.ShouldGrantLevelUpPack(newLevel))
							this.perkCardHandler.GrantLevelUpPack(session);
					}
				}

				this.perkCardHandler.UpdateLegendarySlotCount(session);

				world.ChallengeManager?.RecordStat(
					session.ActiveActor, "Level Up", (uint)(level - previousLevel));

				// Level changed — schedule a debounced save.
				world.RequestPlayerSave(session.ActiveActor, "level up");
			}

			Logging.Write(LogLevel.DEBUG, "Displaying xp bar to {0} for level {1}, adding {2} XP from {3}", Server76.Common.TypeHelpers.ToHex(session.ActiveActor.EntityId), session.PlayerSession.Level, xpadded, StackTrace.WhoCalled());
		}

		/// <summary>
		/// Scans the cumulative thresholds in order and returns the X of the point just before the
		/// first threshold the total has not reached. The curve must be sorted by ascending Y for
		/// this to hold.
		/// </summary>
		public int CalculatePlayerLevel(int totalExperience, List<CurvePoint> curve)
		{
			if (curve == null || curve.Count == 0)
			{
				Logging.Write(LogLevel.ERROR, "Missing XP Curve Table Lookup!");
				return 0;
			}

			for (int i = 0; i < curve.Count; i++)
			{
				if (totalExperience < curve[i].Y)
					return (int)(i == 0 ? 0 : curve[i - 1].X);
			}

			return (int)curve.Last().X;
		}

		public List<CurvePoint> CalculateCumulativeExperience()
		{
			// The result is cached, but an empty result from a missing table leaves the count at
			// 0, so the next call retries the build.
			if (XPCurve == null || XPCurve.Count == 0)
			{
				var newCurve = new List<CurvePoint>();

				// Running total of experience, starting at 0.
				int totalXP = 0;

				// DFOB 0x0050C356

				// Get the Curve Table for the Player Experience
				var PlayerXP = DataService.Get<DFOB>(5292886);
				var CurveTable = world.FetchCurveTable(PlayerXP?.Object ?? 0);

				// Calculate cumulative experience and add it to the new list.
				foreach (var curvePoint in CurveTable?.curve ?? new List<CurvePoint>())
				{
					// Per-level Y values become running totals, so Y values of 100 and 150 become
					// 100 and 250.
					totalXP += (int)curvePoint.Y;
					newCurve.Add(new CurvePoint
					{
						X = curvePoint.X,
						Y = totalXP
					});
				}

				XPCurve = newCurve;
			}

			return XPCurve;
		}

		public int GetXPCeiling(int PlayerLevel)
		{
			// Stays 0 when any lookup along the chain fails.
			int XPCeiling = 0;
			var PlayerXP = DataService.Get<DFOB>(5292886); // DFOB 0x0050C356
			if (PlayerXP != null)
			{
				var CurveTable = DataService.Get<CURV>(PlayerXP.Object);
				if (CurveTable != null)
				{
					// Interpolates the table fetched directly by its FormID rather than the
					// cumulative XPCurve.
					var CurveLevel = world.FetchCurveTable(CurveTable.FormID);
					if (CurveLevel != null)
						XPCeiling = (int)CurveLevel.GetInterpolatedPointForLevel(PlayerLevel);
				}
			}

			return XPCeiling;
		}
	}
}
