/*
 * Turns chat commands into server admin actions through the Discord.Net command framework. Each
 * nested module class binds one command word, builds a confirmation text, calls the matching
 * ConsoleCommands method and then replies in the channel the command came from. The framework
 * parses arguments by parameter type, so multi-word values must be quoted wherever a command takes
 * more than one argument. The two static quote pickers on the outer class are shared by every
 * nested module and add a random bold flavor line to the replies. No module keeps fields, and each
 * call creates its own ConsoleCommands instance.
 */
using Discord;
using Discord.Commands;
using Server76.Common;
using Server76.Logic.Data;
using System;
using System.Text;
using System.Threading.Tasks;

namespace Server76.Logic.Services.ServiceClasses.DiscordModules
{
    public class AdminConsole : ModuleBase<SocketCommandContext>
    {
        /// <summary>
        /// Rebuilds the array on every call and returns one entry chosen by MersenneRandom.
        /// </summary>
        private static string ZaxQuotes()
		{
			string[] Quotes = new string[]
			{
				"Prepared for more testing? Good, because that is your reward for victory.",
				"Let the other candidates know you have won. Make them fear your strength.",
				"Data did not suggest your victory. A hidden greatness, or a statistical anomaly?",
				"The next test begins soon.I trust you've had a chance to prepare yourself?",
				"A successful candidate returns to the vault. I look forward to your future here.",
				"You have already survived testing, this gives you an advantage in future rounds.",
				"You may wish to flaunt your victory to fellow candidates.This is encouraged.",
				"Your perseverance in the last test has been noted, now go out and do it again.",
				"You were victorious in the last test, will you survive yet again ?",
				"Excellent, a returning candidate. Enjoy your life in the vault.\t",
				"My data says your skills have improved, but is it enough to overcome your genes?",
				"You return victorious, your importance to testing grows with each win.",
				"The role of Overseer is more stressful than the rigors of testing, prepare well.",
				"I trust you are comfortable with the parameters of testing at this time ?",
				"Data shows that privilege in the vault leads to laziness in candidates, good luck!",
				"You are safe for now, Candidate, the storm cannot harm you here.",
				"Candidate, you will never truly be safe again, but for now, you are protected from the fire.",
				"You may stay in this location if you wish, Candidate. The fire storm is a distant threat.",
				"In your current position, you are safe from the advancing wall of nuclear fire.",
				"The wall of nuclear fire behind you will continue to advance but, for now, you are safe.",
				"You are safe from the nuclear fire for now.Eventually, though, it will consume all things.",
				"Candidate, in your current location there is no chance of becoming an irradiated cinder.",
				"You are currently in the fire wall safe zone.One less threat to worry about for now.",
				"While there are many threats on your life currently, the advancing wall of fire is not one of them.",
				"Candidate, if you remain here you will be safe...from fire. You are likely to be shot soon.",
				"Candidate, you may remain here. You will not be melted into gently burning bio waste at this time.",
				"My analysis says you will not perish in the advancing nuclear fire. No, your death will be far more mundane.",
				"This area is currently in no danger from the wall of nuclear fire.",
				"Candidate, you are currently in an area safe from nuclear fire, you may proceed as normal.",
				"Your current threats are only other candidates.This area is safe from nuclear flames."
			};
			// The draw is used as the index as is, so this relies on the upper bound Quotes.Length
			// being excluded.
			int rand = MersenneRandom.Random(0, Quotes.Length);
			return Quotes[rand];
		}

		/// <summary>
		/// Same selection as ZaxQuotes, but drawn from a separate pool that only the nuke command
		/// uses.
		/// </summary>
		private static string ZaxNukeQuotes()
		{
			string[] Quotes = new string[]
			{
				"Candidate, a launch has been detected. If you wish to survive, avoid the blast.",
				"The ease with which candidates utilize nuclear weapons is quite interesting.",
				"To cause so many deaths in a single stroke is the mark of a true leader.",
				"You may want to verify that you are outside of the ensuing blast zone.",
				"The amount of nuclear weapons still available for use is quite impressive.",
				"It takes great courage to weigh the risks, and still push the launch button.",
				"A nuclear blast added to an encircling fire storm.True strategic genius.",
				"A nuclear launch has been detected.Removing yourself from the blast is advised.",
				"Emulating your forebears in this way is such an interesting decision.",
				"Even nuclear war has not convinced candidates to refrain in the use of warheads.",
				"A nuclear launch should trigger some interesting genetic mutations.",
				"It is said that those who do not learn from history are doomed to repeat it.",
				"A nuclear launch has been detected.A candidate is asserting their supremacy.",
				"Well, that's one way to thin the herd.",
				"I suppose the survival of the fittest can have some shortcuts."
			};
			int rand = MersenneRandom.Random(0, Quotes.Length);
			return Quotes[rand];
		}
        public class HelpModule : ModuleBase<SocketCommandContext>
        {
            /// <summary>
            /// Replies with a fixed command reference plus one random quote; no console action is
            /// run.
            /// </summary>
            [Command("help")]
			[Summary("help")]
            public async Task HelpUser()
            {
                StringBuilder sb = new StringBuilder();
				sb.AppendLine("TERMINAL OPTIONS");
				sb.AppendLine("================");
				sb.AppendLine();
				sb.AppendLine("Op   (Promote to Admin)  command: op playername");
				sb.AppendLine("DeOp (Remove Admin)     command: deop playername");
				sb.AppendLine();
				// Quoting matters because the framework splits arguments on spaces: a player name
				// with a space must be wrapped in quotes to reach a single string parameter.
				sb.AppendLine("Parameters must be in quotes for the following commands");
				sb.AppendLine("CoC  (Teleport player)  command: coc playername cellid");
				sb.AppendLine("Nuke (Teleport player)  command: nuke playername x y");
				sb.AppendLine("**" + ZaxQuotes() + "**");

                await ReplyAsync(sb.ToString());
            }
        }

        public class OpUserModule : ModuleBase<SocketCommandContext>
        {
            [Command("op")]
            [Summary("op.")]
            public async Task OpUser([Remainder] string player = null)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Op player " + player);
                sb.AppendLine("**" + ZaxQuotes() + "**");
				// The console command is issued before the reply is sent, so the confirmation goes
				// out only after Op returns, and an exception there ends the command with no
				// reply.
				ConsoleCommands cc = new ConsoleCommands();
				cc.Op(player);
                await ReplyAsync(sb.ToString());
            }
        }

		public class DeOpUserModule : ModuleBase<SocketCommandContext>
        {
            [Command("deop")]
            [Summary("deop.")]
            public async Task DeOpUser([Remainder] string player = null)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("DeOp player " + player);
				sb.AppendLine("**" + ZaxQuotes() + "**");
				ConsoleCommands cc = new ConsoleCommands();
				cc.Deop(player);
                await ReplyAsync(sb.ToString());
            }
        }

		public class PlayerCoCModule : ModuleBase<SocketCommandContext>
        {
            [Command("coc")]
            [Summary("coc.")]
            public async Task PlayerCoc(string player, string location)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Moving player " + player + " to " + location );
				sb.AppendLine("**" + ZaxQuotes() + "**");
				ConsoleCommands cc = new ConsoleCommands();
				cc.PlayerCOC(player, location);
                await ReplyAsync(sb.ToString());
            }
        }

		public class NukeModule : ModuleBase<SocketCommandContext>
        {
            [Command("nuke")]
            [Summary("nuke.")]
            public async Task DropNuke(string player, int x, int y)
            {
                StringBuilder sb = new StringBuilder();
				// Looks up the sender as a server member to get a display name; Context.Guild is
				// set only for messages in a server channel.
				var guildUser = Context.Guild.GetUser(Context.Message.Author.Id);
				var nickName = "";
				// Nickname is null when the member has no server nickname, so the account username
				// is shown instead.
				if(guildUser.Nickname == null)
				{
					nickName = guildUser.Username;
				}
				else
				{
					nickName = guildUser.Nickname;
				}
                sb.AppendLine("Dropping nuke at " + x + " , " + y);
               
                StringBuilder nukeString = new StringBuilder();
                nukeString.AppendLine("***" + nickName + " has found a briefcase!***");
                // The diff code block colors lines starting with '-' red; the closing fence ends
                // the same line, so the block holds only that line.
                nukeString.AppendLine("```diff"); 
                nukeString.AppendLine("- Nuclear launch detected, please exit the area at your earliest convenience! ```");
				nukeString.AppendLine("**" + ZaxNukeQuotes() + "**");
				ConsoleCommands cc = new ConsoleCommands();
				cc.Nuke(player,x,y);
                // Sent as two messages: the announcement with the quote first, then the coordinate
                // line, which carries no quote.
                await ReplyAsync(nukeString.ToString());
                await ReplyAsync(sb.ToString());
            }
        }

		/// <summary>
		/// Item and equip send the same confirmation text and differ only in which ConsoleCommands
		/// method receives the arguments.
		/// </summary>
		public class SpawnItemModule : ModuleBase<SocketCommandContext>
        {
            [Command("item")]
            [Summary("item.")]
            public async Task SpawnItemToPlayer(string player, string formid, int amount)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Adding " + formid + " to " + player);
				sb.AppendLine("**" + ZaxQuotes() + "**");
				ConsoleCommands cc = new ConsoleCommands();
				cc.Spawn(player, formid,amount);
                await ReplyAsync(sb.ToString());
            }
        }

		public class SpawnEquipmentModule : ModuleBase<SocketCommandContext>
        {
            [Command("equip")]
            [Summary("equip.")]
            public async Task SpawnEquipmentToPlayer(string player, string formid, int amount)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Adding " + formid + " to " + player);
				sb.AppendLine("**" + ZaxQuotes() + "**");
				ConsoleCommands cc = new ConsoleCommands();
				cc.SpawnEquipment(player, formid, amount);
                await ReplyAsync(sb.ToString());
            }
        }

        public class SpawnNPCModule : ModuleBase<SocketCommandContext>
        {
            [Command("npc")]
            [Summary("npc.")]
            public async Task SpawnNPCToPlayer(string playerName, string npcName, string npcRace, string actorname)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Adding " + npcName + " to " + playerName + " position.");
				sb.AppendLine("**" + ZaxQuotes() + "**");
				ConsoleCommands cc = new ConsoleCommands();
				cc.SpawnNPCNamed(playerName, npcName,npcRace,actorname);  
                await ReplyAsync(sb.ToString());  
            }
        }

	}
}
