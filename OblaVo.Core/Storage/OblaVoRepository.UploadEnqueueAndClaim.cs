/*
 * Keeps a database-backed upload queue: it enqueues a file under an idempotent job key, records
 * the size and SHA-256 computed during preparation or a failed preparation attempt, and claims
 * batches of ready items for workers under a time-limited lease. Each public method opens its own
 * connection and transaction, recomputes the affected job's state through RefreshJobStateAsync
 * before committing, and rolls back and rethrows on any exception. Items move from
 * AwaitingPreparation to Pending once both size and hash are known, then to Uploading when
 * claimed, and to Failed when preparation attempts run out. Updates repeat the expected state in
 * their WHERE clause, so a row that changed after it was read is left alone.
 */
using System.Data;
using System.Globalization;
using OblaVo.Core.Models;

namespace OblaVo.Core.Storage;

public sealed partial class OblaVoRepository
{
    /// <summary>
    /// Repeating a request with the same key and path returns the stored item instead of adding a
    /// second one, because the job is found by its trimmed key and the item by its job and
    /// canonical path key. For example, keys " abc " and "abc" reach the same job.
    /// </summary>
    public async Task<UploadQueueItem> EnqueueUploadAsync(
        UploadQueueEnqueueRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ValidateEnqueueRequest(request);

        // The canonical key, not the raw path, is the item's conflict target, so two paths that
        // produce the same key merge into one item.
        var localPath = CanonicalizeUploadPath(request.LocalPath);
        var canonicalPathKey = CreateCanonicalPathKey(localPath);
        // With no hash supplied, sha256 stays null and the item cannot start as Pending.
        var sha256 = request.ContentSha256 is null ? null : NormalizeSha256(request.ContentSha256);
        // One timestamp serves every write in this call, so a new row gets equal CreatedUtc and
        // UpdatedUtc.
        var now = DateTimeOffset.UtcNow;

        await using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();

        try
        {
            // Runs before anything is written, so if it throws, the rollback leaves no job and no
            // item behind.
            await RejectRemovedMediaAsync(connection, transaction, request, cancellationToken)
                .ConfigureAwait(false);

            await using (var insertJob = connection.CreateCommand())
            {
                insertJob.Transaction = transaction;
                // DO NOTHING leaves an existing job as it is, state and procedure included; the
                // job is read back in both cases.
                insertJob.CommandText = """
INSERT INTO "UploadQueueJob" (
    "IdempotencyKey", "ProcedureId", "State", "CreatedUtc", "UpdatedUtc")
VALUES (@key, @procedureId, @state, @now, @now)
ON CONFLICT("IdempotencyKey") DO NOTHING;
""";
                // The key is trimmed here and again for the read-back; both must match or the
                // lookup below finds no row.
                insertJob.Parameters.AddWithValue("@key", request.JobIdempotencyKey.Trim());
                SqliteValue.Add(insertJob, "@procedureId", request.ProcedureId);
                insertJob.Parameters.AddWithValue(
                    "@state",
                    (int)UploadJobState.AwaitingPreparation);
                insertJob.Parameters.AddWithValue("@now", FormatUtc(now));
                await insertJob.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            // The throw is reached only if no job with this key exists even after the insert.
            var job = await ReadJobByKeyAsync(
                    connection,
                    transaction,
                    request.JobIdempotencyKey.Trim(),
                    cancellationToken)
                .ConfigureAwait(false)
                ?? throw new InvalidOperationException("O job de upload não pôde ser criado.");

            // A job already tied to a procedure rejects any other value, null included: a request
            // without a procedure against a job bound to procedure 5 throws and rolls everything
            // back.
            if (job.ProcedureId is not null && job.ProcedureId != request.ProcedureId)
            {
                throw new InvalidOperationException(
                    "A chave idempotente já pertence a outro procedimento.");
            }

            // A job created without a procedure takes the first one a later request supplies; the
            // IS NULL guard in the SQL keeps an already set procedure from being overwritten.
            if (job.ProcedureId is null && request.ProcedureId is not null)
            {
                await using var assignProcedure = connection.CreateCommand();
                assignProcedure.Transaction = transaction;
                assignProcedure.CommandText = """
UPDATE "UploadQueueJob"
SET "ProcedureId" = @procedureId, "UpdatedUtc" = @now
WHERE "Id" = @id AND "ProcedureId" IS NULL;
""";
                assignProcedure.Parameters.AddWithValue(
                    "@procedureId",
                    request.ProcedureId.Value);
                assignProcedure.Parameters.AddWithValue("@now", FormatUtc(now));
                assignProcedure.Parameters.AddWithValue("@id", job.Id);
                await assignProcedure.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
            }

            // Both values are needed for Pending; for example, a hash with a null FileSizeBytes
            // still starts as AwaitingPreparation.
            var initialState = sha256 is not null && request.FileSizeBytes is not null
                ? UploadQueueState.Pending
                : UploadQueueState.AwaitingPreparation;

            await using (var insertItem = connection.CreateCommand())
            {
                insertItem.Transaction = transaction;
                // On conflict, only DeleteAfterConfirmation and UpdatedUtc change. MAX makes the
                // flag sticky: once stored as 1, a later request with false cannot clear it. The
                // stored state, size and hash are kept, so any promotion of the item has to happen
                // in the steps below.
                insertItem.CommandText = """
INSERT INTO "UploadQueueItem" (
    "JobId", "ProcedureId", "MediaKind", "MediaRecordId", "LocalPath",
    "CanonicalPathKey", "FileSizeBytes", "ContentSha256", "State",
    "DeleteAfterConfirmation", "CreatedUtc", "UpdatedUtc")
VALUES (
    @jobId, @procedureId, @mediaKind, @mediaRecordId, @localPath,
    @canonicalPathKey, @fileSizeBytes, @sha256, @state,
    @deleteAfterConfirmation, @now, @now)
ON CONFLICT("JobId", "CanonicalPathKey") DO UPDATE SET
    "DeleteAfterConfirmation" = MAX(
        "UploadQueueItem"."DeleteAfterConfirmation",
        excluded."DeleteAfterConfirmation"),
    "UpdatedUtc" = excluded."UpdatedUtc";
""";
                insertItem.Parameters.AddWithValue("@jobId", job.Id);
                SqliteValue.Add(insertItem, "@procedureId", request.ProcedureId);
                insertItem.Parameters.AddWithValue("@mediaKind", (int)request.MediaKind);
                SqliteValue.Add(insertItem, "@mediaRecordId", request.MediaRecordId);
                insertItem.Parameters.AddWithValue("@localPath", localPath);
                insertItem.Parameters.AddWithValue("@canonicalPathKey", canonicalPathKey);
                SqliteValue.Add(insertItem, "@fileSizeBytes", request.FileSizeBytes);
                SqliteValue.Add(insertItem, "@sha256", sha256);
                insertItem.Parameters.AddWithValue("@state", (int)initialState);
                insertItem.Parameters.AddWithValue(
                    "@deleteAfterConfirmation",
                    request.DeleteAfterConfirmation ? 1 : 0);
                insertItem.Parameters.AddWithValue("@now", FormatUtc(now));
                await insertItem.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            // Reading by job and canonical key returns the row whether it was just inserted or
            // already existed.
            var item = await ReadItemByIdentityAsync(
                    connection,
                    transaction,
                    job.Id,
                    canonicalPathKey,
                    cancellationToken)
                .ConfigureAwait(false)
                ?? throw new InvalidOperationException("O item de upload não pôde ser criado.");

            // Runs against the stored row with the normalized hash, so a repeat request is
            // compared with what is already recorded.
            ValidateIdempotentItem(item, request, sha256);

            // Covers an item first queued without size or hash that is enqueued again with both:
            // it is promoted to Pending here. The state guard in the WHERE clause makes this a
            // no-op if another call has already moved the item.
            if (item.State == UploadQueueState.AwaitingPreparation
                && request.FileSizeBytes is not null
                && sha256 is not null)
            {
                await using var prepare = connection.CreateCommand();
                prepare.Transaction = transaction;
                prepare.CommandText = """
UPDATE "UploadQueueItem"
SET "FileSizeBytes" = @fileSizeBytes,
    "ContentSha256" = @sha256,
    "NextPreparationAttemptUtc" = NULL,
    "PreparationError" = NULL,
    "State" = @pending,
    "UpdatedUtc" = @now
WHERE "Id" = @id AND "State" = @preparing;
""";
                prepare.Parameters.AddWithValue("@fileSizeBytes", request.FileSizeBytes.Value);
                prepare.Parameters.AddWithValue("@sha256", sha256);
                prepare.Parameters.AddWithValue("@pending", (int)UploadQueueState.Pending);
                prepare.Parameters.AddWithValue("@now", FormatUtc(now));
                prepare.Parameters.AddWithValue("@id", item.Id);
                prepare.Parameters.AddWithValue(
                    "@preparing",
                    (int)UploadQueueState.AwaitingPreparation);
                await prepare.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                // Reread so the returned item reflects the promotion rather than the stale copy.
                item = await ReadItemByIdAsync(
                        connection,
                        transaction,
                        item.Id,
                        cancellationToken)
                    .ConfigureAwait(false)
                    ?? throw new InvalidOperationException("O item preparado não pôde ser lido.");
            }

            // The upsert only raises the flag. For an item that has already succeeded and has no
            // deletion requested, the deletion is marked pending here and the item is reread.
            if (request.DeleteAfterConfirmation
                && item.State == UploadQueueState.Succeeded
                && item.DeletionState == UploadDeletionState.NotRequested)
            {
                await SetDeletionPendingAsync(
                        connection,
                        transaction,
                        item.Id,
                        now,
                        cancellationToken)
                    .ConfigureAwait(false);
                item = await ReadItemByIdAsync(
                        connection,
                        transaction,
                        item.Id,
                        cancellationToken)
                    .ConfigureAwait(false)
                    ?? throw new InvalidOperationException("O item de upload desapareceu durante a atualização.");
            }

            // The job's state is recomputed from its items inside the same transaction, so the new
            // or changed item and the job state commit together.
            await RefreshJobStateAsync(connection, transaction, job.Id, now, cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return item;
        }
        catch
        {
            // CancellationToken.None lets the rollback run even when the caller's token is what
            // caused the failure.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Uses expectedAttemptCount as an optimistic check: if the item has left AwaitingPreparation
    /// or its count differs, the current item is returned unchanged. For example, with
    /// maximumAttempts 3 and a stored count of 2, the new count is 3, the item becomes Failed and
    /// gets no retry time. With a stored count of 0 it becomes 1, and the item stays awaiting with
    /// retryUtc as its next attempt.
    /// </summary>
    public async Task<UploadQueueItem> RecordUploadPreparationFailureAsync(
        long itemId,
        int expectedAttemptCount,
        string errorCode,
        int maximumAttempts,
        DateTimeOffset nextAttemptUtc,
        DateTimeOffset? utcNow = null,
        CancellationToken cancellationToken = default)
    {
        if (itemId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(itemId));
        }

        if (expectedAttemptCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(expectedAttemptCount));
        }

        // Limits the allowed attempts to between 1 and 100.
        if (maximumAttempts is < 1 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumAttempts));
        }

        // The error code is required and normalized with a limit of 64; the same value is written
        // to PreparationError and LastError.
        var normalizedError = NormalizeRequiredText(errorCode, nameof(errorCode), 64);
        var now = NormalizeUtc(utcNow ?? DateTimeOffset.UtcNow);
        var retryUtc = NormalizeUtc(nextAttemptUtc);

        await using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();

        try
        {
            var item = await ReadItemByIdAsync(connection, transaction, itemId, cancellationToken)
                .ConfigureAwait(false)
                ?? throw new KeyNotFoundException($"Item de upload {itemId} não encontrado.");

            // A stale report, such as a second failure for an attempt already counted, commits
            // without writing anything.
            if (item.State != UploadQueueState.AwaitingPreparation
                || item.PreparationAttemptCount != expectedAttemptCount)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return item;
            }

            // checked throws OverflowException instead of wrapping at int.MaxValue; the catch
            // block then rolls back.
            var attemptCount = checked(item.PreparationAttemptCount + 1);
            var exhausted = attemptCount >= maximumAttempts;

            await using (var update = connection.CreateCommand())
            {
                update.Transaction = transaction;
                update.CommandText = """
UPDATE "UploadQueueItem"
SET "PreparationAttemptCount" = @attemptCount,
    "NextPreparationAttemptUtc" = @nextAttemptUtc,
    "PreparationError" = @error,
    "State" = @state,
    "LastError" = @error,
    "UpdatedUtc" = @now
WHERE "Id" = @id AND "State" = @preparing;
""";
                update.Parameters.AddWithValue("@attemptCount", attemptCount);
                // An exhausted item gets a null retry time, so no further preparation attempt is
                // scheduled for it.
                SqliteValue.Add(
                    update,
                    "@nextAttemptUtc",
                    exhausted ? null : FormatUtc(retryUtc));
                update.Parameters.AddWithValue("@error", normalizedError);
                update.Parameters.AddWithValue(
                    "@state",
                    (int)(exhausted ? UploadQueueState.Failed : UploadQueueState.AwaitingPreparation));
                update.Parameters.AddWithValue("@now", FormatUtc(now));
                update.Parameters.AddWithValue("@id", itemId);
                update.Parameters.AddWithValue(
                    "@preparing",
                    (int)UploadQueueState.AwaitingPreparation);

                // Anything other than exactly one updated row means the state changed after the
                // read, so the whole transaction is abandoned.
                if (await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                {
                    throw new InvalidOperationException(
                        "A falha de preparação não pôde ser registrada.");
                }
            }

            // The job is refreshed before the reread, so the returned item and the job state come
            // from the same transaction.
            await RefreshJobStateAsync(connection, transaction, item.JobId, now, cancellationToken)
                .ConfigureAwait(false);
            var updated = await ReadItemByIdAsync(connection, transaction, itemId, cancellationToken)
                .ConfigureAwait(false)
                ?? throw new InvalidOperationException(
                    "O item com falha de preparação não pôde ser lido.");
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return updated;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Records the computed size and hash, which moves an item awaiting preparation to Pending and
    /// clears both preparation and upload retry fields.
    /// </summary>
    public async Task<UploadQueueItem> PrepareUploadItemAsync(
        long itemId,
        long fileSizeBytes,
        string contentSha256,
        DateTimeOffset? utcNow = null,
        CancellationToken cancellationToken = default)
    {
        if (itemId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(itemId));
        }

        // Zero is accepted, so an empty file can be prepared.
        if (fileSizeBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(fileSizeBytes));
        }

        var sha256 = NormalizeSha256(contentSha256);
        var now = NormalizeUtc(utcNow ?? DateTimeOffset.UtcNow);

        await using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();

        try
        {
            var item = await ReadItemByIdAsync(connection, transaction, itemId, cancellationToken)
                .ConfigureAwait(false)
                ?? throw new KeyNotFoundException($"Item de upload {itemId} não encontrado.");

            // An item that has already left AwaitingPreparation is accepted only if its stored
            // size and hash equal the new ones. A Failed item that never got a size makes the
            // comparison with null false, so the call throws.
            if (item.State != UploadQueueState.AwaitingPreparation)
            {
                // Idempotência: uma chamada repetida com os mesmos metadados é benigna.
                if (item.FileSizeBytes == fileSizeBytes
                    && string.Equals(item.ContentSha256, sha256, StringComparison.Ordinal))
                {
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    return item;
                }

                throw new InvalidOperationException(
                    "Somente itens aguardando hash podem ser preparados.");
            }

            // Enqueue may have stored the size, the hash or both ahead of preparation; a computed
            // value that differs from a stored one is refused instead of overwritten.
            if (item.FileSizeBytes is not null && item.FileSizeBytes != fileSizeBytes)
            {
                throw new InvalidOperationException(
                    "O tamanho calculado diverge do tamanho já registrado.");
            }

            if (item.ContentSha256 is not null
                && !string.Equals(item.ContentSha256, sha256, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "O SHA-256 calculado diverge do hash já registrado.");
            }

            await using (var update = connection.CreateCommand())
            {
                update.Transaction = transaction;
                // Also clears NextAttemptUtc and LastError, so an error left by an earlier failed
                // preparation does not stay on the now Pending item.
                update.CommandText = """
UPDATE "UploadQueueItem"
SET "FileSizeBytes" = @fileSizeBytes,
    "ContentSha256" = @sha256,
    "NextPreparationAttemptUtc" = NULL,
    "PreparationError" = NULL,
    "State" = @pending,
    "NextAttemptUtc" = NULL,
    "LastError" = NULL,
    "UpdatedUtc" = @now
WHERE "Id" = @id AND "State" = @preparing;
""";
                update.Parameters.AddWithValue("@fileSizeBytes", fileSizeBytes);
                update.Parameters.AddWithValue("@sha256", sha256);
                update.Parameters.AddWithValue("@pending", (int)UploadQueueState.Pending);
                update.Parameters.AddWithValue("@now", FormatUtc(now));
                update.Parameters.AddWithValue("@id", itemId);
                update.Parameters.AddWithValue(
                    "@preparing",
                    (int)UploadQueueState.AwaitingPreparation);

                // A count other than one means a concurrent call moved the item after it was read.
                if (await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                {
                    throw new InvalidOperationException("O item não pôde ser preparado.");
                }
            }

            await RefreshJobStateAsync(connection, transaction, item.JobId, now, cancellationToken)
                .ConfigureAwait(false);
            var prepared = await ReadItemByIdAsync(
                    connection,
                    transaction,
                    itemId,
                    cancellationToken)
                .ConfigureAwait(false)
                ?? throw new InvalidOperationException("O item preparado não pôde ser lido.");
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return prepared;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Caps Uploading items at 4 across the whole table, not per worker. For example, with 3 items
    /// already uploading and maxItems 4, only 1 is claimed.
    /// </summary>
    public async Task<IReadOnlyList<UploadQueueItem>> ClaimUploadBatchAsync(
        string workerId,
        int maxItems = 4,
        TimeSpan? leaseDuration = null,
        DateTimeOffset? utcNow = null,
        CancellationToken cancellationToken = default)
    {
        // The length is checked after trimming, and the owner is stored trimmed, so surrounding
        // spaces do not count toward the 128-character limit.
        if (string.IsNullOrWhiteSpace(workerId) || workerId.Trim().Length > 128)
        {
            throw new ArgumentException(
                "O identificador do worker é obrigatório e deve ter no máximo 128 caracteres.",
                nameof(workerId));
        }

        if (maxItems is < 1 or > 4)
        {
            throw new ArgumentOutOfRangeException(nameof(maxItems), "Cada lote deve conter entre 1 e 4 itens.");
        }

        // Defaults to 5 minutes and must lie between 5 seconds and 24 hours; the expiry is now
        // plus the lease.
        var lease = leaseDuration ?? TimeSpan.FromMinutes(5);
        if (lease < TimeSpan.FromSeconds(5) || lease > TimeSpan.FromHours(24))
        {
            throw new ArgumentOutOfRangeException(
                nameof(leaseDuration),
                "O lease deve durar entre 5 segundos e 24 horas.");
        }

        var now = NormalizeUtc(utcNow ?? DateTimeOffset.UtcNow);
        var leaseExpiresUtc = now + lease;
        var claimed = new List<UploadQueueItem>(maxItems);

        await using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();

        try
        {
            int activeUploads;
            await using (var count = connection.CreateCommand())
            {
                count.Transaction = transaction;
                count.CommandText = """
SELECT COUNT(*)
FROM "UploadQueueItem"
WHERE "State" = @uploading;
""";
                count.Parameters.AddWithValue("@uploading", (int)UploadQueueState.Uploading);
                var scalar = await count.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
                activeUploads = Convert.ToInt32(scalar, CultureInfo.InvariantCulture);
            }

            // Max(0, ...) keeps the capacity from going negative when more than 4 items are
            // uploading; for example, 6 uploading gives 0.
            var remainingCapacity = Math.Min(maxItems, Math.Max(0, 4 - activeUploads));
            if (remainingCapacity == 0)
            {
                // With no free capacity, an empty list is returned and nothing is written.
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return claimed;
            }

            var candidates = new List<(long ItemId, long JobId)>(remainingCapacity);
            await using (var select = connection.CreateCommand())
            {
                select.Transaction = transaction;
                // Pending items are always eligible, and Retry items only once NextAttemptUtc is
                // null or due. Items are ordered by their retry time, or their creation time when
                // there is none, with Id breaking ties.
                select.CommandText = """
SELECT "Id", "JobId"
FROM "UploadQueueItem"
WHERE "State" = @pending
   OR ("State" = @retry AND ("NextAttemptUtc" IS NULL OR "NextAttemptUtc" <= @now))
ORDER BY COALESCE("NextAttemptUtc", "CreatedUtc"), "Id"
LIMIT @limit;
""";
                select.Parameters.AddWithValue("@pending", (int)UploadQueueState.Pending);
                select.Parameters.AddWithValue("@retry", (int)UploadQueueState.Retry);
                select.Parameters.AddWithValue("@now", FormatUtc(now));
                select.Parameters.AddWithValue("@limit", remainingCapacity);

                await using var reader = await select.ExecuteReaderAsync(cancellationToken)
                    .ConfigureAwait(false);
                // All candidates are collected and the reader is disposed before the claiming
                // updates run on the same connection.
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    candidates.Add((reader.GetInt64(0), reader.GetInt64(1)));
                }
            }

            foreach (var candidate in candidates)
            {
                // Each claimed item gets its own lease token, formatted as 32 hex digits without
                // hyphens.
                var token = Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);
                await using var claim = connection.CreateCommand();
                claim.Transaction = transaction;
                // The eligibility test is repeated so that a row changed after the select is
                // skipped; a claim increments AttemptCount, clears NextAttemptUtc and stamps the
                // lease owner and expiry.
                claim.CommandText = """
UPDATE "UploadQueueItem"
SET "State" = @uploading,
    "AttemptCount" = "AttemptCount" + 1,
    "NextAttemptUtc" = NULL,
    "LeaseToken" = @leaseToken,
    "LeaseOwner" = @leaseOwner,
    "LeaseExpiresUtc" = @leaseExpiresUtc,
    "LastAttemptUtc" = @now,
    "UpdatedUtc" = @now
WHERE "Id" = @id
  AND (
      "State" = @pending
      OR ("State" = @retry AND ("NextAttemptUtc" IS NULL OR "NextAttemptUtc" <= @now))
  );
""";
                claim.Parameters.AddWithValue("@uploading", (int)UploadQueueState.Uploading);
                claim.Parameters.AddWithValue("@leaseToken", token);
                claim.Parameters.AddWithValue("@leaseOwner", workerId.Trim());
                claim.Parameters.AddWithValue("@leaseExpiresUtc", FormatUtc(leaseExpiresUtc));
                claim.Parameters.AddWithValue("@now", FormatUtc(now));
                claim.Parameters.AddWithValue("@id", candidate.ItemId);
                claim.Parameters.AddWithValue("@pending", (int)UploadQueueState.Pending);
                claim.Parameters.AddWithValue("@retry", (int)UploadQueueState.Retry);

                // Only rows whose update affected exactly one row are read back and returned.
                if (await claim.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) == 1)
                {
                    var item = await ReadItemByIdAsync(
                            connection,
                            transaction,
                            candidate.ItemId,
                            cancellationToken)
                        .ConfigureAwait(false)
                        ?? throw new InvalidOperationException("Um item reivindicado não pôde ser lido.");
                    claimed.Add(item);
                }
            }

            // Every candidate's job is refreshed once, including jobs whose claim matched no row.
            foreach (var jobId in candidates.Select(candidate => candidate.JobId).Distinct())
            {
                await RefreshJobStateAsync(connection, transaction, jobId, now, cancellationToken)
                    .ConfigureAwait(false);
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // The list may hold fewer items than the capacity when some candidates were not
            // claimed.
            return claimed;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
