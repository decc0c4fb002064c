/*
 * Lists procedures from the injected repository after initializing it, passing null as the query's
 * first argument. Database, I/O and invalid-operation errors yield an empty list, so callers
 * cannot tell a failure apart from having no procedures.
 */
using OblaVo.Core.Models;
using OblaVo.Core.Storage;
using Microsoft.Data.Sqlite;

namespace NorviNor.Desktop.Plataforma;

/// <summary>
/// Somente leitura dos procedimentos da base local.
/// </summary>
public sealed class HistoricoService
{
    private readonly OblaVoRepository _repositorio;

    public HistoricoService(OblaVoRepository repositorio)
    {
        _repositorio = repositorio ?? throw new ArgumentNullException(nameof(repositorio));
    }

    public async Task<IReadOnlyList<Procedimento>> ListarAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await _repositorio.InitializeAsync(cancellationToken).ConfigureAwait(false);
            return await _repositorio.QueryProceduresAsync(null, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception erro) when (
            erro is InvalidOperationException or SqliteException or IOException)
        {
            return Array.Empty<Procedimento>();
        }
    }
}
