/*
 * Handles sign-in to the game accounts service, the saved-account lists and the signup form. Saved
 * passwords live in the state's accounts object, encrypted with Dpapi. Picking an account in
 * either dropdown decrypts its password into the password box and calls DoLogin. DoLogin posts the
 * credentials to the accounts API and, on success or on most failures, records the session user
 * and password that PLAY later uses. ShowSignup builds its dialog in code and posts the new
 * account to the signup endpoint.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using System.Net.Http.Json;

namespace GaldaZa.FO76Launcher;

public partial class MainWindow
{
    // --- account UI ---------------------------------------------------------
    private void Site_Click(object s, RoutedEventArgs e) => Open(cfg.websiteUrl);
    private void CreateAccount_Click(object s, RoutedEventArgs e) => ShowSignup();

    private void InitExtras()
    {
        Title = "DD-FO76 - " + cfg.serverName + " v" + Updater.CurrentText;
        SiteLink.Inlines.Clear();
        SiteLink.Inlines.Add(cfg.websiteUrl.Replace("https://", "").TrimEnd('/'));
        // a saved host override wins over launcher.json's serverHost
        var userHost = st["serverHostOverride"]?.GetValue<string>();
        // A non-empty saved override replaces serverHost in memory for this run. Without one, the
        // display falls back from serverHost to serverHostWan.
        if (userHost != null && userHost.Length > 0)
        {
            cfg.serverHost = userHost;
            ServerInfoBlock.Text = userHost + ":" + cfg.httpsPort;
        }
        else
        {
            ServerInfoBlock.Text = (cfg.serverHost ?? cfg.serverHostWan) + ":" + cfg.httpsPort;
        }
        UserBox.Text = st["lastUser"]?.GetValue<string>() ?? "";
        RefreshSaved();
        var last = UserBox.Text;
        // The last user is preselected only if a saved password exists for it. RefreshSaved has
        // already turned suppress off, so this selection fires Saved_Changed and signs in
        // automatically.
        if (Accounts()[last] != null) SavedBox.SelectedItem = last;
        RememberBox.IsChecked = true;
        // Pressing Enter in the password box starts a login; the task is not awaited.
        PassBox.KeyDown += (a, e) => { if (e.Key == System.Windows.Input.Key.Enter) _ = DoLogin(); };
        _ = LoadNews();
        if (string.IsNullOrEmpty(FolderBox.Text))
        {
            var suggested = Core.DefaultInstallFolder(cfg);
            Status.Text = "First run: install folder defaults to " + suggested
                + ". Use Install / Repair Client or Client folder...";
        }
    }

    /// <summary>
    /// Rebuilds the saved-account list in default string order and keeps the previous selection if
    /// it still exists. The suppress flag stops the clear and reselect from triggering a login.
    /// </summary>
    private void RefreshSaved()
    {
        suppress = true;
        var prev = SavedBox.SelectedItem as string;
        SavedBox.Items.Clear();
        foreach (var k in Accounts().Select(kv => kv.Key).OrderBy(k => k)) SavedBox.Items.Add(k);
        SavedBox.SelectedItem = prev != null && SavedBox.Items.Contains(prev) ? prev : null;
        // Both controls are disabled when there are no saved accounts.
        RemoveSavedBtn.IsEnabled = SavedBox.Items.Count > 0;
        SavedBox.IsEnabled = SavedBox.Items.Count > 0;
        suppress = false;
    }

    /// <summary>
    /// Selecting a saved account fills the fields and signs in. If the password cannot be decrypted
    /// (Unprotect returns null), it stops with a message instead.
    /// </summary>
    private void Saved_Changed(object s, SelectionChangedEventArgs e)
    {
        if (suppress || SavedBox.SelectedItem is not string u) return;
        var pw = Dpapi.Unprotect(Accounts()[u]?.GetValue<string>());
        if (pw == null) { LoginStatus.Text = "Could not unlock saved password for " + u + "; type it again."; return; }
        UserBox.Text = u;
        PassBox.Password = pw;
        RememberBox.IsChecked = true;
        _ = DoLogin();
    }

    private void RemoveSaved_Click(object s, RoutedEventArgs e)
    {
        // Removes the selected entry, or the typed name when nothing is selected. Only names
        // present in the accounts object can be removed.
        var u = SavedBox.SelectedItem as string ?? UserBox.Text.Trim();
        if (string.IsNullOrEmpty(u) || Accounts()[u] == null) { LoginStatus.Text = "Pick a saved account to remove."; return; }
        if (MessageBox.Show(this, "Forget saved account " + u + "?", "Remove", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // SaveState persists the removal before the list is rebuilt.
        Accounts().Remove(u);
        Core.SaveState(st);
        PassBox.Password = "";
        RefreshSaved();
        LoginStatus.Text = "Removed saved account " + u + ".";
    }

    /// <summary>
    /// The account dropdown lists New login first, then every saved account plus the current
    /// session user if that user is not saved, sorted ignoring case. It selects the session user,
    /// or New login when signed out. Forget is enabled only when the session user is saved.
    /// </summary>
    private void RefreshAcct()
    {
        suppress = true;
        AcctBox.Items.Clear();
        AcctBox.Items.Add(NewLogin);
        var keys = Accounts().Select(kv => kv.Key).ToList();
        if (sessionUser != null && !keys.Contains(sessionUser)) keys.Add(sessionUser);
        foreach (var k in keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase)) AcctBox.Items.Add(k);
        AcctBox.SelectedItem = sessionUser != null && AcctBox.Items.Contains(sessionUser) ? sessionUser : NewLogin;
        ForgetBtn.IsEnabled = sessionUser != null && Accounts()[sessionUser] != null;
        suppress = false;
    }

    /// <summary>
    /// Clears the session, so PLAY falls back to typed or saved credentials, and switches back to
    /// the login panel. The saved-list selection is cleared under suppress so no login starts.
    /// </summary>
    private void ShowLoginFields(string user)
    {
        sessionUser = sessionPass = null;
        PassBox.Password = "";
        UserBox.Text = user;
        suppress = true;
        SavedBox.SelectedItem = null;
        suppress = false;
        CharPanel.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
    }

    // The account dropdown quietly carries the session: pick a saved account to sign in, or "New login..."
    // to sign out and type a different username/password.
    private void Acct_Changed(object s, SelectionChangedEventArgs e)
    {
        // Picking the user who is already in session is ignored.
        if (suppress || AcctBox.SelectedItem is not string u || u == sessionUser) return;
        if (u == NewLogin)
        {
            ShowLoginFields("");
            RememberBox.IsChecked = true;
            LoginStatus.Text = "Type username and password. Tick Save credentials to remember on this PC.";
            UserBox.Focus();
            return;
        }
        // Decryption happens before the fields are reset. If it fails, the login fields still
        // appear with the user name filled in.
        var pw = Dpapi.Unprotect(Accounts()[u]?.GetValue<string>());
        ShowLoginFields(u);               // stage the credentials in the fields
        if (pw == null) { LoginStatus.Text = "Could not unlock saved password; type it again."; PassBox.Focus(); return; }
        PassBox.Password = pw;
        RememberBox.IsChecked = true;
        _ = DoLogin();
    }

    private void Forget_Click(object s, RoutedEventArgs e)
    {
        var u = sessionUser;
        // Only a signed-in user with a saved entry can be forgotten; the session itself stays
        // active.
        if (u == null || Accounts()[u] == null) { LoginStatus.Text = "This account isn't saved."; return; }
        if (MessageBox.Show(this, "Forget saved account " + u + " on this PC?", "Forget", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        Accounts().Remove(u);
        Core.SaveState(st);
        RefreshSaved();
        RefreshAcct();
        LoginStatus.Text = "Forgot saved account " + u + ".";
    }

    private void Logout_Click(object s, RoutedEventArgs e)
    {
        // Logging out only clears the session and fields; saved passwords are kept.
        ShowLoginFields("");
        RefreshAcct();
        RememberBox.IsChecked = true;
        LoginStatus.Text = "Logged out.";
    }
    private void Login_Click(object s, RoutedEventArgs e) => _ = DoLogin();

    /// <summary>
    /// Posts the credentials and decides how the session starts. Empty fields stop early, and the
    /// button stays disabled until the finally block. Every path that does not return early records
    /// sessionUser and sessionPass, stores lastUser, and saves the encrypted password when Remember
    /// is ticked.
    /// </summary>
    private async Task DoLogin()
    {
        var u = UserBox.Text.Trim();
        var p = PassBox.Password;
        if (u.Length == 0 || p.Length == 0) { LoginStatus.Text = "Enter username and password."; return; }
        LoginBtn.IsEnabled = false;
        LoginStatus.Text = "Logging in...";
        try
        {
            var (host, _) = Core.ResolveServer(cfg, st);
            AccResp? r = null; int statusCode = 0;
            // The management port is tried first, then the HTTPS port, stopping at the first 2xx.
            // statusCode is 0 only if no request got a response.
            foreach (var port in new[] { cfg.managementPort, cfg.httpsPort })
            {
                try
                {
                    var url = $"https://{host}:{port}{cfg.accountsApiPath}";
                    // Each attempt sends a JSON body. A thrown exception, such as the client's
                    // 12-second timeout, moves on to the next port.
                    using var resp = await Http.PostAsJsonAsync(url, new { username = u, password = p });
                    statusCode = (int)resp.StatusCode;
                    // The body is parsed case-insensitively whatever the status. A body that is
                    // not the expected JSON leaves r unchanged.
                    try { r = await resp.Content.ReadFromJsonAsync<AccResp>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); } catch { }
                    if (resp.IsSuccessStatusCode) break;
                }
                catch { }
            }

            // Only a successful response is authoritative. Anything else except 401 still lets
            // the player in locally: credentials are saved (DPAPI) and PLAY goes straight on.
            if (r == null || (statusCode != 0 && statusCode >= 400 && statusCode != 503 && statusCode != 404))
            {
                // Trace of the outcomes. A 401 enters the branch above and stops here. A 500 signs
                // in locally and shows the server's error text. No response at all (statusCode 0,
                // r null) signs in locally with the unreachable message. A 503 or 404 whose body
                // parsed skips the branch and takes the signed-in path below.
                if (statusCode == 401) { LoginStatus.Text = "Wrong username or password."; return; }
                // API offline or no account endpoint yet - save locally, connect anyway.
                sessionUser = u; sessionPass = p;
                st["lastUser"] = u;
                // If Dpapi.Protect returns null, saving is skipped without failing the login.
                if (RememberBox.IsChecked == true) { var enc = Dpapi.Protect(p); if (enc != null) Accounts()[u] = enc; }
                Core.SaveState(st);
                RefreshSaved(); RefreshAcct();
                LoginPanel.Visibility = Visibility.Collapsed;
                CharPanel.Visibility = Visibility.Visible;
                AccountBlock.Text = "Signed in as " + u;
                LoginStatus.Text = statusCode == 0 || statusCode == 404 || statusCode == 503
                    ? "Account service not reachable yet — credentials saved locally; Play still works."
                    : r?.error ?? $"Login response {statusCode}; Play still works.";
                return;
            }
            // The server's username, when present, becomes the session user and the key of the
            // saved entry.
            sessionUser = r.username ?? u;
            sessionPass = p;
            st["lastUser"] = sessionUser;
            if (RememberBox.IsChecked == true) { var enc = Dpapi.Protect(p); if (enc != null) Accounts()[sessionUser] = enc; }
            Core.SaveState(st);
            RefreshSaved();
            RefreshAcct();
            LoginPanel.Visibility = Visibility.Collapsed;
            CharPanel.Visibility = Visibility.Visible;
            AccountBlock.Text = "Signed in as " + sessionUser;
            LoginStatus.Text = "Logged in.";
        }
        catch (Exception ex)
        {
            // transport failure: let them in anyway with their credentials
            sessionUser = u; sessionPass = p;
            // An exception outside the per-port try, such as one from ResolveServer, also lands
            // here and signs in locally in the same way.
            st["lastUser"] = u;
            if (RememberBox.IsChecked == true) { var enc = Dpapi.Protect(p); if (enc != null) Accounts()[u] = enc; }
            Core.SaveState(st);
            RefreshSaved(); RefreshAcct();
            LoginPanel.Visibility = Visibility.Collapsed;
            CharPanel.Visibility = Visibility.Visible;
            AccountBlock.Text = "Signed in as " + u;
            LoginStatus.Text = "Could not reach account API (" + ex.GetType().Name + "); Play still works.";
        }
        finally { LoginBtn.IsEnabled = true; }
    }

    // --- signup -------------------------------------------------------------
    private void ShowSignup()
    {
        // Builds the signup window in code; it is modal and owned by the main window.
        var w = new Window { Title = "Create Account", Width = 420, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this };
        var user = new TextBox();
        var pass = new PasswordBox();
        var code = new TextBox { MaxLength = InviteCode.MaxLen };
        var email = new TextBox();
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        var p = new StackPanel { Margin = new Thickness(14) };
        p.Children.Add(new TextBlock { Text = "Signup is invite-code only (no server password). Jordan posts one shared invite code in Discord — everyone uses that same code (letters/digits and dashes). Then create your account username/password for the game.", TextWrapping = TextWrapping.Wrap });
        p.Children.Add(new TextBlock { Text = "Username", Margin = new Thickness(0, 8, 0, 2) }); p.Children.Add(user);
        p.Children.Add(new TextBlock { Text = "Password (your game account)", Margin = new Thickness(0, 8, 0, 2) }); p.Children.Add(pass);
        p.Children.Add(new TextBlock { Text = "Invite code (from Discord)", Margin = new Thickness(0, 8, 0, 2) }); p.Children.Add(code);
        p.Children.Add(new TextBlock { Text = "Trimmed and uppercased automatically; dashes are kept as typed.", FontSize = 11, Opacity = .75, Margin = new Thickness(0, 2, 0, 0) });
        p.Children.Add(new TextBlock { Text = "Email (optional)", Margin = new Thickness(0, 8, 0, 2) }); p.Children.Add(email);
        // formatting guards against re-entry, because assigning code.Text raises TextChanged
        // again.
        var formatting = false;
        code.TextChanged += (_, _) =>
        {
            if (formatting) return;
            var caret = code.CaretIndex;
            var raw = code.Text ?? "";
            var normalized = InviteCode.Normalize(raw);
            // Text already in normal form is left alone, so typing does not move the caret.
            // Otherwise the caret keeps its old index, clamped to the new length.
            if (normalized == raw) return;
            formatting = true;
            code.Text = normalized;
            code.CaretIndex = Math.Min(caret, code.Text.Length);
            formatting = false;
        };
        var go = new Button { Content = "Create account", Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(12, 4, 12, 4), HorizontalAlignment = HorizontalAlignment.Left };
        go.Click += async (_, _) =>
        {
            go.IsEnabled = false;
            status.Text = "Submitting...";
            try
            {
                // Minimum lengths are checked on the trimmed username (3) and on the raw password
                // (6).
                if (user.Text.Trim().Length < 3 || pass.Password.Length < 6) { status.Text = "Username (3+) and account password (6+) are required."; return; }
                if (!InviteCode.TryNormalize(code.Text, out var inviteClean))
                { status.Text = "Invite code must be letters, digits, and dashes (e.g. XX-XX-1234). Get the current shared code from Jordan's Discord."; return; }
                // The field now shows the cleaned code that will be sent.
                code.Text = inviteClean;
                var payload = new { username = user.Text.Trim(), password = pass.Password, code = inviteClean,
                                    email = email.Text.Trim() };
                // A blank signup URL in the config falls back to a fixed default endpoint.
                var signupUrl = string.IsNullOrWhiteSpace(cfg.accountsSignupUrl) ? "https://accounts.example/api/fo76/signup" : cfg.accountsSignupUrl.Trim();
                try
                {
                    using var resp = await Http.PostAsJsonAsync(signupUrl, payload);
                    var body = await resp.Content.ReadAsStringAsync();
                    bool created = false;
                    string? err = null;
                    try
                    {
                        // An empty body is parsed as {} so the checks below find nothing;
                        // malformed JSON is ignored.
                        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                        var root = doc.RootElement;
                        // created must be true and ok must not be false; an ok of false overrides
                        // a created of true.
                        if (root.TryGetProperty("created", out var cr) && cr.ValueKind == JsonValueKind.True) created = true;
                        if (root.TryGetProperty("ok", out var okp) && okp.ValueKind == JsonValueKind.False) created = false;
                        if (root.TryGetProperty("error", out var ep) && ep.ValueKind == JsonValueKind.String) err = ep.GetString();
                    }
                    catch { }
                    // Success needs both a 2xx status and created. It copies the credentials into
                    // the main login fields but does not sign in.
                    if (resp.IsSuccessStatusCode && created)
                    {
                        status.Text = "Account created. You can log in now.";
                        UserBox.Text = payload.username;
                        PassBox.Password = payload.password;
                    }
                    else
                        status.Text = err ?? (resp.IsSuccessStatusCode
                            ? "Account was not created. Server account creation is unavailable — try again later."
                            : "Server said " + (int)resp.StatusCode + ": " + (body.Length > 200 ? body[..200] : body));
                }
                catch (Exception ex) { status.Text = "Signup unreachable (" + ex.GetType().Name + "). Open " + cfg.createAccountUrl; Open(cfg.createAccountUrl); }
            }
            finally { go.IsEnabled = true; }
        };
        p.Children.Add(go);
        p.Children.Add(status);
        // This button opens createAccountUrl in the browser, the same page opened when the signup
        // request throws.
        var site = new Button { Content = "Open website signup", Margin = new Thickness(0, 8, 0, 0) };
        site.Click += (_, _) => Open(cfg.createAccountUrl);
        p.Children.Add(site);
        w.Content = p;
        w.ShowDialog();
    }
}
