/*
 * Stores scan snapshots in a SQLite database. BeginSnapshotAsync creates a snapshot row and
 * returns its id, and artifacts and findings are then saved under that id, while change records
 * and an action log are kept in their own tables. Every method opens its own connection from the
 * stored connection string and disposes it before returning, so no connection or transaction is
 * shared between calls. InitializeAsync runs the schema script in Schema.Sql, and the other
 * methods rely on the tables they name already existing. Reads map columns back into Artifact and
 * ActionRecord values, turning 0/1 integers into booleans and NULL into null.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using CyveRel.Core;

namespace CyveRel.Data;

public sealed class SnapshotStore : ISnapshotStore
{
    /// <summary>
    /// Kept unchanged; each call opens a fresh connection from it.
    /// </summary>
    private readonly string _cs;
    public SnapshotStore(string connectionString) => _cs = connectionString;

    /// <summary>
    /// Returns a connection that is already open; the caller owns it and disposes it through await
    /// using.
    /// </summary>
    private SqliteConnection Open() { var c = new SqliteConnection(_cs); c.Open(); return c; }

    public async Task InitializeAsync(CancellationToken ct)
    {
        await using var conn = Open();
        await using var cmd = conn.CreateCommand();
        // Microsoft.Data.Sqlite runs every statement in CommandText, so the schema script can hold
        // several statements.
        cmd.CommandText = Schema.Sql;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<long> BeginSnapshotAsync(string trigger, CancellationToken ct)
    {
        await using var conn = Open();
        await using var cmd = conn.CreateCommand();
        // Both statements run on one connection, so last_insert_rowid() returns the id of this
        // insert. The timestamp uses the round-trip "o" format in UTC.
        cmd.CommandText = "INSERT INTO snapshots(taken_at, trigger) VALUES($t, $g); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$t", DateTime.UtcNow.ToString("o"));
        cmd.Parameters.AddWithValue("$g", trigger);
        // The scalar is the first column of the first result row; SQLite integers come back as
        // long, which the cast relies on.
        return (long)(await cmd.ExecuteScalarAsync(ct))!;
    }

    public async Task SaveArtifactsAsync(long snapshotId, IReadOnlyList<Artifact> artifacts, CancellationToken ct)
    {
        await using var conn = Open();
        // One transaction for the whole batch: if an exception or cancellation occurs before
        // CommitAsync, disposing the uncommitted transaction rolls it back and no rows from the
        // batch remain.
        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // OR REPLACE means that when a unique constraint in the schema matches an existing row,
        // that row is replaced instead of the insert failing.
        cmd.CommandText = """
        INSERT OR REPLACE INTO artifacts
          (snapshot_id, stable_id, category, name, location, target_path, command_line,
           publisher, signed, signature_status, sha256, file_exists, enabled, scope, verdict, prevalence)
        VALUES ($sid,$stid,$cat,$name,$loc,$tp,$cmd,$pub,$signed,$sig,$sha,$fe,$en,$scope,$verdict,$prev);
        """;
        // Parameters are created once with DBNull placeholders. Each loop pass only reassigns
        // their values, so one command is reused for every artifact.
        var p = cmd.Parameters;
        p.AddWithValue("$sid", snapshotId);
        foreach (var n in new[] { "$stid","$cat","$name","$loc","$tp","$cmd","$pub","$signed","$sig","$sha","$fe","$en","$scope","$verdict","$prev" })
            p.AddWithValue(n, DBNull.Value);

        // An empty list still opens the transaction and commits it with no rows.
        foreach (var a in artifacts)
        {
            p["$stid"].Value = a.StableId; p["$cat"].Value = a.Category; p["$name"].Value = a.Name;
            // A null string must be sent as DBNull.Value, which is why nullable fields go through
            // the ?? fallback.
            p["$loc"].Value = a.Location; p["$tp"].Value = (object?)a.TargetPath ?? DBNull.Value;
            p["$cmd"].Value = (object?)a.CommandLine ?? DBNull.Value; p["$pub"].Value = (object?)a.Publisher ?? DBNull.Value;
            // Booleans are stored as 1 or 0, and the readers compare against 1 to turn them back
            // into booleans.
            p["$signed"].Value = a.Signed ? 1 : 0; p["$sig"].Value = a.SignatureStatus;
            p["$sha"].Value = (object?)a.Sha256 ?? DBNull.Value; p["$fe"].Value = a.FileExists ? 1 : 0;
            p["$en"].Value = a.Enabled ? 1 : 0; p["$scope"].Value = a.Scope; p["$verdict"].Value = a.Verdict; p["$prev"].Value = a.Prevalence;
            await cmd.ExecuteNonQueryAsync(ct);
        }
        await tx.CommitAsync(ct);
    }

    public async Task SaveChangesAsync(IReadOnlyList<Change> changes, CancellationToken ct)
    {
        // Returns before opening a connection when there is nothing to save.
        if (changes.Count == 0) return;
        await using var conn = Open();
        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
        INSERT INTO changes (detected_at, stable_id, category, name, change_type, field, old_value, new_value, acknowledged)
        VALUES ($t,$stid,$cat,$name,$type,$field,$old,$new,0);
        """;
        var p = cmd.Parameters;
        foreach (var n in new[] { "$t","$stid","$cat","$name","$type","$field","$old","$new" })
            p.AddWithValue(n, DBNull.Value);

        foreach (var c in changes)
        {
            // The timestamp is taken for each row, so rows in one batch can differ slightly.
            p["$t"].Value = DateTime.UtcNow.ToString("o"); p["$stid"].Value = c.StableId;
            p["$cat"].Value = c.Category; p["$name"].Value = c.Name;
            // Stores the enum member name in lower case. For example, a member named Added would
            // become "added".
            p["$type"].Value = c.Type.ToString().ToLowerInvariant();
            p["$field"].Value = (object?)c.Field ?? DBNull.Value;
            p["$old"].Value = (object?)c.OldValue ?? DBNull.Value; p["$new"].Value = (object?)c.NewValue ?? DBNull.Value;
            await cmd.ExecuteNonQueryAsync(ct);
        }
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// An unknown snapshot id yields an empty list. The reader uses ordinal positions, so the
    /// SELECT column order must match the indexes below.
    /// </summary>
    public async Task<IReadOnlyList<Artifact>> GetArtifactsAsync(long snapshotId, CancellationToken ct)
    {
        await using var conn = Open();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
        SELECT stable_id, category, name, location, target_path, command_line, publisher,
               signed, signature_status, sha256, file_exists, enabled, scope, verdict, prevalence
        FROM artifacts WHERE snapshot_id = $sid;
        """;
        cmd.Parameters.AddWithValue("$sid", snapshotId);
        var list = new List<Artifact>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // Any stored flag value other than 1 reads as false.
        while (await r.ReadAsync(ct))
            list.Add(new Artifact
            {
                StableId = r.GetString(0), Category = r.GetString(1), Name = r.GetString(2),
                Location = r.GetString(3),
                TargetPath = r.IsDBNull(4) ? null : r.GetString(4),
                CommandLine = r.IsDBNull(5) ? null : r.GetString(5),
                Publisher = r.IsDBNull(6) ? null : r.GetString(6),
                Signed = r.GetInt32(7) == 1,
                SignatureStatus = r.GetString(8),
                Sha256 = r.IsDBNull(9) ? null : r.GetString(9),
                FileExists = r.GetInt32(10) == 1,
                Enabled = r.GetInt32(11) == 1,
                Scope = r.GetString(12),
                Verdict = r.GetString(13),
                Prevalence = r.GetString(14)
            });
        return list;
    }

    public async Task<long?> GetPreviousSnapshotIdAsync(long currentSnapshotId, CancellationToken ct)
    {
        await using var conn = Open();
        await using var cmd = conn.CreateCommand();
        // Picks the highest id below the current one, so gaps in ids do not matter. The first
        // snapshot has no predecessor.
        cmd.CommandText = "SELECT id FROM snapshots WHERE id < $cur ORDER BY id DESC LIMIT 1;";
        cmd.Parameters.AddWithValue("$cur", currentSnapshotId);
        // ExecuteScalar yields null when there is no row, and the pattern match turns that into a
        // null result.
        return await cmd.ExecuteScalarAsync(ct) is long v ? v : null;
    }

    /// <summary>
    /// Searches across all snapshots and takes the row from the highest snapshot_id. It returns
    /// null if the stable id was never saved.
    /// </summary>
    public async Task<Artifact?> GetLatestArtifactAsync(string stableId, CancellationToken ct)
    {
        await using var conn = Open();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
        SELECT stable_id, category, name, location, target_path, command_line, publisher,
               signed, signature_status, sha256, file_exists, enabled, scope, verdict, prevalence
        FROM artifacts WHERE stable_id = $stid ORDER BY snapshot_id DESC LIMIT 1;
        """;
        cmd.Parameters.AddWithValue("$stid", stableId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) return null;
        return new Artifact
        {
            StableId = r.GetString(0), Category = r.GetString(1), Name = r.GetString(2),
            Location = r.GetString(3),
            TargetPath = r.IsDBNull(4) ? null : r.GetString(4),
            CommandLine = r.IsDBNull(5) ? null : r.GetString(5),
            Publisher = r.IsDBNull(6) ? null : r.GetString(6),
            Signed = r.GetInt32(7) == 1,
            SignatureStatus = r.GetString(8),
            Sha256 = r.IsDBNull(9) ? null : r.GetString(9),
            FileExists = r.GetInt32(10) == 1,
            Enabled = r.GetInt32(11) == 1,
            Scope = r.GetString(12),
            Verdict = r.GetString(13),
            Prevalence = r.GetString(14)
        };
    }

    public async Task SaveFindingsAsync(long snapshotId, IReadOnlyList<Finding> findings, CancellationToken ct)
    {
        await using var conn = Open();
        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // Every new finding starts with status 'open'.
        cmd.CommandText = """
        INSERT INTO findings (snapshot_id, stable_id, risk_level, reason_codes, score, explanation, status)
        VALUES ($sid,$stid,$risk,$codes,$score,$expl,'open');
        """;
        var p = cmd.Parameters;
        p.AddWithValue("$sid", snapshotId);
        foreach (var n in new[] { "$stid","$risk","$codes","$score","$expl" }) p.AddWithValue(n, DBNull.Value);
        foreach (var f in findings)
        {
            p["$stid"].Value = f.StableId; p["$risk"].Value = f.Risk.ToString().ToLowerInvariant();
            // Reason codes are joined with commas, so ["A","B"] is stored as "A,B" and an empty
            // list is stored as "".
            p["$codes"].Value = string.Join(",", f.ReasonCodes); p["$score"].Value = f.Score;
            p["$expl"].Value = (object?)f.Explanation ?? DBNull.Value;
            await cmd.ExecuteNonQueryAsync(ct);
        }
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Writes one log row with a UTC timestamp and returns its row id through last_insert_rowid(),
    /// the same way BeginSnapshotAsync does.
    /// </summary>
    public async Task<long> LogActionAsync(string stableId, string action, string? restorePointId,
        string? backupBlob, string result, CancellationToken ct)
    {
        await using var conn = Open();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
        INSERT INTO actions_log (stable_id, action, restore_point_id, backup_blob, performed_at, result)
        VALUES ($stid,$act,$rp,$blob,$at,$res);
        SELECT last_insert_rowid();
        """;
        cmd.Parameters.AddWithValue("$stid", stableId);
        cmd.Parameters.AddWithValue("$act", action);
        cmd.Parameters.AddWithValue("$rp", (object?)restorePointId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$blob", (object?)backupBlob ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("o"));
        cmd.Parameters.AddWithValue("$res", result);
        return (long)(await cmd.ExecuteScalarAsync(ct))!;
    }

    /// <summary>
    /// Returns null when no action has this id.
    /// </summary>
    public async Task<(string StableId, string Action, string Backup)?> GetActionBackupAsync(long actionId, CancellationToken ct)
    {
        await using var conn = Open();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT stable_id, action, backup_blob FROM actions_log WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", actionId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) return null;
        // A NULL backup_blob comes back as "", so callers see an empty string rather than null.
        return (r.GetString(0), r.GetString(1), r.IsDBNull(2) ? "" : r.GetString(2));
    }

    public async Task<IReadOnlyList<ActionRecord>> ListActionsAsync(CancellationToken ct)
    {
        await using var conn = Open();
        await using var cmd = conn.CreateCommand();
        // Newest entries come first, ordered by id rather than by the stored timestamp text.
        cmd.CommandText = "SELECT id, performed_at, stable_id, action, result FROM actions_log ORDER BY id DESC;";
        var list = new List<ActionRecord>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            list.Add(new ActionRecord(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4)));
        return list;
    }
}
