/*
 * Moves upload queue rows through their durable states in SQLite. A leased Uploading item ends as
 * Succeeded through CompleteUploadAsync, or as Failed or Retry through FailUploadAsync, while
 * RenewUploadLeaseAsync only pushes its expiry forward. Two sweep methods put expired leases and
 * recoverable failures back into Retry. After success, RequestUploadedFileDeletionAsync asks for
 * the local file to be deleted, and CompleteUploadedFileDeletionAsync records the deletion and
 * flags the linked image or video row. Every method opens its own connection, begins an immediate
 * transaction, commits only after all its steps succeed and rolls back on any exception; the
 * lease-bound methods need the item id and the lease token handed out for that lease.
 */
using OblaVo.Core.Models;
using OblaVo.Core.Uploads;

namespace OblaVo.Core.Storage;

/// <summary>
/// Aplica a máquina de estados durável da fila de mídia. Cada transição usa
/// transação imediata e condição exata de estado para impedir worker duplicado.
/// </summary>
public sealed partial class OblaVoRepository
{
    /// <summary>
    /// Records the remote confirmation for a leased item and moves it from Uploading to Succeeded,
    /// clearing the lease, retry and error columns in one UPDATE. It throws before any connection
    /// is opened if the confirmation is null, names no object or reports a negative size. It throws
    /// inside the transaction if the stored size or SHA-256 differ from the confirmation, and the
    /// rollback then leaves the row as it was.
    /// </summary>
    public async Task<UploadQueueItem> CompleteUploadAsync(
        long itemId,
        string leaseToken,
        UploadRemoteConfirmation confirmation,
        DateTimeOffset? utcNow = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(confirmation);
        ValidateLeaseIdentity(itemId, leaseToken);

        // Blank or whitespace-only ids are rejected. Length is measured after trimming, so "  abc
        // " counts as 3 characters and is stored as "abc", while an id with 1025 characters left
        // after trimming fails.
        if (string.IsNullOrWhiteSpace(confirmation.RemoteObjectId)
            || confirmation.RemoteObjectId.Trim().Length > 1024)
        {
            throw new ArgumentException("A confirmação remota deve identificar o objeto.", nameof(confirmation));
        }

        if (confirmation.RemoteSizeBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(confirmation), "O tamanho confirmado é inválido.");
        }

        // Normalized once and used both in the ordinal comparison with ContentSha256 and as the
        // stored RemoteSha256, so the saved value is exactly the one that was checked.
        var remoteSha256 = NormalizeSha256(confirmation.RemoteSha256);
        // A caller-supplied utcNow replaces the clock. The same instant is used for the lease
        // check, ConfirmedUtc, UpdatedUtc and the job refresh.
        var now = NormalizeUtc(utcNow ?? DateTimeOffset.UtcNow);
        var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // deferred: false begins an immediate SQLite transaction, which takes the write lock
            // before the lease is read. No other connection can then write the row between the
            // check and the UPDATE.
            var transaction = connection.BeginTransaction(deferred: false);
            try
            {
                // Returns the stored item for this id and token. Its FileSizeBytes, ContentSha256
                // and JobId feed the comparison and the job refresh below.
                var item = await RequireActiveLeaseAsync(
                    connection,
                    transaction,
                    itemId,
                    leaseToken,
                    now,
                    cancellationToken).ConfigureAwait(false);

                // A null FileSizeBytes fails the check outright, so an item whose local size was
                // never recorded can't be confirmed. For example, a stored size of 1048576 against
                // a confirmed 1048575 throws, as does any difference in hash case or characters.
                if (item.FileSizeBytes is not { } expectedSize
                    || expectedSize != confirmation.RemoteSizeBytes
                    || !string.Equals(item.ContentSha256, remoteSha256, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "A confirmação remota não corresponde ao tamanho e ao SHA-256 do arquivo local.");
                }

                var update = connection.CreateCommand();
                await using (update.ConfigureAwait(false))
                {
                    update.Transaction = transaction;
                    // The CASE chooses the deletion track in the same statement:
                    // DeleteAfterConfirmation = 1 gives Pending, any other value gives
                    // NotRequested, and the deletion retry time and error are cleared either way.
                    // The WHERE repeats the id, Uploading state and token conditions.
                    update.CommandText =
                        """
                        UPDATE "UploadQueueItem"
                        SET "State" = @succeeded,
                            "LeaseToken" = NULL,
                            "LeaseOwner" = NULL,
                            "LeaseExpiresUtc" = NULL,
                            "NextAttemptUtc" = NULL,
                            "LastError" = NULL,
                            "RemoteObjectId" = @remoteObjectId,
                            "RemoteSizeBytes" = @remoteSizeBytes,
                            "RemoteSha256" = @remoteSha256,
                            "RemoteETag" = @remoteETag,
                            "RemoteReceipt" = @remoteReceipt,
                            "ConfirmedUtc" = @now,
                            "DeletionState" = CASE
                                WHEN "DeleteAfterConfirmation" = 1 THEN @deletionPending
                                ELSE @deletionNotRequested
                            END,
                            "NextDeletionAttemptUtc" = NULL,
                            "DeletionError" = NULL,
                            "UpdatedUtc" = @now
                        WHERE "Id" = @id AND "State" = @uploading AND "LeaseToken" = @leaseToken;
                        """;
                    update.Parameters.AddWithValue("@succeeded", (int)UploadQueueState.Succeeded);
                    update.Parameters.AddWithValue("@remoteObjectId", confirmation.RemoteObjectId.Trim());
                    update.Parameters.AddWithValue("@remoteSizeBytes", confirmation.RemoteSizeBytes);
                    update.Parameters.AddWithValue("@remoteSha256", remoteSha256);
                    // The optional ETag and receipt go through NormalizeOptionalText with limits
                    // of 2048 and 4096 and are bound with SqliteValue.Add.
                    SqliteValue.Add(update, "@remoteETag", NormalizeOptionalText(
                        confirmation.RemoteETag,
                        2048));
                    SqliteValue.Add(update, "@remoteReceipt", NormalizeOptionalText(
                        confirmation.RemoteReceipt,
                        4096));
                    update.Parameters.AddWithValue("@now", FormatUtc(now));
                    update.Parameters.AddWithValue("@deletionPending", (int)UploadDeletionState.Pending);
                    update.Parameters.AddWithValue("@deletionNotRequested", (int)UploadDeletionState.NotRequested);
                    update.Parameters.AddWithValue("@id", itemId);
                    update.Parameters.AddWithValue("@uploading", (int)UploadQueueState.Uploading);
                    // The caller's token is compared without surrounding whitespace, the same way
                    // in every lease UPDATE of this class.
                    update.Parameters.AddWithValue("@leaseToken", leaseToken.Trim());
                    // Exactly one row must change. Zero means the state or token moved after the
                    // check, and the throw rolls back the whole transaction.
                    if (await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                    {
                        throw new InvalidOperationException("O lease foi alterado antes da confirmação.");
                    }
                }

                // Runs after the item update in the same transaction, so the job refresh sees the
                // item's new state and both are committed or rolled back together.
                await RefreshJobStateAsync(connection, transaction, item.JobId, now, cancellationToken)
                    .ConfigureAwait(false);
                // The row is re-read inside the transaction so the returned item carries the
                // values just written, including the DeletionState the CASE chose.
                var completedItem = await ReadItemByIdAsync(connection, transaction, itemId, cancellationToken)
                    .ConfigureAwait(false)
                    ?? throw new InvalidOperationException("O item concluído não pôde ser lido.");
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return completedItem;
            }
            catch
            {
                // CancellationToken.None lets the rollback run even when the failure came from the
                // caller's token being cancelled. The bare throw then rethrows the original
                // exception.
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                throw;
            }
            finally
            {
                await transaction.DisposeAsync();
            }
        }
        finally
        {
            await connection.DisposeAsync();
        }
    }

    /// <summary>
    /// Renova o lease somente para o token ativo. A renovação não cria nova
    /// tentativa nem altera estado de upload; ela apenas adia a recuperação
    /// automática enquanto uma MediaStore mantém o envio ativo.
    /// </summary>
    public async Task<UploadQueueItem> RenewUploadLeaseAsync(
        long itemId,
        string leaseToken,
        TimeSpan leaseDuration,
        DateTimeOffset? utcNow = null,
        CancellationToken cancellationToken = default)
    {
        ValidateLeaseIdentity(itemId, leaseToken);
        // Accepts 5 seconds to 24 hours inclusive. For example, at 10:00:00 a 5-minute duration
        // sets LeaseExpiresUtc to 10:05:00, while 4 seconds or 25 hours throw before any
        // connection is opened.
        if (leaseDuration < TimeSpan.FromSeconds(5) || leaseDuration > TimeSpan.FromHours(24))
        {
            throw new ArgumentOutOfRangeException(
                nameof(leaseDuration),
                "O lease deve durar entre 5 segundos e 24 horas.");
        }

        var now = NormalizeUtc(utcNow ?? DateTimeOffset.UtcNow);
        // The new expiry counts from now, not from the old expiry, so repeated renewals never
        // reach further than one leaseDuration ahead.
        var newExpiry = now + leaseDuration;
        var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var transaction = connection.BeginTransaction(deferred: false);
            try
            {
                // Only the check matters here. The returned item is discarded, and the row is read
                // again after the update.
                await RequireActiveLeaseAsync(
                    connection,
                    transaction,
                    itemId,
                    leaseToken,
                    now,
                    cancellationToken).ConfigureAwait(false);

                var update = connection.CreateCommand();
                await using (update.ConfigureAwait(false))
                {
                    update.Transaction = transaction;
                    // Only the expiry and UpdatedUtc change. No job refresh follows because State
                    // is untouched.
                    update.CommandText =
                        """
                        UPDATE "UploadQueueItem"
                        SET "LeaseExpiresUtc" = @leaseExpiresUtc,
                            "UpdatedUtc" = @now
                        WHERE "Id" = @id AND "State" = @uploading AND "LeaseToken" = @leaseToken;
                        """;
                    update.Parameters.AddWithValue("@leaseExpiresUtc", FormatUtc(newExpiry));
                    update.Parameters.AddWithValue("@now", FormatUtc(now));
                    update.Parameters.AddWithValue("@id", itemId);
                    update.Parameters.AddWithValue("@uploading", (int)UploadQueueState.Uploading);
                    update.Parameters.AddWithValue("@leaseToken", leaseToken.Trim());
                    if (await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                    {
                        throw new InvalidOperationException("O lease foi alterado antes da renovação.");
                    }
                }

                var item = await ReadItemByIdAsync(connection, transaction, itemId, cancellationToken)
                    .ConfigureAwait(false)
                    ?? throw new InvalidOperationException("O lease renovado não pôde ser lido.");
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return item;
            }
            catch
            {
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                throw;
            }
            finally
            {
                await transaction.DisposeAsync();
            }
        }
        finally
        {
            await connection.DisposeAsync();
        }
    }

    /// <summary>
    /// Ends a leased upload as Failed or as Retry, releases the lease and stores the error text.
    /// Like the other lease methods, it throws and changes nothing if the row no longer holds this
    /// token in the Uploading state.
    /// </summary>
    public async Task<UploadQueueItem> FailUploadAsync(
        long itemId,
        string leaseToken,
        string error,
        DateTimeOffset? nextAttemptUtc,
        CancellationToken cancellationToken = default)
    {
        ValidateLeaseIdentity(itemId, leaseToken);
        // The error is required and limited to 4096 characters by NormalizeRequiredText before any
        // connection is opened.
        var normalizedError = NormalizeRequiredText(error, nameof(error), 4096);
        // This method takes no utcNow. The current clock drives the lease check, UpdatedUtc and
        // the job refresh.
        var now = DateTimeOffset.UtcNow;
        var retryUtc = nextAttemptUtc is null ? null : (DateTimeOffset?)NormalizeUtc(nextAttemptUtc.Value);
        // A null nextAttemptUtc gives Failed, and NextAttemptUtc is written as NULL. A value such
        // as 12:30 UTC gives Retry, with NextAttemptUtc set to that normalized time.
        var newState = retryUtc is null ? UploadQueueState.Failed : UploadQueueState.Retry;
        var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var transaction = connection.BeginTransaction(deferred: false);
            try
            {
                var item = await RequireActiveLeaseAsync(
                    connection,
                    transaction,
                    itemId,
                    leaseToken,
                    now,
                    cancellationToken).ConfigureAwait(false);

                var update = connection.CreateCommand();
                await using (update.ConfigureAwait(false))
                {
                    update.Transaction = transaction;
                    update.CommandText =
                        """
                        UPDATE "UploadQueueItem"
                        SET "State" = @state,
                            "NextAttemptUtc" = @nextAttemptUtc,
                            "LeaseToken" = NULL,
                            "LeaseOwner" = NULL,
                            "LeaseExpiresUtc" = NULL,
                            "LastError" = @error,
                            "UpdatedUtc" = @now
                        WHERE "Id" = @id AND "State" = @uploading AND "LeaseToken" = @leaseToken;
                        """;
                    update.Parameters.AddWithValue("@state", (int)newState);
                    // SqliteValue.Add takes the nullable text, so a final failure stores NULL in
                    // NextAttemptUtc.
                    SqliteValue.Add(update, "@nextAttemptUtc", retryUtc is null ? null : FormatUtc(retryUtc.Value));
                    update.Parameters.AddWithValue("@error", normalizedError);
                    update.Parameters.AddWithValue("@now", FormatUtc(now));
                    update.Parameters.AddWithValue("@id", itemId);
                    update.Parameters.AddWithValue("@uploading", (int)UploadQueueState.Uploading);
                    update.Parameters.AddWithValue("@leaseToken", leaseToken.Trim());
                    if (await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                    {
                        throw new InvalidOperationException("O lease foi alterado antes do registro da falha.");
                    }
                }

                // The job is refreshed after the item leaves Uploading, so the job state reflects
                // this failure or retry in the same commit.
                await RefreshJobStateAsync(connection, transaction, item.JobId, now, cancellationToken)
                    .ConfigureAwait(false);
                var failedItem = await ReadItemByIdAsync(connection, transaction, itemId, cancellationToken)
                    .ConfigureAwait(false)
                    ?? throw new InvalidOperationException("O item reagendado não pôde ser lido.");
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return failedItem;
            }
            catch
            {
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                throw;
            }
            finally
            {
                await transaction.DisposeAsync();
            }
        }
        finally
        {
            await connection.DisposeAsync();
        }
    }

    /// <summary>
    /// Sweeps every Uploading row whose lease expiry is at or before now back to Retry, with
    /// NextAttemptUtc set to now, so it can be picked up at once. It returns the number of rows
    /// changed; zero is a normal result.
    /// </summary>
    public async Task<int> ReleaseExpiredUploadLeasesAsync(
        DateTimeOffset? utcNow = null,
        CancellationToken cancellationToken = default)
    {
        var now = NormalizeUtc(utcNow ?? DateTimeOffset.UtcNow);
        var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var transaction = connection.BeginTransaction(deferred: false);
            try
            {
                // Job ids are collected before the UPDATE because afterwards the rows are no
                // longer Uploading and the same condition would find none of them.
                var jobIds = new List<long>();
                var select = connection.CreateCommand();
                await using (select.ConfigureAwait(false))
                {
                    select.Transaction = transaction;
                    // DISTINCT keeps each job once even when several of its items expired, so each
                    // job is refreshed a single time.
                    select.CommandText =
                        """
                        SELECT DISTINCT "JobId"
                        FROM "UploadQueueItem"
                        WHERE "State" = @uploading AND "LeaseExpiresUtc" <= @now;
                        """;
                    select.Parameters.AddWithValue("@uploading", (int)UploadQueueState.Uploading);
                    select.Parameters.AddWithValue("@now", FormatUtc(now));
                    var reader = await select.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    await using (reader.ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            jobIds.Add(reader.GetInt64(0));
                        }
                    }
                }

                var update = connection.CreateCommand();
                int released;
                await using (update.ConfigureAwait(false))
                {
                    update.Transaction = transaction;
                    // COALESCE keeps an existing LastError and writes the expiry message only when
                    // the column is NULL. The WHERE repeats the SELECT's condition, and the
                    // immediate transaction's write lock keeps other connections from changing
                    // those rows in between.
                    update.CommandText =
                        """
                        UPDATE "UploadQueueItem"
                        SET "State" = @retry,
                            "NextAttemptUtc" = @now,
                            "LeaseToken" = NULL,
                            "LeaseOwner" = NULL,
                            "LeaseExpiresUtc" = NULL,
                            "LastError" = COALESCE("LastError", @expiredMessage),
                            "UpdatedUtc" = @now
                        WHERE "State" = @uploading AND "LeaseExpiresUtc" <= @now;
                        """;
                    update.Parameters.AddWithValue("@retry", (int)UploadQueueState.Retry);
                    update.Parameters.AddWithValue("@now", FormatUtc(now));
                    update.Parameters.AddWithValue(
                        "@expiredMessage",
                        "Envio interrompido; lease expirado e item devolvido à fila.");
                    update.Parameters.AddWithValue("@uploading", (int)UploadQueueState.Uploading);
                    // The returned count is rows, not jobs, since one job can own several expired
                    // items.
                    released = await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }

                // Each collected job is refreshed only after all its items have been updated,
                // inside the same transaction.
                foreach (var jobId in jobIds)
                {
                    await RefreshJobStateAsync(connection, transaction, jobId, now, cancellationToken)
                        .ConfigureAwait(false);
                }

                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return released;
            }
            catch
            {
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                throw;
            }
            finally
            {
                await transaction.DisposeAsync();
            }
        }
        finally
        {
            await connection.DisposeAsync();
        }
    }

    /// <summary>
    /// Devolve somente falhas temporárias de ambiente para uma próxima tentativa
    /// imediata. Estado, lease e próxima tentativa são alterados na mesma transação.
    /// A verificação remota incerta também é recuperável porque a remoção local
    /// permanece proibida até existir confirmação definitiva.
    /// </summary>
    public async Task<int> RescheduleRecoverableFailedUploadsAsync(
        DateTimeOffset? utcNow = null,
        CancellationToken cancellationToken = default)
    {
        var now = NormalizeUtc(utcNow ?? DateTimeOffset.UtcNow);
        var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var transaction = connection.BeginTransaction(deferred: false);
            try
            {
                var jobIds = new List<long>();
                var select = connection.CreateCommand();
                await using (select.ConfigureAwait(false))
                {
                    select.Transaction = transaction;
                    // The stored LastError is passed through COALESCE, TRIM and LOWER before it is
                    // compared with the parameter values. This IN list must stay identical to the
                    // UPDATE's, so the collected job ids cover exactly the updated rows.
                    select.CommandText =
                        """
                        SELECT DISTINCT "JobId"
                        FROM "UploadQueueItem"
                        WHERE "State" = @failed
                          AND LOWER(TRIM(COALESCE("LastError", ''))) IN (
                              @cloudRegistrationUncertain,
                              @transportTemporarilyUnavailable,
                              @uploadWorkerFailure,
                              @queueStorageBusy,
                              @healthTransportUnavailable,
                              @uploadInterrupted,
                              @ftpTimeout,
                              @ftpIoFailed,
                              @ftpConnectionFailed,
                              @ftpTransferNotCompleted,
                              @ftpTransportFailed,
                              @ftpOperationFailed,
                              @ftpRemoteDirectoryUnavailable,
                              @ftpPathOrPermissionDenied
                          );
                        """;
                    // Called for both commands, so the SELECT and the UPDATE compare against the
                    // same set of values.
                    AddRecoverableFailureParameters(select);
                    select.Parameters.AddWithValue("@failed", (int)UploadQueueState.Failed);
                    var reader = await select.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    await using (reader.ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            jobIds.Add(reader.GetInt64(0));
                        }
                    }
                }

                var update = connection.CreateCommand();
                int rescheduled;
                await using (update.ConfigureAwait(false))
                {
                    update.Transaction = transaction;
                    // Unlike the expiry sweep, this leaves LastError unchanged, so a rescheduled
                    // item keeps the text that made it recoverable. Failed rows with any other
                    // error stay Failed.
                    update.CommandText =
                        """
                        UPDATE "UploadQueueItem"
                        SET "State" = @retry,
                            "NextAttemptUtc" = @now,
                            "LeaseToken" = NULL,
                            "LeaseOwner" = NULL,
                            "LeaseExpiresUtc" = NULL,
                            "UpdatedUtc" = @now
                        WHERE "State" = @failed
                          AND LOWER(TRIM(COALESCE("LastError", ''))) IN (
                              @cloudRegistrationUncertain,
                              @transportTemporarilyUnavailable,
                              @uploadWorkerFailure,
                              @queueStorageBusy,
                              @healthTransportUnavailable,
                              @uploadInterrupted,
                              @ftpTimeout,
                              @ftpIoFailed,
                              @ftpConnectionFailed,
                              @ftpTransferNotCompleted,
                              @ftpTransportFailed,
                              @ftpOperationFailed,
                              @ftpRemoteDirectoryUnavailable,
                              @ftpPathOrPermissionDenied
                          );
                        """;
                    AddRecoverableFailureParameters(update);
                    update.Parameters.AddWithValue("@retry", (int)UploadQueueState.Retry);
                    update.Parameters.AddWithValue("@failed", (int)UploadQueueState.Failed);
                    update.Parameters.AddWithValue("@now", FormatUtc(now));
                    // The count of rows moved to Retry is the return value, independent of how
                    // many jobs were refreshed.
                    rescheduled = await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }

                foreach (var jobId in jobIds)
                {
                    await RefreshJobStateAsync(connection, transaction, jobId, now, cancellationToken)
                        .ConfigureAwait(false);
                }

                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return rescheduled;
            }
            catch
            {
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                throw;
            }
            finally
            {
                await transaction.DisposeAsync();
            }
        }
        finally
        {
            await connection.DisposeAsync();
        }
    }

    /// <summary>
    /// Asks for the local file of a Succeeded item to be deleted and returns the re-read row. It
    /// does not look at DeleteAfterConfirmation, which CompleteUploadedFileDeletionAsync still
    /// requires. It also does not refresh the job, since the queue State is untouched.
    /// </summary>
    public async Task<UploadQueueItem> RequestUploadedFileDeletionAsync(
        long itemId,
        CancellationToken cancellationToken = default)
    {
        // Ids must be positive; zero or a negative id fails before a connection is opened.
        if (itemId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(itemId));
        }

        // This method takes no utcNow. The current clock is what SetDeletionPendingAsync receives.
        var now = DateTimeOffset.UtcNow;
        var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var transaction = connection.BeginTransaction(deferred: false);
            try
            {
                var item = await ReadItemByIdAsync(connection, transaction, itemId, cancellationToken)
                    .ConfigureAwait(false);
                if (item is null)
                {
                    throw new KeyNotFoundException($"Item de upload {itemId} não encontrado.");
                }

                // Any state other than Succeeded throws and leaves the row unchanged, because
                // local removal needs a remote confirmation first.
                if (item.State != UploadQueueState.Succeeded)
                {
                    throw new InvalidOperationException(
                        "A remoção local só pode ser solicitada após confirmação remota.");
                }

                // Skipped for Deleted, so a repeated request returns the finished row as it is.
                // Every other deletion state goes through SetDeletionPendingAsync.
                if (item.DeletionState != UploadDeletionState.Deleted)
                {
                    await SetDeletionPendingAsync(connection, transaction, itemId, now, cancellationToken)
                        .ConfigureAwait(false);
                }

                var updated = await ReadItemByIdAsync(connection, transaction, itemId, cancellationToken)
                    .ConfigureAwait(false)
                    ?? throw new InvalidOperationException("O item de remoção não pôde ser lido.");
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return updated;
            }
            catch
            {
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                throw;
            }
            finally
            {
                await transaction.DisposeAsync();
            }
        }
        finally
        {
            await connection.DisposeAsync();
        }
    }

    /// <summary>
    /// Records that the local file of a confirmed item has been removed. It checks the queue state,
    /// the deletion state and retention eligibility, sets DeletionState to Deleted and then marks
    /// the linked image or video row with Deletado = 1, all in one commit. No file is touched in
    /// this method itself.
    /// </summary>
    public async Task<UploadQueueItem> CompleteUploadedFileDeletionAsync(
        long itemId,
        DateTimeOffset? utcNow = null,
        CancellationToken cancellationToken = default)
    {
        if (itemId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(itemId));
        }

        var now = NormalizeUtc(utcNow ?? DateTimeOffset.UtcNow);
        var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var transaction = connection.BeginTransaction(deferred: false);
            try
            {
                var item = await ReadItemByIdAsync(connection, transaction, itemId, cancellationToken)
                    .ConfigureAwait(false)
                    ?? throw new KeyNotFoundException($"Item de upload {itemId} não encontrado.");
                // Only Pending or Failed deletions of Succeeded items qualify. NotRequested and
                // Deleted throw, so a second completion call fails instead of writing DeletedUtc
                // again.
                if (item.State != UploadQueueState.Succeeded
                    || item.DeletionState is not (UploadDeletionState.Pending or UploadDeletionState.Failed))
                {
                    throw new InvalidOperationException(
                        "O item não está aguardando remoção após upload confirmado.");
                }

                // Both the flag and AutomaticLocalRetentionPolicy.IsEligible, given ConfirmedUtc
                // and now, must allow the deletion. A Pending item whose DeleteAfterConfirmation
                // is false, for example one marked through RequestUploadedFileDeletionAsync, is
                // rejected here.
                if (!item.DeleteAfterConfirmation
                    || !AutomaticLocalRetentionPolicy.IsEligible(item.ConfirmedUtc, now))
                {
                    throw new InvalidOperationException(
                        "A remoção automática exige 24 horas completas após a confirmação do envio.");
                }

                var update = connection.CreateCommand();
                await using (update.ConfigureAwait(false))
                {
                    update.Transaction = transaction;
                    // The WHERE repeats the state checks made on the read item, so the row count
                    // is 1 only if nothing changed the row in between.
                    update.CommandText =
                        """
                        UPDATE "UploadQueueItem"
                        SET "DeletionState" = @deleted,
                            "DeletedUtc" = @now,
                            "NextDeletionAttemptUtc" = NULL,
                            "DeletionError" = NULL,
                            "UpdatedUtc" = @now
                        WHERE "Id" = @id
                          AND "State" = @succeeded
                          AND "DeletionState" IN (@pending, @failed);
                        """;
                    update.Parameters.AddWithValue("@deleted", (int)UploadDeletionState.Deleted);
                    update.Parameters.AddWithValue("@now", FormatUtc(now));
                    update.Parameters.AddWithValue("@id", itemId);
                    update.Parameters.AddWithValue("@succeeded", (int)UploadQueueState.Succeeded);
                    update.Parameters.AddWithValue("@pending", (int)UploadDeletionState.Pending);
                    update.Parameters.AddWithValue("@failed", (int)UploadDeletionState.Failed);
                    if (await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                    {
                        throw new InvalidOperationException(
                            "O estado da remoção foi alterado por outro worker.");
                    }
                }

                // The media row is flagged only for a positive MediaRecordId and an Image or Video
                // kind. Any other item finishes with just the queue row updated.
                if (item.MediaRecordId is > 0
                    && item.MediaKind is UploadMediaKind.Image or UploadMediaKind.Video)
                {
                    // The table and id column names come only from these two literal pairs,
                    // because identifiers can't be bound as parameters. The ids themselves are
                    // bound.
                    var mediaTable = item.MediaKind == UploadMediaKind.Image
                        ? "ProcedimentoImagem"
                        : "ProcedimentoVideo";
                    var mediaIdColumn = item.MediaKind == UploadMediaKind.Image
                        ? "IdProcedimentoImagem"
                        : "IdProcedimentoVideo";
                    update = connection.CreateCommand();
                    await using (update.ConfigureAwait(false))
                    {
                        update.Transaction = transaction;
                        update.CommandText =
                            $$"""
                            UPDATE "{{mediaTable}}" SET "Deletado"=1 WHERE "{{mediaIdColumn}}"=@mediaId AND "IdProcedimento"=@procedureId;
                            """;
                        update.Parameters.AddWithValue("@mediaId", item.MediaRecordId.Value);
                        update.Parameters.AddWithValue("@procedureId", item.ProcedureId);
                        // The affected-row count isn't checked. If no media row matches both ids,
                        // the queue update still commits on its own.
                        await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                    }
                }

                // The row is re-read so the returned item shows the Deleted state and DeletedUtc
                // written above.
                var updated = await ReadItemByIdAsync(connection, transaction, itemId, cancellationToken)
                    .ConfigureAwait(false)
                    ?? throw new InvalidOperationException("O item removido não pôde ser lido.");
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return updated;
            }
            catch
            {
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                throw;
            }
            finally
            {
                await transaction.DisposeAsync();
            }
        }
        finally
        {
            await connection.DisposeAsync();
        }
    }
}
