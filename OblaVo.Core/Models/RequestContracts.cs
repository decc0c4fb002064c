/*
 * Immutable init-only records that carry arguments into operations: a procedure search with
 * filters and paging, a request to queue a local file for upload, and the remote details that
 * confirm an upload.
 */
namespace OblaVo.Core.Models;

public sealed record ProcedureQuery {
    public string? SearchText { get; init; }
    public bool IncludeDeleted { get; init; }
    public bool HideProceduresWithOnlyRemovedMedia { get; init; }
    public long? UploadStatus { get; init; }
    /// <summary>
    /// Defaults to 100 rows from Offset 0 when unset, and nothing here bounds either value.
    /// </summary>
    public int Limit { get; init; } = 100;
    public int Offset { get; init; }
    public bool NewestFirst { get; init; } = true;
}

public sealed record UploadQueueEnqueueRequest {
    /// <summary>
    /// Required members must be set in the object initializer or the code does not compile.
    /// </summary>
    public required string JobIdempotencyKey { get; init; }
    public long? ProcedureId { get; init; }
    public required UploadMediaKind MediaKind { get; init; }
    public long? MediaRecordId { get; init; }
    public required string LocalPath { get; init; }
    public long? FileSizeBytes { get; init; }
    public string? ContentSha256 { get; init; }
    public bool DeleteAfterConfirmation { get; init; }
}

public sealed record UploadRemoteConfirmation {
    public required string RemoteObjectId { get; init; }
    public required long RemoteSizeBytes { get; init; }
    public required string RemoteSha256 { get; init; }
    public string? RemoteETag { get; init; }
    public string? RemoteReceipt { get; init; }
}
