/*
 * Copies the built launcher from the test output's launcher-build folder into a new temporary
 * folder and runs it as a child process. The test then checks its exit code, its log, and the
 * arguments it passes to a tactics.exe placed beside it. Run fails the test if the launcher has
 * not exited within a minute.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Tactics.Tests;

public class LauncherTests
{
    private static string CopyLauncher()
    {
        string source = Path.Combine(AppContext.BaseDirectory, "launcher-build");
        string dir = Path.Combine(Path.GetTempPath(), "tactics-launcher-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        foreach (string file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        return dir;
    }

    private static int Run(string dir, params string[] args)
    {
        string exe = Path.Combine(dir, OperatingSystem.IsWindows() ? "launcher.exe" : "launcher");
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
        foreach (string a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        Assert.True(p.WaitForExit(60_000), "launcher did not exit");
        return p.ExitCode;
    }

    [Fact]
    public void Launcher_exits_2_without_the_game_and_starts_it_with_the_arguments_otherwise()
    {
        if (OperatingSystem.IsWindows()) return; // the stand-in tactics.exe below is a shell script
        string dir = CopyLauncher();

        // With no tactics.exe in the folder yet, the launcher must stop with code 2 and log why.
        Assert.Equal(2, Run(dir, "--data-dir", "x"));
        Assert.Contains("game exe not found", File.ReadAllText(Path.Combine(dir, "launcher.log")));

        string game = Path.Combine(dir, "tactics.exe");
        // The script writes each argument on its own line to a temporary file and then renames it,
        // so args.txt appears only once it is complete and the read below never sees half a list.
        File.WriteAllText(game, "#!/bin/sh\nfor a in \"$@\"; do echo \"$a\"; done > \"$(dirname \"$0\")/args.tmp\"\nmv \"$(dirname \"$0\")/args.tmp\" \"$(dirname \"$0\")/args.txt\"\n");
        File.SetUnixFileMode(game, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        Assert.Equal(0, Run(dir, "--data-dir", "two words"));
        string argsFile = Path.Combine(dir, "args.txt");
        // Polls at most 200 times at 50 ms, about ten seconds, because the launcher can exit
        // before the game it started has written the file.
        for (int i = 0; i < 200 && !File.Exists(argsFile); i++) Thread.Sleep(50);
        Assert.Equal(new[] { "--data-dir", "two words" }, File.ReadAllLines(argsFile));

        try { Directory.Delete(dir, true); } catch (IOException) { }
    }
}
