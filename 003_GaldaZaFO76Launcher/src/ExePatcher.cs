using System.Diagnostics;
using System.IO;
using System.Net.Http;

namespace GaldaZa.FO76Launcher;

/// <summary>
/// Recreates the required client exe from the player's own live Steam exe: fetches the binary
/// diff for the live version from cfg.diffServer ({diffServer}/{liveVersion}/Fallout76.exe.hdiff)
/// and applies it with hpatchz from the launcher's Assets\tools. Any exe it replaces is kept
/// beside it as a .bak file.
/// </summary>
public static class ExePatcher
{
    public static string HpatchzExe => Path.Combine(Res.AssetsDir, "tools", "hpatchz.exe");

    /// <summary>progress gets percent values from 0 to 100 while the diff downloads.</summary>
    public static async Task Ensure1416Exe(string dir, Config cfg, Action<string> log, Action<double>? progress = null)
    {
        var exe = Path.Combine(dir, cfg.clientExe);
        var have = Core.ClientVersion(dir, cfg.clientExe);
        if (have != null && have.StartsWith(cfg.requiredClientVersion))
        {
            log($"{cfg.clientExe} is already {have}.");
            return;
        }
        var live = Installer.FindLiveSteamFo76()
            ?? throw new Exception("No live Steam game install found; the exe is rebuilt from it.");
        var liveVersion = Core.ClientVersion(live, "Fallout76.exe")
            ?? throw new Exception("Could not read the version of " + Path.Combine(live, "Fallout76.exe"));
        if (!File.Exists(HpatchzExe))
            throw new FileNotFoundException("hpatchz missing from launcher assets.", HpatchzExe);

        var diff = Path.Combine(dir, "Fallout76.exe.hdiff");
        var url = cfg.diffServer.TrimEnd('/') + "/" + liveVersion + "/Fallout76.exe.hdiff";
        log("Fetching " + url);
        using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
        {
            http.DefaultRequestHeaders.UserAgent.ParseAdd("DD-FO76/" + Updater.CurrentText);
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            var total = resp.Content.Headers.ContentLength ?? 0;
            await using var src = await resp.Content.ReadAsStreamAsync();
            await using var dst = File.Create(diff);
            var buf = new byte[65536];
            long got = 0;
            int n;
            while ((n = await src.ReadAsync(buf)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n));
                got += n;
                if (total > 0) progress?.Invoke(got * 100.0 / total);
            }
        }

        var built = exe + ".new";
        try
        {
            var psi = new ProcessStartInfo(HpatchzExe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in new[] { "-f", Path.Combine(live, "Fallout76.exe"), diff, built }) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            var output = await p.StandardOutput.ReadToEndAsync() + await p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            if (p.ExitCode != 0 || !File.Exists(built))
                throw new Exception("hpatchz failed (exit " + p.ExitCode + "): " + output.Trim());
            if (File.Exists(exe))
            {
                var bak = exe + ".bak";
                if (File.Exists(bak)) bak = exe + "." + DateTime.Now.Ticks + ".bak";
                File.Move(exe, bak);
                log("Previous exe kept as " + Path.GetFileName(bak));
            }
            File.Move(built, exe);
            progress?.Invoke(100);
            log($"{cfg.clientExe} rebuilt from live {liveVersion}: {Core.ClientVersion(dir, cfg.clientExe) ?? "?"}");
        }
        finally
        {
            try { File.Delete(diff); } catch { }
            try { if (File.Exists(built)) File.Delete(built); } catch { }
        }
    }
}
