-- V001: the initial schema (SQLite). Applied once by SchemaMigrator, which records its hash in
-- schema_migrations; never edit this file after release, add a V002 instead.
-- Foreign keys are enforced per connection (Foreign Keys=True / PRAGMA foreign_keys=ON).

-- One row per account. player_id is the id handed out at first login (SqlitePlayerIdentityRepository);
-- username is unique without regard to case, so "Player" and "player" are one account.
-- New accounts start with 150 gold (the identity repository inserts it; the default says the same).
CREATE TABLE players (
    player_id      TEXT    NOT NULL PRIMARY KEY,
    username       TEXT    NOT NULL COLLATE NOCASE,
    created_at_utc TEXT    NOT NULL,
    last_login_utc TEXT    NOT NULL,
    gold           INTEGER NOT NULL DEFAULT 150,
    CONSTRAINT players_username_unique UNIQUE (username),
    CONSTRAINT players_gold_nonneg CHECK (gold >= 0)
);

-- The gold floor with the message the recruit repository maps to the "gold_nonneg" invariant.
CREATE TRIGGER trg_players_gold_nonneg_insert
BEFORE INSERT ON players
WHEN NEW.gold < 0
BEGIN
    SELECT RAISE(ABORT, 'gold balance cannot go negative');
END;

CREATE TRIGGER trg_players_gold_nonneg_update
BEFORE UPDATE OF gold ON players
WHEN NEW.gold < 0
BEGIN
    SELECT RAISE(ABORT, 'gold balance cannot go negative');
END;

-- The units a player keeps between battles. guid is the conflict target of the roster upsert.
CREATE TABLE persistent_units (
    guid                 TEXT    NOT NULL PRIMARY KEY,
    player_id            TEXT    NOT NULL REFERENCES players (player_id) ON DELETE CASCADE,
    name                 TEXT    NOT NULL,
    unit_data_id         TEXT    NOT NULL,
    level                INTEGER NOT NULL DEFAULT 1 CHECK (level >= 1),
    current_xp           INTEGER NOT NULL DEFAULT 0 CHECK (current_xp >= 0),
    current_health       REAL    NOT NULL DEFAULT 0 CHECK (current_health >= 0),
    total_kills          INTEGER NOT NULL DEFAULT 0 CHECK (total_kills >= 0),
    is_alive             INTEGER NOT NULL DEFAULT 1 CHECK (is_alive IN (0, 1)),
    has_battled          INTEGER NOT NULL DEFAULT 0 CHECK (has_battled IN (0, 1)),
    total_essence_earned INTEGER NOT NULL DEFAULT 0 CHECK (total_essence_earned >= 0),
    essence_unspent      INTEGER NOT NULL DEFAULT 0 CHECK (essence_unspent >= 0),
    prestige_count       INTEGER NOT NULL DEFAULT 0 CHECK (prestige_count >= 0),
    blood_trait_id       TEXT    NULL,
    temper_trait_id      TEXT    NULL,
    created_at_utc       TEXT    NOT NULL,
    updated_at_utc       TEXT    NOT NULL
);

CREATE INDEX ix_persistent_units_player ON persistent_units (player_id);

-- PowerScore invariant: the essence a unit has earned never goes down (prestige adds to it).
CREATE TRIGGER trg_persistent_units_monotonic_essence
BEFORE UPDATE OF total_essence_earned ON persistent_units
WHEN NEW.total_essence_earned < OLD.total_essence_earned
BEGIN
    SELECT RAISE(ABORT, 'PowerScore invariant: total_essence_earned cannot decrease (trg_persistent_units_monotonic_essence)');
END;

-- Essence points spent per stat; stat_type is the StatType ordinal (Str=0 .. Hp=5).
-- Deleting a unit deletes its allocations.
CREATE TABLE persistent_unit_allocations (
    unit_guid TEXT    NOT NULL REFERENCES persistent_units (guid) ON DELETE CASCADE,
    stat_type INTEGER NOT NULL CHECK (stat_type BETWEEN 0 AND 5),
    points    INTEGER NOT NULL CHECK (points >= 0),
    PRIMARY KEY (unit_guid, stat_type)
);

-- The one outstanding recruit roll of a player (options as JSON of List<RecruitOption>).
CREATE TABLE recruit_rolls (
    player_id     TEXT    NOT NULL PRIMARY KEY REFERENCES players (player_id) ON DELETE CASCADE,
    recruit_token TEXT    NOT NULL,
    options_json  TEXT    NOT NULL,
    is_high_roll  INTEGER NOT NULL DEFAULT 0 CHECK (is_high_roll IN (0, 1)),
    rolled_at_utc TEXT    NOT NULL
);
