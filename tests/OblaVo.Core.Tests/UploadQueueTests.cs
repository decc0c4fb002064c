/*
 * Drives the upload queue in the repository through its states: enqueue, preparation, leased
 * claims, renewal, completion, failure, rescheduling and local deletion. ArrangeAsync gives each
 * test its own archive with one procedure, a five-byte image file and that file's SHA-256. Most
 * calls pass explicit times derived from T0, so lease and retention checks are deterministic.
 * Calls that omit a time rely on the repository's defaults.
 */
using System.Security.Cryptography;
using OblaVo.Core.Models;
using OblaVo.Core.Storage;

namespace OblaVo.Core.Tests;

public class UploadQueueTests
{
    private static readonly DateTimeOffset T0 = new(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The returned size of 5 matches the five bytes written. Convert.ToHexString produces
    /// upper-case hex, while the queue stores it lower-cased.
    /// </summary>
    private static async Task<(TempArchive Archive, long Procedure, long Image, string Path, long Size, string Sha)> ArrangeAsync()
    {
        var archive = new TempArchive();
        var procedure = await archive.NewProcedureAsync();
        var path = Path.Combine(archive.Paths.GetProcedureDirectory(procedure), "a.jpg");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllBytesAsync(path, new byte[] { 1, 2, 3, 4, 5 });
        var image = await archive.Repository.CreateImageAsync(new ProcedimentoImagem { IdProcedimento = procedure, Nome = path });
        return (archive, procedure, image, path, 5, Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(path))));
    }

    /// <summary>
    /// The job key comes from the procedure id, so repeated calls with the same arguments target
    /// the same queue item.
    /// </summary>
    private static UploadQueueEnqueueRequest Request(long procedure, long image, string path, bool delete = false) => new()
    {
        JobIdempotencyKey = "job-" + procedure,
        ProcedureId = procedure,
        MediaKind = UploadMediaKind.Image,
        MediaRecordId = image,
        LocalPath = path,
        DeleteAfterConfirmation = delete
    };

    /// <summary>
    /// Echoes the local size and hash, so a confirmation built from other values shows a mismatch.
    /// </summary>
    private static UploadRemoteConfirmation Confirmation(long size, string sha) =>
        new() { RemoteObjectId = "obj-1", RemoteSizeBytes = size, RemoteSha256 = sha };

    [Fact]
    public async Task Enqueued_file_goes_through_upload_to_completed_local_deletion()
    {
        var (archive, procedure, image, path, size, sha) = await ArrangeAsync();
        using var _ = archive;
        var repo = archive.Repository;

        // Without size and hash, the item waits for preparation before it can be claimed.
        var item = await repo.EnqueueUploadAsync(Request(procedure, image, path, delete: true));
        Assert.Equal(UploadQueueState.AwaitingPreparation, item.State);
        item = await repo.PrepareUploadItemAsync(item.Id, size, sha, T0);
        Assert.Equal((UploadQueueState.Pending, sha.ToLowerInvariant()), (item.State, item.ContentSha256));

        // One worker claims up to four items with a one-minute lease at T0. Only one exists, and
        // claiming counts the first attempt.
        var claimed = Assert.Single(await repo.ClaimUploadBatchAsync("worker", 4, TimeSpan.FromMinutes(1), T0));
        Assert.Equal((UploadQueueState.Uploading, 1), (claimed.State, claimed.AttemptCount));
        // The new expiry is measured from the renewal time: T0 + 30 s + 5 min, not from the
        // original claim.
        var renewed = await repo.RenewUploadLeaseAsync(claimed.Id, claimed.LeaseToken!, TimeSpan.FromMinutes(5), T0.AddSeconds(30));
        Assert.Equal(T0.AddSeconds(30).AddMinutes(5), renewed.LeaseExpiresUtc);

        // A matching confirmation within the lease marks success and clears the token. Deletion is
        // pending because the request set DeleteAfterConfirmation.
        var done = await repo.CompleteUploadAsync(claimed.Id, claimed.LeaseToken!, Confirmation(size, sha), T0.AddMinutes(1));
        Assert.Equal((UploadQueueState.Succeeded, UploadDeletionState.Pending, (string?)null), (done.State, done.DeletionState, done.LeaseToken));

        // Confirmation was at T0 + 1 min. At T0 + 23 h less than the 24-hour retention has passed,
        // so deletion is refused; at T0 + 25 h (24 h 59 min later) it succeeds.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.CompleteUploadedFileDeletionAsync(done.Id, T0.AddHours(23)));
        var deleted = await repo.CompleteUploadedFileDeletionAsync(done.Id, T0.AddHours(25));
        Assert.Equal(UploadDeletionState.Deleted, deleted.DeletionState);
        // The deleted file's image record no longer appears for the procedure.
        Assert.Empty(await repo.GetImagesAsync(procedure));
    }

    [Fact]
    public async Task Enqueue_is_idempotent_and_refuses_other_metadata_under_the_same_key()
    {
        var (archive, procedure, image, path, size, sha) = await ArrangeAsync();
        using var _ = archive;
        var repo = archive.Repository;

        var first = await repo.EnqueueUploadAsync(Request(procedure, image, path));
        // The same key with a path containing a "." segment, plus size and hash, returns the first
        // item now moved to Pending. Paths are therefore compared after normalization.
        var again = await repo.EnqueueUploadAsync(Request(procedure, image, Path.Combine(Path.GetDirectoryName(path)!, ".", "a.jpg")) with { FileSizeBytes = size, ContentSha256 = sha });
        Assert.Equal(first.Id, again.Id);
        Assert.Equal(UploadQueueState.Pending, again.State);

        // Reusing the key with a different size or another image is refused instead of overwriting
        // the item.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.EnqueueUploadAsync(Request(procedure, image, path) with { FileSizeBytes = size + 1 }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.EnqueueUploadAsync(Request(procedure, image + 1, path)));
        // A malformed hash is an argument error, unlike the metadata conflicts above.
        await Assert.ThrowsAsync<ArgumentException>(() => repo.EnqueueUploadAsync(Request(procedure, image, path) with { ContentSha256 = "xyz" }));

        Assert.True(await repo.SetImageDeletedAsync(image, true));
        // Once the image is marked deleted, it cannot be enqueued even under a fresh key.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.EnqueueUploadAsync(Request(procedure, image, path) with { JobIdempotencyKey = "other" }));
    }

    [Fact]
    public async Task Lease_must_be_held_and_unexpired_and_confirmation_must_match()
    {
        var (archive, procedure, image, path, size, sha) = await ArrangeAsync();
        using var _ = archive;
        var repo = archive.Repository;
        // Supplying size and hash makes the item Pending at once, so it can be claimed
        // immediately.
        await repo.EnqueueUploadAsync(Request(procedure, image, path) with { FileSizeBytes = size, ContentSha256 = sha });
        var claimed = Assert.Single(await repo.ClaimUploadBatchAsync("worker", 1, TimeSpan.FromSeconds(10), T0));
        // While the ten-second lease is held, another worker gets nothing.
        Assert.Empty(await repo.ClaimUploadBatchAsync("other", 1, TimeSpan.FromSeconds(10), T0));

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            repo.CompleteUploadAsync(claimed.Id, "not-the-token", Confirmation(size, sha), T0.AddSeconds(1)));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            repo.CompleteUploadAsync(claimed.Id, claimed.LeaseToken!, Confirmation(size + 1, sha), T0.AddSeconds(1)));
        // The lease claimed at T0 expired at T0 + 10 s, so completing at T0 + 11 s is refused even
        // with the right token and data.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            repo.CompleteUploadAsync(claimed.Id, claimed.LeaseToken!, Confirmation(size, sha), T0.AddSeconds(11)));
        // A blank token is rejected as a bad argument before any lease comparison.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            repo.CompleteUploadAsync(claimed.Id, " ", Confirmation(size, sha), T0.AddSeconds(1)));

        // Releasing at T0 + 11 s frees exactly the one lapsed item.
        Assert.Equal(1, await repo.ReleaseExpiredUploadLeasesAsync(T0.AddSeconds(11)));
        var reclaimed = Assert.Single(await repo.ClaimUploadBatchAsync("other", 1, TimeSpan.FromSeconds(10), T0.AddSeconds(12)));
        // Reclaiming counts a second attempt, and the first worker's old token no longer completes
        // the item.
        Assert.Equal(2, reclaimed.AttemptCount);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            repo.CompleteUploadAsync(claimed.Id, claimed.LeaseToken!, Confirmation(size, sha), T0.AddSeconds(13)));
    }

    [Fact]
    public async Task Failure_with_a_retry_time_retries_and_without_one_fails_until_rescheduled()
    {
        var (archive, procedure, image, path, size, sha) = await ArrangeAsync();
        using var _ = archive;
        var repo = archive.Repository;
        await repo.EnqueueUploadAsync(Request(procedure, image, path) with { FileSizeBytes = size, ContentSha256 = sha });

        var claimed = Assert.Single(await repo.ClaimUploadBatchAsync("worker"));
        // The retry time is a minute in the past, so the item can be claimed again straight away;
        // the lease is dropped.
        var retry = await repo.FailUploadAsync(claimed.Id, claimed.LeaseToken!, "timeout", DateTimeOffset.UtcNow.AddMinutes(-1));
        Assert.Equal((UploadQueueState.Retry, (string?)null), (retry.State, retry.LeaseToken));

        claimed = Assert.Single(await repo.ClaimUploadBatchAsync("worker"));
        // A failure with no retry time lands in Failed with no next attempt.
        var failed = await repo.FailUploadAsync(claimed.Id, claimed.LeaseToken!, "checksum_mismatch", null);
        Assert.Equal((UploadQueueState.Failed, (DateTimeOffset?)null), (failed.State, failed.NextAttemptUtc));
        // checksum_mismatch is not rescheduled, so nothing becomes claimable.
        Assert.Equal(0, await repo.RescheduleRecoverableFailedUploadsAsync());
        Assert.Empty(await repo.ClaimUploadBatchAsync("worker"));

        // Local deletion can only be requested for a succeeded upload, not a failed one.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.RequestUploadedFileDeletionAsync(failed.Id));
    }

    [Fact]
    public async Task Recoverable_failure_codes_are_rescheduled_and_preparation_failures_exhaust()
    {
        var (archive, procedure, image, path, size, sha) = await ArrangeAsync();
        using var _ = archive;
        var repo = archive.Repository;
        var item = await repo.EnqueueUploadAsync(Request(procedure, image, path) with { FileSizeBytes = size, ContentSha256 = sha });
        var claimed = Assert.Single(await repo.ClaimUploadBatchAsync("worker"));
        // The code is padded and mixed-case, yet rescheduling still picks it up, so codes are
        // trimmed and case-folded before matching.
        await repo.FailUploadAsync(claimed.Id, claimed.LeaseToken!, " Upload_Interrupted ", null);
        Assert.Equal(1, await repo.RescheduleRecoverableFailedUploadsAsync());
        Assert.Single(await repo.ClaimUploadBatchAsync("worker"));

        // A new key for the same image without size and hash creates a second item awaiting
        // preparation.
        var other = await repo.EnqueueUploadAsync(Request(procedure, image, path) with { JobIdempotencyKey = "prep" });
        var once = await repo.RecordUploadPreparationFailureAsync(other.Id, 0, "io", 2, T0.AddMinutes(1), T0);
        Assert.Equal((UploadQueueState.AwaitingPreparation, 1), (once.State, once.PreparationAttemptCount));
        // Repeating the call with the stale count 0 changes nothing, as the unchanged UpdatedUtc
        // shows.
        Assert.Equal(once.UpdatedUtc, (await repo.RecordUploadPreparationFailureAsync(other.Id, 0, "io", 2, T0, T0)).UpdatedUtc);
        // Recording the failure with count 1 and the 2 passed exhausts preparation: the item fails
        // with no further preparation time.
        var exhausted = await repo.RecordUploadPreparationFailureAsync(other.Id, 1, "io", 2, T0.AddMinutes(2), T0.AddMinutes(1));
        Assert.Equal((UploadQueueState.Failed, (DateTimeOffset?)null), (exhausted.State, exhausted.NextPreparationAttemptUtc));
        Assert.NotEqual(item.Id, other.Id);
    }
}
