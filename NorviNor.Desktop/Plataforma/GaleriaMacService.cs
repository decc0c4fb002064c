/*
 * Wraps the shared repository for one procedure's gallery. ListarAsync initializes the store and
 * returns the procedure's images, leaving out deleted ones. SalvarApresentacaoAsync writes an
 * image's print flag, print order and caption back. Both methods turn database, I/O and
 * invalid-operation errors into an empty list or false instead of throwing.
 */
using OblaVo.Core.Models;
using OblaVo.Core.Storage;
using Microsoft.Data.Sqlite;

namespace NorviNor.Desktop.Plataforma;

/// <summary>
/// Lê e salva os registros da galeria na base SQLite local.
/// </summary>
public sealed class GaleriaMacService
{
    private readonly OblaVoRepository _repositorio;

    public GaleriaMacService(OblaVoRepository repositorio)
    {
        _repositorio = repositorio ?? throw new ArgumentNullException(nameof(repositorio));
    }

    public async Task<IReadOnlyList<ProcedimentoImagem>> ListarAsync(
        long idProcedimento,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await _repositorio.InitializeAsync(cancellationToken).ConfigureAwait(false);
            return await _repositorio.GetImagesAsync(idProcedimento, includeDeleted: false, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception erro) when (
            erro is InvalidOperationException or SqliteException or IOException)
        {
            return Array.Empty<ProcedimentoImagem>();
        }
    }

    public async Task<bool> SalvarApresentacaoAsync(
        long idProcedimento,
        ProcedimentoImagem imagem,
        CancellationToken cancellationToken = default)
    {
        // Non-positive ids or a null image return false before the database is touched.
        if (idProcedimento <= 0 || imagem is null || imagem.IdProcedimentoImagem <= 0)
        {
            return false;
        }

        try
        {
            // Only values from 1 through int.MaxValue are kept as the print order; null, zero,
            // negative and larger values are sent as null.
            int? ordem = imagem.OrdemImpressao is > 0 and <= int.MaxValue
                ? (int?)imagem.OrdemImpressao.Value
                : null;

            // Imprimir is treated as a flag: null or 0 means false and any other value means true.
            return await _repositorio.UpdateImagePresentationAsync(
                idProcedimento,
                imagem.IdProcedimentoImagem,
                imagem.Imprimir.GetValueOrDefault() != 0,
                ordem,
                imagem.Legenda,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception erro) when (
            erro is InvalidOperationException or SqliteException or IOException)
        {
            return false;
        }
    }
}
