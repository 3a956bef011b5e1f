using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Tactics.Tests;

/// <summary>
/// Runs the game as a player does: the built host (tactics.dll beside the tests) in its own process, with a
/// temporary HOME, the device's commands typed on standard input, and the screen and log read back.
/// </summary>
internal sealed class GameRun
{
    /// <summary>Everything the game wrote on standard output (every `screen` command's text).</summary>
    public string Out { get; private init; }
    /// <summary>The game's log (Debug.Log*) and the device's complaints.</summary>
    public string Log { get; private init; }
    /// <summary>The text of each `screen` command, in order.</summary>
    public IReadOnlyList<string> Screens { get; private init; }
    public string LastScreen => Screens.Count > 0 ? Screens[^1] : "";
    public string Home { get; private init; }
    public int ExitCode { get; private init; }

    /// <summary>Starts the game, types the commands (one a line) and a final `quit`, and waits for it to end.</summary>
    public static GameRun Play(IEnumerable<string> commands, string home = null, params string[] args)
    {
        home ??= NewHome();
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "tactics.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = home;
        // By the XDG convention this variable overrides the HOME-based config directory, so
        // removing it keeps the game's files under the temporary HOME.
        psi.Environment.Remove("XDG_CONFIG_HOME");

        using var p = Process.Start(psi);
        // Both output streams are drained asynchronously before any input is written. If the game
        // fills a pipe nobody is reading while commands are still being typed, both processes
        // block.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEndAsync();
        foreach (var c in commands) p.StandardInput.WriteLine(c);
        // The trailing `quit` ends the game even when the commands don't.
        p.StandardInput.WriteLine("quit");
        // Closing standard input lets the game see end of input if it reads past `quit`.
        p.StandardInput.Close();
        // 300_000 ms is five minutes. Kill(true) takes the whole process tree, so no orphaned game
        // outlives a hung test.
        if (!p.WaitForExit(300_000)) { p.Kill(true); throw new TimeoutException("the game did not quit"); }
        string text = output.Result;
        return new GameRun
        {
            Out = text,
            Log = err.Result,
            Screens = SplitScreens(text),
            Home = home,
            ExitCode = p.ExitCode,
        };
    }

    /// <summary>
    /// A null home makes the main overload create a fresh one, so each call starts on a new account
    /// store.
    /// </summary>
    public static GameRun Play(params string[] commands) => Play(commands, null);

    public static string NewHome()
    {
        string home = Path.Combine(Path.GetTempPath(), "tactics-home-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        return home;
    }

    /// <summary>The commands that log in as <paramref name="username"/> playing offline (job 2) and reach the lobby.</summary>
    public static string[] LogIn(string username) => new[]
    {
        $"type username-field {username}", "click connect-button", "click play-offline-button", "wait 1",
    };

    /// <summary>
    /// Skip(1) drops whatever was printed before the first marker, and the Substring drops the rest
    /// of the marker line. For example, "=== screen at 3\nA\n" gives "A\n".
    /// </summary>
    static List<string> SplitScreens(string text) =>
        text.Split("=== screen at ").Skip(1).Select(s => s.Substring(s.IndexOf('\n') + 1)).ToList();
}
