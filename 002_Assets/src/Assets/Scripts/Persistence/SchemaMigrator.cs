/*
 * Brings a database schema up to date by applying numbered SQL migrations, and refuses to start
 * when the database and the scripts disagree. Run loads provider-matched scripts from Unity
 * Resources, while RunInline takes them from a caller-supplied list. Both create the
 * schema_migrations table if needed, read the applied versions, and reject a database whose
 * highest applied version exceeds the highest script. They then compare stored hashes with freshly
 * computed SHA-256 hashes and hand each pending script to ApplyMigration. ApplyMigration splits
 * the script with SplitSqlStatements and records the version in the same transaction as its
 * statements.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TacticsGame.Persistence
{
    /// <summary>
    /// Forward-only schema migration runner. On startup, walks <c>Resources/Persistence/Migrations/*.sql</c>
    /// in version order, applies any versions that aren't already recorded in <c>schema_migrations</c>,
    /// and verifies that already-applied versions still match the file hash on disk (so an older dev
    /// build silently stomping a newer schema fails loudly).
    ///
    /// File-name convention: <c>V{NNN}__{name}.{provider}.sql</c> — e.g. <c>V001__initial_schema.sqlite.sql</c>.
    /// The provider suffix (sqlite, postgres) selects which file to apply; the migration body is
    /// otherwise split on <c>;</c> and executed sequentially within a single transaction so a partial
    /// failure leaves nothing applied.
    /// </summary>
    public static class SchemaMigrator
    {
        /// <summary>
        /// Path relative to a Resources folder; Resources.LoadAll returns every TextAsset under it,
        /// and each asset's name is matched against the pattern below.
        /// </summary>
        public const string ResourcesFolder = "Persistence/Migrations";

        /// <summary>
        /// Splits a name into the digits after V, a lazily matched name after the double
        /// underscore, and an optional trailing dot segment of letters or digits taken as the
        /// provider. Example: V001__initial_schema.sqlite gives version 1, name initial_schema,
        /// provider sqlite; V002__seed gives a null provider. IgnoreCase lets uppercase letters
        /// match the provider class, which LoadMigrationFiles then lowercases.
        /// </summary>
        private static readonly Regex VersionedFile = new Regex(
            @"^V(?<version>\d+)__(?<name>.+?)(?:\.(?<provider>[a-z0-9]+))?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// One migration as loaded or supplied; Hash is the lowercase hex SHA-256 of Sql and is the
        /// value stored in, and compared against, schema_migrations.script_hash.
        /// </summary>
        private sealed class MigrationFile
        {
            public int Version;
            public string Name;
            public string Provider;        // null → applies to every provider
            public string Sql;
            public string Hash;
        }

        /// <summary>
        /// Opens one connection for the whole run, so every check and migration below shares it;
        /// the connection is disposed on exit, including when a check throws.
        /// </summary>
        public static void Run(IDbConnectionFactory factory)
        {
            if (factory == null) throw new ArgumentNullException(nameof(factory));
            using (DbConnection conn = factory.Create())
            {
                // The table must exist before ReadAppliedMigrations queries it; on a fresh
                // database it is created empty, so every file counts as pending.
                EnsureBookkeepingTable(conn);
                List<MigrationFile> files = LoadMigrationFiles(factory.ProviderName);
                Dictionary<int, (string hash, string appliedAt)> applied = ReadAppliedMigrations(conn);

                // Max throws on an empty sequence, so zero stands for none. Example: the database
                // holds V1 to V5 but the highest file is V4, so 5 > 4 and startup stops before
                // anything is touched. Only the maximums are compared, so an applied version below
                // the maximum that has no file is not reported here or in the loops.
                int highestApplied = applied.Count == 0 ? 0 : applied.Keys.Max();
                int highestAvailable = files.Count == 0 ? 0 : files.Max(f => f.Version);
                if (highestApplied > highestAvailable)
                {
                    throw new InvalidOperationException(
                        $"Schema downgrade detected: database has migration V{highestApplied:D3} applied, " +
                        $"but the highest available migration file is V{highestAvailable:D3}. " +
                        "Refusing to start against a newer database with older binaries.");
                }

                // Every already-applied version is checked before any pending one is applied, so
                // drift in any file stops the run with no new migration written.
                foreach (MigrationFile file in files)
                {
                    if (applied.TryGetValue(file.Version, out (string hash, string _) row))
                    {
                        // Hashes are compared case-insensitively; an empty stored hash, which
                        // ReadAppliedMigrations substitutes for NULL, never equals a computed one
                        // and is reported as drift.
                        if (!string.Equals(row.hash, file.Hash, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException(
                                $"Migration drift detected for V{file.Version:D3} ({file.Name}): " +
                                $"database has hash '{row.hash}', file on disk has hash '{file.Hash}'. " +
                                "Migrations are immutable once applied — create a new V*.sql instead of editing.");
                        }
                    }
                }

                // files is already in ascending version order, so pending migrations apply lowest
                // first, each committed on its own; if one throws, those before it stay applied
                // and the rest are not tried.
                foreach (MigrationFile file in files.Where(f => !applied.ContainsKey(f.Version)))
                {
                    ApplyMigration(conn, file);
                }
            }
        }

        private static void EnsureBookkeepingTable(DbConnection conn)
        {
            using (DbCommand cmd = conn.CreateCommand())
            {
                // The schema_migrations table is bookkeeping for the migrator itself — it can't live
                // in the migration files because the migrator needs to know about it before any
                // migrations have been recorded. CREATE TABLE IF NOT EXISTS makes this safe to run
                // on every server start.
                cmd.CommandText =
                    "CREATE TABLE IF NOT EXISTS schema_migrations (" +
                    "  version        INTEGER NOT NULL PRIMARY KEY," +
                    "  applied_at_utc TEXT    NOT NULL," +
                    "  script_hash    TEXT    NOT NULL" +
                    ")";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the applied versions keyed by version number, each with its stored hash and
        /// timestamp text.
        /// </summary>
        private static Dictionary<int, (string hash, string appliedAt)> ReadAppliedMigrations(DbConnection conn)
        {
            Dictionary<int, (string hash, string appliedAt)> rows = new Dictionary<int, (string hash, string appliedAt)>();
            using (DbCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT version, applied_at_utc, script_hash FROM schema_migrations";
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Convert.ToInt32 accepts whatever integer type the provider returns for
                        // the INTEGER column; a value outside int range throws.
                        int version = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture);
                        // NULL text columns become empty strings rather than null.
                        string at = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                        string hash = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
                        rows[version] = (hash, at);
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Builds one MigrationFile per version for the given provider. Resource names that do not
        /// fit the pattern are ignored, and the result is keyed and then sorted by version.
        /// </summary>
        private static List<MigrationFile> LoadMigrationFiles(string providerName)
        {
            TextAsset[] assets = Resources.LoadAll<TextAsset>(ResourcesFolder);
            Dictionary<int, MigrationFile> byVersion = new Dictionary<int, MigrationFile>();

            foreach (TextAsset asset in assets)
            {
                if (asset == null || string.IsNullOrEmpty(asset.name))
                    continue;
                var m = VersionedFile.Match(asset.name);
                if (!m.Success)
                    continue;

                // Leading zeros are dropped, so V001 and V1 are the same version and collide
                // below; a digit run too large for int makes int.Parse throw.
                int version = int.Parse(m.Groups["version"].Value, CultureInfo.InvariantCulture);
                string provider = m.Groups["provider"].Success ? m.Groups["provider"].Value.ToLowerInvariant() : null;
                // Skip files that target a different provider than the one we're running against.
                if (!string.IsNullOrEmpty(provider) && !string.Equals(provider, providerName, StringComparison.OrdinalIgnoreCase))
                    continue;

                string sql = asset.text ?? string.Empty;
                // The hash covers the exact asset text, so once a file is applied, any later
                // change to its whitespace or comments also counts as drift.
                string hash = ComputeSha256(sql);

                MigrationFile file = new MigrationFile
                {
                    Version = version,
                    Name = m.Groups["name"].Value,
                    Provider = provider,
                    Sql = sql,
                    Hash = hash,
                };

                // If an agnostic file is already stored, a provider-specific one replaces it. If a
                // specific file was stored first, an agnostic one arriving later leaves it in
                // place. Two agnostic files, or two for this provider, throw. Files for other
                // providers never reach this point.
                if (byVersion.TryGetValue(version, out MigrationFile existing))
                {
                    // Same version, one of them provider-agnostic — let the specific one win; the same provider twice is refused.
                    if (string.IsNullOrEmpty(existing.Provider) && !string.IsNullOrEmpty(provider))
                        byVersion[version] = file;
                    else if (string.Equals(existing.Provider, provider, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(
                            $"Two migration files claim version V{version:D3} for provider '{providerName}': " +
                            $"'{existing.Name}' and '{file.Name}'.");
                }
                else
                {
                    byVersion[version] = file;
                }
            }

            // This sort is what makes Run check and apply in ascending version order.
            return byVersion.Values.OrderBy(f => f.Version).ToList();
        }

        /// <summary>
        /// Test-friendly variant that applies an in-memory list of migrations rather than reading the
        /// runtime <c>Resources/</c> folder.
        /// </summary>
        public static void RunInline(IDbConnectionFactory factory, IEnumerable<(int version, string name, string sql)> migrations)
        {
            if (factory == null) throw new ArgumentNullException(nameof(factory));
            if (migrations == null) throw new ArgumentNullException(nameof(migrations));

            using (DbConnection conn = factory.Create())
            {
                EnsureBookkeepingTable(conn);
                // Inline entries carry no provider and are not deduplicated; two entries with the
                // same pending version both reach ApplyMigration, where the second INSERT hits the
                // version primary key and is rolled back.
                List<MigrationFile> files = migrations.Select(t => new MigrationFile
                {
                    Version = t.version,
                    Name = t.name,
                    Provider = null,
                    Sql = t.sql ?? string.Empty,
                    Hash = ComputeSha256(t.sql ?? string.Empty),
                }).OrderBy(f => f.Version).ToList();

                Dictionary<int, (string hash, string appliedAt)> applied = ReadAppliedMigrations(conn);

                int highestApplied = applied.Count == 0 ? 0 : applied.Keys.Max();
                int highestAvailable = files.Count == 0 ? 0 : files.Max(f => f.Version);
                // Same downgrade rule as Run, with a shorter message.
                if (highestApplied > highestAvailable)
                    throw new InvalidOperationException(
                        $"Schema downgrade detected: database has migration V{highestApplied:D3} applied, " +
                        $"but the highest available migration is V{highestAvailable:D3}.");

                // Unlike Run, checking and applying are interleaved per version, so drift in a
                // later entry is found only after earlier pending entries were committed.
                foreach (MigrationFile file in files)
                {
                    if (applied.TryGetValue(file.Version, out (string hash, string _) row))
                    {
                        if (!string.Equals(row.hash, file.Hash, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException(
                                $"Migration drift detected for V{file.Version:D3} ({file.Name}).");
                        continue;
                    }
                    ApplyMigration(conn, file);
                }
            }
        }

        /// <summary>
        /// Runs one migration in its own transaction: each statement, then the bookkeeping row,
        /// then commit. Because the version row is written inside the same transaction, a failed
        /// migration leaves no record and is attempted again on the next start.
        /// </summary>
        private static void ApplyMigration(DbConnection conn, MigrationFile file)
        {
            using (DbTransaction tx = conn.BeginTransaction())
            {
                try
                {
                    // Split on ';' but ignore semicolons inside string literals, BEGIN…END trigger
                    // bodies, or comments. Forward-only migrations get one transaction so a partial
                    // failure rolls back cleanly — DDL inside an active transaction works on SQLite.
                    foreach (string statement in SplitSqlStatements(file.Sql))
                    {
                        if (string.IsNullOrWhiteSpace(statement))
                            continue;
                        using (DbCommand cmd = conn.CreateCommand())
                        {
                            // Each command must be tied to tx explicitly so it runs inside the
                            // open transaction on this connection.
                            cmd.Transaction = tx;
                            cmd.CommandText = statement;
                            cmd.ExecuteNonQuery();
                        }
                    }

                    using (DbCommand insert = conn.CreateCommand())
                    {
                        insert.Transaction = tx;
                        insert.CommandText =
                            "INSERT INTO schema_migrations (version, applied_at_utc, script_hash) " +
                            "VALUES (@version, @applied, @hash)";
                        AddParam(insert, "@version", file.Version);
                        // The round-trip "o" format writes an ISO 8601 UTC timestamp that does not
                        // depend on the machine's culture.
                        AddParam(insert, "@applied", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                        AddParam(insert, "@hash", file.Hash);
                        insert.ExecuteNonQuery();
                    }

                    tx.Commit();
                }
                catch (Exception ex)
                {
                    // A failing rollback is ignored, so the exception that propagates is the
                    // original error, wrapped with the migration's version and name.
                    try { tx.Rollback(); } catch { /* swallow — we're already failing */ }
                    throw new InvalidOperationException(
                        $"Migration V{file.Version:D3} ({file.Name}) failed and was rolled back: {ex.Message}",
                        ex);
                }
            }
        }

        /// <summary>
        /// ADO.NET represents SQL NULL as DBNull.Value, so a null argument is mapped to it.
        /// </summary>
        private static void AddParam(DbCommand cmd, string name, object value)
        {
            DbParameter p = cmd.CreateParameter();
            p.ParameterName = name;
            p.Value = value ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }

        /// <summary>
        /// Splits a SQL script into individual statements on top-level <c>;</c>, while preserving
        /// semicolons inside string literals, comments, or trigger bodies (BEGIN…END).
        /// </summary>
        public static IEnumerable<string> SplitSqlStatements(string sql)
        {
            // This is an iterator, so nothing is scanned until the caller enumerates; null or
            // empty input yields no statements.
            if (string.IsNullOrEmpty(sql))
                yield break;

            StringBuilder current = new StringBuilder();
            int i = 0;
            int len = sql.Length;
            // Counts open BEGIN and CASE blocks; a semicolon splits a statement only when this is
            // zero.
            int beginDepth = 0;

            while (i < len)
            {
                char c = sql[i];

                // Line comment: copy through to newline.
                if (c == '-' && i + 1 < len && sql[i + 1] == '-')
                {
                    // The comment text is copied up to, but not including, the newline, which the
                    // general path appends on the next pass; keywords and semicolons inside it are
                    // never examined.
                    current.Append(c); current.Append(sql[i + 1]); i += 2;
                    while (i < len && sql[i] != '\n')
                    {
                        current.Append(sql[i]); i++;
                    }
                    continue;
                }

                // Block comment: copy through */.
                if (c == '/' && i + 1 < len && sql[i + 1] == '*')
                {
                    // An unterminated block comment takes the rest of the script into the current
                    // statement.
                    current.Append(c); current.Append(sql[i + 1]); i += 2;
                    while (i < len)
                    {
                        if (sql[i] == '*' && i + 1 < len && sql[i + 1] == '/')
                        {
                            current.Append(sql[i]); current.Append(sql[i + 1]); i += 2;
                            break;
                        }
                        current.Append(sql[i]); i++;
                    }
                    continue;
                }

                // String literal: single-quoted with '' escape, double-quoted identifier.
                if (c == '\'' || c == '"' || c == '`')
                {
                    // Single quotes, double quotes and backticks are all handled alike: everything
                    // up to the matching quote is copied verbatim, so keywords and semicolons
                    // inside are ignored.
                    char quote = c;
                    current.Append(c); i++;
                    while (i < len)
                    {
                        char k = sql[i];
                        current.Append(k);
                        i++;
                        if (k == quote)
                        {
                            // Doubled quote = escape, keep going.
                            if (i < len && sql[i] == quote)
                            {
                                current.Append(sql[i]); i++;
                                continue;
                            }
                            break;
                        }
                    }
                    continue;
                }

                // Trigger-body sentinels: track BEGIN/END depth so we don't split inside triggers.
                if (IsKeywordAt(sql, i, "BEGIN"))
                {
                    // Example: CREATE TRIGGER t AFTER INSERT ON a BEGIN UPDATE b SET x = 1; END;
                    // has depth 1 at the inner semicolon, so that semicolon is kept; END returns
                    // depth to 0, and the final semicolon yields the whole trigger as one
                    // statement.
                    beginDepth++;
                    current.Append(sql, i, 5);
                    i += 5;
                    continue;
                }
                // A CASE expression closes with END too, so it counts as one more level.
                if (IsKeywordAt(sql, i, "CASE"))
                {
                    beginDepth++;
                    current.Append(sql, i, 4);
                    i += 4;
                    continue;
                }
                // END is matched only while a block is open; otherwise it is copied one character
                // at a time like any other word.
                if (beginDepth > 0 && IsKeywordAt(sql, i, "END"))
                {
                    beginDepth--;
                    current.Append(sql, i, 3);
                    i += 3;
                    continue;
                }

                if (c == ';' && beginDepth == 0)
                {
                    // Statements are trimmed and the separating semicolon is dropped; a run of
                    // semicolons produces no empty statements.
                    string stmt = current.ToString().Trim();
                    if (!string.IsNullOrWhiteSpace(stmt))
                        yield return stmt;
                    current.Clear();
                    i++;
                    continue;
                }

                current.Append(c);
                i++;
            }

            // Trailing fragment without a closing semicolon is still a valid statement.
            string tail = current.ToString().Trim();
            if (!string.IsNullOrWhiteSpace(tail))
                yield return tail;
        }

        /// <summary>
        /// Case-insensitive whole-word test. Example: in BEGINNING the character after BEGIN is a
        /// letter, and in LEGEND the character before END is a letter, so neither matches.
        /// </summary>
        private static bool IsKeywordAt(string s, int index, string keyword)
        {
            int n = keyword.Length;
            if (index + n > s.Length) return false;
            for (int k = 0; k < n; k++)
            {
                char a = s[index + k];
                char b = keyword[k];
                if (char.ToUpperInvariant(a) != char.ToUpperInvariant(b)) return false;
            }
            // Must be a whole word: previous char is whitespace or punctuation; next char too.
            if (index > 0 && IsIdentChar(s[index - 1])) return false;
            int end = index + n;
            if (end < s.Length && IsIdentChar(s[end])) return false;
            return true;
        }

        /// <summary>
        /// char.IsLetterOrDigit also accepts non-ASCII letters and digits, so they count as word
        /// characters too.
        /// </summary>
        private static bool IsIdentChar(char c) => char.IsLetterOrDigit(c) || c == '_';

        /// <summary>
        /// Returns 64 lowercase hex characters: the SHA-256 of the text's UTF-8 bytes, with null
        /// hashed the same as an empty string.
        /// </summary>
        public static string ComputeSha256(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                StringBuilder sb = new StringBuilder(bytes.Length * 2);
                for (int i = 0; i < bytes.Length; i++)
                    sb.AppendFormat(CultureInfo.InvariantCulture, "{0:x2}", bytes[i]);
                return sb.ToString();
            }
        }
    }
}
