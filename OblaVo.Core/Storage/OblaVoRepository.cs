/*
 * Handles IP-list reads, configuration row mapping and local-only removal of media files and whole
 * procedures from the SQLite store and the disk. Each removal has two steps. An Inspect method
 * runs the checks without a transaction and turns expected exceptions into a preview with Allowed
 * false. A Delete method reruns the checks inside an immediate transaction, changes media and
 * upload-queue rows, deletes the file last and then commits. DeleteProcedureLocallyAsync inspects
 * the plan again, deletes each media through DeleteMediaLocallyAsync, and purges the procedure's
 * rows in a final transaction. The allowUnconfiguredCloudQueue flag chooses between discarding
 * idle local queue items and resetting verified pending manual deletions.
 */
using OblaVo.Core.Models;
using Microsoft.Data.Sqlite;

namespace OblaVo.Core.Storage;

public sealed partial class OblaVoRepository
{
    /// <summary>
    /// Returns every IP list ordered by name, case-insensitively, with the id as a tiebreak so rows
    /// with equal names keep a fixed order. Returns an empty list when the table has no rows.
    /// </summary>
    public async Task<IReadOnlyList<ListaIp>> GetIpListAsync(CancellationToken cancellationToken = default)
    {
        var result = new List<ListaIp>();
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT "IdListaIPs", "Nome"
            FROM "ListaIPs"
            ORDER BY "Nome" COLLATE NOCASE, "IdListaIPs";
            """;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // A null id column is mapped to 0 rather than failing the read.
            result.Add(new ListaIp
            {
                IdListaIPs = SqliteValue.Int64(reader, "IdListaIPs") ?? 0,
                Nome = SqliteValue.String(reader, "Nome")
            });
        }
        return result;
    }

    /// <summary>
    /// Maps the reader's current row to a Configuracao and expects every listed column name in the
    /// result set. Only Id falls back to 0 on null; the other Int64 columns are assigned as read,
    /// so their properties must accept the nullable value. Column names mirror the parameter names
    /// bound in AddConfigurationParameters.
    /// </summary>
    private static Configuracao ReadConfiguration(SqliteDataReader reader) => new()
    {
        Id = SqliteValue.Int64(reader, "Id") ?? 0,
        Codigo = SqliteValue.String(reader, "Codigo"),
        IP = SqliteValue.String(reader, "IP"),
        Versao = SqliteValue.String(reader, "Versao"),
        TipoGravador = SqliteValue.String(reader, "TipoGravador"),
        Video = SqliteValue.String(reader, "Video"),
        ImgTopo = SqliteValue.String(reader, "ImgTopo"),
        ImgRodape = SqliteValue.String(reader, "ImgRodape"),
        CropX = SqliteValue.Int64(reader, "CropX"),
        CropY = SqliteValue.Int64(reader, "CropY"),
        CropWidth = SqliteValue.Int64(reader, "CropWidth"),
        CropHeight = SqliteValue.Int64(reader, "CropHeight"),
        PastaProcedimentos = SqliteValue.String(reader, "PastaProcedimentos"),
        EmailCloud = SqliteValue.String(reader, "EmailCloud"),
        UrlPrincipal = SqliteValue.String(reader, "UrlPrincipal"),
        UrlSecundaria = SqliteValue.String(reader, "UrlSecundaria"),
        ParametrosFfmpeg = SqliteValue.String(reader, "ParametrosFfmpeg"),
        UploadAuto = SqliteValue.Int64(reader, "UploadAuto"),
        ExcluirAuto = SqliteValue.Int64(reader, "ExcluirAuto"),
        TransmitirAoVivo = SqliteValue.Int64(reader, "TransmitirAoVivo"),
        ParametrosFfmpegAoVivo = SqliteValue.String(reader, "ParametrosFfmpegAoVivo"),
        TelaPorCima = SqliteValue.Int64(reader, "TelaPorCima"),
        UrlPrincipalSD = SqliteValue.String(reader, "UrlPrincipalSD"),
        UrlSecundariaSD = SqliteValue.String(reader, "UrlSecundariaSD"),
        ParametrosFfmpegSD = SqliteValue.String(reader, "ParametrosFfmpegSD"),
        ParametrosFfmpegAoVivoSD = SqliteValue.String(reader, "ParametrosFfmpegAoVivoSD"),
        ReiniciarGravador = SqliteValue.Int64(reader, "ReiniciarGravador")
    };

    /// <summary>
    /// Binds every Configuracao property to a named parameter. The command text it is used with
    /// must spell these names exactly as written here.
    /// </summary>
    private static void AddConfigurationParameters(SqliteCommand command, Configuracao item)
    {
        SqliteValue.Add(command, "@id", item.Id);
        SqliteValue.Add(command, "@codigo", item.Codigo);
        SqliteValue.Add(command, "@ip", item.IP);
        SqliteValue.Add(command, "@versao", item.Versao);
        SqliteValue.Add(command, "@tipoGravador", item.TipoGravador);
        SqliteValue.Add(command, "@video", item.Video);
        SqliteValue.Add(command, "@imgTopo", item.ImgTopo);
        SqliteValue.Add(command, "@imgRodape", item.ImgRodape);
        SqliteValue.Add(command, "@cropX", item.CropX);
        SqliteValue.Add(command, "@cropY", item.CropY);
        SqliteValue.Add(command, "@cropWidth", item.CropWidth);
        SqliteValue.Add(command, "@cropHeight", item.CropHeight);
        SqliteValue.Add(command, "@pastaProcedimentos", item.PastaProcedimentos);
        SqliteValue.Add(command, "@emailCloud", item.EmailCloud);
        SqliteValue.Add(command, "@urlPrincipal", item.UrlPrincipal);
        SqliteValue.Add(command, "@urlSecundaria", item.UrlSecundaria);
        SqliteValue.Add(command, "@parametrosFfmpeg", item.ParametrosFfmpeg);
        SqliteValue.Add(command, "@uploadAuto", item.UploadAuto);
        SqliteValue.Add(command, "@excluirAuto", item.ExcluirAuto);
        SqliteValue.Add(command, "@transmitirAoVivo", item.TransmitirAoVivo);
        SqliteValue.Add(command, "@parametrosFfmpegAoVivo", item.ParametrosFfmpegAoVivo);
        SqliteValue.Add(command, "@telaPorCima", item.TelaPorCima);
        SqliteValue.Add(command, "@urlPrincipalSD", item.UrlPrincipalSD);
        SqliteValue.Add(command, "@urlSecundariaSD", item.UrlSecundariaSD);
        SqliteValue.Add(command, "@parametrosFfmpegSD", item.ParametrosFfmpegSD);
        SqliteValue.Add(command, "@parametrosFfmpegAoVivoSD", item.ParametrosFfmpegAoVivoSD);
        SqliteValue.Add(command, "@reiniciarGravador", item.ReiniciarGravador);
    }

    /// <summary>
    /// Convenience overload that always inspects in configured mode, with
    /// allowUnconfiguredCloudQueue false.
    /// </summary>
    public async Task<ManualMediaRemovalPreview> InspectLocalMediaDeletionAsync(
        ManualMediaRemovalRequest request, CancellationToken cancellationToken = default) =>
        await InspectLocalMediaDeletionAsync(request, false, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Runs the same checks as DeleteMediaLocallyAsync on a plain connection and reports whether
    /// deletion would be allowed. InvalidOperationException messages are user-facing text and pass
    /// through unchanged. IO, argument, access and not-supported errors get one generic message.
    /// Any other exception type propagates to the caller.
    /// </summary>
    public async Task<ManualMediaRemovalPreview> InspectLocalMediaDeletionAsync(
        ManualMediaRemovalRequest request,
        bool allowUnconfiguredCloudQueue,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // No transaction is used, so the result reflects one moment only;
            // DeleteMediaLocallyAsync repeats every check before changing anything.
            await ValidateManualRemovalAsync(connection, null, request, cancellationToken, true, allowUnconfiguredCloudQueue)
                .ConfigureAwait(false);
            // Only the throwing behaviour matters here: a file that no longer exists still yields
            // an allowed preview.
            ValidateLocalDeletionPath(request.LocalPath);
            return new ManualMediaRemovalPreview(true, allowUnconfiguredCloudQueue
                ? "Sem e-mail/ID de nuvem configurado. Exclui somente o arquivo local e descarta a fila local pendente deste item."
                : "Exclui definitivamente somente o arquivo local. Nenhuma exclusão na nuvem é executada.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException or UnauthorizedAccessException or NotSupportedException)
        {
            return new ManualMediaRemovalPreview(false,
                ex is InvalidOperationException ? ex.Message : "O arquivo não permite exclusão local segura. Confira o acesso e se está aberto em outro programa.");
        }
    }

    /// <summary>
    /// Convenience overload that deletes in configured mode.
    /// </summary>
    public async Task<LocalMediaDeletionResult> DeleteMediaLocallyAsync(
        ManualMediaRemovalRequest request, CancellationToken cancellationToken = default) =>
        await DeleteMediaLocallyAsync(request, false, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Soft-deletes one media row, adjusts its upload-queue rows and removes the file, all under
    /// one transaction. Any exception before Commit leaves the transaction uncommitted, and
    /// disposing it rolls back every database change.
    /// </summary>
    public async Task<LocalMediaDeletionResult> DeleteMediaLocallyAsync(
        ManualMediaRemovalRequest request,
        bool allowUnconfiguredCloudQueue,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // deferred: false starts an immediate transaction, taking SQLite's write lock at once. No
        // other writer can change the rows between the checks and the updates below.
        await using var transaction = connection.BeginTransaction(deferred: false);
        await ValidateManualRemovalAsync(connection, transaction, request, cancellationToken, true, allowUnconfiguredCloudQueue)
            .ConfigureAwait(false);
        var (path, exists) = ValidateLocalDeletionPath(request.LocalPath);
        // The table and key names come from ManualMediaTable and are interpolated, because SQL
        // identifiers cannot be bound as parameters.
        var (table, primaryKey) = ManualMediaTable(request.MediaKind);
        await using (var mark = connection.CreateCommand())
        {
            mark.Transaction = transaction;
            // The update matches only a row that still belongs to the requested procedure and is
            // not already deleted. Exactly one changed row is required; zero means another writer
            // deleted or moved the media after the caller's listing.
            mark.CommandText = $"UPDATE \"{table}\" SET \"Deletado\"=1 WHERE \"{primaryKey}\"=@id AND \"IdProcedimento\"=@procedure AND COALESCE(\"Deletado\",0)=0;";
            mark.Parameters.AddWithValue("@id", request.MediaRecordId);
            mark.Parameters.AddWithValue("@procedure", request.ProcedureId);
            if (await mark.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                throw new InvalidOperationException("A mídia mudou; atualize o histórico antes de excluir.");
        }
        // Unconfigured mode discards idle local queue items for this media. Configured mode resets
        // any verified pending manual deletion instead.
        if (allowUnconfiguredCloudQueue)
            await DeleteUnconfiguredUploadQueueItemsAsync(connection, transaction, request, cancellationToken).ConfigureAwait(false);
        else
            await CancelPendingAutomaticDeletionAsync(connection, transaction, request, cancellationToken).ConfigureAwait(false);
        // This is the last cancellation point before the irreversible file removal. If File.Delete
        // throws, the transaction rolls back and the row stays undeleted.
        cancellationToken.ThrowIfCancellationRequested();
        if (exists) File.Delete(path);
        transaction.Commit();
        // The result is (FileDeleted, AlreadyAbsent). For example, a request whose file was
        // already gone returns (false, true) but still soft-deletes the row.
        return new LocalMediaDeletionResult(exists, !exists);
    }

    /// <summary>
    /// Convenience overload that inspects in configured mode.
    /// </summary>
    public async Task<LocalProcedureDeletionPreview> InspectProcedureLocalDeletionAsync(
        long procedureId, IReadOnlyList<ManualMediaRemovalRequest> media, CancellationToken cancellationToken = default) =>
        await InspectProcedureLocalDeletionAsync(procedureId, media, false, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Validates a whole-procedure plan and counts, for each media, whether its file exists and
    /// whether its latest upload has a verified cloud receipt. Nothing is changed, and expected
    /// failures become a preview with Allowed false.
    /// </summary>
    public async Task<LocalProcedureDeletionPreview> InspectProcedureLocalDeletionAsync(
        long procedureId,
        IReadOnlyList<ManualMediaRemovalRequest> media,
        bool allowUnconfiguredCloudQueue,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await ValidateProcedureDeletionPlanAsync(connection, null, procedureId, media, allowUnconfiguredCloudQueue, cancellationToken)
                .ConfigureAwait(false);
            // Counters for media with a file on disk, media whose file is missing, and media with
            // no verified receipt.
            var local = 0;
            var missing = 0;
            var unconfirmed = 0;
            foreach (var item in media)
            {
                await ValidateManualRemovalAsync(connection, null, item, cancellationToken, true, allowUnconfiguredCloudQueue)
                    .ConfigureAwait(false);
                if (ValidateLocalDeletionPath(item.LocalPath).Exists) local++; else missing++;
                await using var receipt = connection.CreateCommand();
                // Selects the newest queue item for this media, by UpdatedUtc and then Id. It
                // counts 1 only when that item succeeded, is confirmed, has a non-blank remote id
                // and matching sizes, and its 64-character hex SHA-256 equals the remote hash,
                // ignoring case. GLOB '*[^0-9a-fA-F]*' matches any string holding a non-hex
                // character, so NOT GLOB rejects those. A media with no queue row, or whose newest
                // row is still Pending, yields 0 and is counted as unconfirmed.
                receipt.CommandText = """
                    SELECT COUNT(*) FROM UploadQueueItem
                    WHERE Id=(SELECT Id FROM UploadQueueItem
                        WHERE ProcedureId=@procedure AND MediaKind=@kind AND MediaRecordId=@id
                        ORDER BY UpdatedUtc DESC, Id DESC LIMIT 1)
                      AND State=@succeeded AND ConfirmedUtc IS NOT NULL
                      AND LENGTH(TRIM(COALESCE(RemoteObjectId,'')))>0
                      AND FileSizeBytes IS NOT NULL AND RemoteSizeBytes=FileSizeBytes
                      AND LENGTH(ContentSha256)=64 AND ContentSha256 NOT GLOB '*[^0-9a-fA-F]*'
                      AND LOWER(RemoteSha256)=LOWER(ContentSha256);
                    """;
                receipt.Parameters.AddWithValue("@procedure", procedureId);
                receipt.Parameters.AddWithValue("@kind", (int)item.MediaKind);
                receipt.Parameters.AddWithValue("@id", item.MediaRecordId);
                receipt.Parameters.AddWithValue("@succeeded", (int)UploadQueueState.Succeeded);
                if (Convert.ToInt64(await receipt.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) == 0)
                    unconfirmed++;
            }
            var reason = allowUnconfiguredCloudQueue
                ? "Sem e-mail/ID de nuvem configurado para este computador/procedimento. Somente dados locais serão removidos; a fila local pendente será descartada."
                : "Somente dados locais deste procedimento serão removidos. Nenhuma exclusão na nuvem é executada.";
            // The media list is copied into an array and the flag is recorded, so
            // DeleteProcedureLocallyAsync can re-inspect with the same inputs.
            return new LocalProcedureDeletionPreview(
                procedureId,
                true,
                reason,
                media.ToArray(),
                local,
                missing,
                unconfirmed,
                allowUnconfiguredCloudQueue);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException or UnauthorizedAccessException or NotSupportedException)
        {
            // A refused preview zeroes every count and stores the flag as false, whatever the
            // caller asked for.
            return new LocalProcedureDeletionPreview(
                procedureId,
                false,
                ex is InvalidOperationException
                    ? ex.Message
                    : "Não foi possível conferir todas as mídias locais. Nenhuma exclusão foi iniciada.",
                media.ToArray(),
                0,
                0,
                0,
                false);
        }
    }

    /// <summary>
    /// Inspects the caller's plan again with its own arguments and proceeds only if both the
    /// original plan and the fresh check are allowed. The error carries the fresh reason. Each
    /// media is then deleted in its own transaction, so an exception partway through leaves the
    /// earlier media already deleted while the procedure row remains.
    /// </summary>
    public async Task<LocalProcedureDeletionResult> DeleteProcedureLocallyAsync(
        LocalProcedureDeletionPreview plan, CancellationToken cancellationToken = default)
    {
        var validatedPlan = await InspectProcedureLocalDeletionAsync(
            plan.ProcedureId, plan.Media, plan.AllowUnconfiguredCloudQueue, cancellationToken).ConfigureAwait(false);
        if (!plan.Allowed || !validatedPlan.Allowed) throw new InvalidOperationException(validatedPlan.Reason);
        var removed = 0;
        var absent = 0;
        foreach (var item in plan.Media)
        {
            var result = await DeleteMediaLocallyAsync(item, plan.AllowUnconfiguredCloudQueue, cancellationToken)
                .ConfigureAwait(false);
            if (result.FileDeleted) removed++;
            if (result.AlreadyAbsent) absent++;
        }
        // The final transaction purges the procedure. Its check passes an empty media list, which
        // requires zero live media rows; that holds only after every soft-delete above succeeded.
        // It also rechecks that the procedure is still live and that no queue item blocks
        // deletion.
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: false);
        await ValidateProcedureDeletionPlanAsync(connection, transaction, plan.ProcedureId, Array.Empty<ManualMediaRemovalRequest>(), plan.AllowUnconfiguredCloudQueue, cancellationToken)
            .ConfigureAwait(false);
        await using var purge = connection.CreateCommand();
        purge.Transaction = transaction;
        // Deletes in dependency order: queue items first, then jobs of this procedure left with no
        // items, then image and video rows, then the procedure itself.
        purge.CommandText = """
            DELETE FROM "UploadQueueItem" WHERE "ProcedureId"=@id;
            DELETE FROM "UploadQueueJob"
             WHERE "ProcedureId"=@id
               AND NOT EXISTS (SELECT 1 FROM "UploadQueueItem" WHERE "UploadQueueItem"."JobId"="UploadQueueJob"."Id");
            DELETE FROM "ProcedimentoImagem" WHERE "IdProcedimento"=@id;
            DELETE FROM "ProcedimentoVideo" WHERE "IdProcedimento"=@id;
            DELETE FROM "Procedimento" WHERE "IdProcedimento"=@id;
            """;
        purge.Parameters.AddWithValue("@id", plan.ProcedureId);
        // The affected-row count covers the whole batch; zero means nothing was removed, and the
        // transaction rolls back.
        if (await purge.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) <= 0)
            throw new InvalidOperationException("O procedimento mudou. Atualize o histórico.");
        transaction.Commit();
        return new LocalProcedureDeletionResult(removed, absent);
    }

    /// <summary>
    /// Throws InvalidOperationException with user-facing text unless the plan still matches the
    /// database. Every request must carry this positive procedure id, with no duplicate (kind, id)
    /// pair. For example, two requests for (Image, 5) give a distinct count of 1 against 2 and are
    /// rejected. The procedure must still be live, and the number of live image plus video rows
    /// must equal the request count.
    /// </summary>
    private static async Task ValidateProcedureDeletionPlanAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        long procedureId,
        IReadOnlyList<ManualMediaRemovalRequest> media,
        bool allowUnconfiguredCloudQueue,
        CancellationToken token)
    {
        if (procedureId <= 0 || media.Any(item => item.ProcedureId != procedureId) ||
            media.Select(item => (item.MediaKind, item.MediaRecordId)).Distinct().Count() != media.Count)
            throw new InvalidOperationException("A seleção das mídias não corresponde a este procedimento.");
        // The command object is reused for three queries. @id, added once, stays bound as
        // CommandText changes.
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT COUNT(*) FROM Procedimento WHERE IdProcedimento=@id AND COALESCE(Deletado,0)=0;";
        command.Parameters.AddWithValue("@id", procedureId);
        if (Convert.ToInt64(await command.ExecuteScalarAsync(token).ConfigureAwait(false)) != 1)
            throw new InvalidOperationException("O procedimento não está mais disponível na lista local.");
        command.CommandText = """
            SELECT (SELECT COUNT(*) FROM ProcedimentoImagem WHERE IdProcedimento=@id AND COALESCE(Deletado,0)=0) +
                   (SELECT COUNT(*) FROM ProcedimentoVideo WHERE IdProcedimento=@id AND COALESCE(Deletado,0)=0);
            """;
        // This compares totals only: with 3 live images and 2 live videos, exactly 5 requests are
        // needed.
        if (Convert.ToInt64(await command.ExecuteScalarAsync(token).ConfigureAwait(false)) != media.Count)
            throw new InvalidOperationException("As mídias do procedimento mudaram. Atualize a lista e confirme novamente.");
        // A queue item blocks deletion while it is active or leased, or while an automatic
        // deletion is pending or failed that is not a verified pending manual deletion for a
        // still-live media row. In unconfigured mode, unleased items in AwaitingPreparation,
        // Pending, Retry or Failed with no deletion pending are tolerated, since deletion discards
        // them.
        command.CommandText = """
            SELECT COUNT(*) FROM UploadQueueItem WHERE ProcedureId=@id
              AND (
                    (
                        State NOT IN (@succeeded,@failed)
                        OR LeaseToken IS NOT NULL
                        OR LeaseOwner IS NOT NULL
                        OR LeaseExpiresUtc IS NOT NULL
                        OR (DeletionState IN (@pendingDeletion,@failedDeletion) AND NOT (
            """ + VerifiedPendingManualDeletionSql + """
                            =1 AND (
                                (MediaKind=@image AND EXISTS (SELECT 1 FROM ProcedimentoImagem AS media
                                    WHERE media.IdProcedimentoImagem=UploadQueueItem.MediaRecordId
                                      AND media.IdProcedimento=UploadQueueItem.ProcedureId AND COALESCE(media.Deletado,0)=0))
                                OR (MediaKind=@video AND EXISTS (SELECT 1 FROM ProcedimentoVideo AS media
                                    WHERE media.IdProcedimentoVideo=UploadQueueItem.MediaRecordId
                                      AND media.IdProcedimento=UploadQueueItem.ProcedureId AND COALESCE(media.Deletado,0)=0))
                            )))
                    )
                    AND NOT (
                        @allowUnconfiguredCloudQueue=1
                        AND State IN (@preparing,@pending,@retry,@failed)
                        AND LeaseToken IS NULL
                        AND LeaseOwner IS NULL
                        AND LeaseExpiresUtc IS NULL
                        AND DeletionState NOT IN (@pendingDeletion,@failedDeletion)
                    )
              );
            """;
        // These bindings are added only before the third query, because the first two reference
        // only @id.
        command.Parameters.AddWithValue("@succeeded", (int)UploadQueueState.Succeeded);
        command.Parameters.AddWithValue("@failed", (int)UploadQueueState.Failed);
        command.Parameters.AddWithValue("@preparing", (int)UploadQueueState.AwaitingPreparation);
        command.Parameters.AddWithValue("@pending", (int)UploadQueueState.Pending);
        command.Parameters.AddWithValue("@retry", (int)UploadQueueState.Retry);
        command.Parameters.AddWithValue("@pendingDeletion", (int)UploadDeletionState.Pending);
        command.Parameters.AddWithValue("@failedDeletion", (int)UploadDeletionState.Failed);
        command.Parameters.AddWithValue("@image", (int)UploadMediaKind.Image);
        command.Parameters.AddWithValue("@video", (int)UploadMediaKind.Video);
        command.Parameters.AddWithValue("@allowUnconfiguredCloudQueue", allowUnconfiguredCloudQueue ? 1 : 0);
        // Any single blocking queue item refuses the whole procedure.
        if (Convert.ToInt64(await command.ExecuteScalarAsync(token).ConfigureAwait(false)) != 0)
            throw new InvalidOperationException("Há arquivos na fila, em envio ou em remoção automática. Aguarde a conclusão antes de excluir este procedimento do computador.");
    }


    /// <summary>
    /// Used only in unconfigured mode. Removes queue items for this media, matched by canonical
    /// path key or by procedure, kind and record id, when they are idle, unleased and not in a
    /// pending or failed deletion. Items that fail the filter stay in place. Afterwards it removes
    /// any of this procedure's jobs left with no items; jobs of other procedures are not touched.
    /// </summary>
    private static async Task DeleteUnconfiguredUploadQueueItemsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        ManualMediaRemovalRequest request,
        CancellationToken cancellationToken)
    {
        await using var deleteItems = connection.CreateCommand();
        deleteItems.Transaction = transaction;
        deleteItems.CommandText = """
            DELETE FROM UploadQueueItem
            WHERE (CanonicalPathKey=@path OR (ProcedureId=@procedure AND MediaKind=@kind AND MediaRecordId=@id))
              AND State IN (@preparing,@pending,@retry,@failed)
              AND LeaseToken IS NULL AND LeaseOwner IS NULL AND LeaseExpiresUtc IS NULL
              AND DeletionState NOT IN (@deletePending,@deleteFailed);
            """;
        // Matching on the path key also catches queue rows for the same file that were recorded
        // under a different media identity.
        deleteItems.Parameters.AddWithValue("@path", CreateCanonicalPathKey(CanonicalizeUploadPath(request.LocalPath)));
        deleteItems.Parameters.AddWithValue("@procedure", request.ProcedureId);
        deleteItems.Parameters.AddWithValue("@kind", (int)request.MediaKind);
        deleteItems.Parameters.AddWithValue("@id", request.MediaRecordId);
        deleteItems.Parameters.AddWithValue("@preparing", (int)UploadQueueState.AwaitingPreparation);
        deleteItems.Parameters.AddWithValue("@pending", (int)UploadQueueState.Pending);
        deleteItems.Parameters.AddWithValue("@retry", (int)UploadQueueState.Retry);
        deleteItems.Parameters.AddWithValue("@failed", (int)UploadQueueState.Failed);
        deleteItems.Parameters.AddWithValue("@deletePending", (int)UploadDeletionState.Pending);
        deleteItems.Parameters.AddWithValue("@deleteFailed", (int)UploadDeletionState.Failed);
        await deleteItems.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

        await using var deleteEmptyJobs = connection.CreateCommand();
        deleteEmptyJobs.Transaction = transaction;
        deleteEmptyJobs.CommandText = """
            DELETE FROM UploadQueueJob
            WHERE ProcedureId=@procedure
              AND NOT EXISTS (SELECT 1 FROM UploadQueueItem WHERE UploadQueueItem.JobId=UploadQueueJob.Id);
            """;
        deleteEmptyJobs.Parameters.AddWithValue("@procedure", request.ProcedureId);
        await deleteEmptyJobs.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Used only in configured mode. For queue items of this media whose
    /// VerifiedPendingManualDeletionSql test yields 1, it clears the automatic-deletion request,
    /// the retry time and the error, and stamps UpdatedUtc. Items that fail the test are left
    /// unchanged.
    /// </summary>
    private static async Task CancelPendingAutomaticDeletionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        ManualMediaRemovalRequest request,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            UPDATE UploadQueueItem SET DeleteAfterConfirmation=0, DeletionState=@notRequested,
                NextDeletionAttemptUtc=NULL, DeletionError=NULL, UpdatedUtc=@now
            WHERE (CanonicalPathKey=@path OR (ProcedureId=@procedure AND MediaKind=@kind AND MediaRecordId=@id))
              AND
            """ + VerifiedPendingManualDeletionSql + """
            =1;
            """;
        command.Parameters.AddWithValue("@notRequested", (int)UploadDeletionState.NotRequested);
        // The timestamp is formatted by FormatUtc so it sorts and compares like the other
        // UpdatedUtc values used in the ORDER BY above.
        command.Parameters.AddWithValue("@now", FormatUtc(DateTimeOffset.UtcNow));
        command.Parameters.AddWithValue("@path", CreateCanonicalPathKey(CanonicalizeUploadPath(request.LocalPath)));
        command.Parameters.AddWithValue("@procedure", request.ProcedureId);
        command.Parameters.AddWithValue("@kind", (int)request.MediaKind);
        command.Parameters.AddWithValue("@id", request.MediaRecordId);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Accepts only a drive-letter absolute path to a finished image or video on a non-network
    /// drive. It returns the full path and whether the file exists, and throws
    /// InvalidOperationException for anything else.
    /// </summary>
    private static (string Path, bool Exists) ValidateLocalDeletionPath(string path)
    {
        // The path must start with a letter, a colon and a slash. For example,
        // "\\server\share\a.jpg" fails the letter test and "C:a.jpg" fails the third-character
        // test.
        if (string.IsNullOrWhiteSpace(path) || path.Length < 3 || !char.IsLetter(path[0]) || path[1] != ':' || (path[2] != '\\' && path[2] != '/'))
            throw new InvalidOperationException("A exclusão manual aceita somente mídias em disco local.");
        // On Windows, GetFullPath turns '/' into '\', so the recovery-folder test below sees
        // backslashes.
        var full = Path.GetFullPath(path);
        // Lower-casing makes the extension allow-list case-insensitive: ".MP4" passes as ".mp4".
        var extension = Path.GetExtension(full).ToLowerInvariant();
        if (!(extension is ".jpg" or ".png" or ".bmp" or ".gif" or ".tif" or
                ".mp4" or ".mov" or ".m4v" or ".mkv" or ".avi" or ".wmv" or ".jpeg" or ".tiff" or ".webp") ||
            Path.GetFileName(full).IndexOf(".partial", StringComparison.OrdinalIgnoreCase) >= 0 ||
            full.IndexOf(@"\.OblaVo-Recovery\", StringComparison.OrdinalIgnoreCase) >= 0 ||
            new DriveInfo(Path.GetPathRoot(full)!).DriveType == DriveType.Network)
            throw new InvalidOperationException("Somente imagens e vídeos locais finalizados podem ser excluídos.");
        RejectRecoveryReparsePoints(full);
        try
        {
            // An existing directory is refused. A missing file or folder returns Exists false
            // instead of failing; for example, an absent "D:/x/clip.MP4" returns ("D:\x\clip.MP4",
            // false).
            if ((File.GetAttributes(full) & FileAttributes.Directory) != 0)
                throw new InvalidOperationException("A exclusão aceita arquivos individuais, nunca uma pasta.");
            return (full, true);
        }
        catch (FileNotFoundException) { return (full, false); }
        catch (DirectoryNotFoundException) { return (full, false); }
    }
}
