/*
 * Declares two immutable records for queued uploads: a job carrying an idempotency key, and
 * per-file items whose properties track preparation, upload attempts, leasing, remote results and
 * local deletion. Both are sealed records with init-only properties, so a change means building a
 * new instance, such as with a with expression, and equality compares property values.
 */
namespace OblaVo.Core.Models;

public sealed record UploadQueueJob
{
    /// <summary>
    /// Required members must be set in every object initializer, or the compiler rejects the
    /// construction.
    /// </summary>
    public required long Id { get; init; }
    public required string IdempotencyKey { get; init; }
    public long? ProcedureId { get; init; }
    public required UploadJobState State { get; init; }
    public required DateTimeOffset CreatedUtc { get; init; }
    public required DateTimeOffset UpdatedUtc { get; init; }
    public DateTimeOffset? CompletedUtc { get; init; }
    public string? LastError { get; init; }
}

public sealed record UploadQueueItem
{
    public required long Id { get; init; }
    public required long JobId { get; init; }
    public long? ProcedureId { get; init; }
    public required UploadMediaKind MediaKind { get; init; }
    public long? MediaRecordId { get; init; }
    public required string LocalPath { get; init; }
    public long? FileSizeBytes { get; init; }
    public string? ContentSha256 { get; init; }
    /// <summary>
    /// Preparation, upload and deletion each keep their own attempt counter and next-attempt time.
    /// </summary>
    public required int PreparationAttemptCount { get; init; }
    public DateTimeOffset? NextPreparationAttemptUtc { get; init; }
    public string? PreparationError { get; init; }
    public required UploadQueueState State { get; init; }
    public required int AttemptCount { get; init; }
    public DateTimeOffset? NextAttemptUtc { get; init; }
    /// <summary>
    /// The record does not force token, owner and expiry to be set together.
    /// </summary>
    public string? LeaseToken { get; init; }
    public string? LeaseOwner { get; init; }
    public DateTimeOffset? LeaseExpiresUtc { get; init; }
    public DateTimeOffset? LastAttemptUtc { get; init; }
    public string? LastError { get; init; }
    public string? RemoteObjectId { get; init; }
    public long? RemoteSizeBytes { get; init; }
    public string? RemoteSha256 { get; init; }
    public string? RemoteETag { get; init; }
    public string? RemoteReceipt { get; init; }
    public DateTimeOffset? ConfirmedUtc { get; init; }
    /// <summary>
    /// If no value is given, this is false, since it is neither required nor initialized.
    /// </summary>
    public bool DeleteAfterConfirmation { get; init; }
    public required UploadDeletionState DeletionState { get; init; }
    public required int DeletionAttemptCount { get; init; }
    public DateTimeOffset? LastDeletionAttemptUtc { get; init; }
    public DateTimeOffset? NextDeletionAttemptUtc { get; init; }
    public DateTimeOffset? DeletedUtc { get; init; }
    public string? DeletionError { get; init; }
    public required DateTimeOffset CreatedUtc { get; init; }
    public required DateTimeOffset UpdatedUtc { get; init; }
}
