/*
 * Keeps a SQLite table of threat indicators, keyed by indicator text and type, together with a
 * separate key/value table, and exposes both through ISignatureStore. Every public method opens
 * its own connection through Open and runs one statement or one transaction. The nested finally
 * blocks dispose the reader, command, transaction and connection in reverse order of creation, so
 * the only state kept between calls is the connection string. InitializeAsync applies Schema.Sql.
 * UpsertAsync writes batches with strictly increasing timestamps, and ExportAsync pages through
 * them in that order.
 */
using Microsoft.Data.Sqlite;
using CyveRel.Core;

namespace CyveRel.Data;

/// <summary>
/// SQLite-справочник шпионов/угроз (IOC). Индикаторы нормализуются к нижнему регистру — проверка
/// регистр-независима.
/// </summary>
public sealed class SignatureStore : ISignatureStore
{
    /// <summary>
    /// Set once in the constructor and read by Open on every call; no connection outlives a single
    /// method call.
    /// </summary>
    private string _connectionString;

    public SignatureStore(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Returns an already opened connection that the caller owns and must dispose. The open is
    /// synchronous even inside the async methods, and a failure to open surfaces from the calling
    /// method before any command runs.
    /// </summary>
    private SqliteConnection Open()
    {
        SqliteConnection sqliteConnection = new SqliteConnection(_connectionString);
        sqliteConnection.Open();
        return sqliteConnection;
    }

    /// <summary>
    /// Runs the whole Schema.Sql text as one non-query on a fresh connection. Call it first on a
    /// new database when the signatures and signature_meta tables queried by the other methods may
    /// not exist yet.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct)
    {
        SqliteConnection conn = Open();
        try
        {
            SqliteCommand cmd = conn.CreateCommand();
            try
            {
                cmd.CommandText = Schema.Sql;
                await cmd.ExecuteNonQueryAsync(ct);
            }
            finally
            {
                if (cmd != null)
                {
                    await cmd.DisposeAsync();
                }
            }
        }
        finally
        {
            if (conn != null)
            {
                await conn.DisposeAsync();
            }
        }
    }

    public async Task<int> UpsertAsync(IReadOnlyList<Signature> signatures, string source, CancellationToken ct)
    {
        // An empty batch returns 0 without opening a connection or starting a transaction.
        if (signatures.Count == 0)
        {
            return 0;
        }
        SqliteConnection conn = Open();
        try
        {
            // The whole batch runs in one transaction. If any row fails or ct is cancelled, the
            // transaction is disposed without a commit and rolled back, so none of the batch is
            // stored.
            SqliteTransaction tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct);
            try
            {
                SqliteCommand cmd = conn.CreateCommand();
                try
                {
                    cmd.Transaction = tx;
                    // The conflict key is (indicator, ind_type). An existing row keeps its key but
                    // takes the new family, source and a newer added_at, so a re-sent indicator
                    // moves to the end of the export order. SQLite counts each insert and each
                    // update as one change, so the returned total equals the number of rows in the
                    // batch, duplicates within it included.
                    cmd.CommandText = "INSERT INTO signatures (indicator, ind_type, family, source, added_at)\nVALUES ($ind,$type,$fam,$src,$at)\nON CONFLICT(indicator, ind_type) DO UPDATE SET family=excluded.family, source=excluded.source, added_at=excluded.added_at;";
                    SqliteParameterCollection parameters = cmd.Parameters;
                    // One command and one parameter set serve every row. The parameters start as
                    // DBNull, and each row overwrites all five values before it executes.
                    foreach (string name in new string[] { "$ind", "$type", "$fam", "$src", "$at" })
                    {
                        parameters.AddWithValue(name, DBNull.Value);
                    }
                    // Each row of the batch gets its own timestamp, one tick after the row before,
                    // so a caller paging ExportAsync by the last added_at never skips the rest of a
                    // batch. The round-trip "o" format has fixed-width fields from year down to
                    // ticks, so ExportAsync can compare these strings as text and get
                    // chronological order.
                    DateTime addedAt = DateTime.UtcNow;
                    int affected = 0;
                    foreach (Signature signature in signatures)
                    {
                        // Only the indicator is lowercased; ind_type is stored and matched exactly
                        // as given, so types that differ only in case are separate keys.
                        parameters["$ind"].Value = signature.Indicator.ToLowerInvariant();
                        parameters["$type"].Value = signature.IndType;
                        // A null family is written as SQL NULL, which LookupAsync and ExportAsync
                        // read back as null.
                        parameters["$fam"].Value = (object)signature.Family ?? DBNull.Value;
                        // Every row in the batch gets the same source, replacing any earlier
                        // source on update.
                        parameters["$src"].Value = source;
                        parameters["$at"].Value = addedAt.ToString("o");
                        addedAt = addedAt.AddTicks(1);
                        affected += await cmd.ExecuteNonQueryAsync(ct);
                    }
                    await tx.CommitAsync(ct);
                    return affected;
                }
                finally
                {
                    if (cmd != null)
                    {
                        await cmd.DisposeAsync();
                    }
                }
            }
            finally
            {
                if (tx != null)
                {
                    await tx.DisposeAsync();
                }
            }
        }
        finally
        {
            if (conn != null)
            {
                await conn.DisposeAsync();
            }
        }
    }

    public async Task<Signature> LookupAsync(string indicator, string indType, CancellationToken ct)
    {
        SqliteConnection conn = Open();
        try
        {
            SqliteCommand cmd = conn.CreateCommand();
            try
            {
                // The indicator is lowercased the same way as in UpsertAsync, so any casing of a
                // stored indicator finds it. The key is unique, so LIMIT 1 only ends the scan
                // early.
                cmd.CommandText = "SELECT indicator, ind_type, family, source, added_at FROM signatures WHERE indicator=$ind AND ind_type=$type LIMIT 1;";
                cmd.Parameters.AddWithValue("$ind", indicator.ToLowerInvariant());
                cmd.Parameters.AddWithValue("$type", indType);
                SqliteDataReader r = await cmd.ExecuteReaderAsync(ct);
                try
                {
                    if (!await r.ReadAsync(ct))
                    {
                        // An unknown key returns null rather than throwing.
                        return null;
                    }
                    // Columns are read by position in the SELECT order. Family is the only column
                    // checked for NULL.
                    return new Signature(r.GetString(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2), r.GetString(3), r.GetString(4));
                }
                finally
                {
                    if (r != null)
                    {
                        await r.DisposeAsync();
                    }
                }
            }
            finally
            {
                if (cmd != null)
                {
                    await cmd.DisposeAsync();
                }
            }
        }
        finally
        {
            if (conn != null)
            {
                await conn.DisposeAsync();
            }
        }
    }

    public async Task RemoveAsync(string indicator, string indType, CancellationToken ct)
    {
        SqliteConnection conn = Open();
        try
        {
            SqliteCommand cmd = conn.CreateCommand();
            try
            {
                // Deleting an absent key affects no rows and raises no error. The affected count
                // is discarded, so the caller cannot tell whether anything was removed.
                cmd.CommandText = "DELETE FROM signatures WHERE indicator=$ind AND ind_type=$type;";
                cmd.Parameters.AddWithValue("$ind", indicator.ToLowerInvariant());
                cmd.Parameters.AddWithValue("$type", indType);
                await cmd.ExecuteNonQueryAsync(ct);
            }
            finally
            {
                if (cmd != null)
                {
                    await cmd.DisposeAsync();
                }
            }
        }
        finally
        {
            if (conn != null)
            {
                await conn.DisposeAsync();
            }
        }
    }

    public async Task<IReadOnlyList<Signature>> ExportAsync(string sinceIso, int limit, CancellationToken ct)
    {
        SqliteConnection conn = Open();
        try
        {
            SqliteCommand cmd = conn.CreateCommand();
            try
            {
                // A null since starts from the oldest row. Otherwise only rows strictly newer than
                // since pass, compared as text, so since should be an added_at value in the same
                // round-trip format, such as the added_at of the last row of the previous page.
                // With ascending order and the strict greater-than, the next call starts right
                // after that row. In SQLite a negative limit returns every matching row.
                cmd.CommandText = "SELECT indicator, ind_type, family, source, added_at FROM signatures\nWHERE ($since IS NULL OR added_at > $since)\nORDER BY added_at LIMIT $lim;";
                cmd.Parameters.AddWithValue("$since", (object)sinceIso ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$lim", limit);
                List<Signature> list = new List<Signature>();
                SqliteDataReader r = await cmd.ExecuteReaderAsync(ct);
                try
                {
                    while (await r.ReadAsync(ct))
                    {
                        list.Add(new Signature(r.GetString(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2), r.GetString(3), r.GetString(4)));
                    }
                    // Returns an empty list when no row is newer; a page shorter than limit means
                    // the end was reached.
                    return list;
                }
                finally
                {
                    if (r != null)
                    {
                        await r.DisposeAsync();
                    }
                }
            }
            finally
            {
                if (cmd != null)
                {
                    await cmd.DisposeAsync();
                }
            }
        }
        finally
        {
            if (conn != null)
            {
                await conn.DisposeAsync();
            }
        }
    }

    public async Task<int> CountAsync(CancellationToken ct)
    {
        SqliteConnection conn = Open();
        try
        {
            SqliteCommand cmd = conn.CreateCommand();
            try
            {
                cmd.CommandText = "SELECT COUNT(*) FROM signatures;";
                // COUNT(*) comes back as a 64-bit integer, and Convert.ToInt32 throws
                // OverflowException above int.MaxValue.
                return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
            }
            finally
            {
                if (cmd != null)
                {
                    await cmd.DisposeAsync();
                }
            }
        }
        finally
        {
            if (conn != null)
            {
                await conn.DisposeAsync();
            }
        }
    }

    public async Task<string> GetMetaAsync(string key, CancellationToken ct)
    {
        SqliteConnection conn = Open();
        try
        {
            SqliteCommand cmd = conn.CreateCommand();
            try
            {
                // A missing key gives null because ExecuteScalar returns null when there are no
                // rows. A stored NULL comes back as DBNull, whose ToString is the empty string.
                cmd.CommandText = "SELECT value FROM signature_meta WHERE key=$k;";
                cmd.Parameters.AddWithValue("$k", key);
                return (await cmd.ExecuteScalarAsync(ct))?.ToString();
            }
            finally
            {
                if (cmd != null)
                {
                    await cmd.DisposeAsync();
                }
            }
        }
        finally
        {
            if (conn != null)
            {
                await conn.DisposeAsync();
            }
        }
    }

    public async Task SetMetaAsync(string key, string value, CancellationToken ct)
    {
        SqliteConnection conn = Open();
        try
        {
            SqliteCommand cmd = conn.CreateCommand();
            try
            {
                // Inserts the key or overwrites its value in one statement. ON CONFLICT(key) needs
                // a unique constraint on key in the schema; without one, SQLite rejects the
                // statement.
                cmd.CommandText = "INSERT INTO signature_meta(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=excluded.value;";
                cmd.Parameters.AddWithValue("$k", key);
                cmd.Parameters.AddWithValue("$v", value);
                await cmd.ExecuteNonQueryAsync(ct);
            }
            finally
            {
                if (cmd != null)
                {
                    await cmd.DisposeAsync();
                }
            }
        }
        finally
        {
            if (conn != null)
            {
                await conn.DisposeAsync();
            }
        }
    }
}
