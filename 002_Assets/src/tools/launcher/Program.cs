using System.Diagnostics;
using Velopack;
using Velopack.Sources;

namespace Tactics.Launcher;

internal static class Program
{
    private const string UnityExeName = "tactics.exe";
    // Velopack feed URL.
    private const string UpdateUrl = "https://updates.example/";

    [STAThread]
    private static int Main(string[] args)
    {
        // Velopack entry point. Must run before anything else in Main; when the binary was
        // started by Velopack during install/update/uninstall it handles the hook and exits.
        VelopackApp.Build().Run();

        var dir = Path.GetDirectoryName(Environment.ProcessPath ?? throw new InvalidOperationException("Environment.ProcessPath is null"))!;
        var logPath = Path.Combine(dir, "launcher.log");

        try
        {
            // TryApplyUpdate catches its own exceptions, so a failed update check still falls
            // through to launching the game.
            TryApplyUpdate(logPath, args);

            var unityExe = Path.Combine(dir, UnityExeName);
            if (!File.Exists(unityExe))
            {
                File.AppendAllText(logPath, $"{DateTime.UtcNow:o} FATAL game exe not found: {unityExe}\n");
                // Exit codes: 0 started, 1 unexpected exception, 2 game exe missing.
                return 2;
            }

            var psi = new ProcessStartInfo
            {
                FileName = unityExe,
                WorkingDirectory = dir,
                UseShellExecute = false
            };
            // ArgumentList passes each argument as its own entry, so arguments containing spaces
            // reach the game unchanged.
            foreach (var a in args) psi.ArgumentList.Add(a);

            // The launcher does not wait for the game; it returns 0 as soon as the process starts.
            Process.Start(psi);
            return 0;
        }
        catch (Exception e)
        {
            // A failure to write the log is ignored so exit code 1 is still returned.
            try { File.AppendAllText(logPath, $"{DateTime.UtcNow:o} FATAL {e}\n"); } catch { }
            return 1;
        }
    }

    /// <summary>
    /// Checks the update feed and, when a newer release is available, downloads and applies it
    /// and restarts. Non-installed copies (plain `dotnet run`) skip this silently.
    /// </summary>
    private static void TryApplyUpdate(string logPath, string[] args)
    {
        try
        {
            var source = new SimpleWebSource(UpdateUrl);
            var mgr = new UpdateManager(source);
            if (!mgr.IsInstalled) return;

            // Main is synchronous, so the async calls are blocked on.
            var info = mgr.CheckForUpdatesAsync().GetAwaiter().GetResult();
            if (info is null) return;

            mgr.DownloadUpdatesAsync(info).GetAwaiter().GetResult();
            mgr.ApplyUpdatesAndRestart(info, args);
            // ApplyUpdatesAndRestart never returns on success.
        }
        catch (Exception e)
        {
            try { File.AppendAllText(logPath, $"{DateTime.UtcNow:o} update-check skipped: {e.Message}\n"); } catch { }
        }
    }
}
