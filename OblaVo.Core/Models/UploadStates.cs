namespace OblaVo.Core.Models;

/// <summary>
/// Kind of media an upload item carries; stored in UploadQueueItem.MediaKind.
/// </summary>
public enum UploadMediaKind
{
    Image = 1,
    Video = 2
}

/// <summary>
/// State of one queue item (UploadQueueItem.State, 0..5). Only Uploading holds a lease, only
/// Succeeded holds the remote confirmation, and AwaitingPreparation and Failed may lack size and
/// hash.
/// </summary>
public enum UploadQueueState
{
    AwaitingPreparation = 0,
    Pending = 1,
    Uploading = 2,
    Retry = 3,
    Succeeded = 4,
    Failed = 5
}

/// <summary>
/// Aggregate state of a job (UploadQueueJob.State, 0..6), derived from its items; the first six
/// values mirror <see cref="UploadQueueState"/>.
/// </summary>
public enum UploadJobState
{
    AwaitingPreparation = 0,
    Pending = 1,
    Uploading = 2,
    Retry = 3,
    Succeeded = 4,
    Failed = 5,
    PartiallySucceeded = 6
}

/// <summary>
/// Local deletion of an uploaded file (UploadQueueItem.DeletionState, 0..3); Deleted carries
/// DeletedUtc.
/// </summary>
public enum UploadDeletionState
{
    NotRequested = 0,
    Pending = 1,
    Deleted = 2,
    Failed = 3
}
