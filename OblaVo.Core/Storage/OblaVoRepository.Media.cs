/*
 * Moves a registered local image or video into a hidden recovery folder beside it and marks its
 * database row deleted. It also creates, reads and updates image and video rows. Before a move,
 * the request is checked against the media row, the local file and the upload queue; the same
 * checks back a preview call that changes nothing. The row update and the file move share one
 * transaction, and a failure rolls back the row and tries to put the file back. A separate check
 * refuses to queue a media record whose row is already marked deleted.
 */
using System.Globalization;
using OblaVo.Core.Models;
using Microsoft.Data.Sqlite;

namespace OblaVo.Core.Storage;

public sealed partial class OblaVoRepository
{
    /// <summary>
    /// Builds the preview without changing anything: it runs the same path and database checks as
    /// the real move, outside any transaction. It returns true with the file size when they pass;
    /// any failed check surfaces as an exception instead of a false preview.
    /// </summary>
    public async Task<ManualMediaRemovalPreview> InspectManualMediaRemovalAsync(
        ManualMediaRemovalRequest request, CancellationToken cancellationToken = default)
    {
        // The path is checked before a connection is opened, so a non-local, unfinished or missing
        // file fails without touching the database.
        var path = ValidateLocalRecoveryPath(request.LocalPath);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await ValidateManualRemovalAsync(connection, null, request, cancellationToken).ConfigureAwait(false);
        var info = new FileInfo(path);
        return new(true, $"A cópia local {path} ({info.Length} bytes) pode ser movida para Recuperação.");
    }

    /// <summary>
    /// The order of steps is: validate inside the transaction, write the manifest, mark the row
    /// deleted, move the file, then commit. The file moves only after the row update has succeeded,
    /// and the commit is the last step.
    /// </summary>
    public async Task<ManualMediaRemovalResult> MoveMediaToRecoveryAsync(
        ManualMediaRemovalRequest request, CancellationToken cancellationToken = default)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // The validation reads and the conditional UPDATE run in this transaction, so the row
        // checked is the row changed.
        await using var transaction = connection.BeginTransaction();
        string? recoveryPath = null, source = null;
        var moved = false;
        try
        {
            await ValidateManualRemovalAsync(connection, transaction, request, cancellationToken).ConfigureAwait(false);
            source = ValidateLocalRecoveryPath(request.LocalPath);
            // Keep the evidence on the same local volume as the source file.
            var sourceDirectory = Path.GetDirectoryName(source)!;
            var recoveryRoot = Path.Combine(sourceDirectory, ".OblaVo-Recovery");
            // This checks the recovery root and every ancestor before anything is created in them.
            RejectRecoveryReparsePoints(recoveryRoot);
            // A fresh 32-character folder name per removal lets the same file name be removed more
            // than once without colliding.
            var directory = Path.Combine(sourceDirectory, ".OblaVo-Recovery", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            // This re-checks after creation, because CreateDirectory also creates the recovery
            // root when it is missing.
            RejectRecoveryReparsePoints(directory);
            recoveryPath = OblaVoPaths.EnsureWithin(directory, Path.Combine(directory, Path.GetFileName(source)));
            var manifestPath = Path.Combine(directory, "recovery-info.json");
            var manifest = System.Text.Json.JsonSerializer.Serialize(new
            {
                Format = "OblaVo local recovery v1",
                ProcedureId = request.ProcedureId,
                MediaKind = request.MediaKind,
                MediaRecordId = request.MediaRecordId,
                OriginalPath = source,
                RecoveryPath = recoveryPath,
                MovedUtc = DateTimeOffset.UtcNow,
                Warning = "Local recovery only. No remote deletion or new upload was performed. Restore manually without overwriting an existing file."
            });
            // CreateNew throws if a manifest already exists. Flush(true) pushes the bytes to disk
            // before the row or the file changes. The catch block below leaves this folder and
            // manifest in place.
            using (var stream = new FileStream(manifestPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(manifest);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            var (table, column) = ManualMediaTable(request.MediaKind);
            await using (var mark = connection.CreateCommand())
            {
                mark.Transaction = transaction;
                // The Deletado = 0 condition makes this an optimistic check. Exactly one row must
                // change. Zero rows means the record was deleted or moved to another procedure
                // after validation.
                mark.CommandText = $"UPDATE \"{table}\" SET \"Deletado\" = 1 WHERE \"{column}\" = @id AND \"IdProcedimento\" = @procedure AND COALESCE(\"Deletado\",0)=0;";
                mark.Parameters.AddWithValue("@id", request.MediaRecordId);
                mark.Parameters.AddWithValue("@procedure", request.ProcedureId);
                if (await mark.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                    throw new InvalidOperationException("O registro de mídia mudou. Atualize o histórico antes de tentar novamente.");
            }
            // This is the last point where cancellation is honoured. After the move, the commit
            // uses CancellationToken.None, so a cancel cannot leave the file moved and the row
            // uncommitted.
            cancellationToken.ThrowIfCancellationRequested();
            // The source is validated again right before the move, since the manifest write and
            // the UPDATE happened in between.
            ValidateLocalRecoveryPath(source);
            // File.Move without overwrite throws if the destination exists, and the catch then
            // rolls the row back.
            File.Move(source, recoveryPath);
            moved = true;
            await transaction.CommitAsync(CancellationToken.None).ConfigureAwait(false);
            return new(recoveryPath, manifestPath);
        }
        catch
        {
            // A rollback that throws InvalidOperationException is ignored, so the original
            // exception is what the caller sees.
            try { await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }
            catch (InvalidOperationException) { }
            // The file is moved back only if this call moved it, the original spot is still empty
            // and the recovery copy still exists. IO and access errors from the move-back are
            // swallowed for the same reason as the rollback.
            if (moved && source is not null && recoveryPath is not null && !File.Exists(source) && File.Exists(recoveryPath))
                try { File.Move(recoveryPath, source); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>
    /// This throws on the first failed rule: positive ids, an existing row that is not deleted, a
    /// requested path matching the stored name, and no blocking upload-queue item. Both flags
    /// default to false, and this file calls it only with the defaults.
    /// </summary>
    private static async Task ValidateManualRemovalAsync(
        SqliteConnection connection, SqliteTransaction? transaction, ManualMediaRemovalRequest request,
        CancellationToken cancellationToken, bool allowConfirmedPendingDeletion = false,
        bool allowUnconfiguredCloudQueue = false)
    {
        // For example, a procedure id of 0 or a record id of -1 is rejected before any query runs.
        if (request.ProcedureId <= 0 || request.MediaRecordId <= 0)
            throw new ArgumentException("A mídia precisa pertencer a um procedimento registrado.");
        var (table, column) = ManualMediaTable(request.MediaKind);
        await using (var media = connection.CreateCommand())
        {
            media.Transaction = transaction;
            media.CommandText = $"SELECT \"Nome\", COALESCE(\"Deletado\",0) FROM \"{table}\" WHERE \"{column}\"=@id AND \"IdProcedimento\"=@procedure;";
            media.Parameters.AddWithValue("@id", request.MediaRecordId);
            media.Parameters.AddWithValue("@procedure", request.ProcedureId);
            await using var reader = await media.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // No row, or a non-zero Deletado value, both give the same error.
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false) || reader.GetInt64(1) != 0)
                throw new InvalidOperationException("A mídia já foi removida ou não pertence a este procedimento.");
            // A missing stored name is read as empty and then fails the path check.
            var stored = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
            var requested = CanonicalizeUploadPath(request.LocalPath);
            // An absolute stored name must equal the requested path ignoring case. A relative one
            // only has to match the file name and sit in a folder named after the procedure id.
            // For example, procedure 42 with stored "img.jpg" accepts "D:\Media\42\img.jpg" but
            // not "D:\Media\43\img.jpg".
            if (Path.IsPathFullyQualified(stored))
            {
                if (!string.Equals(Path.GetFullPath(stored), requested, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("O caminho não corresponde ao arquivo registrado.");
            }
            else if (!string.Equals(Path.GetFileName(stored), Path.GetFileName(requested), StringComparison.OrdinalIgnoreCase)
                || Path.GetFileName(Path.GetDirectoryName(requested)) != request.ProcedureId.ToString(CultureInfo.InvariantCulture))
                throw new InvalidOperationException("O caminho relativo não corresponde à pasta deste procedimento.");
        }

        // Queue items match either by the canonical path key or by the procedure, kind and
        // record-id triple. With both flags false, an item blocks the removal if it is neither
        // succeeded nor failed, holds any lease field, or has deletion state Pending or Failed.
        await using var queue = connection.CreateCommand();
        queue.Transaction = transaction;
        // Manual removal is a local-only shortcut. It must not strand an
        // approved cloud deletion whose remote absence verification is pending.
        queue.CommandText = "SELECT COUNT(*) FROM \"UploadQueueItem\"\nWHERE (\"CanonicalPathKey\"=@path OR (\"ProcedureId\"=@procedure AND \"MediaKind\"=@kind AND \"MediaRecordId\"=@id))\n  AND (\n        (\n            \"State\" NOT IN (@succeeded,@failed)\n            OR \"LeaseToken\" IS NOT NULL\n            OR \"LeaseOwner\" IS NOT NULL\n            OR \"LeaseExpiresUtc\" IS NOT NULL\n            OR (\"DeletionState\" IN (@deletePending,@deleteFailed)\n                AND (@allowConfirmedPending=0 OR " + VerifiedPendingManualDeletionSql + "=0))\n        )\n        AND NOT (\n            @allowUnconfiguredCloudQueue=1\n            AND \"State\" IN (@preparing,@pending,@retry,@failed)\n            AND \"LeaseToken\" IS NULL\n            AND \"LeaseOwner\" IS NULL\n            AND \"LeaseExpiresUtc\" IS NULL\n            AND \"DeletionState\" NOT IN (@deletePending,@deleteFailed)\n        )\n  );";
        queue.Parameters.AddWithValue("@path", CreateCanonicalPathKey(CanonicalizeUploadPath(request.LocalPath)));
        queue.Parameters.AddWithValue("@procedure", request.ProcedureId);
        queue.Parameters.AddWithValue("@kind", (int)request.MediaKind);
        queue.Parameters.AddWithValue("@id", request.MediaRecordId);
        queue.Parameters.AddWithValue("@succeeded", (int)UploadQueueState.Succeeded);
        queue.Parameters.AddWithValue("@failed", (int)UploadQueueState.Failed);
        queue.Parameters.AddWithValue("@preparing", (int)UploadQueueState.AwaitingPreparation);
        queue.Parameters.AddWithValue("@pending", (int)UploadQueueState.Pending);
        queue.Parameters.AddWithValue("@retry", (int)UploadQueueState.Retry);
        queue.Parameters.AddWithValue("@deletePending", (int)UploadDeletionState.Pending);
        queue.Parameters.AddWithValue("@deleteFailed", (int)UploadDeletionState.Failed);
        queue.Parameters.AddWithValue("@allowConfirmedPending", allowConfirmedPendingDeletion ? 1 : 0);
        queue.Parameters.AddWithValue("@allowUnconfiguredCloudQueue", allowUnconfiguredCloudQueue ? 1 : 0);
        // Any non-zero count means at least one matching queue item blocks the removal.
        if (Convert.ToInt64(await queue.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture) != 0)
            throw new InvalidOperationException("Arquivo na fila, em envio ou em remoção automática. Aguarde a conclusão antes de remover a cópia local.");
    }

    /// <summary>
    /// This returns the full path only when every rule holds. The path must start with a drive
    /// letter, colon and separator. It must have one of the listed media extensions in any case,
    /// and no ".partial" in the name. It must not already be inside a recovery folder, must exist,
    /// must not be on a network drive, and must have no reparse point on the file or its ancestors.
    /// </summary>
    private static string ValidateLocalRecoveryPath(string path)
    {
        // A UNC path such as "\\server\share\a.jpg" fails here because its first character is not
        // a letter.
        if (string.IsNullOrWhiteSpace(path) || path.Length < 3 || !char.IsLetter(path[0]) || path[1] != ':' || (path[2] != '\\' && path[2] != '/'))
            throw new InvalidOperationException("A recuperação manual aceita somente arquivos em um disco local.");
        var full = Path.GetFullPath(path);
        if (!new[] { ".jpg", ".png", ".bmp", ".gif", ".tif", ".mp4", ".mov", ".m4v", ".mkv", ".avi", ".wmv", ".jpeg", ".tiff", ".webp" }.Contains(Path.GetExtension(full).ToLowerInvariant())
            || Path.GetFileName(full).Contains(".partial", StringComparison.OrdinalIgnoreCase)
            || full.Contains("\\.OblaVo-Recovery\\", StringComparison.OrdinalIgnoreCase)
            || !File.Exists(full)
            || new DriveInfo(Path.GetPathRoot(full)!).DriveType == DriveType.Network)
            throw new InvalidOperationException("Somente uma mídia local finalizada e existente pode ser movida para Recuperação.");
        RejectRecoveryReparsePoints(full);
        return full;
    }

    // Recovery is a direct move, so reject a selected/ancestor reparse point
    // as well as linked hidden evidence subfolders.
    private static void RejectRecoveryReparsePoints(string path)
    {
        // The walk goes from the path up to the root; GetDirectoryName returns null at the root,
        // which ends the loop.
        for (var current = Path.GetFullPath(path);
            !string.IsNullOrEmpty(current);
            current = Path.GetDirectoryName(current))
        {
            // Paths that do not exist yet, such as a recovery folder not created so far, are
            // skipped instead of failing in GetAttributes.
            if ((File.Exists(current) || Directory.Exists(current))
                && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("Links e pastas redirecionadas não permitem remoção local segura.");
        }
    }

    /// <summary>
    /// Only images and videos map to a table; any other kind throws ArgumentException. The table
    /// and column names come from this switch only.
    /// </summary>
    private static (string Table, string Column) ManualMediaTable(UploadMediaKind kind) => kind switch
    {
        UploadMediaKind.Image => ("ProcedimentoImagem", "IdProcedimentoImagem"),
        UploadMediaKind.Video => ("ProcedimentoVideo", "IdProcedimentoVideo"),
        _ => throw new ArgumentException("A remoção manual aceita somente imagens e vídeos registrados.")
    };

    /// <summary>Rejects only a requeue of the removed media record.</summary>
    private static async Task RejectRemovedMediaAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        UploadQueueEnqueueRequest request, CancellationToken cancellationToken)
    {
        // Requests without a positive procedure and record id, or for another media kind, pass
        // without a query.
        if (request.ProcedureId is not > 0 || request.MediaRecordId is not > 0
            || request.MediaKind is not (UploadMediaKind.Image or UploadMediaKind.Video)) return;
        var (table, column) = ManualMediaTable(request.MediaKind);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"SELECT COALESCE(\"Deletado\",0) FROM \"{table}\" WHERE \"{column}\"=@id AND \"IdProcedimento\"=@procedure;";
        command.Parameters.AddWithValue("@id", request.MediaRecordId.Value);
        command.Parameters.AddWithValue("@procedure", request.ProcedureId.Value);
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // A missing row or a NULL value lets the request through; only a non-zero Deletado blocks
        // it.
        if (value is not null && value is not DBNull && Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0)
            throw new InvalidOperationException("A mídia removida do histórico não pode voltar automaticamente à fila de envio.");
    }

    /// <summary>
    /// Inserts the row and returns the generated id from RETURNING. The id is also written back
    /// into the passed object, so later updates of that object target the new row.
    /// </summary>
    public async Task<long> CreateImageAsync(ProcedimentoImagem image, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        ValidateProcedureReference(image.IdProcedimento);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO "ProcedimentoImagem" (
    "IdProcedimento", "CRM", "Cod", "Deletado", "Upload", "Data", "qVIdeo",
    "TipoStream", "Nome", "OrdemImpressao", "Imprimir", "Legenda"
) VALUES (
    @idProcedimento, @crm, @cod, @deletado, @upload, @data, @qVideo,
    @tipoStream, @nome, @ordemImpressao, @imprimir, @legenda
)
RETURNING "IdProcedimentoImagem";
""";
        AddImageParameters(command, image, true);
        var id = Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
        image.IdProcedimentoImagem = id;
        return id;
    }

    public async Task<IReadOnlyList<ProcedimentoImagem>> GetImagesAsync(
        long procedureId, bool includeDeleted = false, CancellationToken cancellationToken = default)
    {
        ValidateProcedureReference(procedureId);
        var result = new List<ProcedimentoImagem>();
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // A NULL print order sorts after every real one through the int maximum. Ties and
        // unordered images fall back to insertion id order.
        command.CommandText = """
SELECT "IdProcedimentoImagem", "IdProcedimento", "CRM", "Cod", "Deletado", "Upload", "Data",
"qVIdeo", "TipoStream", "Nome", "OrdemImpressao", "Imprimir", "Legenda"
FROM "ProcedimentoImagem"
WHERE "IdProcedimento" = @id
  AND (@includeDeleted = 1 OR COALESCE("Deletado", 0) = 0)
ORDER BY COALESCE("OrdemImpressao", 2147483647), "IdProcedimentoImagem";
""";
        command.Parameters.AddWithValue("@id", procedureId);
        command.Parameters.AddWithValue("@includeDeleted", includeDeleted ? 1 : 0);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) result.Add(ReadImage(reader));
        return result;
    }

    /// <summary>
    /// Overwrites every column of the row, Deletado and IdProcedimento included, matched by image
    /// id alone. It returns true only when exactly one row changed.
    /// </summary>
    public async Task<bool> UpdateImageAsync(ProcedimentoImagem image, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (image.IdProcedimentoImagem <= 0) throw new ArgumentOutOfRangeException(nameof(image.IdProcedimentoImagem));
        ValidateProcedureReference(image.IdProcedimento);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
UPDATE "ProcedimentoImagem" SET
    "IdProcedimento" = @idProcedimento,
    "CRM" = @crm,
    "Cod" = @cod,
    "Deletado" = @deletado,
    "Upload" = @upload,
    "Data" = @data,
    "qVIdeo" = @qVideo,
    "TipoStream" = @tipoStream,
    "Nome" = @nome,
    "OrdemImpressao" = @ordemImpressao,
    "Imprimir" = @imprimir,
    "Legenda" = @legenda
WHERE "IdProcedimentoImagem" = @id;
""";
        AddImageParameters(command, image, false);
        command.Parameters.AddWithValue("@id", image.IdProcedimentoImagem);
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) == 1;
    }

    /// <summary>
    /// The deleted flag itself is written by SetMediaDeletedAsync for the image table.
    /// </summary>
    public Task<bool> SetImageDeletedAsync(long imageId, bool deleted, CancellationToken cancellationToken = default) =>
        SetMediaDeletedAsync("ProcedimentoImagem", "IdProcedimentoImagem", imageId, deleted, cancellationToken);

    /// <summary>
    /// Changes only the three report columns. The WHERE also requires the procedure id, so an image
    /// id from another procedure updates nothing and returns false.
    /// </summary>
    public async Task<bool> UpdateImagePresentationAsync(
        long procedureId, long imageId, bool includeInReport, int? printOrder, string? caption,
        CancellationToken cancellationToken = default)
    {
        ValidateProcedureReference(procedureId);
        if (imageId <= 0) throw new ArgumentOutOfRangeException(nameof(imageId));
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
UPDATE "ProcedimentoImagem" SET
    "Imprimir" = @imprimir,
    "OrdemImpressao" = @ordemImpressao,
    "Legenda" = @legenda
WHERE "IdProcedimentoImagem" = @id
  AND "IdProcedimento" = @idProcedimento;
""";
        command.Parameters.AddWithValue("@imprimir", includeInReport ? 1 : 0);
        SqliteValue.Add(command, "@ordemImpressao", printOrder);
        // A blank or whitespace caption is stored as NULL; any other caption is trimmed first.
        SqliteValue.Add(command, "@legenda", string.IsNullOrWhiteSpace(caption) ? null : caption.Trim());
        command.Parameters.AddWithValue("@id", imageId);
        command.Parameters.AddWithValue("@idProcedimento", procedureId);
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) == 1;
    }

    public async Task<long> CreateVideoAsync(ProcedimentoVideo video, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(video);
        ValidateProcedureReference(video.IdProcedimento);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO "ProcedimentoVideo" (
    "IdProcedimento", "CRM", "Cod", "Deletado", "Upload", "Data", "qVIdeo", "TipoStream", "Nome"
) VALUES (
    @idProcedimento, @crm, @cod, @deletado, @upload, @data, @qVideo, @tipoStream, @nome
)
RETURNING "IdProcedimentoVideo";
""";
        AddVideoParameters(command, video, true);
        var id = Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
        video.IdProcedimentoVideo = id;
        return id;
    }

    /// <summary>
    /// Returns the lowest id of a row with this procedure and exact Nome, or inserts a new row
    /// through CreateVideoAsync. The lookup does not filter on Deletado, so a deleted row with the
    /// same path is returned too.
    /// </summary>
    public async Task<long> GetOrCreateVideoByAbsolutePathAsync(
        ProcedimentoVideo video, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(video);
        if (!Path.IsPathFullyQualified(video.Nome)) throw new ArgumentException("O caminho deve ser absoluto.");
        ValidateProcedureReference(video.IdProcedimento);
        await using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
        await using (var command = connection.CreateCommand())
        {
            // A row already stored for this procedure and path is returned instead of a second one.
            command.CommandText = """
SELECT "IdProcedimentoVideo" FROM "ProcedimentoVideo"
WHERE "IdProcedimento" = @idProcedimento AND "Nome" = @nome
ORDER BY "IdProcedimentoVideo" LIMIT 1;
""";
            command.Parameters.AddWithValue("@idProcedimento", video.IdProcedimento!.Value);
            command.Parameters.AddWithValue("@nome", video.Nome);
            // ExecuteScalar yields null when no row matches, so the pattern fails and control
            // falls through to the insert.
            if (await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is long existingId)
            {
                video.IdProcedimentoVideo = existingId;
                return existingId;
            }
        }
        return await CreateVideoAsync(video, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ProcedimentoVideo>> GetVideosAsync(
        long procedureId, bool includeDeleted = false, CancellationToken cancellationToken = default)
    {
        ValidateProcedureReference(procedureId);
        var result = new List<ProcedimentoVideo>();
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Videos have no print order, so they are listed in insertion id order only.
        command.CommandText = """
SELECT "IdProcedimentoVideo", "IdProcedimento", "CRM", "Cod", "Deletado", "Upload", "Data",
"qVIdeo", "TipoStream", "Nome"
FROM "ProcedimentoVideo"
WHERE "IdProcedimento" = @id
  AND (@includeDeleted = 1 OR COALESCE("Deletado", 0) = 0)
ORDER BY "IdProcedimentoVideo";
""";
        command.Parameters.AddWithValue("@id", procedureId);
        command.Parameters.AddWithValue("@includeDeleted", includeDeleted ? 1 : 0);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) result.Add(ReadVideo(reader));
        return result;
    }

    /// <summary>
    /// Like the image update, this overwrites all columns by video id alone and reports success
    /// only for exactly one changed row.
    /// </summary>
    public async Task<bool> UpdateVideoAsync(ProcedimentoVideo video, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(video);
        if (video.IdProcedimentoVideo <= 0) throw new ArgumentOutOfRangeException(nameof(video.IdProcedimentoVideo));
        ValidateProcedureReference(video.IdProcedimento);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
UPDATE "ProcedimentoVideo" SET
    "IdProcedimento" = @idProcedimento,
    "CRM" = @crm,
    "Cod" = @cod,
    "Deletado" = @deletado,
    "Upload" = @upload,
    "Data" = @data,
    "qVIdeo" = @qVideo,
    "TipoStream" = @tipoStream,
    "Nome" = @nome
WHERE "IdProcedimentoVideo" = @id;
""";
        AddVideoParameters(command, video, false);
        command.Parameters.AddWithValue("@id", video.IdProcedimentoVideo);
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) == 1;
    }

    /// <summary>
    /// The deleted flag is written by SetMediaDeletedAsync for the video table.
    /// </summary>
    public Task<bool> SetVideoDeletedAsync(long videoId, bool deleted, CancellationToken cancellationToken = default) =>
        SetMediaDeletedAsync("ProcedimentoVideo", "IdProcedimentoVideo", videoId, deleted, cancellationToken);
}
