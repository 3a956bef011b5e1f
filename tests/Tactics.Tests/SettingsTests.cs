/*
 * Plays scripted sessions to check that the UI scale survives a restart in the same HOME and that
 * F3 toggles the FPS overlay. It also checks that --data-dir decides where the database lives and
 * that a failed persistence start, from drift or an unknown --db-provider, keeps the lobby from
 * showing.
 */
using System.IO;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Tactics.Tests;

/// <summary>Jobs 10–11 from the start: settings and the FPS overlay, the persistence options and their refusals.</summary>
public class SettingsTests
{
    [Fact]
    public void Ui_scale_is_kept_for_the_next_start_and_F3_toggles_the_fps_overlay()
    {
        var first = GameRun.Play(GameRun.LogIn("alice").Concat(new[]
            { "click menu-button", "choose ui-scale-slider 1.2", "click settings-close-btn", "key F3", "screen", "key F3", "screen" }));
        Assert.DoesNotContain("#settings-panel", first.Screens[0]);
        Assert.Contains("FPS: ", first.Screens[0]);
        Assert.DoesNotContain("FPS: ", first.Screens[1]);

        // Passing first.Home starts the second session on the same HOME, where the first saved the
        // 1.2 scale, shown as 120%.
        var next = GameRun.Play(GameRun.LogIn("alice").Concat(new[] { "click menu-button", "screen" }), first.Home);
        Assert.Contains("#ui-scale-value \"120%\"", next.LastScreen);
    }

    [Fact]
    public void Data_dir_holds_the_database_and_a_changed_applied_migration_is_refused()
    {
        string dir = Path.Combine(GameRun.NewHome(), "data");
        GameRun.Play(GameRun.LogIn("bob"), null, "--data-dir", dir);
        // Pooling=False lets the file go when the connection is disposed, before the game opens it
        // again below.
        string cs = $"Data Source={Path.Combine(dir, "tactics.db")};Pooling=False";
        using (var conn = new SqliteConnection(cs))
        {
            Assert.Equal(150, conn.ExecuteScalar<int>("SELECT gold FROM players WHERE username = 'bob'"));
            // Changing the recorded hash makes the next start find drift for V001.
            conn.Execute("UPDATE schema_migrations SET script_hash = 'edited'");
        }

        var run = GameRun.Play(GameRun.LogIn("bob").Append("screen"), null, "--data-dir", dir);
        Assert.Contains("persistence failed to start: Migration drift detected for V001", run.Log);
        Assert.DoesNotContain("#create-battle-btn", run.LastScreen);
    }

    [Fact]
    public void Unknown_provider_is_refused_with_its_message()
    {
        var run = GameRun.Play(GameRun.LogIn("carol").Append("screen"), null, "--db-provider", "postgres");
        Assert.Contains("persistence failed to start: Unsupported db provider 'postgres'", run.Log);
        Assert.DoesNotContain("#create-battle-btn", run.LastScreen);
    }
}
