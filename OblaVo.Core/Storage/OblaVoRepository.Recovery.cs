/*
 * Registers a recovered, finalized MP4 against a procedure and previews whether a manual removal
 * can proceed. Recovery normalizes the absolute path, then in one transaction scans the
 * procedure's existing video rows. It returns the id of the first row, by ascending id, whose
 * stored path resolves to the same file, and inserts a new row only when none does. The preview
 * runs the removal checks and turns their expected failures into a negative result instead of
 * throwing.
 */
using System.Globalization;
using OblaVo.Core.Models;

namespace OblaVo.Core.Storage;

public sealed partial class OblaVoRepository
{
    public async Task<long> CreateRecoveredVideoAsync(ProcedimentoVideo video, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(video);
        ValidateProcedureReference(video.IdProcedimento);
        if (string.IsNullOrWhiteSpace(video.Nome) || !Path.IsPathFullyQualified(video.Nome))
            throw new ArgumentException("O caminho absoluto do vídeo é obrigatório.", nameof(video));

        // GetFullPath collapses relative segments, so C:\v\a\..\b.mp4 becomes C:\v\b.mp4 and
        // compares equal to stored paths written in either form.
        string normalizedPath = Path.GetFullPath(video.Nome);
        // Names such as clip.partial.mp4 still report the .mp4 extension, so they are rejected by
        // this second test.
        if (!string.Equals(Path.GetExtension(normalizedPath), ".mp4", StringComparison.OrdinalIgnoreCase) ||
            Path.GetFileName(normalizedPath).TrimEnd().EndsWith(".partial.mp4", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Somente vídeos MP4 finalizados podem ser recuperados.", nameof(video));
        }

        // The caller's object is updated, so the insert stores the normalized path.
        video.Nome = normalizedPath;
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();

        try
        {
            await using (var select = connection.CreateCommand())
            {
                select.Transaction = transaction;
                select.CommandText = """
                SELECT "IdProcedimentoVideo", "Nome"
                FROM "ProcedimentoVideo"
                WHERE "IdProcedimento" = @idProcedimento
                ORDER BY "IdProcedimentoVideo";
                """;
                select.Parameters.AddWithValue("@idProcedimento", video.IdProcedimento!.Value);

                await using var reader = await select.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // Stored names that are null, blank or relative can never match the fully
                    // qualified new path, so they are skipped.
                    string? existingPath = reader.IsDBNull(1) ? null : reader.GetString(1);
                    if (string.IsNullOrWhiteSpace(existingPath) ||
                        !Path.IsPathFullyQualified(existingPath))
                    {
                        continue;
                    }

                    string existingFullPath;
                    // A stored path that GetFullPath rejects skips that row rather than failing
                    // the whole recovery.
                    try { existingFullPath = Path.GetFullPath(existingPath); }
                    catch (Exception exception) when (exception is ArgumentException or NotSupportedException) { continue; }
                    // On Windows C:\V\A.MP4 matches c:\v\a.mp4, while other systems require
                    // identical case.
                    if (!string.Equals(existingFullPath, normalizedPath,
                        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // A match commits the read-only transaction and returns the existing id, so a
                    // second call with the same file inserts no duplicate.
                    long existingId = reader.GetInt64(0);
                    video.IdProcedimentoVideo = existingId;
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    return existingId;
                }
            }

            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
            INSERT INTO "ProcedimentoVideo" (
                "IdProcedimento", "CRM", "Cod", "Deletado", "Upload", "Data", "qVIdeo", "TipoStream", "Nome"
            ) VALUES (
                @idProcedimento, @crm, @cod, @deletado, @upload, @data, @qVideo, @tipoStream, @nome
            )
            RETURNING "IdProcedimentoVideo";
            """;
            AddVideoParameters(command, video, includeId: true);

            // RETURNING yields the generated key as a scalar, which is converted with the
            // invariant culture.
            long id = Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
            video.IdProcedimentoVideo = id;
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return id;
        }
        catch
        {
            // Rollback ignores the caller's token so it still runs when cancellation caused the
            // failure, and the original exception is rethrown.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    public async Task<ManualMediaRemovalPreview> PreviewManualRemovalAsync(
        ManualMediaRemovalRequest request,
        CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // No transaction is passed because the preview only reads.
            await ValidateManualRemovalAsync(connection, null, request, cancellationToken).ConfigureAwait(false);
            ValidateLocalRecoveryPath(request.LocalPath);
            return new ManualMediaRemovalPreview(true,
                "A cópia local pode ser movida para Recuperação. Nenhum arquivo da nuvem será apagado.");
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or IOException or ArgumentException or UnauthorizedAccessException or NotSupportedException)
        {
            // Only the listed exception types become a negative preview, and any other type
            // propagates. InvalidOperationException messages are shown as they are, while every
            // other listed type gets the generic text.
            return new ManualMediaRemovalPreview(false,
                exception is InvalidOperationException
                    ? exception.Message
                    : "O arquivo local não está disponível para remoção segura.");
        }
    }
}

public sealed record LocalMediaDeletionResult(bool FileDeleted, bool AlreadyAbsent);
