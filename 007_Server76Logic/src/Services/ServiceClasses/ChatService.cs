/*
 * Runs the server's in-game chat and admin console over two paths: a legacy path where
 * ChatInstance streams get colon-separated text lines, and a JSON path where each AccountSession's
 * ChatSocket gets WebSocket text frames. ParseChat serves the legacy path, and HandleIncoming
 * dispatches JSON frames by their "t" key to the chat, console, command-list and form-lookup
 * handlers. Chat text passes through mod "chat" events and then the optional profanity filter
 * before being fanned out. Slash commands and console lines go to mod commands first and then to
 * CommandService, with the reply split into lines. Init must run before any message is handled,
 * because it resolves the account and command services.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Connection;
using Server76.Logic.NetworkHandling;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Server76.Logic.Services.ServiceClasses
{
    public class ChatService : ServiceBase
    {
        /// <summary>
        /// Legacy connections registered by Process; every read or write of the list goes through a
        /// snapshot copy, and some snapshots are taken under lock(users).
        /// </summary>
        private List<ChatInstance> users;
        private CommandService commandService;
        private AccountService accountService;
        /// <summary>
        /// Resolved lazily on first use by each handler rather than in Init.
        /// </summary>
        private WorldStateService world;

        /// <summary>
        /// Stays null unless Init loaded a word file, which is why every filter call checks for
        /// null first.
        /// </summary>
        private IEnumerable<Regex> badWordMatchers;
        private const string CensoredText = "***";
        /// <summary>
        /// Matches a whole word plus an optional trailing "s", so with IgnoreCase a listed "cat"
        /// hits "Cats" but not "catalog", and the whole match, "s" included, becomes CensoredText.
        /// </summary>
        private const string PatternTemplate = @"\b({0})(s?)\b";
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Compiled;

        public bool IsRunning { get; internal set; }

        /// <summary>
        /// One lock object per stream, created on demand; the weak table lets an entry go away once
        /// its stream is collected, so closed sockets need no cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<Stream, object> SocketWriteLocks = new();
        private static readonly JsonSerializerOptions ChatStringOptions = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>
        /// A null socket is silently ignored, so callers can pass session.ChatSocket without
        /// checking whether the client is connected.
        /// </summary>
        private static void SendJson(Stream socket, object payload)
        {
            if (socket == null) return;
            SendText(socket, Json.Serialize(payload));
        }

        // serializes opcode-1 frames on a client socket: broadcasts can land
        // from several threads at once
        private static void SendText(Stream socket, string json)
        {
            // Builds an unmasked server-to-client WebSocket frame: 0x81 is FIN plus the text
            // opcode. Payloads up to 125 bytes put their length in the second byte. Longer ones
            // use marker 126 and a 16-bit big-endian length, so a 300-byte payload gives bytes
            // 126, 1, 44. Anything past 65535 bytes is not copied into the frame.
            byte[] payload = Encoding.UTF8.GetBytes(json);
            byte[] frame;
            if (payload.Length <= 125)
            {
                frame = new byte[2 + payload.Length];
                frame[0] = 0x81; frame[1] = (byte)payload.Length;
                Buffer.BlockCopy(payload, 0, frame, 2, payload.Length);
            }
            else
            {
                int len = Math.Min(payload.Length, 65535);
                frame = new byte[4 + len];
                frame[0] = 0x81; frame[1] = 126; frame[2] = (byte)(len >> 8); frame[3] = (byte)(len & 255);
                Buffer.BlockCopy(payload, 0, frame, 4, len);
            }
            try
            {
                // Write and Flush stay in one lock so two concurrent frames can't interleave their
                // bytes; a failed write is only logged and the caller carries on.
                lock (SocketWriteLocks.GetOrCreateValue(socket))
                {
                    socket.Write(frame, 0, frame.Length);
                    socket.Flush();
                }
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Debugging, "[CHAT] write failed: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Shape of an incoming JSON frame: t picks the handler, ch is the chat channel, msg is the
        /// text or form id, and prefix is used by command-list lookups.
        /// </summary>
        private class ChatInbound
        {
            public string t { get; set; }
            public string ch { get; set; }
            public string msg { get; set; }
            public string prefix { get; set; }
        }

        /// <summary>
        /// The int values are what goes on the wire, as the last field of the legacy string and as
        /// the JSON "type" number.
        /// </summary>
        public enum ChatMessageType
        {
            Local = 0,
            Global = 1,
            Alert = 2,
            Trade = 3,
            Party = 4,
            Clan = 5,
            EU = 6,
            Whisper = 7,
            Server = 9,
        }

        /// <summary>
        /// The message is JSON-serialized, so it gains quotes and escapes, and only then are its
        /// colons replaced. User "Ann" sending a:b on Global gives Ann:"a&amp;#58;b":1.
        /// ChatStringOptions keeps characters such as &lt; or é unescaped.
        /// </summary>
        public string GetFullString(ChatMessageType type, string message, string username)
        {
            // the client's chat channel splits every frame on ':', so the message
            // escapes it (&#58;)
            return $"{username}:{System.Text.Json.JsonSerializer.Serialize(message, ChatStringOptions).Replace(":", "&#58;")}:{(int)type}";
        }

        /// <summary>
        /// Holds the form id each session's console is inspecting; it is keyed weakly so the entry
        /// dies with the session, and the StrongBox lets SetConsoleTarget overwrite the value in
        /// place.
        /// </summary>
        private readonly ConditionalWeakTable<AccountSession, StrongBox<uint>> consoleTargets = new();

        // space- or tab-separated, trimmed, a bare leading '/' ignored
        private static (string Name, string[] Args) SplitCommand(string message)
        {
            // TrimStart drops every leading slash, so "/give  Bob 5" gives ("give", ["Bob", "5"]),
            // and "/" or whitespace alone gives an empty name with no args.
            string[] parts = message.TrimStart('/').Split(new[] { ' ', '\t' },
                                                          StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return (string.Empty, Array.Empty<string>());
            string cname = parts[0];
            string[] args = new string[parts.Length - 1];
            Array.Copy(parts, 1, args, 0, args.Length);
            return (cname, args);
        }

        private string FilterMessage(string message)
        {
            // Applies each matcher in turn to the output of the one before it, so the word list's
            // order decides which pattern sees already-censored text.
            return badWordMatchers.Aggregate(message, (current, matcher) => matcher.Replace(current, CensoredText));
        }

        public ChatService()
        {
            users = new List<ChatInstance>();
        }

        public override void Init()
        {
            commandService = ServiceHost.GetService<CommandService>();
            accountService = ServiceHost.GetService<AccountService>();

            // The filter is built only when the setting is on and the file exists; a blank line is
            // skipped, and each word is escaped so it matches literally.
            if (Settings.Instance.UseProfanityFilter == true)
            {
                string path = Path.Combine(Settings.Instance.ServerDataPath, "blacklistedwords.txt");
                if (File.Exists(path) == true)
                {
                    badWordMatchers = File.ReadAllLines(path).Where(x => !string.IsNullOrWhiteSpace(x))
                                          .Select(x => new Regex(string.Format(PatternTemplate, Regex.Escape(x)), Options)).ToList();
                    Logging.Write(LogLevel.Info, "Chat: Loaded {0} blacklisted words", badWordMatchers.Count());
                }
            }
        }

        /// <summary>
        /// As an iterator, none of this runs until the caller enumerates the result, and the
        /// broadcast to other users happens during that enumeration. A non-numeric channel yields
        /// only an "Invalid channel" alert.
        /// </summary>
        public IEnumerable<string> ParseChat(string channelType, string userName, string message, ChatInstance instance)
        {
            if (int.TryParse(channelType, out int id) == true)
            {
                // The session is looked up by the name the legacy connection reports.
                AccountSession session = accountService.GetAccountSessionByUsername(userName);
                if (message.StartsWith("/") == true)
                {
                    Logging.Write(LogLevel.Debugging, "Executing command {0} for user {1}", message, userName);
                    // mod commands run before the core set, matched by their first name
                    if (world == null) world = ServiceHost.GetService<WorldStateService>();
                    var parsed = SplitCommand(message);
                    // A mod command that accepts the name ends handling here, and its reply is
                    // split into one Alert line per non-blank line.
                    if (world?.Mods?.Commands.TryDispatch(parsed.Name, session, parsed.Args, out var modReply) == true)
                    {
                        if (!string.IsNullOrEmpty(modReply))
                            foreach (string line in modReply.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                                yield return GetFullString(ChatMessageType.Alert, line, "SERVER");
                        yield break;
                    }
                    string response = commandService.Execute(session.AccountInfo.Role, message);
                    if (response != null)
                    {
                        // Only a reply containing "\r\n" is split; a reply with a lone "\n" is
                        // sent as one Alert string.
                        if (response.Contains("\r\n") == true)
                        {
                            foreach (string line in response.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                yield return GetFullString(ChatMessageType.Alert, line, "SERVER");
                            }
                        }
                        else
                        {
                            yield return GetFullString(ChatMessageType.Alert, response, "SERVER");
                        }
                    }
                    yield break;
                }
                else
                {
                    // a mod 'chat' handler sees, can swallow or rewrite the message before
                    // the profanity filter and the broadcast
                    if (world == null) world = ServiceHost.GetService<WorldStateService>();
                    // A handler can cancel the message, which ends the enumeration with nothing
                    // sent, or replace its text; a null replacement keeps the original.
                    if (world?.Mods?.Events.HasHandlers("chat") == true)
                    {
                        var e = world.Mods.Events.Raise("chat", new ModSupport.ChatEvent(userName, message));
                        if (e.cancelled) yield break;
                        message = e.message ?? message;
                    }
                    if (Settings.Instance.UseProfanityFilter == true && badWordMatchers != null)
                    {
                        message = FilterMessage(message);
                    }
                    List<ChatInstance> recipients;
                    // The recipient list is snapshotted under the lock so the slow network writes
                    // happen outside it and Process can still add users meanwhile.
                    lock (users) recipients = users.ToList();
                    foreach (ChatInstance toSendTo in recipients)
                    {
                        // The sender is skipped by an exact, case-sensitive name match; it gets
                        // the same line as this method's final yield instead.
                        if (toSendTo.Name == userName) continue;
                        try
                        {
                            // Legacy lines are written as raw UTF-8 with no WebSocket framing and
                            // no per-stream lock; a failed write is logged and the loop goes on to
                            // the next user.
                            toSendTo.Stream.Write(Encoding.UTF8.GetBytes(GetFullString((ChatMessageType)id, message, userName)));
                            toSendTo.Stream.Flush();
                        }
                        catch (Exception ex)
                        {
                            Logging.Write(LogLevel.Debugging, "[CHAT] write failed: {0}", ex.Message);
                        }
                    }
                }

                Logging.Write(LogLevel.Info, "[CHAT] [{0}]: {1}", session.ActiveActor.Name, message);

                // The numeric channel is cast straight to the enum and written back as its int, so
                // whatever number the client sent is echoed unchanged.
                yield return GetFullString((ChatMessageType)id, message, userName);
            }
            else
            {
                yield return GetFullString(ChatMessageType.Alert, "Invalid channel", userName);
            }
        }

        public void Process(SslStream networkStream, NetworkStream network, string incomingData)
        {
            var instance = new ChatInstance(networkStream, network, incomingData, this);
            // The instance is added before Start so it is already in the broadcast list when its
            // own first message arrives.
            lock (users) users.Add(instance);
            instance.Start();
        }

        public override void Dispose()
        {
            base.Dispose();

            IsRunning = false;
            commandService = null;
            accountService = null;

            // After this, users is null, so the service cannot take new legacy connections.
            users.Clear();
            users = null;
        }

        public void OnChatConnected(AccountSession session, System.IO.Stream socket)
        {
            session.ChatSocket = socket;
            SendWhoami(session);
            Logging.Write(LogLevel.Debugging, "[CHAT] {0} connected to ChatModV2", session.ActiveActor?.Name);
        }

        public void OnChatDisconnected(AccountSession session, System.IO.Stream socket)
        {
            // Clears the socket only if it is still the one that closed, so a newer socket set by
            // a later OnChatConnected survives a late disconnect of the old one.
            if (ReferenceEquals(session.ChatSocket, socket))
                session.ChatSocket = null;
        }

        public void HandleIncoming(AccountSession session, string json)
        {
            if (session == null || string.IsNullOrWhiteSpace(json)) return;
            ChatInbound msg;
            // A frame that fails to parse is logged and dropped; a frame with an unknown or
            // missing "t" falls through the switch and is ignored.
            try { msg = Json.Deserialize<ChatInbound>(json); }
            catch { Logging.Write(LogLevel.Debugging, "[CHAT] bad frame: {0}", json); return; }

            switch (msg?.t)
            {
                case "hello":   SendWhoami(session); break;
                case "cmdlist": SendCmdList(session, msg.prefix ?? ""); break;
                // A missing channel defaults to "global" and missing text to an empty string,
                // which HandleChat then discards.
                case "chat":    HandleChat(session, msg.ch ?? "global", msg.msg ?? ""); break;
                case "console": HandleConsole(session, msg.msg ?? ""); break;
                case "conlist": SendConsoleCatalog(session); break;
                case "formlookup": SendFormLookup(session, msg.msg ?? ""); break;
                case "forminfo": SendFormInfo(session, msg.msg ?? ""); break;
            }
        }

        // the console tab's tree: name, brief, args, paged. A catalogue failure falls
        // back to empty pages instead of leaving the loading note up forever.
        private void SendConsoleCatalog(AccountSession session)
        {
            List<string> rows;
            try
            {
                // Each row is command, description and arguments joined by tabs, filtered by the
                // caller's role.
                rows = commandService.GetCatalog(session.AccountInfo?.Role)
                                     .Select(c => $"{c.Command}\t{c.Description}\t{c.Arguments}").ToList();
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Debugging, "[CONSOLE] catalogue failed: {0}", ex.Message);
                rows = new List<string>();
            }
            const int maxPage = 32 * 1024;
            var page = new List<string>();
            int size = 0;
            bool first = true;
            foreach (string row in rows)
            {
                // Sizes are counted in chars, with 4 added per row. With 10,000-char rows, three
                // rows reach 30,012, and a fourth would pass 32,768, so the three are sent first.
                // A single oversized row still goes out alone, because the page must hold
                // something before a flush.
                if (size + row.Length > maxPage && page.Count > 0)
                {
                    // Only the first page carries reset=true, telling the client to clear its
                    // tree; later pages append.
                    SendJson(session.ChatSocket, new { t = "conlist", reset = first, items = page });
                    page = new List<string>();
                    size = 0;
                    first = false;
                }
                page.Add(row);
                size += row.Length + 4;
            }
            // The final send always happens, so an empty or failed catalogue still delivers one
            // reset page with no items.
            SendJson(session.ChatSocket, new { t = "conlist", reset = first, items = page });
        }

        // One form id -> what the ESM record says, for the form-info window.
        private void SendFormInfo(AccountSession session, string idText)
        {
            // The id is parsed as hex, with no "0x" prefix allowed, after trimming; an unparsable
            // id or zero gets no reply at all.
            if (!uint.TryParse(idText.Trim(), System.Globalization.NumberStyles.HexNumber,
                               System.Globalization.CultureInfo.InvariantCulture, out uint form) || form == 0) return;
            if (world == null) world = ServiceHost.GetService<WorldStateService>();
            var esm = world?.ESM;
            // Also no reply while the raw ESM isn't loaded, so the client must handle silence.
            if (esm == null || !esm.RawEsmReady) return;
            var rec = esm.GetRawForm(form);
            uint baseId = 0;
            // A placed reference reports its base object; a COBJ record reports the form in its
            // CNAM field. Either one becomes the "created" entry, and with neither, created is
            // "00000000" and its names are empty.
            if (rec is Logic.ESM.Raw.TESObjectREFR refr) baseId = refr.BaseObjectFormId;
            else if (rec?.Signature == "COBJ") baseId = rec.GetFormId("CNAM") ?? 0;
            var baseRec = baseId != 0 ? esm.GetRawForm(baseId) : null;
            SendJson(session.ChatSocket, new
            {
                t = "forminfo",
                id = form.ToString("X8"),
                edid = rec?.EditorId ?? "",
                sig = rec?.Signature ?? "",
                name = rec == null ? "" : (esm.GetRawName(form) ?? ""),
                created = baseId.ToString("X8"),
                cedid = baseRec?.EditorId ?? "",
                cname = baseRec == null ? "" : (esm.GetRawName(baseId) ?? ""),
            });
        }

        private void SendFormLookup(AccountSession session, string idText)
        {
            if (!uint.TryParse(idText.Trim(), System.Globalization.NumberStyles.HexNumber,
                               System.Globalization.CultureInfo.InvariantCulture, out uint form) || form == 0) return;
            if (world == null) world = ServiceHost.GetService<WorldStateService>();
            var esm = world?.ESM;
            if (esm == null || !esm.RawEsmReady) return;

            // the editor id and record type ride every answer, so the console can show
            // "011E20FE WeaponRadar 'caps01DEATH'" instead of a bare hex number.
            System.Func<uint, string> describe = id =>
            {
                var r = esm.GetRawForm(id);
                if (r == null) return $"{id:X8}";
                string name = esm.GetRawName(id);
                return $"{id:X8} {r.Signature} '{r.EditorId ?? "-"}'" +
                       (string.IsNullOrEmpty(name) ? "" : $" \"{name}\"");
            };

            var raw = esm.GetRawForm(form);
            uint placedIn = 0, baseId = 0;
            if (raw is Logic.ESM.Raw.TESObjectREFR refr) baseId = refr.BaseObjectFormId;

            // Live objects are searched only when the id isn't in the ESM, so it can describe
            // runtime-spawned forms; actors are tried before world objects.
            var live = raw == null ? (world.ActorManager?.GetActor(form) ?? world.GetObject(form)) : null;
            if (live != null)
            {
                // A live object whose originalFormID differs from the asked id was placed from
                // that original record, and it is reported as "placed from".
                placedIn = live.originalFormID != form ? live.originalFormID : 0;
                baseId = live.GetComponent<Logic.Data.Snapshots.Components.TESObjectREFRCoreSnapshotComponent>()?.BaseObjectID ?? 0;
                // When the snapshot carries no base id, the base is taken from the original
                // placing reference instead.
                if (baseId == 0 && placedIn != 0 &&
                    esm.GetRawForm(placedIn) is Logic.ESM.Raw.TESObjectREFR p) baseId = p.BaseObjectFormId;
            }

            var sb = new StringBuilder();
            // Yields one console line such as "  FF000123 (not in the ESM) placed from ... -> base
            // ...", with each clause present only when its id is non-zero.
            sb.Append(raw != null ? "  " + describe(form) : $"  {form:X8} (not in the ESM)");
            if (placedIn != 0) sb.Append($" placed from {describe(placedIn)}");
            if (baseId != 0) sb.Append($" -> base {describe(baseId)}");
            SendJson(session.ChatSocket, new { t = "console", text = sb.ToString() });
        }

        public void SetConsoleTarget(AccountSession session, uint formId)
        {
            if (session == null) return;
            // Setting 0 turns targeting off in effect, because ExecuteConsoleLine ignores a zero
            // target.
            consoleTargets.GetOrCreateValue(session).Value = formId;
            Logging.Write(LogLevel.Debugging, "[CONSOLE] target for {0} = {1:X8}",
                                         session.AccountInfo?.Username, formId);
        }

        // a line as typed, with an optional leading '/'.
        // `output` gets one string per reply line, in order.
        public bool ExecuteConsoleLine(AccountSession session, string line, System.Action<string> output)
        {
            line = (line ?? string.Empty).Trim().TrimStart('/');
            // Returns true, meaning handled with no output, for an empty line or a session without
            // account info; false is returned only when no translation exists.
            if (line.Length == 0 || session?.AccountInfo == null) return true;
            if (world == null) world = ServiceHost.GetService<WorldStateService>();

            string cmdName = SplitCommand(line).Name;
            // Mod commands bypass the console vocabulary entirely and run as typed.
            if (world?.Mods?.Commands.Has(cmdName) == true)
            {
                RunSessionCommand(session, "/" + line, output);
                return true;
            }

            // the line goes through the console vocabulary; with an inspected form,
            // the form's reading wins when every translated line names that form.
            string caller = session.AccountInfo.Username;
            // The translator gets callbacks to check whether a name has a session and to list the
            // caller's team, so team-wide or by-name console forms can expand to several lines.
            List<string> TranslateConsoleLine(string text) =>
                commandService.TranslateConsoleLine(text, caller,
                                                    name => accountService.GetAccountSessionByUsername(name) != null,
                                                    () => TeamUsernames(session));
            List<string> translated = null;
            // Only a name without a dot is retried with the target prefixed. With target 0001ABCD,
            // "disable" is tried as "0001ABCD.disable" and kept only if every resulting line
            // mentions 0001ABCD; otherwise the plain line is translated.
            if (!cmdName.Contains('.') && consoleTargets.TryGetValue(session, out var tgt) && tgt.Value != 0)
            {
                string formCmd = tgt.Value.ToString("X8") + "." + line;
                var formT = TranslateConsoleLine(formCmd);
                if (formT.Count > 0 && formT.All(l => l.Contains(tgt.Value.ToString("X8"),
                                                                  StringComparison.OrdinalIgnoreCase)))
                    translated = formT;   // an inspected form claims the line
            }
            translated ??= TranslateConsoleLine(line);
            if (translated.Count == 0) return false;   // nothing knows this name
            foreach (string t in translated)
            {
                Logging.Write(LogLevel.Debugging, "[CONSOLE] {0} -> {1} from {2}",
                                                  line, t, caller);
                // Each translated line is echoed with "-> " only when it differs from what was
                // typed, ignoring case, and is then run in order.
                if (!string.Equals(t, line, System.StringComparison.OrdinalIgnoreCase))
                    output("-> " + t);
                RunSessionCommand(session, "/" + t, output);
            }
            return true;
        }

        private IEnumerable<string> TeamUsernames(AccountSession session)
        {
            uint team = session.ActiveActor?.TeamId ?? 0;
            // Without a team only the caller's own name is returned; with one, every active
            // session on the same team, the caller included.
            if (team == 0) return new[] { session.AccountInfo.Username };
            return accountService.ActiveSessions.Values
                                 .Where(s => (s.ActiveActor?.TeamId ?? 0) == team && s.AccountInfo != null)
                                 .Select(s => s.AccountInfo.Username).ToList();
        }

        private void RunSessionCommand(AccountSession session, string message, System.Action<string> output)
        {
            if (world == null) world = ServiceHost.GetService<WorldStateService>();
            var parsed = SplitCommand(message);
            // Mod commands take precedence over CommandService for both chat and console input,
            // and their reply lines are passed to output one by one.
            if (world?.Mods?.Commands.TryDispatch(parsed.Name, session, parsed.Args, out string modReply) == true)
            {
                if (!string.IsNullOrEmpty(modReply))
                    foreach (string line in modReply.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        output(line);
                return;
            }
            // a bare `tcl` in the console flips you, since typing your own name
            // back is a chore.
            if (string.Equals(parsed.Name, "tcl", StringComparison.OrdinalIgnoreCase) && parsed.Args.Length == 0)
                message = "/tcl " + session.AccountInfo.Username;
            // The reply is split on every CR or LF and blank lines are dropped, so output is never
            // called with an empty string.
            string result = commandService.Execute(session.AccountInfo.Role, message);
            if (!string.IsNullOrEmpty(result))
                foreach (string line in result.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    output(line);
        }

        private void HandleConsole(AccountSession session, string line)
        {
            // Each reply line becomes its own "console" frame, sent as it is produced.
            bool handled = ExecuteConsoleLine(session, line,
                               text => SendJson(session.ChatSocket, new { t = "console", text = text }));
            // not one of ours: goes back to the client as unknown.
            if (!handled)
                SendJson(session.ChatSocket, new
                {
                    t = "console",
                    unknown = true,
                    cmd = (line ?? string.Empty).Trim().TrimStart('/'),
                });
        }

        private void HandleChat(AccountSession session, string channel, string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            // The display name falls back to "Player" when the session has no active actor, and
            // mod events and logs see that name too.
            string from = session.ActiveActor?.Name ?? "Player";

            if (message.StartsWith("/"))
            {
                // same commands as the console tab, typed in chat instead
                Logging.Write(LogLevel.Debugging, "[CHAT] command {0} from {1}", message, from);
                // Replies go only to the sender, as "system" frames, and the text is neither
                // filtered nor broadcast.
                RunSessionCommand(session, message, line =>
                    SendJson(session.ChatSocket, new { t = "system", text = line }));
                return;
            }

            if (world == null) world = ServiceHost.GetService<WorldStateService>();
            // scripts may cancel or rewrite the line before the filter and the fan-out
            if (world?.Mods?.Events.HasHandlers("chat") == true)
            {
                var e = world.Mods.Events.Raise("chat", new ModSupport.ChatEvent(from, message));
                if (e.cancelled) return;
                message = e.message ?? message;
            }
            if (Settings.Instance.UseProfanityFilter && badWordMatchers != null)
                message = FilterMessage(message);

            bool party = channel == "party";
            uint team = session.ActiveActor?.TeamId ?? 0;
            // Party chat without a team goes nowhere; the sender gets a notice instead.
            if (party && team == 0)
            {
                SendJson(session.ChatSocket, new { t = "system", text = "You are not in a team." });
                return;
            }

            // Party messages carry type 4 and all others type 1, matching ChatMessageType.Party
            // and Global; any channel name other than "party" goes to every session.
            var msg = new { t = "msg", ch = channel, from, type = party ? 4 : 1, text = message };
            // Unlike ParseChat, the sender is not skipped, so it gets its own message back, as
            // filtered, from the server.
            foreach (var s in accountService.ActiveSessions.Values)
            {
                if (s.ChatSocket == null) continue;
                // Only sessions whose actor has the sender's non-zero team id get party messages.
                if (party && (s.ActiveActor?.TeamId ?? 0) != team) continue;
                SendJson(s.ChatSocket, msg);
            }
            Logging.Write(LogLevel.Info, "[CHAT] [{0}] {1}: {2}", channel, from, message);
        }

        // every connected chat client, on both chat paths
        public void BroadcastServerMessage(string text, string from = "SERVER")
        {
            var msg = new { t = "msg", ch = "global", from, type = (int)ChatMessageType.Global, text = text };
            foreach (var session in accountService.ActiveSessions.Values)
            {
                if (session.ChatSocket != null) SendJson(session.ChatSocket, msg);
            }

            // The legacy copy is built once and written unframed to each ChatInstance stream; one
            // failed stream is logged without stopping the rest.
            byte[] line = Encoding.UTF8.GetBytes(GetFullString(ChatMessageType.Global, text, from));
            foreach (ChatInstance user in users.ToList())
            {
                try
                {
                    user.Stream.Write(line);
                    user.Stream.Flush();
                }
                catch (Exception ex)
                {
                    Logging.Write(LogLevel.Debugging, "[CHAT] server.say write failed: {0}", ex.Message);
                }
            }

            Logging.Write(LogLevel.Info, "[CHAT] [server.say] {0}", text);
        }

        public void SendServerMessage(AccountSession session, string text, string from = "SERVER")
        {
            if (session == null || string.IsNullOrEmpty(text)) return;
            if (session.ChatSocket != null)
            {
                SendJson(session.ChatSocket, new
                {
                    t = "msg",
                    ch = "global",
                    from,
                    type = (int)ChatMessageType.Global,
                    text,
                });
            }

            // On the legacy path the recipient is found by actor name, ignoring case, so a session
            // with no actor name gets only the JSON copy.
            string name = session.ActiveActor?.Name;
            if (string.IsNullOrEmpty(name)) return;
            byte[] line = Encoding.UTF8.GetBytes(GetFullString(ChatMessageType.Global, text, from));
            foreach (ChatInstance user in users.ToList())
            {
                if (!string.Equals(user.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    user.Stream.Write(line);
                    user.Stream.Flush();
                }
                catch (Exception ex)
                {
                    Logging.Write(LogLevel.Debugging, "[CHAT] private server message write failed: {0}", ex.Message);
                }
            }
        }

        private void SendWhoami(AccountSession session)
        {
            SendJson(session.ChatSocket, new
            {
                t = "whoami",
                name = session.ActiveActor?.Name ?? "Player",
                role = session.AccountInfo?.Role,
                team = (session.ActiveActor?.TeamId ?? 0) != 0,
            });
        }

        private void SendCmdList(AccountSession session, string prefix)
        {
            List<string> nodes;
            // A failed lookup sends an empty list, so the client's request is still answered.
            try { nodes = commandService.GetNodes(prefix); }
            catch { nodes = new List<string>(); }
            SendJson(session.ChatSocket, new { t = "cmdlist", items = nodes });
        }

        public void SendScoreboardFeed(AccountSession session, string feed)
        {
            if (session?.ChatSocket == null || string.IsNullOrEmpty(feed)) return;
            // feed is a ready-made JSON array
            SendText(session.ChatSocket, "{\"t\":\"scoreboard\",\"feed\":" + feed + "}");
        }
    }
}
