/*
 * Holds the game-server join password in a masked box and a plain-text box. Only the visible box
 * is the source of truth, and each user edit there is saved to protected state. joinPassSuppress
 * is raised while code fills or swaps the boxes, so those programmatic text changes don't trigger
 * a save.
 */
using System.Windows;
using System.Windows.Controls;
using DD_FO76.App;

namespace GaldaZa.FO76Launcher;

public partial class MainWindow
{
    private void InitServerPassword()
    {
        PreviousInstall.MigrateFromLauncherJson(st, cfg);
        cfg = Core.LoadConfig();
        // Migration runs and the config is reloaded before reading. A protected password saved in
        // state wins over one resolved from config and state.
        var pw = PreviousInstall.LoadProtected(st) ?? ServerJoinAuth.ResolveJoinPassword(cfg, st);
        joinPassSuppress = true;
        try
        {
            JoinPassBox.Password = pw ?? "";
            JoinPassPlainBox.Text = pw ?? "";
        }
        finally { joinPassSuppress = false; }
    }

    /// <summary>
    /// Reads whichever box the user can currently see, matching what the change handlers persist.
    /// </summary>
    private string CurrentServerPassword() =>
        JoinPassPlainBox.Visibility == Visibility.Visible ? JoinPassPlainBox.Text : JoinPassBox.Password;

    private void PersistServerPassword(string pw) => PreviousInstall.SaveProtected(st, pw);

    private void JoinPass_Changed(object s, RoutedEventArgs e)
    {
        if (joinPassSuppress) return;
        // Persist from the masked box only while it is the visible one.
        if (JoinPassPlainBox.Visibility != Visibility.Visible)
            PersistServerPassword(JoinPassBox.Password);
    }

    private void JoinPassPlain_Changed(object s, TextChangedEventArgs e)
    {
        if (joinPassSuppress) return;
        if (JoinPassPlainBox.Visibility == Visibility.Visible)
            PersistServerPassword(JoinPassPlainBox.Text);
    }

    /// <summary>
    /// Copies the value across before swapping visibility, so the newly shown box holds the same
    /// text. No save happens because the value does not change.
    /// </summary>
    private void JoinPassToggle_Click(object s, RoutedEventArgs e)
    {
        joinPassSuppress = true;
        try
        {
            if (JoinPassPlainBox.Visibility == Visibility.Visible)
            {
                JoinPassBox.Password = JoinPassPlainBox.Text;
                JoinPassPlainBox.Visibility = Visibility.Collapsed;
                JoinPassBox.Visibility = Visibility.Visible;
                JoinPassToggle.Content = "Show";
                JoinPassBox.Focus();
            }
            else
            {
                JoinPassPlainBox.Text = JoinPassBox.Password;
                JoinPassBox.Visibility = Visibility.Collapsed;
                JoinPassPlainBox.Visibility = Visibility.Visible;
                JoinPassToggle.Content = "Hide";
                JoinPassPlainBox.Focus();
            }
        }
        finally { joinPassSuppress = false; }
    }

    /// PLAY never blocks on a server password prompt. Empty → focus the password box
    /// and show a one-line status. Returns false when no password is set.
    private bool EnsureServerPasswordOrPrompt()
    {
        var pw = CurrentServerPassword();
        if (!string.IsNullOrWhiteSpace(pw))
        {
            // Saves the current value again on each PLAY.
            PersistServerPassword(pw);
            return true;
        }

        Status.Text = "Enter the server password from the GaldaZa Discord";
        if (JoinPassPlainBox.Visibility == Visibility.Visible)
            JoinPassPlainBox.Focus();
        else
            JoinPassBox.Focus();
        return false;
    }
}
