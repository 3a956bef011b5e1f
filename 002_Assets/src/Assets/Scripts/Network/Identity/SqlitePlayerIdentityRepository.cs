using System;
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using TacticsGame.Battle;
using TacticsGame.Persistence;

namespace TacticsGame.Network.Identity
{
    /// <summary>
    /// SQLite-backed <see cref="IPlayerIdentityRepository"/>. Single
    /// responsibility: round-trip the <c>players</c> table.
    /// </summary>
    public sealed class SqlitePlayerIdentityRepository : IPlayerIdentityRepository
    {
        private const int CommandTimeoutSeconds = 5;
        private readonly IDbConnectionFactory _factory;

        // Length cap + alnum/_/- whitelist. The DB itself does not
        // enforce these patterns (TEXT NOT NULL is permissive); we
        // enforce at the API boundary so a malformed inbound authenticator
        // payload can never produce a row with an attacker-controlled
        // shape.
        private static readonly Regex UsernameRegex =
            new Regex(@"^[A-Za-z0-9_\-]{1,32}$", RegexOptions.Compiled);

        public SqlitePlayerIdentityRepository(IDbConnectionFactory factory)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        /// <summary>
        /// Resolve the row for a trimmed username, creating one on miss.
        /// </summary>
        public async Task<PlayerId> ResolveOrCreateByUsernameAsync(string username)
        {
            // Null becomes empty and fails the regex; " bob " is trimmed to "bob", though the
            // error message shows the raw input.
            var trimmed = username?.Trim() ?? string.Empty;
            if (!UsernameRegex.IsMatch(trimmed))
            {
                throw new ArgumentException(
                    $"Invalid username '{username}'. Allowed: 1-32 chars, [A-Za-z0-9_-].",
                    nameof(username));
            }

            // Both commands share this one connection, which is disposed when the method returns.
            using var conn = _factory.Create();

            // Insert path. The unique index on username makes the
            // conflict deterministic; ON CONFLICT DO NOTHING leaves an
            // existing row untouched.
            var newId = "p_" + Guid.NewGuid().ToString("N");
            // Invariant culture keeps the "o" format independent of the server locale; created and
            // last-login get the same value.
            var nowIso = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            const int initialGold = 150; // starting balance for new accounts
            // ON CONFLICT DO NOTHING with no target skips the row on any uniqueness conflict, and
            // newId is then discarded.
            await conn.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO players (player_id, username, created_at_utc, last_login_utc, gold)
                  VALUES (@id, @u, @now, @now, @gold)
                  ON CONFLICT DO NOTHING",
                new { id = newId, u = trimmed, now = nowIso, gold = initialGold },
                commandTimeout: CommandTimeoutSeconds)).ConfigureAwait(false);

            // Resolve path. Always run a SELECT after the insert so the
            // caller receives the SAME player_id whether this was the
            // first login or a returning player. COLLATE NOCASE makes
            // "Player" and "player" resolve to the same row.
            var resolvedId = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                @"SELECT player_id FROM players WHERE username = @u COLLATE NOCASE",
                new { u = trimmed },
                commandTimeout: CommandTimeoutSeconds)).ConfigureAwait(false);

            // ExecuteScalarAsync returns null when no row matches.
            if (string.IsNullOrEmpty(resolvedId))
            {
                // The INSERT either succeeded or hit the unique-index
                // conflict, so the SELECT must find the row. Surface a
                // hard error rather than returning an orphan candidate id.
                throw new InvalidOperationException(
                    $"ResolveOrCreateByUsernameAsync('{trimmed}') failed: row was neither inserted nor previously present.");
            }

            return new PlayerId(resolvedId);
        }

        public async Task TouchLastLoginAsync(PlayerId id)
        {
            // An invalid id throws here, whereas GetGoldAsync returns 0 for it.
            if (!id.IsValid) throw new ArgumentException("PlayerId required", nameof(id));
            using var conn = _factory.Create();
            var nowIso = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            // An unknown id updates zero rows and does not raise an error.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE players SET last_login_utc = @now WHERE player_id = @id",
                new { now = nowIso, id = id.Value },
                commandTimeout: CommandTimeoutSeconds)).ConfigureAwait(false);
        }

        // ── Gold accessors ──────────────────────────────────────────

        /// <summary>
        /// Current bank balance for a player. New rows are seeded with 150
        /// gold by <c>ResolveOrCreateByUsernameAsync</c>.
        /// Returns 0 when <paramref name="id"/> is empty or unknown so
        /// callers can safely check <c>balance &lt; cost</c>.
        /// </summary>
        public async Task<int> GetGoldAsync(PlayerId id)
        {
            if (!id.IsValid) return 0;
            using var conn = _factory.Create();
            const string sqlStr =
                @"SELECT gold FROM players WHERE player_id = @id";
            var value = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
                sqlStr,
                new { id = id.Value },
                commandTimeout: CommandTimeoutSeconds)).ConfigureAwait(false);
            // A missing row or a NULL gold column both yield 0.
            return value ?? 0;
        }

        /// <summary>
        /// Credit: <c>gold = gold + @amt</c>, as a single-row UPDATE.
        ///
        /// Returns the new balance (post-update), or 0 when the row is
        /// missing; never throws for that case.
        /// </summary>
        public async Task<int> GrantGoldAsync(PlayerId id, int amount)
        {
            if (!id.IsValid) throw new ArgumentException("PlayerId required", nameof(id));
            // Negative amounts are rejected; zero is allowed and only re-reads the balance.
            if (amount < 0) throw new ArgumentOutOfRangeException(nameof(amount),
                "grant amount must be non-negative");

            using var conn = _factory.Create();
            // The addition happens inside SQL, so the credit does not depend on a balance read
            // earlier in C#.
            await conn.ExecuteAsync(new CommandDefinition(
                @"UPDATE players SET gold = gold + @amt WHERE player_id = @id",
                new { amt = amount, id = id.Value },
                commandTimeout: CommandTimeoutSeconds)).ConfigureAwait(false);

            // The balance is read in a second statement; a missing row yields 0 rather than an
            // exception.
            var current = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
                @"SELECT gold FROM players WHERE player_id = @id",
                new { id = id.Value },
                commandTimeout: CommandTimeoutSeconds)).ConfigureAwait(false);
            return current ?? 0;
        }
    }
}
