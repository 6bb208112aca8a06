/*
 * Checks for a launcher update, downloads and stages it with progress in the update bar, and hands
 * off to the staged copy. After staging, a ten-second countdown restarts into the new version
 * unless the user picks Later or the window is busy with a game launch or a transfer. If the
 * window is already busy when staging finishes, the countdown is never started. The fields below
 * carry this state between RunAutoUpdate, the timer and the two buttons.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DD_FO76.App;

using System.Text.Json;

namespace GaldaZa.FO76Launcher;

public partial class MainWindow
{
    private UpdateInfo? pendingUpdate;
    private string? stagedDir;
    private DispatcherTimer? countdown;
    private int secondsLeft;
    private bool updateDeferred;
    /// <summary>
    /// Busy means a game launch object exists or the shared progress panel is showing.
    /// </summary>
    private bool IsBusy => _activeLaunch != null || ProgPanel.Visibility == Visibility.Visible;

    public async Task RunAutoUpdate()
    {
        UpdateInfo? info;
        try
        {
            // A null result means there is no update, and nothing is shown.
            info = await AutoUpdate.Check();
            if (info == null) return;
            pendingUpdate = info;
            UpdateBar.Visibility = Visibility.Visible;
            UpdNowBtn.Visibility = Visibility.Collapsed;
            UpdProg.Visibility = Visibility.Visible;
            UpdProg.Value = 0;
            UpdText.Text = $"Update {info.Version.Major}.{info.Version.Minor}.{info.Version.Build} available - downloading...";

            var dir = await AutoUpdate.Stage(info, (stage, p, got, total) =>
                Dispatcher.Invoke(() =>
                {
                    // Only the downloading stage reports a fraction, which is scaled to percent;
                    // later stages show a full bar.
                    UpdProg.Value = stage == "downloading" ? p * 100d : 100;
                    var ver = $"{info.Version.Major}.{info.Version.Minor}.{info.Version.Build}";
                    UpdText.Text = stage == "downloading"
                        ? "Update " + ver + " — downloading " + DotNetRuntime.FormatProgress(p, got, total)
                        : $"Update {ver} — {stage}...";
                }));

            if (dir == null)
            {
                // staging failed: keep running the current version and let the user dismiss the bar
                UpdProg.Visibility = Visibility.Collapsed;
                UpdNowBtn.Visibility = Visibility.Collapsed;
                UpdText.Text = "Update could not be installed - continuing with the current version.";
                UpdLaterBtn.Content = "Dismiss";
                return;
            }

            stagedDir = dir;
            UpdProg.Visibility = Visibility.Collapsed;
            UpdNowBtn.Visibility = Visibility.Visible;
            UpdLaterBtn.Content = "Later";

            // When busy, no countdown starts and the Restart now button is left for the user.
            if (IsBusy)
            {
                UpdText.Text = $"Update {info.Version.Major}.{info.Version.Minor}.{info.Version.Build} ready - restart the launcher when you're done.";
                return;
            }

            // not busy: countdown, then switch (unless user hits Later / busy starts first)
            secondsLeft = 10;
            UpdText.Text = $"Update {info.Version.Major}.{info.Version.Minor}.{info.Version.Build} ready - restarting in {secondsLeft}s";
            countdown = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Each tick first checks Later and busy, then counts down. Starting from 10, the tenth
            // tick reaches 0 and switches. A countdown stopped here is not restarted.
            countdown.Tick += (_, _) =>
            {
                if (updateDeferred || IsBusy)
                {
                    countdown.Stop();
                    UpdText.Text = $"Update {info.Version.Major}.{info.Version.Minor}.{info.Version.Build} ready - click Restart now when you're ready.";
                    return;
                }
                secondsLeft--;
                if (secondsLeft <= 0) { countdown.Stop(); SwitchToUpdate(); return; }
                UpdText.Text = $"Update {info.Version.Major}.{info.Version.Minor}.{info.Version.Build} ready - restarting in {secondsLeft}s";
            };
            countdown.Start();
        }
        catch (Exception ex)
        {
            Updater.Log("autoupdate UI: " + ex.GetType().Name + ": " + ex.Message);
            // A failed update must never leave a visible "Update vX available" bar behind.
            try { UpdateBar.Visibility = Visibility.Collapsed; } catch { }
        }
    }

    /// <summary>
    /// Refuses a staged folder that equals the running exe's folder. Otherwise it repoints the
    /// shortcuts before handing off to the staged exe. If the hand-off fails, the bar tells the
    /// user where the update is.
    /// </summary>
    private void SwitchToUpdate()
    {
        if (stagedDir == null) return;
        // staged folder must differ from where we run
        if (Updater.SamePath(stagedDir, Path.GetDirectoryName(Environment.ProcessPath) ?? ""))
        {
            Updater.Log("autoupdate UI: refusing hand-off into current folder");
            UpdateBar.Visibility = Visibility.Collapsed;
            stagedDir = null;
            return;
        }
        countdown?.Stop();
        UpdText.Text = "Switching to the new version...";
        // repoint the Start-menu/Desktop shortcuts to the new version first
        AutoUpdate.RepointShortcuts(stagedDir);
        if (!App.HandOffTo(Path.Combine(stagedDir, Updater.ExeName)))
            UpdText.Text = "Update installed in " + stagedDir + " - could not start it automatically; start it from there.";
    }

    private void UpdNow_Click(object s, RoutedEventArgs e) => SwitchToUpdate();

    private void UpdLater_Click(object s, RoutedEventArgs e)
    {
        // updateDeferred also stops the timer on its next tick if that tick is already queued.
        // With an update staged, the bar stays so Restart now remains available.
        updateDeferred = true;
        countdown?.Stop();
        if (stagedDir != null)
        {
            UpdText.Text = "Update ready - click Restart now any time.";
            UpdLaterBtn.Visibility = Visibility.Collapsed;
            return;
        }
        UpdateBar.Visibility = Visibility.Collapsed;
    }
}
