/*
 * Checks that PersistenceConfig refuses the provider name postgres with NotSupportedException.
 * With no provider or connection string it falls back to SQLite, and opening one connection leaves
 * tactics.db under the server data root inside this run's HOME.
 */
using System;
using System.IO;
using TacticsGame.Persistence;

namespace Tactics.Tests;

public class PersistenceConfigTests
{
    [Fact]
    public void Unknown_provider_is_refused_and_sqlite_defaults_under_persistent_data_path()
    {
        Assert.Throws<NotSupportedException>(() => new PersistenceConfig("postgres", "Host=x").CreateConnectionFactory());

        var factory = new PersistenceConfig(null, null).CreateConnectionFactory();
        Assert.Equal("sqlite", factory.ProviderName);
        using (factory.Create()) { }
        string root = PersistencePaths.GetServerDataRoot();
        Assert.StartsWith(Environment.GetEnvironmentVariable("HOME"), root);
        Assert.True(File.Exists(Path.Combine(root, "tactics.db")));
    }
}
