/*
 * Sets up test isolation. A module initializer points HOME at a new temporary folder before any
 * test runs. TempDb gives each test its own migrated SQLite file, reached through the game's
 * PersistenceConfig factory and deleted on dispose.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using TacticsGame.Battle;
using TacticsGame.Network.Identity;
using TacticsGame.Persistence;

namespace Tactics.Tests;

internal static class TestHome
{
    /// <summary>Every test run gets its own HOME, so Application.persistentDataPath lands in a temporary folder.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryHome()
    {
        string home = Path.Combine(Path.GetTempPath(), "tactics-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
    }
}

/// <summary>A migrated SQLite database in its own temporary folder, reached through the game's own factory.</summary>
internal sealed partial class TempDb : IDisposable
{
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "tactics-db-" + Guid.NewGuid().ToString("N"));
    public IDbConnectionFactory Factory { get; }

    public TempDb()
    {
        Factory = new PersistenceConfig("sqlite", $"Data Source={Path.Combine(Dir, "tactics.db")};Foreign Keys=True")
            .CreateConnectionFactory();
        SchemaMigrator.Run(Factory);
    }

    public SqlitePlayerIdentityRepository Identity => new SqlitePlayerIdentityRepository(Factory);

    public Task<PlayerId> NewPlayerAsync(string username = null) =>
        Identity.ResolveOrCreateByUsernameAsync(username ?? "u" + Guid.NewGuid().ToString("N").Substring(0, 12));

    public void Dispose()
    {
        // Clears pooled SQLite connections so no open handle holds the database file while the
        // folder is deleted; a failed delete is ignored and leaves the folder behind.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
