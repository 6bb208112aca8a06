/*
 * Admin console commands on the partial ConsoleCommands class, each bound by a Command attribute
 * to a command name, a permission string ("*" or "admin"), help text and argument labels. Most
 * commands resolve a player through accountService, by username or by player name, and act on that
 * session's ActiveActor, stopping early when either is null. Form, cell, sound, spell and effect
 * arguments arrive as strings and are parsed as hexadecimal uints before being passed to
 * worldState subsystems such as the dialogue manager, inventories, spawners, difficulty and teams.
 * Commands that return a string give the caller a result message, while void commands report,
 * where they report at all, only through Logging.
 */
using Discord;
using Discord.WebSocket;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.Commands;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System.Globalization;
using System.Numerics;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;
using GameDataNPCs = Server76.Logic.Common.FormIDRemapper.FormIndexLists.NPCs;
using ItemTransferReason = Server76.Logic.Data.Snapshots.Structs.ItemTransferReason;
using CastingSource = Server76.Common.Common.CastingSource;
using WEAP = Server76.Logic.ESM.Signatures.WEAP;

namespace Server76.Logic.Data
{
	public partial class ConsoleCommands
	{
		/// <summary>
		/// Looks up the actor by name, then forces bleedout on every other team member that
		/// ActorManager still knows, collecting names into downed and skipped lists for the reply.
		/// When the lookup yields null, the reply echoes the name as given.
		/// </summary>
		[Command("downteam", "*", "Knock every teammate of a player into bleedout (that player stays up to revive them)", "playername")]
		public string DownTeammates(string playerName = null)
		{
			Actor actor = ResolvePlayerOrActor(playerName);
			if (actor == null)
				return $"No player matched '{playerName}'.";

			// Both 0 and uint.MaxValue count as "no team", so neither value is ever looked up in
			// TeamManager.
			if (actor.TeamId == 0 || actor.TeamId == uint.MaxValue)
				return $"{actor.Name} is not on a team.";

			// The null-conditional chain treats a missing TeamManager, an unknown team id and a
			// null member collection the same way, and all three are reported as "no members".
			var members = worldState.TeamManager?[actor.TeamId]?.GetTeamMembers();
			if (members == null)
				return $"Team {actor.TeamId:X} has no members.";

			var downed = new List<string>();
			var skipped = new List<string>();
			// ToArray gives the loop an array to walk rather than the team's own collection.
			foreach (TeamSnapshotComponent.TeamMember member in members.ToArray())
			{
				// The named player is excluded so they stay standing. Entity ids that ActorManager
				// cannot resolve are passed over and appear in neither list.
				if (member.EntityId == actor.EntityId)
					continue;
				Actor teammate = worldState.ActorManager.GetActor(member.EntityId);
				if (teammate == null)
					continue;
				// ForceBleedout's bool decides which list the teammate joins. The reason string
				// records the command and the player it was run for.
				if (teammate.ForceBleedout($"console downteam ({actor.Name})"))
					downed.Add($"{teammate.Name} ({teammate.EntityId.ToHex()})");
				else
					skipped.Add($"{teammate.Name} ({teammate.EntityId.ToHex()})");
			}

			// With no successes, the reply tells apart "every attempt refused" from "nobody to
			// try". For example, a two-person team whose other member refuses bleedout gives
			// "Couldn't down any teammate of ...".
			if (downed.Count == 0)
				return skipped.Count > 0
					? $"Couldn't down any teammate of {actor.Name}: {string.Join(", ", skipped)}."
					: $"{actor.Name} has no teammates to down.";

			return $"Downed {string.Join(", ", downed)}." +
				(skipped.Count > 0 ? $" Skipped {string.Join(", ", skipped)}." : "");
		}

		/// <summary>
		/// With no argument it reports the current level. Otherwise it parses the name into
		/// DifficultyLevel and applies it. Applies says whether the level takes effect in the
		/// current world type; when it is false, the level is still recorded but the replies say
		/// the world runs Normal.
		/// </summary>
		[Command("difficulty", "*", "Show or set the server difficulty (Easy|Normal|Hard|Hardcore|PermDeath)", "level")]
		public string SetDifficulty(string level = null)
		{
			DifficultyManager difficulty = worldState.Difficulty;

			if (string.IsNullOrWhiteSpace(level))
			{
				return difficulty.Applies
					? $"Difficulty is {difficulty.Level}."
					: $"Difficulty is {difficulty.Level} but not applied in {worldState.WorldType} — running Normal.";
			}

			// ignoreCase is true, so "hard", "Hard" and "HARD" all parse. On failure the reply
			// lists every name in DifficultyLevel.
			if (!Enum.TryParse(level, true, out DifficultyLevel parsed))
				return $"Unknown difficulty '{level}'. Valid: {string.Join(", ", Enum.GetNames(typeof(DifficultyLevel)))}";

			// Apply runs before Applies is read again, so the reply reflects the state after the
			// change.
			difficulty.Apply(parsed);

			return difficulty.Applies
				? $"Difficulty set to {parsed} for this session. Already-spawned AI keep the health they were built with."
				: $"Difficulty recorded as {parsed}, but {worldState.WorldType} always runs Normal.";
		}

		/// <summary>
		/// Looks the player up by username and echoes the active actor's Position. A null name and
		/// a session without an actor each return their own message.
		/// </summary>
		[Command("whereami", "*", "Returns position of player", "username")]
		public string WhereAmI(string playerName)
		{
			if (playerName != null)
			{
				AccountSession account = accountService.GetAccountSessionByUsername(playerName);
				if (account?.ActiveActor != null)
					return $"You are at position: {account.ActiveActor.Position}";

				return "Unknown position for player " + playerName;
			}
			return "No playername given for whereami";
		}

		/// <summary>
		/// Short alias that forwards its four arguments unchanged to TeleportPosition (server.tp).
		/// </summary>
		[Command("tp", "*", "COC", "playername", "X", "Y", "Z")]
		public void PlayerCOC(string playerName, float x, float y, float z)
		{
			TeleportPosition(playerName, x, y, z);
		}

		[Command("server.kick", "*", "Kicks a given player by playername", "playername")]
		public void Kick(string playerName)
		{
			// Resolves by player name rather than username and disconnects that account. The log
			// line is written whether or not a match was found.
			accountService.DisconnectClient(accountService.GetAccountByPlayername(playerName));
			Logging.Write(LogLevel.Info, "{0} has been kicked from the server", playerName);
		}

		[Command("server.services.dump", "*", "Dumps all active services to log", "")]
		public void DumpServiceHost()
		{
			ServiceHost.DumpActiveServices();
		}

		/// <summary>
		/// Moves the session's active actor to absolute coordinates through worldState.Teleport. A
		/// found session with no active actor does nothing and logs nothing; only a missing session
		/// logs "Could not find user".
		/// </summary>
		[Command("server.tp", "*", "Teleport player to given absolute X Y Z location", "playername", "X", "Y", "Z")]
		public void TeleportPosition(string playerName, float x, float y, float z)
		{
			AccountSession account = accountService.GetAccountSessionByUsername(playerName);
			if (account != null)
			{
				if (account.ActiveActor != null)
				{
					worldState.Teleport(account.ActiveActor, new Vector3(x, y, z));
					Logging.Write(LogLevel.Info, "{0} has been teleported to {1},{2},{3}", playerName, x, y, z);
				}
			}
			else
			{
				Logging.Write(LogLevel.Info, "Could not find user");
			}
		}

		[Command("server.pools", "*", "Shows current pool usage", "")]
		public string DumpPools()
		{
			// The report is both logged and returned, so it appears in the server log and in the
			// console reply.
			string report = worldState.PoolService.ReportPool();
			Logging.Write(LogLevel.Info, report);
			return report;
		}

		/// <summary>
		/// The cell argument is tried first as a hex form id; if that parse fails, the raw string
		/// goes to a TeleportCell overload that takes a string. For example, "1A2B" teleports by id
		/// 0x1A2B, but so does any name made only of hex digits, such as "CAFE". Only the numeric
		/// path logs success.
		/// </summary>
		[Command("server.coc", "*", "Teleport player to center of given cell formId", "playername", "cell")]
		public void TeleportCell(string playerName, string cell)
		{
			AccountSession account = accountService.GetAccountSessionByUsername(playerName);
			if (account != null)
			{
				if (account.ActiveActor != null)
				{
					if (uint.TryParse(cell, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint cellId))
					{
						worldState.TeleportCell(account.ActiveActor, cellId);
						Logging.Write(LogLevel.Info, "{0} has been teleported to cell {1}", playerName, cell);
						return;
					}
					else
						worldState.TeleportCell(account.ActiveActor, cell);
				}
			}
			else
			{
				Logging.Write(LogLevel.Info, "Could not find user");
			}
		}

		/// <summary>
		/// Parses info as a hex dialogue form id and plays it to the player, passing the actor's
		/// entity id and the actor itself. An id that fails to parse plays the fixed form
		/// 0x002D0F77 instead, and writes no log.
		/// </summary>
		[Command("server.playdialog", "*", "Play dialog", "Playername", "FormID")]
		public void PlayDialog(string playerName, string info)
		{
			AccountSession account = accountService.GetAccountSessionByUsername(playerName);
			if (account != null)
			{
				if (account.ActiveActor != null)
				{
					if (uint.TryParse(info, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint formId))
					{
						worldState.DialogueManager.PlayDialog(formId, account.ActiveActor.EntityId, account.ActiveActor, uint.MaxValue, 0);

						Logging.Write(LogLevel.Info, "{0} is now hearing {1}", playerName, info);
						return;

					}
					else
					{
						worldState.DialogueManager.PlayDialog(0x002D0F77, account.ActiveActor.EntityId, account.ActiveActor, uint.MaxValue, 0);
					}

				}
			}
			else
			{
				Logging.Write(LogLevel.Info, "Could not find user");
			}
		}

		/// <summary>
		/// A hex sound id is cast straight to the SoundDescriptors enum, so any uint is accepted
		/// whether or not it names a member. A non-hex argument plays the same fixed dialogue form
		/// as server.playdialog instead of a sound.
		/// </summary>
		[Command("server.sound", "*", "Play sound", "playername", "sound")]
		public void PlaySound(string playerName, string sound)
		{
			AccountSession account = accountService.GetAccountSessionByUsername(playerName);
			if (account != null)
			{
				if (account.ActiveActor != null)
				{
					if (uint.TryParse(sound, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint soundId))
					{
						worldState.TestSoundMsg(account, (FormIDRemapper.FormIndexLists.SoundDescriptors)soundId);

						Logging.Write(LogLevel.Info, "{0} is now hearing {1}", playerName, sound);
						return;
					}
					else
					{
						worldState.DialogueManager.PlayDialog(0x002D0F77, account.ActiveActor.EntityId, account.ActiveActor, uint.MaxValue, 0);
					}

				}
			}
			else
			{
				Logging.Write(LogLevel.Info, "Could not find user");
			}
		}

		/// <summary>
		/// Overload of PlayMusic taking an int. The index is cast to MusicTypes without a range
		/// check, and the result of TrySetMusicType is discarded. A missing session or actor
		/// returns silently.
		/// </summary>
		[Command("setmusic", "*", "Set music index", "playername", "index")]
		public void PlayMusic(string playerName, int musicIndex)
		{
			var session = accountService.GetAccountSessionByUsername(playerName);
			if (session == null || session.ActiveActor == null)
				return;

			session.ActiveActor.TrySetMusicType((MusicTypes)musicIndex);
		}

		/// <summary>
		/// Forces that session's Pip-Boy radio to the hex id. As with server.sound, a non-hex
		/// argument falls back to the fixed dialogue form.
		/// </summary>
		[Command("server.music", "*", "Override Applachia Radio", "playername", "info")]
		public void PlayMusic(string playerName, string sound)
		{
			AccountSession account = accountService.GetAccountSessionByUsername(playerName);
			if (account != null)
			{
				if (account.ActiveActor != null)
				{
					if (uint.TryParse(sound, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint soundId))
					{
						worldState.PipBoyController.ForcePipboyRadioMusic(account, soundId);
						Logging.Write(LogLevel.Info, "{0} is now hearing {1}", playerName, sound);
						return;
					}
					else
					{
						worldState.DialogueManager.PlayDialog(0x002D0F77, account.ActiveActor.EntityId, account.ActiveActor, uint.MaxValue, 0);
					}

				}
			}
			else
			{
				Logging.Write(LogLevel.Info, "Could not find user");
			}
		}

		/// <summary>
		/// Applies a hex spell id to the player's actor, passing the actor's own entity id and
		/// instant casting. A failed lookup or parse exits silently, with no log.
		/// </summary>
		[Command("server.spell", "*", "Cast spell on player", "playername", "spell")]
		public void CastSpell(string playerName, string spell)
		{
			AccountSession account = accountService.GetAccountSessionByUsername(playerName);
			if (account != null)
				if (account.ActiveActor != null)
					if (uint.TryParse(spell, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint spellId))
					{
						worldState.AddInstantEffect(account.ActiveActor, account.ActiveActor.EntityId, spellId, uint.MaxValue, CastingSource.Instant, 0f, 0, null, 0);
						Logging.Write(LogLevel.Info, "Applied spell {1} to player {0}", playerName, spell);
					}
		}

		/// <summary>
		/// Both effect and spell must parse as hex before worldState.ActiveEffect is called. The
		/// player's entity id fills two consecutive entity arguments, and duration passes through
		/// unchanged.
		/// </summary>
		[Command("server.cast", "*", "Cast effect on player", "playername", "effect", "spell", "duration")]
		public void CastEffect(string playerName, string effect, string spell, uint duration)
		{
			AccountSession account = accountService.GetAccountSessionByUsername(playerName);
			if (account != null)
				if (account.ActiveActor != null)
					if (uint.TryParse(effect, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint effectId))
						if (uint.TryParse(spell, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint spellId))
						{
							worldState.ActiveEffect(
								effectId,
								spellId,
								account.ActiveActor.EntityId,
								account.ActiveActor.EntityId,
								0,
								uint.MaxValue,
								CastingSource.Instant,
								false,
								false,
								0,
								false,
								duration,
								0,
								0,
								null,
								false);


							Logging.Write(LogLevel.Info, "Applied effect {1} to player {0}", playerName, effect);
						}
		}

		/// <summary>
		/// emotemod defaults to 0 and has no argument label in the attribute. The emote plays on
		/// the player's own actor.
		/// </summary>
		[Command("server.npcemote", "*", "make npc emote", "playername", "emoteid")]
		public void SendEmote(string playerName, string emote, byte emotemod = 0)
		{
			AccountSession account = accountService.GetAccountSessionByUsername(playerName);
			if (account != null)
				if (account.ActiveActor != null)
					if (uint.TryParse(emote, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint emoteId))
					{
						worldState.PlayEmote(account.ActiveActor, emoteId, emotemod);
					}
		}

		[Command("server.mute", "*", "Mutes a given player by playername", "playername")]
		public void Mute(string playerName)
		{
			Logging.Write(LogLevel.Info, "{0} has been muted", playerName);
		}

		[Command("server.unmute", "*", "Unmutes a given player by playername", "playername")]
		public void Unmute(string playerName)
		{
			Logging.Write(LogLevel.Info, "{0} has been unmuted", playerName);
		}

		/// <summary>
		/// Resolves by player name, bans, then disconnects the session. Ban and Unban share
		/// accountService.Ban and differ in its bool: false here, and true in Unban with an empty
		/// reason.
		/// </summary>
		[Command("server.ban", "*", "Bans a given player by playername", "playername", "reason")]
		public string Ban(string playerName, string reason)
		{
			AccountSession account = accountService.GetAccountByPlayername(playerName);

			if (account != null)
			{
				accountService.Ban(account.AccountInfo.Id, false, reason);
				accountService.DisconnectClient(account);

				Logging.Write(LogLevel.Info, "{0} has been banned", playerName);
				return "Player banned";
			}

			return "No player found with that name";
		}

		[Command("server.unban", "*", "Unbans a given player by playername", "playername")]
		public string Unban(string playerName)
		{
			AccountSession account = accountService.GetAccountByPlayername(playerName);

			if (account != null)
			{
				accountService.Ban(account.AccountInfo.Id, true, "");

				Logging.Write(LogLevel.Info, "{0} has been unbanned", playerName);

				return "Player unbanned";
			}

			return "No player found with that name";
		}

		/// <summary>
		/// Same flow as server.ban, but looks the player up by account username and carries the
		/// "admin" permission string instead of "*".
		/// </summary>
		[Command("server.account.ban", "admin", "Bans a given player by account username", "username", "reason")]
		public string AccountBan(string username, string reason)
		{
			var account = accountService.GetAccountSessionByUsername(username);

			if (account != null)
			{
				accountService.Ban(account.AccountInfo.Id, false, reason);
				accountService.DisconnectClient(account);

				Logging.Write(LogLevel.Info, "{0} has been account banned", username);

				return "Player banned";

			}

			return "No player found with that name";
		}

		/// <summary>
		/// Counterpart of server.account.ban. Like server.unban, it passes true with an empty
		/// reason and does not disconnect anyone.
		/// </summary>
		[Command("server.account.unban", "admin", "Unbans a given player by account username", "account")]
		public string AccountUnban(string username)
		{
			var account = accountService.GetAccountSessionByUsername(username);

			if (account != null)
			{
				accountService.Ban(account.AccountInfo.Id, true, "");

				Logging.Write(LogLevel.Info, "{0} has been account unbanned", username);

				return "Player unbanned";
			}

			return "No player found with that name";
		}

		[Command("server.account.create", "admin", "Creates an user account", "username", "password", "role (*, user, admin)")]
		public string CreateUser(string username, string password, string role)
		{

			// The role is lower-cased first, so "Admin" and "admin" produce the same role. The
			// username is also passed as CreateAccount's third argument, and a null result means
			// creation failed.
			var account = accountService.CreateAccount(username, password, username, role.ToLower());

			if (account == null)
				return "Failed - check log";

			return "Created";
		}

		[Command("server.account.delete", "admin", "Delete an user account", "username")]
		public string DeleteUser(string username)
		{
			// Requires a session found by username. DeleteAccount works on that session's
			// AccountInfo, and a false result becomes "Failed - check log".
			var account = accountService.GetAccountSessionByUsername(username);

			if (account != null)
			{
				if (!accountService.DeleteAccount(account.AccountInfo))
					return "Failed - check log";

				return "Deleted";
			}

			return "Account does not exist";
		}

		[Command("server.op", "admin", "Gives admin rights to a given account name", "account name")]
		public string Op(string playerName)
		{
			// Grants the role through SetRole with true. The six dialogue forms below play only
			// when the role actually changed and the player, looked up by player name, has an
			// active actor.
			bool changed = accountService.SetRole(playerName, "admin", true);

			var session = accountService.GetAccountByPlayername(playerName);

			if (changed && session?.ActiveActor != null)
			{
				// The six fixed dialogue forms are played one after another in this order, each to
				// the player's own actor.
				worldState.DialogueManager.PlayDialog(0x0027DADA, session.ActiveActor.EntityId, session.ActiveActor, uint.MaxValue, 0);
				worldState.DialogueManager.PlayDialog(0x0027DB22, session.ActiveActor.EntityId, session.ActiveActor, uint.MaxValue, 0);
				worldState.DialogueManager.PlayDialog(0x0027DB16, session.ActiveActor.EntityId, session.ActiveActor, uint.MaxValue, 0);
				worldState.DialogueManager.PlayDialog(0x004DF64A, session.ActiveActor.EntityId, session.ActiveActor, uint.MaxValue, 0);
				worldState.DialogueManager.PlayDialog(0x004DF60B, session.ActiveActor.EntityId, session.ActiveActor, uint.MaxValue, 0);
				worldState.DialogueManager.PlayDialog(0x0052BDD1, session.ActiveActor.EntityId, session.ActiveActor, uint.MaxValue, 0);
			}

			if (!changed)
				return "Changes not applied";

			return "Done";
		}

		[Command("server.deop", "admin", "Removes admin rights from a given playername", "playername")]
		public string Deop(string playerName)
		{
			// Removes the role through SetRole's false flag. No dialogue plays and no session is
			// looked up.
			if (!accountService.SetRole(playerName, "admin", false))
				return "Changes not applied";

			return "Done";
		}

		[Command("spawn.item", "*", "Spawns amount of given formId (hex) near the player in a bag", "playername", "formId", "amount")]
		public void Spawn(string playerName, string formId, int amount)
		{
			AccountSession account = accountService.GetAccountByPlayername(playerName);

			if (account?.ActiveActor != null)
			{
				Actor spawnActor = account.ActiveActor;

				uint.TryParse(formId, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint itemToSpawn);

				// Adds the parsed form straight to the actor's inventory with quickIndex -2,
				// fanfare not suppressed, and the spawn transfer reason.
				worldState.Inventories.AddItem(
					spawnActor.EntityId,
					itemToSpawn,
					count: amount,
					quickIndex: -2,
					supressFanfare: false,
					ItemTransferReason.TRANSFER_REASON_SPAWN);
			}

		}

		[Command("spawn.equip", "*", "Spawns amount of given formId (hex) near the player in a bag", "playername", "formId", "amount")]
		public void SpawnEquipment(string playerName, string formId, int amount)
		{
			// Resolves by player name and passes the same count and quickIndex as spawn.item.
			AccountSession account = accountService.GetAccountByPlayername(playerName);

			if (account?.ActiveActor != null)
			{
				Actor spawnActor = account.ActiveActor;

				uint.TryParse(formId, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint itemToSpawn);

				// Unlike spawn.item, this uses the default transfer reason and adds the item
				// equipped, along with one object-instance extra.
				worldState.Inventories.AddItem(
				spawnActor.EntityId,
				itemToSpawn,
				count: amount,
				quickIndex: -2,
				supressFanfare: false,
				default(ItemTransferReason),
				isEquipped: true,
				extraData: new List<ExtraDataBase>
					{
						new ExtraDataObjectInstance()
						{
							// The object-instance extra carries a durability roll of 1 and a
							// single mod. ModCount 1 matches the one-entry ModList.
							ExtraDataType = ExtraData.EXTRA_DATA_OBJECT_INSTANCE,
							DurabilityRoll = 1,
							ModCount = 1,
							ItemIndex = 0,
							ItemInstanceLevel = 0,
							ModList = new List<ExtraDataObjectInstance.ItemMods>()
							{
								new ExtraDataObjectInstance.ItemMods()
								{
									index = 0x0DAA
								}
							},
						}
					}
				);

			}
		}

		[Command("spawn.scorched", "*", "Spawns Scorched near the player", "playername")]
		public void SpawnScorched(string playerName)
		{
			var account = accountService.GetAccountSessionByUsername(playerName);
			if (account != null)
				if (account.ActiveActor != null)
				{
					// Passes a zero vector as the second argument rather than the actor's
					// position, unlike spawn.imposter, while the log still prints the actor's
					// position. Any lookup failure falls through to "Could not find user".
					worldState.Spawners.SpawnAScorchedAtActor(account, new Vector3(0, 0, 0));
					Logging.Write(LogLevel.Info, "Spawning Scorched at {0},{1},{2}", account.ActiveActor.Position.X, account.ActiveActor.Position.Y, account.ActiveActor.Position.Z);
					return;
				}

			Logging.Write(LogLevel.Info, "Could not find user");
		}

		[Command("spawn.imposter", "*", "Spawns Imposter near the player", "playername")]
		public void SpawnImposter(string playerName)
		{
			var account = accountService.GetAccountSessionByUsername(playerName);
			if (account != null)
			{
				if (account.ActiveActor != null)
				{
					// Spawns at the actor's current Position. A missing session logs nothing; only
					// a session without an active actor logs "Could not find user".
					worldState.Spawners.SpawnImposterSheepsquatch(account, account.ActiveActor.Position);
					Logging.Write(LogLevel.Info, "Spawning Imposter at {0},{1},{2}", account.ActiveActor.Position.X, account.ActiveActor.Position.Y, account.ActiveActor.Position.Z);
					return;
				}

				Logging.Write(LogLevel.Info, "Could not find user");
			}
		}

		/// <summary>
		/// Spawns Turret near the given person
		/// </summary>
		[Command("spawn.turret", "*", "Spawns turret near the player", "playername")]
		public void SpawnTurret(string playerName)
		{
			var account = accountService.GetAccountSessionByUsername(playerName);
			if (account != null)
			{
				if (account.ActiveActor != null)
				{
					// SpawnATurretAtActor receives only the session, so placement is decided
					// there. Lookup failures log the same way as in spawn.imposter.
					worldState.Spawners.SpawnATurretAtActor(account);
					Logging.Write(LogLevel.Info, "Spawning Turret at {0},{1},{2}", account.ActiveActor.Position.X, account.ActiveActor.Position.Y, account.ActiveActor.Position.Z);
					return;
				}

				Logging.Write(LogLevel.Info, "Could not find user");
			}
		}

		/// <summary>
		/// Spawn any form for a player. NPCs spawn near the player,
		/// inventory items go straight into their inventory, leveled NPC
		/// lists are refused, and everything else is placed as an object.
		/// </summary>
		[Command("placeatme", "*", "Spawn any form near the player (actors spawn, items go to inventory, objects are placed)", "playername", "formid", "count")]
		public string PlaceAtMe(string playerName, string formId, int count = 1)
		{
			Actor self = accountService.GetAccountSessionByUsername(playerName)?.ActiveActor;
			if (self == null)
				return $"No player '{playerName}'.";

			// Parses hex with InvariantCulture and rejects zero as well as unparsable text, so "0"
			// and "xyz" both return the error.
			if (!uint.TryParse(formId, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint formIdInt) || formIdInt == 0)
				return $"'{formId}' is not a hex form id.";

			// Count is clamped to the range 1 to 50: 0 or a negative becomes 1, and 200 becomes
			// 50.
			count = Math.Clamp(count, 1, 50);
			ESMDataService data = worldState.DataService;

			// Record-type checks run in a fixed order: NPC_ first, then the inventory types, then
			// LVLN, with object placement as the fallback for a form that matches none of them.
			if (data.Get<NPC_>(formIdInt) != null)
			{
				// The NPCs members are wire indices that carry their FormID in the attribute.
				formIdInt.TryFromFormID(out GameDataNPCs npc);
				// Each iteration spawns one NPC near the player, so count 3 makes three calls.
				for (int i = 0; i < count; i++)
					worldState.SpawnActorNear(self, npc);

				return $"Spawned {count} x NPC {formIdInt:X8} near {playerName}.";
			}

			// A form of any of these record types, including leveled item lists (LVLI), goes into
			// the inventory with the full count in a single AddItem call, unlike the per-unit
			// loops used for NPCs and objects.
			if (data.Get<WEAP>(formIdInt) != null
				|| data.Get<ARMO>(formIdInt) != null
				|| data.Get<MISC>(formIdInt) != null
				|| data.Get<ALCH>(formIdInt) != null
				|| data.Get<AMMO>(formIdInt) != null
				|| data.Get<BOOK>(formIdInt) != null
				|| data.Get<KEYM>(formIdInt) != null
				|| data.Get<NOTE>(formIdInt) != null
				|| data.Get<CMPO>(formIdInt) != null
				|| data.Get<LVLI>(formIdInt) != null)
			{
				worldState.Inventories.AddItem(self.EntityId, formIdInt, count, -2, false, ItemTransferReason.TRANSFER_REASON_SPAWN);
				return $"Added {count} x {formIdInt:X8} to {playerName}'s inventory.";
			}

			// Leveled NPC lists get an explanatory reply, and nothing is spawned.
			if (data.Get<LVLN>(formIdInt) != null)
				return $"{formIdInt:X8} is a leveled NPC list; spawn one of its NPC_ entries instead.";

			// Each iteration passes the player's own position, rotation and LocationId. The
			// rotation is scaled by π/180, the degrees-to-radians factor.
			for (int i = 0; i < count; i++)
				worldState.Spawners.SpawnObject(formIdInt, self.Position, self.Rotation * 0.017453292f, self.LocationId);

			return $"Placed {count} x object {formIdInt:X8} at {playerName}.";
		}

		/// <summary>
		/// Teach a recipe - handy for sandbox testing without playing
		/// through a workbench
		/// </summary>
		[Command("learnrecipe", "*", "Teach a recipe (COBJ form id, hex) to a player", "playername", "formid")]
		public string LearnRecipeCommand(string playerName, string formId)
		{
			Actor self = accountService.GetAccountSessionByUsername(playerName)?.ActiveActor;
			if (self == null)
				return $"No player '{playerName}'.";

			// Unlike placeatme, zero is not rejected here; it is left to LearnRecipe.
			if (!uint.TryParse(formId, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint recipeFormId))
				return $"'{formId}' is not a hex form id.";

			// A false result covers both a form that is not a recipe and a recipe already known,
			// so the reply names both possibilities.
			if (!worldState.Inventories.LearnRecipe(self, recipeFormId, true))
				return $"{recipeFormId:X8} is not a recipe, or {playerName} already knows it.";

			return $"{playerName} learned recipe {recipeFormId:X8}.";
		}

		[Command("spawn.object", "*", "Spawns object near the player", "playername", "formid")]
		public void SpawnObject(string playerName, string formid)
		{
			AccountSession account = accountService.GetAccountSessionByUsername(playerName);

			// The form id is parsed before the session is checked, so a bad id returns with no
			// log. A session without an actor logs "Could not find user", while a missing session
			// logs nothing.
			if (uint.TryParse(formid, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out uint formIdInt))
				if (account != null)
				{
					if (account.ActiveActor != null)
					{
						Logging.Write(LogLevel.Info, "Spawning object at {0},{1},{2}", account.ActiveActor.Position.X, account.ActiveActor.Position.Y, account.ActiveActor.Position.Z);
						// Uses the same π/180 rotation scaling and LocationId as the placement
						// path in placeatme.
						worldState.Spawners.SpawnObject(formIdInt, account.ActiveActor.Position, account.ActiveActor.Rotation * 0.017453292f, account.ActiveActor.LocationId);
						return;
					}

					Logging.Write(LogLevel.Info, "Could not find user");
				}
		}
	}
}
