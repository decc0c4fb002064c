/*
 * Gives each test an isolated repository over a uniquely named folder under the temp path. The
 * database is initialized synchronously in the constructor, and the folder is deleted on dispose.
 */
using OblaVo.Core.Models;
using OblaVo.Core.Storage;

namespace OblaVo.Core.Tests;

/// <summary>A repository over a fresh data folder, removed afterwards.</summary>
public sealed class TempArchive : IDisposable
{
    public TempArchive()
    {
        Paths = OblaVoPaths.FromRoot(Path.Combine(Path.GetTempPath(), "oblavo-test-" + Guid.NewGuid().ToString("N")));
        Repository = new OblaVoRepository(new OblaVoDatabase(Paths));
        Repository.InitializeAsync().GetAwaiter().GetResult();
    }

    public OblaVoPaths Paths { get; }
    public OblaVoRepository Repository { get; }

    /// <summary>
    /// Creates a procedure row with fixed values and returns its new id.
    /// </summary>
    public Task<long> NewProcedureAsync(string nome = "Paciente") =>
        Repository.CreateProcedureAsync(new Procedimento { Nome = nome, Data = "13/12/2026 10:00", Deletado = 0 });

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open; clearing all pools first lets
        // the folder be deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // A failed cleanup is ignored so it cannot fail the test that used the archive.
        try { Directory.Delete(Paths.RootDirectory, true); } catch (IOException) { }
    }
}
