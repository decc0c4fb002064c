using Microsoft.Data.Sqlite;

namespace OblaVo.Core.Storage;

/// <summary>
/// Owns the SQLite connection policy and schema initialization for OblaVo.
/// Connections are cheap to create, while initialization is idempotent and
/// serialized so concurrent app startup paths cannot race the migrator.
/// </summary>
public sealed class OblaVoDatabase
{
    /// <summary>
    /// A one-slot gate lets only one caller at a time run the migrator, and the volatile flag lets
    /// later callers skip the wait entirely.
    /// </summary>
    private readonly SemaphoreSlim _initializationGate = new(1, 1);
    private volatile bool _initialized;

    public OblaVoDatabase(OblaVoPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // EnsureCreated creates the folder tree and writes a probe file, so the constructor throws
        // here when the root is not writable, before any connection string is built.
        Paths = paths.EnsureCreated();
        ConnectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Paths.DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            Pooling = true,
            DefaultTimeout = 30
        }.ToString();
    }

    public OblaVoPaths Paths { get; }
    public string ConnectionString { get; }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // This fast path takes no lock, and volatile makes a true written by another thread
        // visible here.
        if (_initialized)
            return;

        await _initializationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The flag is checked again under the gate because another caller may have finished
            // migrating while this one was waiting.
            if (_initialized)
                return;

            await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await SchemaMigrator.ApplyAsync(connection, cancellationToken).ConfigureAwait(false);
            // The flag is set only after ApplyAsync returns, so if migration throws it stays false
            // and the next call retries.
            _initialized = true;
        }
        finally
        {
            _initializationGate.Release();
        }
    }

    public async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken = default)
    {
        SqliteConnection connection = new(ConnectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await ConfigureConnectionAsync(connection, cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private static async Task ConfigureConnectionAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        // foreign_keys and busy_timeout are per-connection settings in SQLite, so they run on
        // every open; 30000 ms matches the 30-second DefaultTimeout.
        command.CommandText = """
            PRAGMA foreign_keys = ON;
            PRAGMA busy_timeout = 30000;
            PRAGMA synchronous = NORMAL;
            PRAGMA journal_mode = WAL;
            """;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
