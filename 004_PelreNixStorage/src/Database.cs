using Microsoft.Data.Sqlite;
using PelreNix.Common;

namespace PelreNix.Storage;

/// <summary>
/// Async-only SQLite wrapper (no EF): WAL journal, NORMAL sync, parameterized commands.
/// One instance per process is intentional - SQLite serializes writers; concurrent readers
/// share the same connection safely through a connection-level gate.
/// </summary>
public sealed class Database : IAsyncDisposable
{
    /// <summary>
    /// The only connection; every command, reader and transaction runs on it, so at most one is
    /// active at a time.
    /// </summary>
    private readonly SqliteConnection _connection;
    // Every command round-trip on the single shared connection is serialized
    // under an async gate. DatabaseReader keeps that gate until it is disposed so reads
    // cannot race command execution.
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    /// <summary>
    /// 0 while open, 1 once DisposeAsync has started; read with Volatile and set with Interlocked
    /// so the check works across threads.
    /// </summary>
    private int _disposed;

    public string FilePath { get; }

    public static string DefaultFilePath => Path.Combine(AppPaths.DataDir, "quadarel.db");

    private Database(SqliteConnection connection, string filePath)
    {
        _connection = connection;
        FilePath = filePath;
    }

    public static async Task<Database> OpenAsync(string? filePath = null, CancellationToken ct = default)
    {
        filePath ??= DefaultFilePath;
        // Path.GetDirectoryName is null only for a root path, so filePath must name a file inside
        // some directory.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = filePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            ForeignKeys = true
        };

        var connection = new SqliteConnection(builder.ConnectionString);
        try
        {
            await connection.OpenAsync(ct).ConfigureAwait(false);
            using (var cmd = connection.CreateCommand())
            {
                // trusted_schema=OFF: defense-in-depth against SQLite extension/UDF abuse if a
                // hostile DB file is ever opened. We never enable extension loading (no
                // UseExtensions(true)), so this is purely a hardening measure.
                cmd.CommandText = "PRAGMA trusted_schema=OFF; PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA temp_store=MEMORY; PRAGMA busy_timeout=5000;";
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            var db = new Database(connection, filePath);
            // Migrations go through the same gate as every caller, so the instance is returned
            // only after the schema is current.
            await Migrations.MigrateAsync(db, ct).ConfigureAwait(false);
            return db;
        }
        catch
        {
            // A failed open or migration must not leak the connection; a disposal error here is
            // dropped so the original exception reaches the caller.
            try { await connection.DisposeAsync().ConfigureAwait(false); } catch { /* nothing to salvage */ }
            throw;
        }
    }

    // ---------- High-level async helpers ----------

    public Task<int> ExecuteAsync(string sql, CancellationToken ct = default, params SqliteParameter[] parameters)
        => ExecuteCoreAsync(sql, null, ct, parameters);

    public Task<int> ExecuteWithTimeoutAsync(string sql, int commandTimeoutSeconds, CancellationToken ct = default,
        params SqliteParameter[] parameters)
    {
        // Zero or less is rejected, so a zero timeout cannot be passed through this method.
        ArgumentOutOfRangeException.ThrowIfLessThan(commandTimeoutSeconds, 1);
        return ExecuteCoreAsync(sql, commandTimeoutSeconds, ct, parameters);
    }

    private async Task<int> ExecuteCoreAsync(string sql, int? commandTimeoutSeconds, CancellationToken ct,
        SqliteParameter[] parameters)
    {
        await EnterOperationAsync(ct).ConfigureAwait(false);
        try
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = sql;
            // Null keeps the command's default timeout; only the WithTimeout overloads set a
            // value.
            if (commandTimeoutSeconds is { } timeout)
                cmd.CommandTimeout = timeout;
            cmd.Parameters.AddRange(parameters);
            return await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // Released on every path, including a failed execute, so one failure cannot block
            // later callers.
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Returns an open reader. Caller is responsible for disposing it. Returning the reader from
    /// inside <c>using</c> would dispose the underlying command at the end of
    /// this method - so we keep it alive by transferring ownership to the caller.
    /// </summary>
    public Task<DatabaseReader> QueryAsync(string sql, CancellationToken ct = default, params SqliteParameter[] parameters)
        => QueryCoreAsync(sql, null, ct, parameters);

    public Task<DatabaseReader> QueryWithTimeoutAsync(string sql, int commandTimeoutSeconds, CancellationToken ct = default,
        params SqliteParameter[] parameters)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(commandTimeoutSeconds, 1);
        return QueryCoreAsync(sql, commandTimeoutSeconds, ct, parameters);
    }

    private async Task<DatabaseReader> QueryCoreAsync(string sql, int? commandTimeoutSeconds, CancellationToken ct,
        SqliteParameter[] parameters)
    {
        // The gate is not released on success; the DatabaseReader keeps it until it is disposed,
        // so a caller that forgets to dispose blocks all later operations.
        await EnterOperationAsync(ct).ConfigureAwait(false);
        SqliteCommand? cmd = null;
        try
        {
            cmd = _connection.CreateCommand();
            cmd.CommandText = sql;
            if (commandTimeoutSeconds is { } timeout)
                cmd.CommandTimeout = timeout;
            cmd.Parameters.AddRange(parameters);
            var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            // Ownership of both reader and command passes to DatabaseReader; the release callback
            // runs once when it is disposed.
            return new DatabaseReader(reader, cmd, () => _operationGate.Release());
        }
        catch
        {
            // Dispose failures must not skip the release, hence the nested finally.
            try { cmd?.Dispose(); }
            finally { _operationGate.Release(); }
            throw;
        }
    }

    /// <summary>
    /// Takes no gate; only callers already inside the gate, such as a transaction delegate, may use
    /// the command.
    /// </summary>
    internal SqliteCommand CreateCommand(string sql)
    {
        var command = _connection.CreateCommand();
        command.CommandText = sql;
        return command;
    }

    /// <summary>
    /// Executes the delegate inside a transaction while holding the operation gate. Commits
    /// when the delegate succeeds and rolls back when it throws.
    /// </summary>
    public async Task<T> WithTransactionAsync<T>(
        Func<SqliteTransaction, Task<T>> action,
        CancellationToken ct = default)
    {
        await EnterOperationAsync(ct).ConfigureAwait(false);
        try
        {
            // The delegate runs under the gate, so it must not call ExecuteAsync or QueryAsync on
            // this instance or it waits on itself forever; use CreateCommand with tx instead.
            var tx = (SqliteTransaction)await _connection.BeginTransactionAsync(ct).ConfigureAwait(false);
            try
            {
                var result = await action(tx).ConfigureAwait(false);
                await tx.CommitAsync(ct).ConfigureAwait(false);
                return result;
            }
            catch
            {
                // Rollback takes no token, so a cancelled request still rolls back.
                await tx.RollbackAsync().ConfigureAwait(false);
                throw;
            }
            finally
            {
                await tx.DisposeAsync();
            }
        }
        finally
        {
            _operationGate.Release();
        }
    }

    private async Task EnterOperationAsync(CancellationToken ct)
    {
        // Checked before waiting for a quick failure, then checked again after entry because
        // disposal may have begun while this caller waited.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        await _operationGate.WaitAsync(ct).ConfigureAwait(false);
        if (Volatile.Read(ref _disposed) != 0)
        {
            _operationGate.Release();
            throw new ObjectDisposedException(nameof(Database));
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds; later or concurrent calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        // Waits for the running operation, including an open reader, to finish before closing the
        // connection; an undisposed reader makes this wait forever.
        await _operationGate.WaitAsync().ConfigureAwait(false);
        try { await _connection.DisposeAsync().ConfigureAwait(false); }
        finally { _operationGate.Release(); }
    }
}

/// <summary>
/// Wraps <see cref="SqliteDataReader"/> + parent command so disposal closes the reader, then
/// the command, then releases the database gate.
/// </summary>
public sealed class DatabaseReader : IDisposable, IAsyncDisposable
{
    private readonly SqliteDataReader _reader;
    private readonly SqliteCommand _command;
    private readonly Action _release;
    private int _disposed;

    internal DatabaseReader(SqliteDataReader reader, SqliteCommand command, Action release)
    {
        _reader = reader;
        _command = command;
        _release = release;
    }

    public Task<bool> ReadAsync(CancellationToken ct = default) => _reader.ReadAsync(ct);
    public int GetInt32(int ordinal) => _reader.GetInt32(ordinal);
    public long GetInt64(int ordinal) => _reader.GetInt64(ordinal);
    public double GetDouble(int ordinal) => _reader.GetDouble(ordinal);
    public string GetString(int ordinal) => _reader.GetString(ordinal);
    public bool IsDBNull(int ordinal) => _reader.IsDBNull(ordinal);

    // Owning the connection here would be a bug - Database owns it. But the command holds a
    // back-ref to the connection, so we need a way to keep the command alive as long as the
    // reader. Simplest: forward dispose to the reader first, then Dispose the command.
    public void Dispose()
    {
        // Guards against a double release, which would raise the gate count above one and let two
        // operations run together.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        // Order is reader, then command, then gate; the release runs even if an earlier dispose
        // throws.
        try { _reader.Dispose(); }
        finally { try { _command.Dispose(); } finally { _release(); } }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        try { await _reader.DisposeAsync().ConfigureAwait(false); }
        finally { try { await _command.DisposeAsync().ConfigureAwait(false); } finally { _release(); } }
    }
}
