/*
 * Keeps each server player's persistent state behind one MonoBehaviour. It starts the repositories
 * while the Mirror server is active and drops them when the server stops, and offers async
 * operations for login checks, roster views, paid recruit rolls, stat purchases, prestige,
 * deployment and post-battle saves. Recruiting takes two steps: RerollAsync charges gold and
 * stores generated options under a fresh token, and RecruitFromRollAsync later rebuilds the chosen
 * option from that stored data with the same token-and-index seed, so the unit matches what was
 * offered. Each roster change is computed in memory and then written with one repository call, and
 * the living roster is capped at MaxRosterSize.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Mirror;
using TacticsGame.Battle;
using TacticsGame.Network;
using TacticsGame.Network.Identity;
using TacticsGame.Persistence;
using TacticsGame.Traits;
using TacticsGame.Units.Data;
using UnityEngine;

namespace TacticsGame.Roster
{
    /// <summary>
    /// Server façade over persistence (identities, roster, gold, recruit rolls, post-battle save).
    /// Opens the database from the command line once the server is active; null on clients.
    /// </summary>
    public class RosterService : MonoBehaviour
    {
        /// <summary>Gold a normal reroll costs (the roster screen shows the same price).</summary>
        public const int RerollCostGold = 50;

        /// <summary>Gold a high roll costs (the roster screen shows the same price).</summary>
        public const int HighRollCostGold = 200;

        /// <summary>Most living units a roster may hold; recruiting beyond it is refused.</summary>
        public const int MaxRosterSize = 12;

        /// <summary>Outcome of <see cref="RerollAsync"/>.</summary>
        public enum RerollOutcomeStatus
        {
            /// <summary>
            /// Returned only when the repository reports success, with options, token and new
            /// balance filled in.
            /// </summary>
            Ok,
            /// <summary>
            /// Reached either from the repository's own result or from a "gold_nonneg" invariant
            /// refusal, which ResultFromInvariant maps here.
            /// </summary>
            InsufficientGold,
            /// <summary>
            /// Covers an empty class list, an unexpected repository result and any exception other
            /// than a mapped invariant.
            /// </summary>
            InternalError,
        }

        /// <summary>Outcome of <see cref="RecruitFromRollAsync"/>.</summary>
        public enum RecruitOutcomeStatus
        {
            /// <summary>
            /// Checks run in the order of these values after Ok: the roll must exist, then the
            /// token must match, then the index, then the roster size.
            /// </summary>
            Ok,
            NoOutstandingRoll,
            InvalidToken,
            BadIndex,
            /// <summary>
            /// Only living units count toward the cap, so fallen units kept in the roster never
            /// block a recruit.
            /// </summary>
            RosterFull,
            InternalError,
        }

        /// <summary>Result of a (high) roll: the offered options, their token and the gold left.</summary>
        public sealed class RerollResult
        {
            /// <summary>
            /// Options and RecruitToken are only set on Ok. GoldBalance is set on Ok and
            /// InsufficientGold and stays 0 otherwise.
            /// </summary>
            public RerollOutcomeStatus Status;
            public List<RecruitOption> Options;
            public string RecruitToken;
            public int GoldBalance;
        }

        /// <summary>Result of a recruit from the outstanding roll.</summary>
        public sealed class RecruitResult
        {
            public RecruitOutcomeStatus Status;
        }

        /// <summary>
        /// Set by the most recent Awake and cleared only by that same object's OnDestroy, so a
        /// second service in the scene replaces the first.
        /// </summary>
        private static RosterService _instance;

        /// <summary>
        /// The three repositories are non-null only between a successful TryStartPersistence and
        /// StopPersistence. Public methods dereference them without checks, so callers should reach
        /// the service through Instance.
        /// </summary>
        private IRosterRepository _rosterRepository;
        private IRecruitRollRepository _recruitRollRepository;
        private IPlayerIdentityRepository _identityRepository;
        private bool _started;
        /// <summary>
        /// Once set, start is not retried while the server stays active. Only StopPersistence
        /// clears it, after the server goes inactive.
        /// </summary>
        private bool _startFailed;
        /// <summary>
        /// One shared generator feeds every roll, trait and class pick. System.Random is not safe
        /// for concurrent use, so these calls must not overlap across threads.
        /// </summary>
        private readonly System.Random _rng = new System.Random();

        /// <summary>The scene's service with persistence started, or null on clients and when it could not start.</summary>
        public static RosterService Instance
        {
            get
            {
                if (_instance == null) return null;
                if (_instance._started) return _instance;
                // The getter starts persistence itself, so the first caller after the server
                // becomes active can get the service before Update has run.
                return NetworkServer.active && _instance.TryStartPersistence() ? _instance : null;
            }
        }

        /// <summary>Player accounts (username → PlayerId, gold, last login).</summary>
        public IPlayerIdentityRepository IdentityRepository => _identityRepository;

        // ---- lifecycle ---------------------------------------------

        private void Awake()
        {
            _instance = this;
        }

        private void Update()
        {
            if (NetworkServer.active)
            {
                // Polls every frame so persistence starts as soon as the server is active, without
                // a hook into the network manager.
                if (!_started && !_startFailed) TryStartPersistence();
            }
            else if (_started || _startFailed)
            {
                // Runs once per stop: after it both flags are false and this branch is skipped
                // until the server runs again.
                StopPersistence();
            }
        }

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }

        private bool TryStartPersistence()
        {
            if (_started) return true;
            if (_startFailed) return false;

            try
            {
                // The order matters: the schema is migrated before any repository is built, so
                // repositories never see an old schema.
                var config = PersistenceConfig.FromCommandLine();
                var factory = config.CreateConnectionFactory();
                SchemaMigrator.Run(factory);

                _rosterRepository = new SqliteRosterRepository(factory);
                _recruitRollRepository = new SqliteRecruitRollRepository(factory);
                _identityRepository = new SqlitePlayerIdentityRepository(factory);
                // Set only after all three repositories exist; if anything above throws, _started
                // stays false and Instance keeps returning null.
                _started = true;
                Debug.Log($"[RosterService] persistence ready (provider '{config.Provider}')");
                return true;
            }
            catch (Exception e)
            {
                _startFailed = true;
                // Only the message is logged, not the stack. The failure flag blocks retries until
                // the server stops.
                Debug.LogError($"[RosterService] persistence failed to start: {e.Message}");
                return false;
            }
        }

        private void StopPersistence()
        {
            // Logged only when persistence had actually started, so stopping after a failed start
            // stays quiet.
            if (_started) Debug.Log("[RosterService] server stopped; persistence closed");
            _rosterRepository = null;
            _recruitRollRepository = null;
            _identityRepository = null;
            _started = false;
            // Clearing the failure flag lets the next server start try again from scratch.
            _startFailed = false;
        }

        // ---- login -------------------------------------------------

        /// <summary>Loads the roster at login, so that a corrupt roster is refused (<see cref="RosterLoadException"/>).</summary>
        public async Task EnsureRosterLoadedAsync(PlayerId playerId)
        {
            // Guards the repository call; an invalid id is reported as a RosterLoadException
            // instead of a repository error.
            if (!playerId.IsValid)
                throw new RosterLoadException(playerId, "No valid player id to load a roster for.");

            // Exceptions from the repository are not caught here and reach the caller, which is
            // how a roster that cannot be read refuses the login.
            var roster = await _rosterRepository.GetRosterAsync(playerId);
            foreach (var unit in roster)
            {
                // Unknown classes only produce a warning; such units do not fail the load, though
                // the view builders below skip them.
                if (UnitDataRegistry.GetUnitData(unit.UnitDataId) == null)
                    Debug.LogWarning($"[RosterService] {playerId}: unit '{unit.Guid}' has unknown class '{unit.UnitDataId}'");
            }
            Debug.Log($"[RosterService] roster of {playerId} loaded: {roster.Count} unit(s)");
        }

        // ---- roster views ------------------------------------------

        /// <summary>Every unit of the roster with stats, allocations, traits and abilities (roster screen).</summary>
        public async Task<List<FullRosterUnitInfo>> BuildFullRosterForClientAsync(PlayerId playerId)
        {
            // Unlike the deployment view, fallen units are included here; only units of an unknown
            // class are dropped.
            var result = new List<FullRosterUnitInfo>();
            var roster = await _rosterRepository.GetRosterAsync(playerId);
            foreach (var unit in roster)
            {
                var unitData = UnitDataRegistry.GetUnitData(unit.UnitDataId);
                if (unitData == null)
                {
                    Debug.LogWarning($"[RosterService] {playerId}: skipping unit '{unit.Guid}' of unknown class '{unit.UnitDataId}'");
                    continue;
                }

                var derived = unit.Derive(unitData);
                var allocations = new List<StatAllocationInfo>();
                // Gives one entry per StatType value in enum order, including stats with zero
                // points, so the client always receives a full set.
                foreach (StatType stat in Enum.GetValues(typeof(StatType)))
                {
                    int points = unit.PointsIn(stat);
                    allocations.Add(new StatAllocationInfo
                    {
                        Stat = stat,
                        PointsSpent = points,
                        NextPointCost = unitData.GetNextPointCost(stat, points),
                        Affinity = (byte)unitData.GetAffinity(stat),
                    });
                }

                // Derived stats come from Derive with the unit's allocations and traits. Movement
                // and action points are truncated to ints by the casts.
                result.Add(new FullRosterUnitInfo
                {
                    Guid = unit.Guid,
                    Name = unit.Name,
                    UnitDataId = unit.UnitDataId,
                    Level = unit.Level,
                    CurrentXP = unit.CurrentXP,
                    XPToNextLevel = NetworkUnit.ExperienceToNextLevel(unit.Level),
                    CurrentHealth = unit.CurrentHealth,
                    MaxHealth = derived.MaxHealth,
                    Str = derived.Str,
                    Intelligence = derived.Intelligence,
                    Dex = derived.Dex,
                    Def = derived.Def,
                    Res = derived.Res,
                    AttackRange = derived.AttackRange,
                    MovementPoints = (int)derived.MovementPoints,
                    ActionPoints = (int)derived.ActionPoints,
                    EssenceUnspent = unit.EssenceUnspent,
                    TotalEssenceEarned = unit.TotalEssenceEarned,
                    PrestigeCount = unit.PrestigeCount,
                    Tier = (byte)unit.GetTier(),
                    Allocations = allocations,
                    TotalKills = unit.TotalKills,
                    AbilityIds = AbilityIdsOf(unitData),
                    BloodTraitId = unit.BloodTraitId,
                    TemperTraitId = unit.TemperTraitId,
                });
            }
            return result;
        }

        /// <summary>The living units a player can deploy (deployment screen).</summary>
        public async Task<List<RosterUnitInfo>> BuildRosterInfoForClientAsync(PlayerId playerId)
        {
            // Fallen units and units of unknown class are skipped silently, so this list can be
            // shorter than the full roster view.
            var result = new List<RosterUnitInfo>();
            var roster = await _rosterRepository.GetRosterAsync(playerId);
            foreach (var unit in roster)
            {
                if (!unit.IsAlive) continue;
                var unitData = UnitDataRegistry.GetUnitData(unit.UnitDataId);
                if (unitData == null) continue;

                var derived = unit.Derive(unitData);
                result.Add(new RosterUnitInfo
                {
                    Guid = unit.Guid,
                    Name = unit.Name,
                    UnitDataId = unit.UnitDataId,
                    Level = unit.Level,
                    CurrentXP = unit.CurrentXP,
                    CurrentHealth = unit.CurrentHealth,
                    MaxHealth = derived.MaxHealth,
                    Str = derived.Str,
                    Intelligence = derived.Intelligence,
                    Dex = derived.Dex,
                    Def = derived.Def,
                    Res = derived.Res,
                    PowerScore = unit.TotalEssenceEarned,
                    Tier = (byte)unit.GetTier(),
                    PrestigeCount = unit.PrestigeCount,
                });
            }
            return result;
        }

        /// <summary>The living units of the roster (auto-deploy of survivors).</summary>
        public async Task<List<PersistentUnit>> GetVeteranRosterAsync(PlayerId playerId)
        {
            var roster = await _rosterRepository.GetRosterAsync(playerId);
            // Filters in memory after loading the whole roster; units of unknown class are kept
            // here, unlike in the view builders.
            return roster.Where(u => u.IsAlive).ToList();
        }

        /// <summary>The player's gold balance.</summary>
        public async Task<int> GetGoldAsync(PlayerId playerId)
        {
            return await _identityRepository.GetGoldAsync(playerId);
        }

        /// <summary>The roll the player has not recruited from yet, or null.</summary>
        public async Task<StoredRecruitRoll> GetOutstandingRollAsync(PlayerId playerId)
        {
            return await _recruitRollRepository.GetRollAsync(playerId);
        }

        /// <summary>True when the unit with <paramref name="guid"/> is in the player's roster.</summary>
        public async Task<bool> OwnsUnitAsync(PlayerId playerId, string guid)
        {
            // Absence is decided by a null result; units of any life state count as owned.
            return await _rosterRepository.GetUnitAsync(playerId, guid) != null;
        }

        // ---- recruiting --------------------------------------------

        /// <summary>Debits the roll's price and stores a fresh roll of <paramref name="optionCount"/> options under a new token.</summary>
        public async Task<RerollResult> RerollAsync(PlayerId playerId, bool isHighRoll, int optionCount)
        {
            // The price is fixed here from the constants; the caller cannot set it.
            int cost = isHighRoll ? HighRollCostGold : RerollCostGold;

            var classes = RecruitableClasses();
            if (classes.Count == 0)
            {
                Debug.LogError("[RosterService] RerollAsync: no recruitable unit classes are registered");
                return new RerollResult { Status = RerollOutcomeStatus.InternalError };
            }

            // A new token is minted before generation because each option's allocation seed is
            // derived from it.
            string token = RecruitTokenGate.Mint();
            var options = new List<RecruitOption>(optionCount);
            // All options are generated before any gold is taken. If the debit is refused, they
            // are discarded and nothing is stored. With optionCount 0 an empty roll is still
            // stored and charged.
            for (int i = 0; i < optionCount; i++)
            {
                var unitData = classes[_rng.Next(classes.Count)];
                int seedEssence = RollSeedEssence(isHighRoll);
                var traits = TraitRoller.Roll(_rng, unitData.UnitTypeId);
                var unit = BuildRecruit(unitData, FantasyNameGenerator.Default.Next(), traits.BloodId, traits.TemperId,
                    seedEssence, OptionSeed(token, i));
                options.Add(ToOption(unit, unitData, seedEssence));
            }

            var roll = new StoredRecruitRoll
            {
                PlayerId = playerId.Value,
                RecruitToken = token,
                Options = options,
                IsHighRoll = isHighRoll,
                RolledAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            };

            // Only the persistence call is guarded; generation above runs outside the try, so its
            // exceptions reach the caller.
            try
            {
                // The debit and the roll are written in one repository call, so the returned
                // balance reflects this charge.
                var outcome = await _recruitRollRepository.DebitGoldAndStoreRollAsync(playerId, cost, roll);
                switch (outcome.Result)
                {
                    case RecruitRollPersistResult.Ok:
                        return new RerollResult
                        {
                            Status = RerollOutcomeStatus.Ok,
                            Options = options,
                            RecruitToken = token,
                            GoldBalance = outcome.NewGoldBalance,
                        };
                    case RecruitRollPersistResult.InsufficientGold:
                        // The failing balance is passed back so the client can show how much gold
                        // the player actually has.
                        return new RerollResult { Status = RerollOutcomeStatus.InsufficientGold, GoldBalance = outcome.NewGoldBalance };
                    default:
                        return new RerollResult { Status = RerollOutcomeStatus.InternalError };
                }
            }
            catch (PersistenceInvariantException e)
            {
                Debug.LogWarning($"[RosterService] RerollAsync({playerId}) refused by invariant '{e.Cause}': {e.Message}");
                return new RerollResult { Status = ResultFromInvariant(e) };
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return new RerollResult { Status = RerollOutcomeStatus.InternalError };
            }
        }

        /// <summary>Recruits option <paramref name="optionIndex"/> of the outstanding roll (token checked, roster not full).</summary>
        public async Task<RecruitResult> RecruitFromRollAsync(PlayerId playerId, int optionIndex, string recruitToken)
        {
            try
            {
                // The stored roll is the only source for the recruit; client data supplies just
                // the index and the token.
                var roll = await _recruitRollRepository.GetRollAsync(playerId);
                if (roll == null)
                    return new RecruitResult { Status = RecruitOutcomeStatus.NoOutstandingRoll };
                // Token validation comes before the index check, so a stale token gets
                // InvalidToken even when its index is also out of range.
                if (!RecruitTokenGate.Validate(roll.RecruitToken, recruitToken))
                    return new RecruitResult { Status = RecruitOutcomeStatus.InvalidToken };
                if (roll.Options == null || optionIndex < 0 || optionIndex >= roll.Options.Count)
                    return new RecruitResult { Status = RecruitOutcomeStatus.BadIndex };

                var roster = await _rosterRepository.GetRosterAsync(playerId);
                // The cap is checked at recruit time, not at roll time, so a paid roll can still
                // be refused once the roster has filled up.
                if (roster.Count(u => u.IsAlive) >= MaxRosterSize)
                    return new RecruitResult { Status = RecruitOutcomeStatus.RosterFull };

                var option = roll.Options[optionIndex];
                var unitData = UnitDataRegistry.GetUnitData(option.UnitDataId);
                if (unitData == null)
                {
                    Debug.LogError($"[RosterService] RecruitFromRollAsync: unknown class '{option.UnitDataId}' in stored roll");
                    return new RecruitResult { Status = RecruitOutcomeStatus.InternalError };
                }

                // The unit is rebuilt from the stored class, name, traits and essence instead of
                // stored stats. With the same seed, EssenceAllocator yields the same spread as the
                // offer.
                var unit = BuildRecruit(unitData, option.DisplayName, option.BloodTraitId, option.TemperTraitId,
                    option.PreseedEssence, OptionSeed(roll.RecruitToken, optionIndex));
                // The roll update and the new unit go through one repository call; a failure there
                // falls to the catch and returns InternalError.
                await _recruitRollRepository.ConsumeRollAndUpsertUnitAsync(playerId, unit);
                Debug.Log($"[RosterService] {playerId} recruited {unit}");
                return new RecruitResult { Status = RecruitOutcomeStatus.Ok };
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return new RecruitResult { Status = RecruitOutcomeStatus.InternalError };
            }
        }

        // ---- roster management -------------------------------------

        /// <summary>Buys one point of <paramref name="stat"/> from the unit's unspent essence; false when it cannot.</summary>
        public async Task<bool> AllocateStatAsync(PlayerId playerId, string guid, StatType stat)
        {
            try
            {
                var unit = await _rosterRepository.GetUnitAsync(playerId, guid);
                if (unit == null || !unit.IsAlive) return false;
                var unitData = UnitDataRegistry.GetUnitData(unit.UnitDataId);
                if (unitData == null) return false;

                int points = unit.PointsIn(stat);
                // Cost depends on the stat's affinity and points already bought. A cost of 0 or
                // less means the point cannot be bought and is refused like a shortfall.
                int cost = EssenceCostCurve.CostForNextPoint(unitData.GetAffinity(stat), points);
                if (cost <= 0 || unit.EssenceUnspent < cost) return false;

                // With 2 points already in the stat the entry becomes 3, and the cost is taken
                // from the unspent pool only.
                unit.EssencePointsSpent[stat] = points + 1;
                unit.EssenceUnspent -= cost;
                // Buying Hp also heals by one point's worth, capped at the new maximum. A unit at
                // 30 of 40 with HpPerPoint 5 ends at 35 of 45, while one at 43 of 45 ends at 45.
                if (stat == StatType.Hp)
                    unit.CurrentHealth = Math.Min(unit.CurrentHealth + UnitPower.HpPerPoint, unit.Derive(unitData).MaxHealth);

                await _rosterRepository.UpsertUnitAsync(playerId, unit);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }
        }

        /// <summary>Prestiges a living unit of level 10 or more: back to level 1 with fresh essence.</summary>
        public async Task<bool> TryPrestigeAsync(PlayerId playerId, string guid)
        {
            try
            {
                var unit = await _rosterRepository.GetUnitAsync(playerId, guid);
                if (unit == null || !unit.IsAlive || unit.Level < 10) return false;
                var unitData = UnitDataRegistry.GetUnitData(unit.UnitDataId);
                if (unitData == null) return false;

                // The seed is looked up for the prestige count this unit is about to reach: a unit
                // prestiged twice gets PrestigeSeed(3).
                int seed = UnitPower.PrestigeSeed(unit.PrestigeCount + 1);
                // A throwaway level-1 unit with the same class and traits but no bought points
                // gives the health the reset unit should start with.
                var reset = new PersistentUnit { Level = 1, UnitDataId = unit.UnitDataId };
                reset.SetTraits(unit.BloodTraitId, unit.TemperTraitId);
                float newHealth = reset.Derive(unitData).MaxHealth;

                // The repository applies the reset from the guid, seed and health; this method
                // never writes the unit object it read.
                return await _rosterRepository.ApplyPrestigeAsync(playerId, guid, seed, newHealth);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }
        }

        /// <summary>The player's living unit <paramref name="persistentGuid"/>, or a new recruit when the guid is empty; null when refused.</summary>
        public async Task<PersistentUnit> GetOrCreateForDeploymentAsync(PlayerId playerId, string unitTypeId, string persistentGuid)
        {
            try
            {
                // A non-empty guid means an existing unit: it must exist, be alive and, when a
                // type is given, have exactly that class (ordinal compare).
                if (!string.IsNullOrEmpty(persistentGuid))
                {
                    var unit = await _rosterRepository.GetUnitAsync(playerId, persistentGuid);
                    if (unit == null) return null;
                    if (!unit.IsAlive)
                    {
                        Debug.LogWarning($"[RosterService] {playerId}: unit '{persistentGuid}' has fallen and cannot deploy");
                        return null;
                    }
                    if (!string.IsNullOrEmpty(unitTypeId) && !string.Equals(unit.UnitDataId, unitTypeId, StringComparison.Ordinal))
                    {
                        Debug.LogWarning($"[RosterService] {playerId}: unit '{persistentGuid}' is a {unit.UnitDataId}, not a {unitTypeId}");
                        return null;
                    }
                    return unit;
                }

                // Without a guid the type id must name a registered class, or no recruit is made.
                var unitData = UnitDataRegistry.GetUnitData(unitTypeId);
                if (unitData == null) return null;

                var roster = await _rosterRepository.GetRosterAsync(playerId);
                // The new recruit counts toward the living cap like any recruit from a roll.
                if (roster.Count(u => u.IsAlive) >= MaxRosterSize)
                {
                    Debug.LogWarning($"[RosterService] {playerId}: roster full, no new recruit for deployment");
                    return null;
                }

                var traits = TraitRoller.Roll(_rng, unitData.UnitTypeId);
                // Essence 0 skips allocation in BuildRecruit, so the seed 0 here is never used and
                // the recruit starts with no bought points.
                var recruit = BuildRecruit(unitData, FantasyNameGenerator.Default.Next(), traits.BloodId, traits.TemperId, 0, 0);
                // The recruit is saved before it is returned, so it is in the roster even if the
                // deployment that asked for it goes no further.
                await _rosterRepository.UpsertUnitAsync(playerId, recruit);
                return recruit;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return null;
            }
        }

        /// <summary>Playtest bench: adds one unit of each tier the living roster lacks.</summary>
        public async Task SeedRainbowRosterAsync(PlayerId playerId)
        {
            var roster = await _rosterRepository.GetRosterAsync(playerId);
            var alive = roster.Where(u => u.IsAlive).ToList();
            var haveTiers = new HashSet<UnitTier>(alive.Select(u => u.GetTier()));
            var classes = RecruitableClasses();
            if (classes.Count == 0) return;

            // The room left under the cap limits how many tiers get filled. With 11 living units
            // holding Bronze and Gold tiers, room is 1 and only a Silver unit is added.
            int room = MaxRosterSize - alive.Count;
            var seeded = new List<PersistentUnit>();
            // Index t serves both as the UnitTier value cast below and as the position of that
            // tier's starting essence.
            int[] tierEssence = { 0, UnitPower.SilverThreshold, UnitPower.GoldThreshold, UnitPower.DiamondThreshold };
            for (int t = 0; t < tierEssence.Length && seeded.Count < room; t++)
            {
                var tier = (UnitTier)t;
                if (haveTiers.Contains(tier)) continue;
                // Classes are taken in turn by tier index, cycling when there are fewer classes
                // than tiers; the order is stable because RecruitableClasses sorts by name.
                var unitData = classes[t % classes.Count];
                var traits = TraitRoller.Roll(_rng, unitData.UnitTypeId);
                seeded.Add(BuildRecruit(unitData, FantasyNameGenerator.Default.Next(), traits.BloodId, traits.TemperId,
                    tierEssence[t], _rng.Next()));
            }

            if (seeded.Count == 0) return;
            // All seeded units are written in one batch call, or none when every tier was already
            // present.
            await _rosterRepository.UpsertUnitsBatchAsync(playerId, seeded);
            Debug.Log($"[RosterService] seeded {seeded.Count} rainbow unit(s) for {playerId}");
        }

        // ---- after battle ------------------------------------------

        /// <summary>Saves one battle's survivors and fallen units for a player in a single transaction.</summary>
        public async Task SavePostBattleResultsAsync(PlayerId playerId, List<NetworkUnit> survivors, List<string> deadGuids,
            bool healBetweenMaps, bool permadeath)
        {
            // Null lists count as empty. Ordinal sets make guid matching exact, and handled
            // ensures each guid is processed only once across both loops.
            var dead = new HashSet<string>(deadGuids ?? new List<string>(), StringComparer.Ordinal);
            var handled = new HashSet<string>(StringComparer.Ordinal);
            var upserts = new List<PersistentUnit>();
            var removeGuids = new List<string>();

            foreach (var networkUnit in survivors ?? new List<NetworkUnit>())
            {
                if (networkUnit == null) continue;
                string guid = networkUnit.PersistentGuid;
                // Empty guids and repeated survivors are skipped; the first entry for a guid wins.
                if (string.IsNullOrEmpty(guid) || !handled.Add(guid)) continue;

                var original = await _rosterRepository.GetUnitAsync(playerId, guid);
                // Units the roster does not know, such as ones never saved, are left out of the
                // save.
                if (original == null)
                {
                    Debug.Log($"[RosterService] {playerId}: unit '{guid}' is not in the roster; battle result not kept");
                    continue;
                }

                var updated = PersistentUnit.UpdateFromBattle(original, networkUnit);
                // A unit listed as dead or left not alive by the battle update is removed under
                // permadeath; otherwise it is kept as fallen with zero health.
                if (dead.Contains(guid) || !updated.IsAlive)
                {
                    if (permadeath) { removeGuids.Add(guid); continue; }
                    updated.IsAlive = false;
                    updated.CurrentHealth = 0f;
                }
                else if (healBetweenMaps)
                {
                    var unitData = UnitDataRegistry.GetUnitData(updated.UnitDataId);
                    if (unitData != null) updated.CurrentHealth = updated.Derive(unitData).MaxHealth;
                }
                upserts.Add(updated);
            }

            // Covers units that died without appearing among the survivors. Guids already handled
            // above are skipped by the handled set.
            foreach (var guid in dead)
            {
                if (string.IsNullOrEmpty(guid) || !handled.Add(guid)) continue;
                // Under permadeath the guid is queued for removal without reading the unit first.
                if (permadeath) { removeGuids.Add(guid); continue; }

                var fallen = await _rosterRepository.GetUnitAsync(playerId, guid);
                if (fallen == null) continue;
                fallen.IsAlive = false;
                fallen.CurrentHealth = 0f;
                fallen.HasBattled = true;
                upserts.Add(fallen);
            }

            // Every upsert and removal goes in one repository call. No exception is caught here,
            // so a failed save reaches the caller.
            await _rosterRepository.SavePostBattleAtomicAsync(playerId, upserts, removeGuids);
        }

        // ---- helpers -----------------------------------------------

        /// <summary>Maps a refused roll write to its outcome.</summary>
        private static RerollOutcomeStatus ResultFromInvariant(PersistenceInvariantException e)
        {
            switch (e.Cause)
            {
                // Only the gold invariant has a player-facing meaning; any other cause is reported
                // as an internal error.
                case "gold_nonneg": return RerollOutcomeStatus.InsufficientGold;
                default: return RerollOutcomeStatus.InternalError;
            }
        }

        /// <summary>Player classes: registered unit data without an authored PvE level, by name.</summary>
        private static List<UnitData> RecruitableClasses()
        {
            // Sorting by asset name with an ordinal compare keeps the list order, and so each
            // random or round-robin index pick, the same on every run.
            var all = UnitDataRegistry.GetAllUnitData().Where(d => d != null).OrderBy(d => d.name, StringComparer.Ordinal).ToList();
            var recruitable = all.Where(d => d.authoredLevel <= 1).ToList();
            // When every class has an authored level above 1, all classes are used instead of an
            // empty list, so rolls can still be made.
            return recruitable.Count > 0 ? recruitable : all;
        }

        /// <summary>Essence a rolled recruit starts with: Bronze for a normal roll, Silver to Gold for a high roll.</summary>
        private int RollSeedEssence(bool isHighRoll)
        {
            // The upper bound of Random.Next is exclusive: a normal roll gives 0 up to
            // SilverThreshold minus 1, and a high roll gives SilverThreshold up to
            // DiamondThreshold minus 1.
            return isHighRoll
                ? _rng.Next(UnitPower.SilverThreshold, UnitPower.DiamondThreshold)
                : _rng.Next(0, UnitPower.SilverThreshold);
        }

        /// <summary>A level-1 unit at full health with <paramref name="essence"/> allocated from <paramref name="allocationSeed"/>.</summary>
        private static PersistentUnit BuildRecruit(UnitData unitData, string name, string bloodTraitId, string temperTraitId,
            int essence, int allocationSeed)
        {
            var unit = PersistentUnit.CreateRecruit(unitData.UnitTypeId, unitData);
            // A null or empty name keeps the one CreateRecruit assigned.
            if (!string.IsNullOrEmpty(name)) unit.Name = name;
            unit.SetTraits(bloodTraitId, temperTraitId);
            if (essence > 0)
            {
                unit.TotalEssenceEarned = essence;
                // The seed alone fixes how the essence is spread, so equal class, essence and seed
                // give equal points. Any essence the allocator could not spend is left unspent.
                unit.EssencePointsSpent = EssenceAllocator.Allocate(unitData, essence, new System.Random(allocationSeed), out int spent);
                unit.EssenceUnspent = essence - spent;
            }
            // Health is set last because the maximum depends on the traits and bought points
            // applied above.
            unit.CurrentHealth = unit.Derive(unitData).MaxHealth;
            return unit;
        }

        private static RecruitOption ToOption(PersistentUnit unit, UnitData unitData, int essence)
        {
            // The preview is derived from a fully built unit, so it shows the same stats the
            // recruit will have.
            var derived = unit.Derive(unitData);
            return new RecruitOption
            {
                UnitDataId = unit.UnitDataId,
                DisplayName = unit.Name,
                Str = derived.Str,
                Intelligence = derived.Intelligence,
                Dex = derived.Dex,
                Def = derived.Def,
                Res = derived.Res,
                MaxHealth = derived.MaxHealth,
                AttackRange = derived.AttackRange,
                MovementPoints = (int)derived.MovementPoints,
                AbilityIds = AbilityIdsOf(unitData),
                Level = unit.Level,
                Tier = (byte)UnitPower.GetTier(essence),
                PreseedEssence = essence,
                BloodTraitId = unit.BloodTraitId,
                TemperTraitId = unit.TemperTraitId,
            };
        }

        /// <summary>
        /// A missing ability list yields an empty list, and null entries are skipped, so the client
        /// never receives null ids.
        /// </summary>
        private static List<string> AbilityIdsOf(UnitData unitData)
        {
            var ids = new List<string>();
            if (unitData.abilities == null) return ids;
            foreach (var ability in unitData.abilities)
            {
                if (ability != null) ids.Add(ability.AbilityId);
            }
            return ids;
        }

        /// <summary>Seed of an option's essence allocation, stable across processes (FNV-1a of token and index).</summary>
        private static int OptionSeed(string token, int optionIndex)
        {
            // Unchecked lets the 32-bit multiplications wrap instead of throwing on overflow in a
            // checked build.
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in token ?? string.Empty)
                {
                    hash ^= c;
                    hash *= 16777619;
                }
                // The index is mixed in as a final FNV step after the token's characters, so
                // options of one roll get different seeds while the same token and index always
                // give the same seed.
                hash ^= (uint)optionIndex;
                hash *= 16777619;
                return (int)hash;
            }
        }
    }
}
