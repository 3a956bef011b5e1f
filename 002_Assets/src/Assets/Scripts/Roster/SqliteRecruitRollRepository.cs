/*
 * Stores each player's single pending recruit roll in SQLite and takes its gold cost in the same
 * transaction, then reads, deletes or consumes that roll. The debit path reads the balance, and if
 * it covers the cost, writes the new balance and upserts the roll before committing. Consuming a
 * roll deletes it and upserts the recruited unit through the roster repository's helpers inside
 * one transaction, so neither change lands alone. Every method opens its own connection from the
 * factory. SQLite constraint errors raised during writes are turned into
 * PersistenceInvariantException with a short cause code by RewrapSqliteException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using TacticsGame.Battle;
using TacticsGame.Persistence;

namespace TacticsGame.Roster
{
    /// <summary>
    /// SQLite implementation of <see cref="IRecruitRollRepository"/>.
    /// Shares its open pattern + invariant re-wrapping with the roster
    /// repository (`SqliteRosterRepository`) — same pre-flight FKs, same
    /// `PersistenceInvariantException` translation, same 5s Dapper command
    /// timeout — so an app with both repositories wired behaves uniformly
    /// when a fresh-deployment roster has no `player_state` row yet (the
    /// `recruit_rolls.player_id` FK will surface as
    /// <see cref="PersistenceInvariantException"/> with cause
    /// <c>"foreign_key"</c>, which
    /// <c>RecruitService.ResultFromInvariant</c> maps to
    /// <see cref="RecruitRollPersistResult.UnknownPlayer"/>).
    ///
    /// Gold-debit transaction shape mirrors
    /// <see cref="SqliteBattleRewardService.GrantAsync"/>: BEGIN ... UPDATE
    /// players SET gold = @g (pre-computed new balance) ... INSERT/UPSERT
    /// recruit_rolls ... COMMIT. The `players.gold >= 0` CHECK is the
    /// structural floor; the pre-flight gold read is a UI-shape signal so
    /// callers get a typed
    /// <see cref="RecruitRollPersistResult.InsufficientGold"/> outcome
    /// rather than catching a CHECK breach.
    /// </summary>
    public sealed class SqliteRecruitRollRepository : IRecruitRollRepository
    {
        /// <summary>
        /// Applied to every Dapper command here, so a locked or stalled database fails the call
        /// after five seconds instead of hanging it.
        /// </summary>
        private const int CommandTimeoutSeconds = 5;

        /// <summary>
        /// Source of a fresh connection per call; each method disposes the connection it gets, so
        /// no connection is shared between calls.
        /// </summary>
        private readonly IDbConnectionFactory _factory;

        public SqliteRecruitRollRepository(IDbConnectionFactory factory)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        /// <inheritdoc />
        public async Task<RecruitRollPersistOutcome> DebitGoldAndStoreRollAsync(
            PlayerId playerId,
            int costGold,
            StoredRecruitRoll roll)
        {
            // Argument checks run before any serialization or database work, so bad input never
            // opens a transaction. A cost of zero is allowed and leaves the balance unchanged.
            if (!playerId.IsValid) throw new ArgumentException("PlayerId required", nameof(playerId));
            if (roll == null) throw new ArgumentNullException(nameof(roll));
            if (costGold < 0) throw new ArgumentOutOfRangeException(nameof(costGold), "cost cannot be negative");
            if (string.IsNullOrEmpty(roll.RecruitToken)) throw new ArgumentException("RecruitToken required", nameof(roll));

            // Serialized before the connection opens, so a JSON failure cannot leave a transaction
            // behind; a null Options list is stored as "[]".
            string optionsJson = JsonConvert.SerializeObject(roll.Options ?? new List<RecruitOption>(), JsonSettings);

            using (var conn = _factory.Create())
            using (var tx = conn.BeginTransaction())
            {
                try
                {
                    // Read inside the transaction so the balance check and the later UPDATE see
                    // the same row; int? lets a missing player come back as null rather than 0.
                    var gold = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
                        "SELECT gold FROM players WHERE player_id = @p",
                        new { p = playerId.Value },
                        transaction: tx,
                        commandTimeout: CommandTimeoutSeconds,
                        flags: CommandFlags.Buffered)).ConfigureAwait(false);

                    // No players row means the player is unknown; reporting it here avoids relying
                    // on the foreign key failing on the insert.
                    if (gold == null)
                    {
                        SafeRollback(tx);
                        return new RecruitRollPersistOutcome
                        {
                            Result = RecruitRollPersistResult.UnknownPlayer,
                            NewGoldBalance = 0,
                        };
                    }

                    // Example: gold 20 and cost 30 returns InsufficientGold with NewGoldBalance
                    // 20, the unchanged balance, and nothing is written.
                    if (gold.Value < costGold)
                    {
                        SafeRollback(tx);
                        return new RecruitRollPersistOutcome
                        {
                            Result = RecruitRollPersistResult.InsufficientGold,
                            NewGoldBalance = gold.Value,
                        };
                    }

                    // Example: gold 100 and cost 30 gives 70, which the UPDATE stores as an
                    // absolute value rather than subtracting in SQL.
                    int newBalance = gold.Value - costGold;

                    // Only the two writes are wrapped, so only their SqliteExceptions are
                    // translated; an error from the SELECT above reaches the outer bare catch
                    // unchanged.
                    try
                    {
                        await conn.ExecuteAsync(new CommandDefinition(
                            "UPDATE players SET gold = @g WHERE player_id = @p",
                            new { g = newBalance, p = playerId.Value },
                            transaction: tx,
                            commandTimeout: CommandTimeoutSeconds,
                            flags: CommandFlags.Buffered)).ConfigureAwait(false);

                        // UPSERT — the table is one-row-per-player. Using
                        // a conflict clause keeps the write atomic w/o an
                        // explicit delete + insert pair.
                        var rolledAt = string.IsNullOrEmpty(roll.RolledAtUtc)
                            ? DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                            : roll.RolledAtUtc;
                        // A blank RolledAtUtc is replaced by the current UTC time in round-trip
                        // "o" format. On a conflict every column except player_id is overwritten,
                        // so the previous roll is fully replaced.
                        await conn.ExecuteAsync(new CommandDefinition(
                            @"INSERT INTO recruit_rolls (player_id, recruit_token, options_json, is_high_roll, rolled_at_utc)
                          VALUES (@p, @t, @o, @h, @now)
                          ON CONFLICT(player_id) DO UPDATE SET
                              recruit_token = excluded.recruit_token,
                              options_json  = excluded.options_json,
                              is_high_roll  = excluded.is_high_roll,
                              rolled_at_utc = excluded.rolled_at_utc",
                            new
                            {
                                p = playerId.Value,
                                t = roll.RecruitToken,
                                o = optionsJson,
                                h = roll.IsHighRoll ? 1 : 0,
                                now = rolledAt,
                            },
                            transaction: tx,
                            commandTimeout: CommandTimeoutSeconds,
                            flags: CommandFlags.Buffered)).ConfigureAwait(false);
                    }
                    catch (SqliteException sqex)
                    {
                        // Rolled back before rethrowing, so the gold UPDATE is undone when the
                        // roll insert fails.
                        SafeRollback(tx);
                        throw RewrapSqliteException(sqex);
                    }

                    // Commit comes after both writes, so the balance and the roll change together
                    // or not at all.
                    tx.Commit();
                    return new RecruitRollPersistOutcome
                    {
                        Result = RecruitRollPersistResult.Ok,
                        NewGoldBalance = newBalance,
                    };
                }
                catch (PersistenceInvariantException)
                {
                    // The inner catch has already rolled back, so this lets the translated
                    // exception pass without a second rollback.
                    throw;
                }
                catch
                {
                    // Any other failure, including cancellation or an untranslated
                    // SqliteException, undoes the transaction and rethrows the original exception.
                    SafeRollback(tx);
                    throw;
                }
            }
        }

        /// <inheritdoc />
        public async Task<StoredRecruitRoll> GetRollAsync(PlayerId playerId)
        {
            // An invalid id is treated as "no roll" and returns null without touching the
            // database.
            if (!playerId.IsValid) return null;
            using (var conn = _factory.Create())
            {
                var row = await conn.QuerySingleOrDefaultAsync<RollRow>(new CommandDefinition(
                    "SELECT player_id, recruit_token, options_json, is_high_roll, rolled_at_utc FROM recruit_rolls WHERE player_id = @p",
                    new { p = playerId.Value },
                    commandTimeout: CommandTimeoutSeconds,
                    flags: CommandFlags.Buffered)).ConfigureAwait(false);
                // No row means the player has no pending roll; callers get null rather than an
                // empty roll.
                if (row == null) return null;

                List<RecruitOption> options;
                try
                {
                    // A null column is read as "[]"; a stored JSON "null" deserializes to null and
                    // is replaced by an empty list below.
                    options = JsonConvert.DeserializeObject<List<RecruitOption>>(row.options_json ?? "[]", JsonSettings);
                }
                catch (JsonException jx)
                {
                    // Unreadable JSON, including nesting deeper than MaxDepth, becomes an
                    // invariant error with cause "recruit_roll_corrupt" instead of a raw
                    // JsonException.
                    throw new PersistenceInvariantException(
                        "recruit_roll_corrupt",
                        "recruit_rolls.options_json for player '" + playerId.Value + "' failed to deserialize: " + jx.Message,
                        jx);
                }

                return new StoredRecruitRoll
                {
                    PlayerId = row.player_id,
                    RecruitToken = row.recruit_token,
                    Options = options ?? new List<RecruitOption>(),
                    IsHighRoll = row.is_high_roll != 0,
                    RolledAtUtc = row.rolled_at_utc,
                };
            }
        }

        /// <inheritdoc />
        public async Task DeleteRollAsync(PlayerId playerId)
        {
            // Invalid ids are ignored, and deleting a player with no stored roll affects no rows
            // and does not fail.
            if (!playerId.IsValid) return;
            using (var conn = _factory.Create())
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM recruit_rolls WHERE player_id = @p",
                    new { p = playerId.Value },
                    commandTimeout: CommandTimeoutSeconds,
                    flags: CommandFlags.Buffered)).ConfigureAwait(false);
            }
        }

        /// <inheritdoc />
        public async Task ConsumeRollAndUpsertUnitAsync(PlayerId playerId, PersistentUnit unit)
        {
            // Uses the roster repository's own validation so a unit rejected there is rejected
            // here before the transaction opens.
            SqliteRosterRepository.ValidateUpsertArgs(playerId, unit);

            using (var conn = _factory.Create())
            using (var tx = conn.BeginTransaction())
            {
                try
                {
                    // The delete does not check how many rows it removed, so the unit is still
                    // upserted when no roll was stored.
                    await conn.ExecuteAsync(new CommandDefinition(
                        "DELETE FROM recruit_rolls WHERE player_id = @p",
                        new { p = playerId.Value },
                        transaction: tx,
                        commandTimeout: CommandTimeoutSeconds,
                        flags: CommandFlags.Buffered)).ConfigureAwait(false);

                    // Runs on this connection and transaction, so a failed unit upsert also
                    // restores the deleted roll.
                    await SqliteRosterRepository.UpsertUnitInTransactionAsync(conn, tx, playerId, unit)
                        .ConfigureAwait(false);

                    tx.Commit();
                }
                catch (PersistenceInvariantException)
                {
                    // Unlike the debit path, nothing inside this try rolls back first, so each
                    // catch rolls back itself.
                    SafeRollback(tx);
                    throw;
                }
                catch (SqliteException sqex)
                {
                    SafeRollback(tx);
                    throw RewrapSqliteException(sqex);
                }
                catch
                {
                    SafeRollback(tx);
                    throw;
                }
            }
        }

        private static void SafeRollback(DbTransaction tx)
        {
            // Rollback errors are swallowed so the exception that caused the rollback is the one
            // the caller sees; a null transaction is tolerated.
            try { tx?.Rollback(); } catch { /* rethrow the real exception */ }
        }

        private static Exception RewrapSqliteException(SqliteException sqex)
        {
            string msg = sqex.Message ?? string.Empty;
            // SQLite result code 19 is SQLITE_CONSTRAINT; any other error code is returned
            // unchanged.
            if (sqex.SqliteErrorCode == 19)
            {
                // Checked before the general CHECK match, so a CHECK failure whose message carries
                // this text is reported as "gold_nonneg" rather than "check_constraint".
                if (msg.IndexOf("gold balance cannot go negative", StringComparison.OrdinalIgnoreCase) >= 0)
                    return new PersistenceInvariantException(
                        "gold_nonneg",
                        "Gold balance invariant violated: gold cannot go negative.",
                        sqex);
                if (msg.IndexOf("CHECK constraint", StringComparison.OrdinalIgnoreCase) >= 0)
                    return new PersistenceInvariantException(
                        "check_constraint",
                        "CHECK constraint violated: " + msg,
                        sqex);
                if (msg.IndexOf("FOREIGN KEY constraint", StringComparison.OrdinalIgnoreCase) >= 0)
                    return new PersistenceInvariantException(
                        "foreign_key",
                        "FOREIGN KEY constraint violated: " + msg,
                        sqex);
                // Constraint failures matching none of the texts above, such as a UNIQUE or NOT
                // NULL breach, get the generic "constraint" cause.
                return new PersistenceInvariantException(
                    "constraint",
                    "Constraint violated: " + msg,
                    sqex);
            }
            return sqex;
        }

        /// <summary>
        /// No type names are read from or written to the JSON, and nesting is limited to eight
        /// levels, which a deeper payload exceeds and fails to deserialize.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            MaxDepth = 8
        };

        /// <summary>
        /// Property names match the snake_case columns of the SELECT so Dapper maps them by name;
        /// is_high_roll is read as an integer and converted to bool by the caller.
        /// </summary>
        private sealed class RollRow
        {
            public string player_id { get; set; }
            public string recruit_token { get; set; }
            public string options_json { get; set; }
            public int is_high_roll { get; set; }
            public string rolled_at_utc { get; set; }
        }
    }
}
