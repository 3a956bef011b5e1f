using System;
using System.IO;

namespace TacticsGame.Persistence
{
    /// <summary>
    /// Resolves the persistence provider + connection string from command-line arguments with
    /// sensible defaults. The factory is the single place that switches on provider — repositories
    /// and stores stay agnostic.
    ///
    /// Defaults: sqlite at <c>{Application.persistentDataPath}/TacticsServer/tactics.db</c>. This is
    /// the default <i>regardless</i> of dedicated vs embedded mode — the local-host player and the
    /// data-relay server share the same DB by design (host is a client of itself, server still owns
    /// all data). Tests can override via <c>--db-provider sqlite --db-connection "Data Source=...";Mode=Memory"</c>.
    /// </summary>
    public sealed class PersistenceConfig
    {
        public const string DefaultProvider = "sqlite";

        /// <summary>Command-line flag used to pick the provider. E.g. <c>--db-provider sqlite</c>.</summary>
        private const string ProviderArg = "--db-provider";
        private const string ConnectionArg = "--db-connection";

        public string Provider { get; }
        public string ConnectionString { get; }

        public PersistenceConfig(string provider, string connectionString)
        {
            // A null or whitespace provider falls back to sqlite. Any other value is trimmed and
            // lower-cased, so " SQLite " still matches the sqlite case. The connection string is
            // stored untouched and may be null.
            Provider = string.IsNullOrWhiteSpace(provider) ? DefaultProvider : provider.Trim().ToLowerInvariant();
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Reads the process command-line for <c>--db-provider</c> and <c>--db-connection</c>. Returns
        /// (provider, connectionString) with null connection string to signal "use default for provider".
        /// </summary>
        public static PersistenceConfig FromCommandLine()
        {
            // A flag that is absent from the command line gives null here, and the constructor
            // turns that null into the default provider.
            string provider = PersistencePaths.ReadCommandLineArg(ProviderArg);
            string connection = PersistencePaths.ReadCommandLineArg(ConnectionArg);
            return new PersistenceConfig(provider, connection);
        }

        /// <summary>
        /// Builds the connection factory for the configured provider. Throws <see cref="NotSupportedException"/>
        /// for unknown providers (currently anything but sqlite).
        /// </summary>
        public IDbConnectionFactory CreateConnectionFactory()
        {
            switch (Provider)
            {
                // This case label is the DefaultProvider constant itself, so changing that
                // constant also changes which provider name is accepted.
                case DefaultProvider:
                    // A null or whitespace connection string means "use the default file". The
                    // default path is worked out here, when the factory is built, so a --data-dir
                    // override is read at that moment.
                    string cs = string.IsNullOrWhiteSpace(ConnectionString)
                        ? PersistencePaths.GetDefaultConnectionString()
                        : ConnectionString;
                    return new SqliteConnectionFactory(cs);

                default:
                    throw new NotSupportedException(
                        $"Unsupported db provider '{Provider}'. Supported providers: sqlite. " +
                        "(Postgres support is planned but not yet implemented.)");
            }
        }
    }

    /// <summary>
    /// Static path resolution for the persistence layer. Centralised so each provider builds its
    /// default connection string the same way.
    /// </summary>
    public static class PersistencePaths
    {
        private const string DataDirArg = "--data-dir";

        /// <summary>Sub-folder under <c>Application.persistentDataPath</c>.</summary>
        private const string ServerSubfolder = "TacticsServer";
        private const string DefaultDbFileName = "tactics.db";

        /// <summary>
        /// Resolves the on-disk server data root. Reads <c>--data-dir</c> from the command line
        /// if given (used by EditMode tests for isolated parallel runs); otherwise falls back to
        /// <see cref="UnityEngine.Application.persistentDataPath"/> + <see cref="ServerSubfolder"/>.
        ///
        /// All callers of "the server data directory" must resolve through this method so a single
        /// override propagates everywhere.
        /// </summary>
        public static string GetServerDataRoot()
        {
            // --data-dir takes precedence over persistentDataPath. Path.GetFullPath resolves a
            // relative value against the current working directory.
            string overridden = ReadCommandLineArg(DataDirArg);
            if (!string.IsNullOrWhiteSpace(overridden))
                return Path.GetFullPath(overridden);

            return Path.GetFullPath(Path.Combine(UnityEngine.Application.persistentDataPath, ServerSubfolder));
        }

        /// <summary>Default sqlite connection string joined from <see cref="GetServerDataRoot"/> + file name.</summary>
        public static string GetDefaultConnectionString()
        {
            string dbPath = Path.Combine(GetServerDataRoot(), DefaultDbFileName);
            // For example, a root of /data/TacticsServer gives "Data
            // Source=/data/TacticsServer/tactics.db;Foreign Keys=True".
            return $"Data Source={dbPath};Foreign Keys=True";
        }

        /// <summary>
        /// Probes the runtime command line for <c>--name value</c> and returns <c>value</c>, or
        /// null if not present. Returns null if the command line cannot be read.
        /// </summary>
        public static string ReadCommandLineArg(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            string[] args;
            // If the command line can't be read, the method returns null, and callers then use
            // their defaults.
            try { args = Environment.GetCommandLineArgs(); }
            catch { return null; }
            // The loop stops one before the end, so a flag given as the last argument with no
            // value returns null instead of reading past the array. The first match wins and
            // comparison is case-sensitive. The following token is returned as-is, even if it
            // starts with "--".
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], name, StringComparison.Ordinal))
                    return args[i + 1];
            }
            return null;
        }
    }
}
