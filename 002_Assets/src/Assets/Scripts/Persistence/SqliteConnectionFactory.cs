using System;
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace TacticsGame.Persistence
{
    /// <summary>
    /// <see cref="IDbConnectionFactory"/> for SQLite via <c>Microsoft.Data.Sqlite</c>. Inits the
    /// SQLitePCL batteries on first use, opens a connection, and applies the pragmas below on
    /// every connection the factory opens (SQLite holds them per connection).
    ///
    /// Pragmas applied:
    /// <list type="bullet">
    ///   <item><c>journal_mode=WAL</c> — high concurrent-reader throughput; readers don't block
    ///     writers.</item>
    ///   <item><c>synchronous=NORMAL</c> — much faster commits with negligible risk of corruption
    ///     under process crash.</item>
    ///   <item><c>foreign_keys=ON</c> — SQLite disables FK enforcement by default; we want the
    ///     schema's FK constraints to actually fire on bad inserts.</item>
    /// </list>
    /// </summary>
    public sealed class SqliteConnectionFactory : IDbConnectionFactory
    {
        private readonly string _connectionString;

        public SqliteConnectionFactory(string connectionString)
        {
            // A null or whitespace connection string is rejected here, at construction, rather
            // than on first open.
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new ArgumentException("Connection string is required", nameof(connectionString));
            _connectionString = connectionString;

            // The parent directory is created before any open, because SQLite does not create
            // missing directories for a database file.
            EnsureDataDirectoryExists(_connectionString);
        }

        public string ProviderName => "sqlite";

        public DbConnection Create()
        {
            // Registers the SQLitePCL native binding once per process before the first connection.
            _ = s_batteriesInitialized.Value;

            SqliteConnection conn = new SqliteConnection(_connectionString);
            conn.Open();

            // Pragmas hold per connection, so each connection this factory opens gets them.
            ApplyConnectionPragmas(conn);

            return conn;
        }

        private static void ApplyConnectionPragmas(SqliteConnection conn)
        {
            // Each PRAGMA is a separate setting; issue them one by one.
            ExecuteNonQuery(conn, "PRAGMA journal_mode=WAL;");
            ExecuteNonQuery(conn, "PRAGMA synchronous=NORMAL;");
            ExecuteNonQuery(conn, "PRAGMA foreign_keys=ON;");
        }

        private static void ExecuteNonQuery(SqliteConnection conn, string sql)
        {
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        private static void EnsureDataDirectoryExists(string connectionString)
        {
            string filePath;
            try
            {
                SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder(connectionString);
                // DataSource may be relative; it is resolved against the current directory when
                // the factory is built.
                filePath = builder.DataSource;
            }
            catch
            {
                return; // Connection string isn't parseable; let the actual open produce the proper error.
            }

            if (string.IsNullOrEmpty(filePath))
                return;

            // Skip in-memory databases entirely — they don't have a directory.
            if (string.Equals(filePath, ":memory:", StringComparison.OrdinalIgnoreCase))
                return;
            // A URI-form data source with mode=memory is in-memory too, so it has no directory to
            // create.
            if (filePath.StartsWith("file:", StringComparison.OrdinalIgnoreCase) && filePath.IndexOf("mode=memory", StringComparison.OrdinalIgnoreCase) >= 0)
                return;

            try
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
            }
            catch
            {
                // Path/permission issues will surface when SqliteConnection.Open fails — don't pre-throw.
            }
        }

        // ============================================================
        // Batteries init
        // ============================================================
        // Microsoft.Data.Sqlite needs the SQLitePCL native binding registered before the first
        // connection. Init is idempotent so we lazy-once per process.
        private static readonly Lazy<bool> s_batteriesInitialized = new Lazy<bool>(() =>
        {
            // With isThreadSafe set to true, concurrent first calls run this once. Lazy caches an
            // exception thrown here and rethrows it on every later Create.
            Batteries_V2.Init();
            return true;
        }, true);
    }
}
