/*
 * Defines the SQLite database layout as one script: snapshots anchor artifacts and findings
 * through snapshot_id, while the other tables stand on their own keys. Every table and index uses
 * IF NOT EXISTS, so rerunning the script keeps existing data but never alters a table that already
 * exists.
 */
namespace CyveRel.Data;

internal static class Schema
{
    /// <summary>
    /// UNIQUE(snapshot_id, stable_id) allows one row per stable_id in each snapshot but repeats
    /// across snapshots, and ix_artifacts_stable serves lookups of a stable_id over time.
    /// reputation_cache keeps cached_at and ttl_seconds per sha256, so whoever reads a row must
    /// judge whether it has expired. The signatures key (indicator, ind_type) rejects a duplicate
    /// pair, yet the same string may appear under two types. New changes rows start with
    /// acknowledged = 0 and new findings with status 'open'.
    /// </summary>
    public const string Sql = @"PRAGMA journal_mode=WAL;

CREATE TABLE IF NOT EXISTS snapshots (
  id        INTEGER PRIMARY KEY,
  taken_at  TEXT NOT NULL,
  trigger   TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS artifacts (
  id               INTEGER PRIMARY KEY,
  snapshot_id      INTEGER NOT NULL REFERENCES snapshots(id),
  stable_id        TEXT NOT NULL,
  category         TEXT NOT NULL,
  name             TEXT NOT NULL,
  location         TEXT NOT NULL,
  target_path      TEXT,
  command_line     TEXT,
  publisher        TEXT,
  signed           INTEGER,
  signature_status TEXT,
  sha256           TEXT,
  file_exists      INTEGER,
  enabled          INTEGER,
  scope            TEXT,
  verdict          TEXT,
  prevalence       TEXT,
  UNIQUE(snapshot_id, stable_id)
);
CREATE INDEX IF NOT EXISTS ix_artifacts_stable ON artifacts(stable_id);

CREATE TABLE IF NOT EXISTS changes (
  id           INTEGER PRIMARY KEY,
  detected_at  TEXT NOT NULL,
  stable_id    TEXT NOT NULL,
  category     TEXT NOT NULL,
  name         TEXT NOT NULL,
  change_type  TEXT NOT NULL,
  field        TEXT,
  old_value    TEXT,
  new_value    TEXT,
  acknowledged INTEGER DEFAULT 0
);
CREATE INDEX IF NOT EXISTS ix_changes_time ON changes(detected_at);

CREATE TABLE IF NOT EXISTS reputation_cache (
  sha256        TEXT PRIMARY KEY,
  verdict       TEXT NOT NULL,
  confidence    REAL,
  source        TEXT,
  prevalence    TEXT,
  vt_positives  INTEGER,
  vt_total      INTEGER,
  explanation_id TEXT,
  cached_at     TEXT NOT NULL,
  ttl_seconds   INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS findings (
  id           INTEGER PRIMARY KEY,
  snapshot_id  INTEGER NOT NULL REFERENCES snapshots(id),
  stable_id    TEXT NOT NULL,
  risk_level   TEXT NOT NULL,
  reason_codes TEXT NOT NULL,
  score        INTEGER,
  explanation  TEXT,
  status       TEXT DEFAULT 'open'
);
CREATE INDEX IF NOT EXISTS ix_findings_snapshot ON findings(snapshot_id);

CREATE TABLE IF NOT EXISTS actions_log (
  id               INTEGER PRIMARY KEY,
  stable_id        TEXT,
  action           TEXT NOT NULL,
  restore_point_id TEXT,
  backup_blob      TEXT,
  performed_at     TEXT NOT NULL,
  result           TEXT
);

CREATE TABLE IF NOT EXISTS settings ( key TEXT PRIMARY KEY, value TEXT );

-- Справочник шпионов/угроз (IOC), пополняемый из внешних фидов.
CREATE TABLE IF NOT EXISTS signatures (
  indicator TEXT NOT NULL,
  ind_type  TEXT NOT NULL,   -- sha256 | md5 | sha1 | domain | ip
  family    TEXT,
  source    TEXT NOT NULL,
  added_at  TEXT NOT NULL,
  PRIMARY KEY (indicator, ind_type)
);
CREATE INDEX IF NOT EXISTS ix_signatures_type ON signatures(ind_type);

CREATE TABLE IF NOT EXISTS signature_meta ( key TEXT PRIMARY KEY, value TEXT );";
}
