/*
 * Loads and saves a player's persistent units and their per-stat Essence allocations in SQLite
 * through Dapper, and scopes unit queries to the owning player id. Reads map snake_case UnitRow
 * and AllocationRow records onto PersistentUnit and attach allocations by unit guid; unexpected
 * read failures are wrapped in RosterLoadException. The public upsert methods validate arguments
 * before creating a connection. Their writes then run in one transaction that is committed at the
 * end or rolled back on an exception, so a batch or post-battle save lands whole or not at all.
 * UpsertUnitInTransactionAsync is the shared write body: it refuses lower essence totals and
 * foreign-owned guids, upserts the row, then replaces its allocation set. SQLite constraint and
 * trigger errors are rewrapped into PersistenceInvariantException with a kind tag.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using TacticsGame.Battle;
using TacticsGame.Persistence;

namespace TacticsGame.Roster
{
    /// <summary>
    /// Holds no state beyond the factory. Each public call that reaches the database creates and
    /// disposes its own connection, so calls share no connection or transaction.
    /// </summary>
    public sealed class SqliteRosterRepository : IRosterRepository
    {
        /// <summary>
        /// Seconds allowed per command; every CommandDefinition in this class passes it as
        /// commandTimeout.
        /// </summary>
        private const int CommandTimeoutSeconds = 5;
        private readonly IDbConnectionFactory _factory;

        public SqliteRosterRepository(IDbConnectionFactory factory)
        {
            // A null factory fails at construction rather than on the first query.
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        /// <summary>
        /// Runs two queries on one connection: the player's unit rows, then the allocation rows
        /// joined to that player's units. Allocations are attached by guid through a dictionary, so
        /// the second pass costs one lookup per row. An invalid player id yields an empty list
        /// without touching the database.
        /// </summary>
        public async Task<List<PersistentUnit>> GetRosterAsync(PlayerId playerId)
        {
            if (!playerId.IsValid) return new List<PersistentUnit>();
            try
            {
                using (DbConnection conn = _factory.Create())
                {
                    // SqliteConnection.Dispose closes + releases the connection;
                    // ADO.NET pools the underlying handle for the next caller.
                    IEnumerable<UnitRow> rows = await conn
                        .QueryAsync<UnitRow>(new CommandDefinition(
                            SelectUnitsByPlayer,
                            new { p = playerId.Value },
                            commandTimeout: CommandTimeoutSeconds))
                        .ConfigureAwait(false);

                    // units keeps the query order for the caller, and byGuid indexes the same
                    // instances, so allocation rows change the objects already in the list.
                    var units = new List<PersistentUnit>();
                    // Ordinal comparison keeps guids that differ only in case distinct.
                    var byGuid = new Dictionary<string, PersistentUnit>(StringComparer.Ordinal);
                    foreach (UnitRow row in rows)
                    {
                        PersistentUnit u = row.ToPersistentUnit();
                        units.Add(u);
                        // Indexer assignment rather than Add, so a repeated guid keeps the later
                        // instance in the map instead of throwing; both instances stay in units.
                        byGuid[u.Guid] = u;
                    }
                    // With no units no allocation can attach, so the second query is skipped.
                    if (units.Count == 0) return units;

                    // ConfigureAwait(false): downstream is also async I/O.
                    IEnumerable<AllocationRow> allocRows = await conn
                        .QueryAsync<AllocationRow>(new CommandDefinition(
                            SelectAllocationsByPlayer,
                            new { p = playerId.Value },
                            commandTimeout: CommandTimeoutSeconds))
                        .ConfigureAwait(false);

                    foreach (AllocationRow a in allocRows)
                    {
                        // Allocation rows whose guid is not among the loaded units are ignored
                        // rather than failing the load.
                        if (!byGuid.TryGetValue(a.unit_guid, out PersistentUnit unit))
                            continue;
                        // ADO.NET can return any int for stat_type if the
                        // CHECK constraint is bypassed (manual edit, future
                        // schema drift). Surface as RosterLoadException so
                        // the loader path gets a typed error for a malformed row.
                        if (!Enum.IsDefined(typeof(StatType), a.stat_type))
                        {
                            throw new RosterLoadException(
                                playerId,
                                $"Allocation row for unit '{a.unit_guid}' has unknown stat_type ordinal {a.stat_type}.");
                        }
                        // The ordinal check runs first, so an unknown stat_type throws even with
                        // zero points. Non-positive points are then dropped, so EssencePointsSpent
                        // holds only positive entries: a row with 0 points leaves that stat's key
                        // absent.
                        if (a.points <= 0) continue;
                        // Assignment overwrites, so a duplicate (guid, stat) row leaves the last
                        // value read.
                        unit.EssencePointsSpent[(StatType)a.stat_type] = a.points;
                    }

                    return units;
                }
            }
            catch (RosterLoadException) { throw; }
            catch (Exception ex)
            {
                // The RosterLoadException from the ordinal check passes through the previous catch
                // unchanged. Any other failure (connection, SQL, mapping) is wrapped with the
                // player id, and the original is kept as the inner exception.
                throw new RosterLoadException(playerId,
                    $"Failed to load roster for player '{playerId.Value}': {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Returns null for an invalid player, an empty guid, or a guid with no row owned by this
        /// player. Allocations are read by guid alone, and only after the player-scoped row lookup
        /// has matched.
        /// </summary>
        public async Task<PersistentUnit?> GetUnitAsync(PlayerId playerId, string guid)
        {
            if (!playerId.IsValid) return null;
            if (string.IsNullOrEmpty(guid)) return null;
            try
            {
                using (DbConnection conn = _factory.Create())
                {
                    // QuerySingleOrDefault throws when more than one row matches; that lands in
                    // the generic catch and surfaces as RosterLoadException.
                    UnitRow? row = await conn
                        .QuerySingleOrDefaultAsync<UnitRow>(new CommandDefinition(
                            SelectUnitByGuidAndPlayer,
                            new { g = guid, p = playerId.Value },
                            commandTimeout: CommandTimeoutSeconds))
                        .ConfigureAwait(false);
                    if (row == null) return null;
                    PersistentUnit unit = row.ToPersistentUnit();
                    IEnumerable<AllocationRow> allocRows = await conn
                        .QueryAsync<AllocationRow>(new CommandDefinition(
                            SelectAllocationsByGuid,
                            new { g = guid },
                            commandTimeout: CommandTimeoutSeconds))
                        .ConfigureAwait(false);
                    foreach (AllocationRow a in allocRows)
                    {
                        // Same ordinal check as GetRosterAsync. No guid lookup is needed here,
                        // since every row belongs to the one unit already loaded.
                        if (!Enum.IsDefined(typeof(StatType), a.stat_type))
                        {
                            throw new RosterLoadException(
                                playerId,
                                $"Allocation row for unit '{guid}' has unknown stat_type ordinal {a.stat_type}.");
                        }
                        if (a.points <= 0) continue;
                        unit.EssencePointsSpent[(StatType)a.stat_type] = a.points;
                    }
                    return unit;
                }
            }
            catch (RosterLoadException) { throw; }
            catch (Exception ex)
            {
                throw new RosterLoadException(playerId,
                    $"Failed to load unit '{guid}' for player '{playerId.Value}': {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Validation runs before the connection is created; the write is the shared in-transaction
        /// body followed by a commit.
        /// </summary>
        public async Task UpsertUnitAsync(PlayerId playerId, PersistentUnit unit)
        {
            // Input validation up-front so the caller gets an immediate
            // exception for malformed input (no transaction opened, no
            // connection wasted).
            ValidateUpsertArgs(playerId, unit);
            // BeginTransaction is called directly on the factory's connection, so the factory has
            // to return an open connection.
            using (DbConnection conn = _factory.Create())
            using (DbTransaction tx = conn.BeginTransaction())
            {
                try
                {
                    await UpsertUnitInTransactionAsync(conn, tx, playerId, unit).ConfigureAwait(false);
                    tx.Commit();
                }
                catch
                {
                    // Rollback failures are swallowed, so the bare throw passes the original
                    // exception to the caller and a rollback error never replaces it.
                    SafeRollback(tx);
                    throw;
                }
            }
        }

        /// <summary>
        /// A single DELETE with no transaction. A guid that doesn't exist, or that belongs to
        /// another player, affects zero rows and completes without error.
        /// </summary>
        public async Task RemoveUnitAsync(PlayerId playerId, string guid)
        {
            if (!playerId.IsValid) throw new ArgumentException("PlayerId required", nameof(playerId));
            if (string.IsNullOrEmpty(guid)) throw new ArgumentException("guid required", nameof(guid));

            using (DbConnection conn = _factory.Create())
            {
                // The scope clause is enforced at the repository surface:
                // a non-owning player_id makes the WHERE match zero rows.
                await conn.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM persistent_units WHERE guid = @g AND player_id = @p",
                    new { g = guid, p = playerId.Value },
                    commandTimeout: CommandTimeoutSeconds))
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns true whenever it returns at all; failures throw rather than return false.
        /// </summary>
        public async Task<bool> UpsertUnitsBatchAsync(
            PlayerId playerId,
            IReadOnlyList<PersistentUnit> units)
        {
            if (!playerId.IsValid) throw new ArgumentException("PlayerId required", nameof(playerId));
            if (units == null) throw new ArgumentNullException(nameof(units));
            // Checked after the player id, so an invalid player with an empty list still throws.
            if (units.Count == 0) return true; // nothing to write, vacuously succeed

            // Pre-flight: catch bad inputs BEFORE opening the transaction so
            // the caller gets an immediate exception (and no connection is
            // held while the host validates input).
            for (int i = 0; i < units.Count; i++) ValidateUpsertArgs(playerId, units[i]);

            // Validation passed: open one transaction and walk every unit
            // through the same body as the per-unit upsert, so a partial
            // batch never commits.
            using (DbConnection conn = _factory.Create())
            using (DbTransaction tx = conn.BeginTransaction())
            {
                try
                {
                    // Each unit runs through UpsertUnitInTransactionAsync on the same transaction.
                    // If the third of five throws, the first two writes roll back with it.
                    for (int i = 0; i < units.Count; i++)
                    {
                        await UpsertUnitInTransactionAsync(conn, tx, playerId, units[i])
                            .ConfigureAwait(false);
                    }
                    tx.Commit();
                    return true;
                }
                catch
                {
                    SafeRollback(tx);
                    throw;
                }
            }
        }

        /// <summary>
        /// Applies the upserts first, then the deletes, in one transaction. Null lists count as
        /// empty, and with both empty the method returns before opening a connection. A guid in
        /// both lists is upserted and then deleted, so it ends up removed.
        /// </summary>
        public async Task SavePostBattleAtomicAsync(
            PlayerId playerId,
            IReadOnlyList<PersistentUnit>? upserts,
            IReadOnlyList<string>? removeGuids)
        {
            if (!playerId.IsValid) throw new ArgumentException("PlayerId required", nameof(playerId));
            // Pre-flight: catch bad inputs BEFORE opening the transaction.
            if (upserts != null)
            {
                for (int i = 0; i < upserts.Count; i++) ValidateUpsertArgs(playerId, upserts[i]);
            }
            int upCount = upserts?.Count ?? 0;
            int rmCount = removeGuids?.Count ?? 0;
            // Upserts are validated before this early return, and the player id before that, so an
            // invalid player with two empty lists still throws.
            if (upCount == 0 && rmCount == 0) return;

            using (DbConnection conn = _factory.Create())
            using (DbTransaction tx = conn.BeginTransaction())
            {
                try
                {
                    if (upserts != null)
                    {
                        for (int i = 0; i < upserts.Count; i++)
                        {
                            // ConfigureAwait(false): SQL on continuation.
                            await UpsertUnitInTransactionAsync(conn, tx, playerId, upserts[i])
                                .ConfigureAwait(false);
                        }
                    }
                    if (removeGuids != null)
                    {
                        for (int i = 0; i < removeGuids.Count; i++)
                        {
                            string g = removeGuids[i];
                            // Null or empty guids in removeGuids are skipped silently, whereas
                            // invalid upsert entries are rejected.
                            if (string.IsNullOrEmpty(g)) continue;
                            // The same player-scoped delete as RemoveUnitAsync, but bound to tx,
                            // so it commits or rolls back together with the upserts.
                            await conn.ExecuteAsync(new CommandDefinition(
                                "DELETE FROM persistent_units WHERE guid = @g AND player_id = @p",
                                new { g, p = playerId.Value },
                                tx, commandTimeout: CommandTimeoutSeconds))
                                .ConfigureAwait(false);
                        }
                    }
                    tx.Commit();
                }
                catch
                {
                    SafeRollback(tx);
                    throw;
                }
            }
        }

        /// <summary>
        /// Resets an eligible unit for a new prestige cycle in one transaction: level 1, XP 0, the
        /// given health, the essence total raised by the seed, unspent set to the seed, the
        /// prestige count incremented, and its allocations deleted. Returns false without changes
        /// when the unit is missing for this player, below level 10, or not alive. Bad arguments
        /// and SQLite errors throw.
        /// </summary>
        public async Task<bool> ApplyPrestigeAsync(
            PlayerId playerId,
            string guid,
            int seedEssence,
            float newCurrentHealth)
        {
            if (!playerId.IsValid) throw new ArgumentException("PlayerId required", nameof(playerId));
            if (string.IsNullOrEmpty(guid)) throw new ArgumentException("guid required", nameof(guid));
            // A zero seed is allowed; the total stays unchanged and unspent becomes 0.
            if (seedEssence < 0) throw new ArgumentOutOfRangeException(nameof(seedEssence), "seed must be non-negative");
            if (newCurrentHealth < 0f) throw new ArgumentOutOfRangeException(nameof(newCurrentHealth), "health must be non-negative");

            using (DbConnection conn = _factory.Create())
            using (DbTransaction tx = conn.BeginTransaction())
            {
                try
                {
                    // The eligibility read is bound to tx, like the writes that follow.
                    UnitRow? current = await conn.QuerySingleOrDefaultAsync<UnitRow>(
                        new CommandDefinition(
                            SelectUnitByGuidAndPlayer,
                            new { g = guid, p = playerId.Value },
                            tx, commandTimeout: CommandTimeoutSeconds))
                        .ConfigureAwait(false);

                    if (current == null)
                    {
                        SafeRollback(tx);
                        return false;
                    }
                    // Level 9 or an is_alive of 0 rejects the unit; level 10 and above qualify,
                    // and any nonzero is_alive counts as alive, as in ToPersistentUnit.
                    if (current.level < 10 || current.is_alive == 0)
                    {
                        SafeRollback(tx);
                        return false;
                    }

                    string nowUtc = NowIso();
                    // Example: stored total 120, prestige 2 and seed 30 give total 150, prestige 3
                    // and unspent 30. Because the seed is non-negative, the total never drops
                    // here.
                    int newTotal = current.total_essence_earned + seedEssence;
                    int newPrestige = current.prestige_count + 1;

                    try
                    {
                        // Explicit SP-body equivalents - inlining the SP body keeps the atomic-failure contract unchanged.

                        int rows = await conn.ExecuteAsync(new CommandDefinition(
                            UpdatePrestigeRow,
                            new
                            {
                                level = 1,
                                xp = 0,
                                health = newCurrentHealth,
                                total = newTotal,
                                unspent = seedEssence,
                                prestige = newPrestige,
                                now = nowUtc,
                                g = guid,
                                p = playerId.Value
                            },
                            tx, commandTimeout: CommandTimeoutSeconds))
                            .ConfigureAwait(false);
                        // Zero rows means the guid/player match found by the read no longer holds;
                        // the method reports false, the same as for an ineligible unit.
                        if (rows == 0)
                        {
                            SafeRollback(tx);
                            return false;
                        }

                        // Drop prior Essence allocations.
                        await conn.ExecuteAsync(new CommandDefinition(
                            "DELETE FROM persistent_unit_allocations WHERE unit_guid = @g",
                            new { g = guid },
                            tx, commandTimeout: CommandTimeoutSeconds))
                            .ConfigureAwait(false);
                    }
                    catch (SqliteException sqex)
                    {
                        SafeRollback(tx);
                        // Constraint or trigger failures from either statement become
                        // PersistenceInvariantException after rollback, and the outer catch lets
                        // that type pass unchanged. If the rewrap returns the original
                        // SqliteException, that exception reaches the general catch instead.
                        throw RewrapSqliteException(sqex);
                    }

                    tx.Commit();
                    return true;
                }
                catch (PersistenceInvariantException) { throw; }
                catch
                {
                    // Reached by failures such as the eligibility read or the commit throwing, and
                    // by a SqliteException the rewrap left unchanged. SafeRollback absorbs a
                    // second rollback attempt on the same transaction.
                    SafeRollback(tx);
                    throw;
                }
            }
        }

        // ---- Internal helpers ----------------------------------------

        internal static async Task UpsertUnitInTransactionAsync(
            DbConnection conn,
            DbTransaction tx,
            PlayerId playerId,
            PersistentUnit unit)
        {
            // One timestamp feeds both created_at_utc and updated_at_utc on insert. On conflict
            // only updated_at_utc takes it, so the creation time survives later upserts.
            string nowUtc = NowIso();

            // Reject lower total_essence_earned: merge would silently revert essence.
            int? storedTotal = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
                "SELECT total_essence_earned FROM persistent_units WHERE guid = @g AND player_id = @p",
                new { g = unit.Guid, p = playerId.Value },
                tx, commandTimeout: CommandTimeoutSeconds))
                .ConfigureAwait(false);
            // Example: stored 150 with incoming 140 throws before any write, while incoming 150 or
            // more passes. The lookup is scoped to this player, so a new guid or a foreign-owned
            // row yields null and skips this check; the owner check below catches the foreign row.
            if (storedTotal.HasValue && unit.TotalEssenceEarned < storedTotal.Value)
            {
                throw new PersistenceInvariantException(
                    "monotonic_essence",
                    $"Refusing to lower total_essence_earned for guid='{unit.Guid}': stored={storedTotal.Value}, incoming={unit.TotalEssenceEarned}.",
                    innerException: null);
            }

            // Reject cross-player GUID hijack (unique on guid must not upsert another roster).
            string? storedOwner = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT player_id FROM persistent_units WHERE guid = @g",
                new { g = unit.Guid },
                tx, commandTimeout: CommandTimeoutSeconds))
                .ConfigureAwait(false);
            // Ownership is checked by guid alone. A row owned by another player raises
            // UnitNotFoundForPlayerException before the upsert, the same error the zero-rows
            // branch below gives.
            if (!string.IsNullOrEmpty(storedOwner) && !string.Equals(storedOwner, playerId.Value, StringComparison.Ordinal))
            {
                throw new UnitNotFoundForPlayerException(playerId, unit.Guid);
            }

            try
            {
                // A null Name or UnitDataId is stored as an empty string, and an empty trait id is
                // stored as NULL. On conflict, player_id and created_at_utc are never overwritten,
                // and the UPDATE's WHERE leaves a foreign-owned row untouched.
                int rows = await conn.ExecuteAsync(new CommandDefinition(
                    UpsertUnitRow,
                    new
                    {
                        g = unit.Guid,
                        p = playerId.Value,
                        n = unit.Name ?? string.Empty,
                        udi = unit.UnitDataId ?? string.Empty,
                        lvl = unit.Level,
                        xp = unit.CurrentXP,
                        h = unit.CurrentHealth,
                        kills = unit.TotalKills,
                        alive = unit.IsAlive ? 1 : 0,
                        battled = unit.HasBattled ? 1 : 0,
                        total = unit.TotalEssenceEarned,
                        unspent = unit.EssenceUnspent,
                        prestige = unit.PrestigeCount,
                        blood = string.IsNullOrEmpty(unit.BloodTraitId) ? null : unit.BloodTraitId,
                        temper = string.IsNullOrEmpty(unit.TemperTraitId) ? null : unit.TemperTraitId,
                        now = nowUtc
                    },
                    tx, commandTimeout: CommandTimeoutSeconds))
                    .ConfigureAwait(false);
                // The conflict branch is scoped to the owning player, so a
                // foreign row leaves zero rows affected.
                if (rows == 0)
                {
                    // A second guard behind the owner check, based on the row count the statement
                    // itself reports.
                    throw new UnitNotFoundForPlayerException(playerId, unit.Guid);
                }

                // Replace the allocation set wholesale.
                await conn.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM persistent_unit_allocations WHERE unit_guid = @g",
                    new { g = unit.Guid },
                    tx, commandTimeout: CommandTimeoutSeconds))
                    .ConfigureAwait(false);

                // The delete above runs even when EssencePointsSpent is null, so a null map clears
                // the unit's stored allocations.
                if (unit.EssencePointsSpent != null)
                {
                    foreach (KeyValuePair<StatType, int> kv in unit.EssencePointsSpent)
                    {
                        // Only positive points are written, matching the readers, which also skip
                        // non-positive rows; a map entry of 0 simply leaves no row.
                        if (kv.Value <= 0) continue;
                        await conn.ExecuteAsync(new CommandDefinition(
                            InsertAllocationRow,
                            new { g = unit.Guid, s = (int)kv.Key, pts = kv.Value },
                            tx, commandTimeout: CommandTimeoutSeconds))
                            .ConfigureAwait(false);
                    }
                }
            }
            catch (SqliteException sqex)
            {
                // Only SqliteException from the upsert and allocation statements is translated
                // here. The two pre-check reads sit outside this try, so their errors propagate as
                // raised.
                throw RewrapSqliteException(sqex);
            }
        }

        /// <summary>
        /// Maps a SqliteException to a tagged PersistenceInvariantException by its native error
        /// code and message text, and returns the original exception when nothing matches; callers
        /// throw whatever it returns.
        /// </summary>
        private static Exception RewrapSqliteException(SqliteException sqex)
        {
            // Match SQLite native code 19 (SQLITE_CONSTRAINT).
            // Message-prefix match for PowerScore trigger copy.
            string msg = sqex.Message ?? string.Empty;
            // Order matters: the monotonic-essence trigger text is tested before the generic
            // CHECK/UNIQUE/FK texts, so a trigger abort under code 19 is tagged monotonic_essence,
            // not constraint. Example: code 19 with "UNIQUE constraint failed" in the message
            // becomes unique_constraint.
            if (sqex.SqliteErrorCode == 19)
            {
                if (msg.IndexOf("PowerScore invariant", StringComparison.OrdinalIgnoreCase) >= 0
                    || msg.IndexOf("trg_persistent_units_monotonic_essence", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return new PersistenceInvariantException("monotonic_essence",
                        "PowerScore invariant violated: total_essence_earned cannot decrease.", sqex);
                }

                // Distinct invariant_kind so save-routing does not downgrade (CHECK vs UNIQUE vs FK).

                if (msg.IndexOf("CHECK constraint", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return new PersistenceInvariantException("check_constraint",
                        "CHECK constraint violated: " + msg, sqex);
                }
                if (msg.IndexOf("UNIQUE constraint", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return new PersistenceInvariantException("unique_constraint",
                        "UNIQUE constraint violated: " + msg, sqex);
                }
                if (msg.IndexOf("FOREIGN KEY constraint", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return new PersistenceInvariantException("foreign_key",
                        "FOREIGN KEY constraint violated: " + msg, sqex);
                }
                // Any other code-19 message falls back to the generic constraint kind.
                return new PersistenceInvariantException("constraint", "Constraint violated: " + msg, sqex);
            }
            // Outside code 19, trigger-abort text still maps to trigger_abort. PowerScore text
            // without code 19 lands here, not under monotonic_essence.
            if (msg.IndexOf("PowerScore invariant", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("RAISE(ABORT", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return new PersistenceInvariantException("trigger_abort",
                    "Trigger aborted write: " + msg, sqex);
            }
            // Non-constraint errors, such as busy or I/O failures, come back unchanged.
            return sqex;
        }

        /// <summary>
        /// Changes only the trait columns passed as non-null and returns the affected row count.
        /// That count is 0 when both are null (no SQL runs) or when no row matches both guid and
        /// player. Runs on the caller's connection and transaction and neither commits nor rolls
        /// back.
        /// </summary>
        internal static async Task<int> SetTraitInTransactionAsync(
            DbConnection conn, DbTransaction tx,
            PlayerId playerId, string guid,
            string? bloodTraitId, string? temperTraitId)
        {
            if (!playerId.IsValid) throw new ArgumentException("PlayerId required", nameof(playerId));
            if (string.IsNullOrEmpty(guid)) throw new ArgumentException("guid required", nameof(guid));

            if (bloodTraitId == null && temperTraitId == null) return 0;

            // Build a partial UPDATE so only the supplied trait columns change.
            var sets = new List<string>();
            var parms = new DynamicParameters();
            parms.Add("g", guid);
            parms.Add("p", playerId.Value);
            if (bloodTraitId != null) { sets.Add("blood_trait_id = @b"); parms.Add("b", bloodTraitId); }
            if (temperTraitId != null) { sets.Add("temper_trait_id = @t"); parms.Add("t", temperTraitId); }
            // Example: blood only gives "UPDATE persistent_units SET blood_trait_id = @b WHERE
            // guid = @g AND player_id = @p", and both give "SET blood_trait_id = @b,
            // temper_trait_id = @t". Column names come from fixed literals and the values travel
            // as parameters; sets is never empty because of the early return.
            string sql = "UPDATE persistent_units SET " + string.Join(", ", sets)
                         + " WHERE guid = @g AND player_id = @p";
            try
            {
                return await conn.ExecuteAsync(new CommandDefinition(
                    sql, parms, tx, commandTimeout: CommandTimeoutSeconds))
                    .ConfigureAwait(false);
            }
            catch (SqliteException sqex)
            {
                throw RewrapSqliteException(sqex);
            }
        }

        /// <summary>
        /// Shared pre-flight for the three public upsert methods. It throws from the
        /// ArgumentException family, so bad input reaches callers before any connection exists.
        /// </summary>
        internal static void ValidateUpsertArgs(PlayerId playerId, PersistentUnit unit)
        {
            if (!playerId.IsValid) throw new ArgumentException("PlayerId required", nameof(playerId));
            if (unit == null) throw new ArgumentNullException(nameof(unit));
            if (string.IsNullOrEmpty(unit.Guid))
                throw new ArgumentException("PersistentUnit.Guid required", nameof(unit));
        }

        /// <summary>
        /// Used on failure paths so that an exception thrown while rolling back never replaces the
        /// exception being handled; the null check tolerates a missing transaction.
        /// </summary>
        private static void SafeRollback(DbTransaction tx)
        {
            try { if (tx != null) tx.Rollback(); } catch { /* rollback failure is swallowed */ }
        }

        /// <summary>
        /// The round-trip "o" format on a UTC time gives an ISO 8601 string ending in Z with seven
        /// fractional digits. The invariant culture keeps it the same in any locale, so stored
        /// timestamps compare chronologically as text.
        /// </summary>
        private static string NowIso()
        {
            return DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Dapper target for persistent_units, with property names equal to the column names, so
        /// mapping needs no aliases. player_id, created_at_utc and updated_at_utc are read but not
        /// copied to PersistentUnit.
        /// </summary>
        private sealed class UnitRow
        {
            public string guid { get; set; }
            public string player_id { get; set; }
            public string name { get; set; }
            public string unit_data_id { get; set; }
            public int level { get; set; }
            public int current_xp { get; set; }
            /// <summary>
            /// REAL comes back as double, and ToPersistentUnit narrows it to float.
            /// </summary>
            public double current_health { get; set; }
            public int total_kills { get; set; }
            /// <summary>
            /// Stored as integers; ToPersistentUnit treats any nonzero value as true.
            /// </summary>
            public int is_alive { get; set; }
            public int has_battled { get; set; }
            public int total_essence_earned { get; set; }
            public int essence_unspent { get; set; }
            public int prestige_count { get; set; }
            public string? blood_trait_id { get; set; }
            public string? temper_trait_id { get; set; }
            public string created_at_utc { get; set; }
            public string updated_at_utc { get; set; }

            /// <summary>
            /// Builds a unit with an empty EssencePointsSpent map, which the readers then fill from
            /// allocation rows.
            /// </summary>
            public PersistentUnit ToPersistentUnit()
            {
                var unit = new PersistentUnit
                {
                    Guid = guid,
                    Name = name,
                    UnitDataId = unit_data_id,
                    Level = level,
                    CurrentXP = current_xp,
                    CurrentHealth = (float)current_health,
                    TotalKills = total_kills,
                    IsAlive = is_alive != 0,
                    HasBattled = has_battled != 0,
                    TotalEssenceEarned = total_essence_earned,
                    EssenceUnspent = essence_unspent,
                    PrestigeCount = prestige_count,
                    EssencePointsSpent = new Dictionary<StatType, int>()
                };
                unit.SetTraits(blood_trait_id, temper_trait_id);
                return unit;
            }
        }

        /// <summary>
        /// One row per (unit, stat) allocation. stat_type is the StatType ordinal as stored, and
        /// the readers validate it before any cast.
        /// </summary>
        private sealed class AllocationRow
        {
            public string unit_guid { get; set; }
            public int stat_type { get; set; }
            public int points { get; set; }
        }

        /// <summary>
        /// The column list matches UnitRow's properties. With no ORDER BY, the roster comes back in
        /// whatever order SQLite returns.
        /// </summary>
        private const string SelectUnitsByPlayer = @"
SELECT
    guid, player_id, name, unit_data_id, level, current_xp, current_health,
    total_kills, is_alive, has_battled,
    total_essence_earned, essence_unspent, prestige_count,
    blood_trait_id, temper_trait_id,
    created_at_utc, updated_at_utc
FROM persistent_units
WHERE player_id = @p";

        private const string SelectUnitByGuidAndPlayer = @"
SELECT
    guid, player_id, name, unit_data_id, level, current_xp, current_health,
    total_kills, is_alive, has_battled,
    total_essence_earned, essence_unspent, prestige_count,
    blood_trait_id, temper_trait_id,
    created_at_utc, updated_at_utc
FROM persistent_units
WHERE guid = @g AND player_id = @p";

        /// <summary>
        /// Allocations are filtered through their unit's player_id, so allocations of other
        /// players' units never load.
        /// </summary>
        private const string SelectAllocationsByPlayer = @"
SELECT a.unit_guid AS unit_guid, a.stat_type AS stat_type, a.points AS points
FROM persistent_unit_allocations a
INNER JOIN persistent_units u ON u.guid = a.unit_guid
WHERE u.player_id = @p";

        /// <summary>
        /// Not scoped by player; GetUnitAsync calls it only after its player-scoped row read has
        /// matched.
        /// </summary>
        private const string SelectAllocationsByGuid = @"
SELECT unit_guid, stat_type, points
FROM persistent_unit_allocations
WHERE unit_guid = @g";

        // SP body inlined to keep transaction explicit.
        private const string UpsertUnitRow = @"
INSERT INTO persistent_units (
    guid, player_id, name, unit_data_id, level, current_xp, current_health,
    total_kills, is_alive, has_battled,
    total_essence_earned, essence_unspent, prestige_count,
    blood_trait_id, temper_trait_id,
    created_at_utc, updated_at_utc
) VALUES (
    @g, @p, @n, @udi, @lvl, @xp, @h,
    @kills, @alive, @battled,
    @total, @unspent, @prestige,
    @blood, @temper,
    @now, @now
)
ON CONFLICT(guid) DO UPDATE SET
    name                 = excluded.name,
    unit_data_id         = excluded.unit_data_id,
    level                = excluded.level,
    current_xp           = excluded.current_xp,
    current_health       = excluded.current_health,
    total_kills          = excluded.total_kills,
    is_alive             = excluded.is_alive,
    has_battled          = excluded.has_battled,
    total_essence_earned = excluded.total_essence_earned,
    essence_unspent      = excluded.essence_unspent,
    prestige_count       = excluded.prestige_count,
    blood_trait_id       = excluded.blood_trait_id,
    temper_trait_id      = excluded.temper_trait_id,
    updated_at_utc       = excluded.updated_at_utc
WHERE persistent_units.player_id = @p";

        /// <summary>
        /// One row per positive allocation, written after the unit's previous set has been deleted
        /// in the same transaction.
        /// </summary>
        private const string InsertAllocationRow = @"
INSERT INTO persistent_unit_allocations (unit_guid, stat_type, points)
VALUES (@g, @s, @pts)";

        /// <summary>
        /// Leaves name, kills, the alive/battled flags and trait ids untouched; only the
        /// progression columns and updated_at_utc change.
        /// </summary>
        private const string UpdatePrestigeRow = @"
UPDATE persistent_units SET
    level                = @level,
    current_xp           = @xp,
    current_health       = @health,
    total_essence_earned = @total,
    essence_unspent      = @unspent,
    prestige_count       = @prestige,
    updated_at_utc       = @now
WHERE guid = @g AND player_id = @p";
    }
}
