using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using Server76.Logic.Common;
using Server76.Logic.Common.Commands;
using Server76.Logic.Data;
using Server76.Logic.Data.Models;
using Server76.Logic.Data.WebMessages.Messages;
using Server76.Logic.MultiNode;
using Server76.Logic.NetworkHandling;

namespace Server76.Logic.Services.ServiceClasses
{
    public class AccountService : ServiceBase
    {
        private PlayerDataService dataService;
        
        internal static readonly object MutationGate = new();

        private static readonly TimeSpan CachedTokenLifetime = TimeSpan.FromDays(7);
        
        // AccountId + AccountSession
        public ConcurrentDictionary<uint, AccountSession> ActiveSessions { get; private set; }
        // AccountId / Count
        public ConcurrentDictionary<uint, int> InvalidLoginDelay { get; set; }
        // Longest wrong-password delay in seconds, so the answer still comes within the launcher's 12-second request timeout.
        private const int InvalidLoginMaxDelay = 8;
        
        public AccountService() 
        {
            Logging.Write(LogLevel.Verbose, "Initializing Account handling...");
            ActiveSessions = new ConcurrentDictionary<uint, AccountSession>();
            InvalidLoginDelay = new ConcurrentDictionary<uint, int>();
        }
        
        public override void Init()
        {
            dataService = ServiceHost.GetService<PlayerDataService>();
        }

        public override void Dispose()
        {
            base.Dispose();
   
            ActiveSessions?.Clear();
            ActiveSessions = null;
            this.dataService = null;
            
            InvalidLoginDelay = null;
            ActiveSessions = null;
        }

        public int ActivePlayers
        {
            get
            {
                return ActiveSessions?.Count ?? 0;
            }
        }

        [Command("players.list", "admin", "Shows all connected players")]
        public string GetActivePlayers()
        {
            if (ActiveSessions.Count > 0)
            {
                var reply = new StringBuilder();
                reply.AppendLine($"Total accounts active: {this.ActiveSessions.Count}");
                reply.AppendLine("Account\t\tPlayer\tLevel\tClientId");
                reply.AppendLine("-------------------------------------");
                foreach (var sessionInfo in ActiveSessions)
                {
                    reply.AppendLine($"{sessionInfo.Value.AccountInfo.Username}\t\t{sessionInfo.Value.PlayerSession?.Name}\t{sessionInfo.Value.PlayerSession?.Level}\t{sessionInfo.Value.ClientId}");
                }
                return reply.ToString();
            }

            return "There are no active player sessions";
        }

        public void Ban(uint accountId, bool unban = false, string reason = "")
        {
            Logging.Write(LogLevel.Verbose, "Account {0} has been {1}", accountId, unban ? "unbanned" : "banned");

            var banInfo = dataService.QueryOne<BannedAccount>(item => item.AccountId == accountId);
            
            if (unban)
            {
                if (banInfo != null)
                {
                    dataService.Delete<BannedAccount>(banInfo);
                }
                else
                {
                    Logging.Write(LogLevel.Warn, "Trying to unban account {0} but it wasn't banned.", accountId);
                }
                return;
            }
            
            if (!unban)
            {
                if (banInfo == null)
                {
                    dataService.Add(new BannedAccount()
                    {
                        AccountId = accountId,
                        DateBanned = DateTime.UtcNow,
                        Reason = reason
                    });
                    
                    // Drop every cached session token for this account so it can't log
                    // back in from a persisted token without going through the ban check again.
                    foreach (var cachedToken in dataService.Query<CachedSessionToken>(item => item.AccountId == accountId))
                    {
                        dataService.Delete(cachedToken);
                    }
                }
                else
                {
                    Logging.Write(LogLevel.Warn, "Trying to ban account {0} but it already banned.", accountId);
                }
            }
        }

        public void DisconnectClient(AccountSession account)
        {
            if (account != null)
            {
                Logging.Write(LogLevel.Verbose, "Account {0}, Character {1} has been forcefully disconnected", account.AccountInfo.Id, account.AccountInfo.DisplayName);

                // Tell friends we're offline BEFORE the session loses its PlayerSession reference,
                // otherwise friends still see us as online until the next presence resync.
                try { PresenceBroadcaster.BroadcastOffline(account); }
                catch { /* best-effort; never block a kick on a notification failure */ }

                account.Disconnect(reason: "kick");
                if (!ActiveSessions.TryRemove(account.AccountInfo.Id, out _))
                {
                    Logging.Write(LogLevel.Warn, "Failed to remove account session ID {0}, DName {1}", account.AccountInfo.Id, account.AccountInfo.DisplayName);
                }
            }
        }

        /// Drops an account session whose client already disconnected.
        public void RemoveIfStillDisconnected(AccountSession session)
        {
            if (session?.AccountInfo == null || !session.IsDisconnected)
                return;

            // Conditional remove: only the exact session the (stale) snapshot referred to.
            // A plain remove-by-key could delete a fresh session that reconnected meanwhile.
            if (ActiveSessions.TryRemove(new KeyValuePair<uint, AccountSession>(session.AccountInfo.Id, session)))
            {
                Logging.Write(LogLevel.Debug, "Reaped disconnected session for account {0} ({1})",
                    session.AccountInfo.Id, session.AccountInfo.Username);
            }
        }

        public IEnumerable<Player> GetAccountPlayers(uint accountId)
        {
            return dataService.Query<Player>(item => item.AccountId == accountId);
        }

        public AccountSession GetSessionByEndPoint(EndPoint sender)
        {

            return ActiveSessions.Where(item => Equals(item.Value.UDPEndPoint, sender)).FirstOrDefault().Value;
        }

        public AccountSession GetSessionByClientId(ushort clientId)
        {

            return ActiveSessions.Where(item => item.Value?.ClientId == clientId).FirstOrDefault().Value;
        }
        
        public AccountSession GetSessionByBuid(Guid buid)
        {
            return ActiveSessions.Where(item =>
            {
                var account = item.Value;
                if (account == null)
                    return false;

                return account.AccountInfo.MasterUidAndBuid == buid;
            }).FirstOrDefault().Value;
        }

        public Account GetAccountById(uint accountId)
        {
            return dataService.Get<Account>(accountId);
        }
        
        public AccountSession GetAccountByGUID(string guid)
        {
            var realGuid = Guid.Parse(guid);
            var account = dataService.Query<Account>(item => item.MasterUidAndBuid == realGuid).FirstOrDefault();
            if (account != null)
            {
                return AssignSession(account, false);
            }
            return null;
        }
        
        
        public Account GetAccountDataByGUID(string guid)
        {
            var realGuid = Guid.Parse(guid);
            var account = dataService.Query<Account>(item => item.MasterUidAndBuid == realGuid).FirstOrDefault();
            if (account != null)
            {
                return account;
            }
            return null;
        }

        public int GetPlayerCount(uint accountId)
        {
            return GetAccountPlayers(accountId).Count();
        }

        public IEnumerable<Account> GetAccounts()
        {
            if (this.dataService == null)
            {
                this.dataService = ServiceHost.GetService<PlayerDataService>();
            }
            
            return dataService.GetAll<Account>();
        }
        
        public AccountSession Login(string username, string password, bool expectingSession = false)
        {
            username = username.ToLower();
            Account account = dataService.QueryOne<Account>(item => item.Username.ToLower() == username.ToLower());
            
            if (account == null)
            {
                if (Settings.Instance.CreateAccountOnNonExist && !Settings.Instance.WhitelistOnly && !expectingSession)
                {
                    account = this.CreateAccount(username, password, "", "*");
                }
                else
                {
                    Logging.Write(LogLevel.Warn, "User [" + username + "] tried to login but this account does not exist.");
                }
            }
            else if (this.dataService.Query<BannedAccount>(item => item.AccountId == account.Id).FirstOrDefault() != null)
            {
                Logging.Write(LogLevel.Warn, "User [" + username + "] tried to login but this account is banned");
                account = null;
            }
            else if (!PasswordHash.ValidatePassword(password, account.Password))
            {
                //increase delay on every invalid password entered: none for the first, then 1, 2, 4... seconds up to InvalidLoginMaxDelay
                int delay = InvalidLoginDelay.AddOrUpdate(account.Id, 0, (_, seconds) => Math.Clamp(seconds * 2, 1, InvalidLoginMaxDelay));
                Thread.Sleep(delay * 1000);

                Logging.Write(LogLevel.Warn, "User [" + username + "] tried to login with a wrong password.");
                account = null;
            }

            if (account != null)
            {
                //remove invalid delay if correct password has been supplied
                if (InvalidLoginDelay.ContainsKey(account.Id))
                {
                    InvalidLoginDelay.TryRemove(account.Id, out _);
                }

                return AssignSession(account, expectingSession);
            }

            return null;
        }

        public AccountSession WebLogin(string username, string password)
        {
            return this.Login(username, password, true);
        }

        public void UpdateAccount(uint id, string username, string password, string displayname)
        {
            // Hold the account off local dispatch for the whole read-modify-write so a
            // concurrent login/profile mutation on this account cannot interleave.
            using (SessionOwnership.EnterLocalMutation(id))
            {
                var account = dataService.Get<Account>(id);
                account.Username = username;
                account.Password = PasswordHash.HashPassword(password);
                account.DisplayName = displayname;
                dataService.Update(account);
            }
        }

        public bool DeleteAccount(Account account)
        {
            using (SessionOwnership.EnterLocalMutation(account.Id))
            {
                dataService.Delete(account);
                return true;
            }
        }

        public Account CreateAccount(string username, string password, string displayName = "", string role = "*")
        {
            // Single-writer: concurrent web/CLI/login-driven creation must not race the
            // check-then-insert and create two accounts with the same Username.
            lock (MutationGate)
            {
                return CreateAccountCore(username, password, displayName, role);
            }
        }

        private Account CreateAccountCore(string username, string password, string displayName, string role)
        {
            if (displayName == string.Empty)
            {
                displayName = username;
            }

            Logging.Write(LogLevel.Verbose, " ! Creating account [" + username + "]");

            if (AccountExists(username))
            {
                Logging.Write(LogLevel.Warn, "Tried to create account {0} but this one already exists!", username);
                return null; // Return null or handle if an account with the username already exists
            }

            Account newAccount = new Account()
            {
                Username = username,
                Password = PasswordHash.HashPassword(password),
                MasterUidAndBuid = Guid.NewGuid(),
                SubscriptionId = Guid.NewGuid(),
                DisplayName = displayName,
                IsAdmin = false,
                Role = role
            };

            dataService.Add(newAccount);
            return newAccount;
        }

        public bool AccountExists(string username)
        {
            return dataService.Query<Account>(item => item.Username.ToLower() == username.ToLower()).Any();
        }

        public Account GetAccountByUsername(string username)
        {
            return dataService.Query<Account>(item => item.Username.ToLower() == username.ToLower()).FirstOrDefault();
        }
        
        /// Get session data by player name
        public AccountSession GetAccountByPlayername(string name)
        {
            name = name.ToLower();
            return ActiveSessions.Where(item => item.Value.AccountInfo.DisplayName.ToLower() == name).FirstOrDefault().Value;
        }
        
        /// Get session data by account username
        public AccountSession GetAccountSessionByUsername(string name)
        {
            name = name.ToLower();
            return ActiveSessions.Where(item => item.Value.AccountInfo.Username.ToLower() == name).FirstOrDefault().Value;
        }
        
        /// Change an account's admin role by either adding or removing the role
        public bool SetRole(string username, string role, bool add = true)
        {
            username = username.ToLower();
            var result = false;
            var newRoleString = string.Empty;
            var account = this.dataService.Query<Account>(item => item.Username.ToLower() == username).FirstOrDefault();
            if (account != null)
            {
                // Serialize against a concurrent mutation and re-read the row, otherwise the
                // stale in-memory account.Update() can clobber a role/profile change made by
                // another node session (lost admin elevation / usurped login).
                using (SessionOwnership.EnterLocalMutation(account.Id))
                {
                    account = this.dataService.Get<Account>(account.Id);
                    if (add && !account.Role.Split(';').Contains(role))
                    {
                        account.Role = account.Role + ";" + role;
                        newRoleString = account.Role;
                        result = true;
                        Logging.Write(LogLevel.Verbose, "Added admin role to user {0}", username);
                    }
                    else if (!add && account.Role.Split(';').Contains(role))
                    {
                        account.Role = string.Join(";", account.Role.Split(';').Where(r => r != role));
                        newRoleString = account.Role;
                        result = true;
                        Logging.Write(LogLevel.Verbose, "Removed admin role from user {0}", username);
                    }

                    if (result)
                    {
                        this.dataService.Update(account);

                        // Refresh an active session's role too, still under the mutation lock so
                        // the persisted row and the session snapshot cannot diverge.
                        var activeSession = ActiveSessions.Where(item => item.Value.AccountInfo.Username.ToLower() == username).FirstOrDefault();

                        if (activeSession.Value != null)
                        {
                            Logging.Write(LogLevel.Verbose, "Applied new role to active session for user {0}", username);
                            activeSession.Value.AccountInfo.Role = newRoleString;
                        }
                    }
                }
            }
            else
            {
                Logging.Write(LogLevel.Warn, "Can't set role - User {0} does not exist", username);
            }

            return result;
        }

        public void NotifyExit(Guid buid)
        {
            var session = ActiveSessions.Where(item => item.Value.AccountInfo.MasterUidAndBuid == buid).FirstOrDefault();
            if (session.Value != null)
            {
                Logging.Write(LogLevel.Verbose, "NotifyExit - Session found that's linked to account {0}, char {1}", session.Value.AccountInfo.Id, session.Value.PlayerSession?.Id);
                session.Value.Disconnect(false, "logout");
            }
        }
        
        public bool IsActive(int playerId, int accountId)
        {
            return ActiveSessions.Where(item => item.Value.AccountInfo.Id == accountId && item.Value.PlayerSession?.Id == playerId).Any();
        }

        public AccountSession GetSessionByToken(string sessionToken)
        {
            if (string.IsNullOrEmpty(sessionToken))
            {
                return null;
            }

            return ActiveSessions.Values.FirstOrDefault(s => s != null && s.Token == sessionToken)
                ?? RecoverSessionByToken(sessionToken);
        }

        /// Persist the session's token so the login survives a server restart..
        public void PersistSessionToken(AccountSession session)
        {
            if (session?.AccountInfo == null || string.IsNullOrEmpty(session.Token) || dataService == null || !dataService.Loaded)
            {
                return;
            }

            try
            {
                var now = DateTime.UtcNow;

                // One cached token per account: drop any earlier token, plus expired rows.
                foreach (var stale in dataService.Query<CachedSessionToken>(item => item.AccountId == session.AccountInfo.Id || item.ExpiresUtc <= now))
                {
                    dataService.Delete(stale);
                }

                dataService.Add(new CachedSessionToken()
                {
                    AccountId = session.AccountInfo.Id,
                    Token = session.Token,
                    LoginClientId = session.LoginClientId,
                    Language = session.Language,
                    ExpiresUtc = now + CachedTokenLifetime
                });
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Warn, "Failed to persist session token for account {0}: {1}", session.AccountInfo.Id, ex);
            }
        }
        
        private AccountSession RecoverSessionByToken(string sessionToken)
        {
            if (dataService == null || !dataService.Loaded)
            {
                return null;
            }

            try
            {
                var cached = dataService.QueryOne<CachedSessionToken>(item => item.Token == sessionToken);
                if (cached == null)
                {
                    return null;
                }

                if (cached.ExpiresUtc <= DateTime.UtcNow)
                {
                    dataService.Delete(cached);
                    return null;
                }

                var account = dataService.Get<Account>(cached.AccountId);
                if (account == null || dataService.Exists<BannedAccount>(item => item.AccountId == cached.AccountId))
                {
                    return null;
                }

                var session = AssignSession(account, expectingSession: true);

                // AssignSession reuses an existing (possibly fresh-token) session; only stamp the
                // recovered token/client id onto one that doesn't have it yet.
                if (string.IsNullOrEmpty(session.Token))
                {
                    session.SetToken(sessionToken);
                    session.SetClientID(cached.LoginClientId);
                    if (!string.IsNullOrEmpty(cached.Language))
                    {
                        session.SetLanguage(cached.Language);
                    }

                    Logging.Write(LogLevel.Verbose, "Recovered session for account {0} ({1}) from cached token", account.Id, account.Username);
                }

                // Two stale tokens for the same account would otherwise stamp the same
                // session with whichever lands first; only honor the one asked for.
                return session.Token == sessionToken ? session : null;
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Warn, "Session token recovery failed: {0}", ex);
                return null;
            }
        }
        
        /// Called when the server first starts.  This isn't called on a timer like other purge automation
        /// because it's assumed the server was shutdown cleanly and made it through the session cleanup routine.
        /// Occasionally if the server wasn't terminated gracefully, vestigial incomplete Player records may exist.
        public void PurgePlayers()
        {
            Logging.Write(LogLevel.Verbose, "Checking for stale player records..");

            if (this.dataService == null)
                return;

            // Only ever dispose a player that is genuinely still incomplete (a vestigial record
            // from an unclean shutdown).
            foreach (var candidate in this.dataService.GetAll<Player>())
            {
                if (candidate.IsComplete)
                    continue;

                // Under a real mutation right now: skip rather than wait, the next startup
                // pass will catch it if it's still incomplete.
                if (!SessionOwnership.TryEnterLocalMutation(candidate.AccountId, out var mutation))
                    continue;

                using (mutation)
                {
                    // Re-read so a concurrent DB edit (e.g. GM setcash marking the row complete)
                    // isn't deleted off the list snapshot.
                    var player = dataService.Get<Player>(candidate.Id);
                    if (player != null && !player.IsComplete)
                    {
                        dataService.Delete(player);
                    }
                }
            }
        }

        public void DeletePlayer(uint accountId, uint id)
        {
            // Serialize with a concurrent login/creation/save for the same account.
            using (SessionOwnership.EnterLocalMutation(accountId))
            {
                if (Settings.Instance.SecondaryNode != null)
                {
                    ServiceHost.GetService<NodeSessionService>().QueueDeletion(accountId, id);
                }

                DeletePlayerCore(accountId, id);
            }
        }

        /// Delete the primary row of a player whose session is authoritative on the secondary.
        internal void DeleteTransferredPlayer(SessionTransfer transfer)
        {
            DeletePlayerCore(transfer.Payload.Account.Id, transfer.Payload.PlayerId);
        }

        private void DeletePlayerCore(uint accountId, uint id)
        {
            var player = dataService.Get<Player>(id);
            if (player != null && player.AccountId == accountId)
            {
                Logging.Write(LogLevel.Verbose, "Deleting player {0} for account {1}", id, accountId);
                dataService.Delete(player);
            }
        }

        public AccountSession GetSessionById(uint accountId, uint playerId)
        {
            // Locate the specific account + character
            var accountAndPlayer = ActiveSessions.FirstOrDefault(item =>
                item.Value.AccountInfo.Id == accountId &&
                item.Value.PlayerSession?.Id == playerId);

            // If we found a match, always return the AccountSession
            if (accountAndPlayer.Value != null)
            {
                return accountAndPlayer.Value;
            }

            // Otherwise, no matching account is active
            return null;
        }

        public AccountSession GetSessionById(uint accountId)
        {
            // Locate the specific account, ignore if PlayerSession is null
            var accountAndPlayer = ActiveSessions.FirstOrDefault(item =>
                item.Value.AccountInfo.Id == accountId);

            // If we found a match, always return the AccountSession
            if (accountAndPlayer.Value != null)
            {
                return accountAndPlayer.Value;
            }

            // Otherwise, no matching account is active
            return null;
        }

        private AccountSession AssignSession(Account account, bool expectingSession)
        {
            if (ActiveSessions.ContainsKey(account.Id))
            {
                if (!expectingSession)
                {
                    Logging.Write(LogLevel.Warn, $"Active session already available for account id {account.Id}");
                }
            }
            else
            {
                Logging.Write(LogLevel.Debug, "Creation session for account {0} ({1})", account.Id, account.Username);
                ActiveSessions.TryAdd(account.Id, new AccountSession(account));
            }
            return ActiveSessions[account.Id];
        }
    }
}
