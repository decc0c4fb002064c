/*
 * Tests three things. The JSON settings store saves, reloads and refuses bad settings. The receipt
 * journal keeps one identity per key. The retention policy, key-format helpers and unconfigured
 * transport behave as asserted. Tests that touch disk work in a throwaway data folder from
 * TempArchive.
 */
using OblaVo.Core.Settings;
using OblaVo.Core.Uploads;

namespace OblaVo.Core.Tests;

public class SettingsAndJournalTests
{
    [Fact]
    public async Task Settings_round_trip_and_invalid_values_are_refused()
    {
        using var archive = new TempArchive();
        var store = new JsonSettingsStore(archive.Paths);
        // A fresh folder has no settings file yet, so loading yields defaults, with 24 frames per
        // second for capture.
        Assert.Equal(24, (await store.LoadAsync()).Capture.FramesPerSecond);

        var settings = new ApplicationSettings { Cloud = new CloudSettings { AutomaticUploadEnabled = true, AutomaticDeletionEnabled = true } };
        await store.SaveAsync(settings);
        // The check reads through a new store instance, so it proves the value reached the file
        // rather than an in-memory copy.
        Assert.True((await new JsonSettingsStore(archive.Paths).LoadAsync()).Cloud.AutomaticDeletionEnabled);

        // Automatic deletion without automatic upload is refused at save time.
        await Assert.ThrowsAsync<InvalidDataException>(() => store.SaveAsync(new ApplicationSettings { Cloud = new CloudSettings { AutomaticDeletionEnabled = true } }));
        await Assert.ThrowsAsync<InvalidDataException>(() => store.SaveAsync(new ApplicationSettings { Cloud = new CloudSettings { ApiEndpoint = new Uri("http://x") } }));
        await File.WriteAllTextAsync(store.SettingsPath, "{ not json");
        // A corrupt file makes loading throw instead of silently falling back to defaults.
        await Assert.ThrowsAsync<InvalidDataException>(() => store.LoadAsync());

        // A data folder that cannot be created fails the save, and the store stays usable.
        var root = Path.Combine(archive.Paths.RootDirectory, "blocked");
        var blocked = new JsonSettingsStore(OblaVo.Core.Storage.OblaVoPaths.FromRoot(root));
        // The store is built first; then its root folder is replaced by a plain file, so creating
        // the data folder must fail.
        Directory.Delete(root, true);
        await File.WriteAllTextAsync(root, "a file where the folder should be");
        // ThrowsAnyAsync accepts any IOException subtype the failed directory creation produces.
        await Assert.ThrowsAnyAsync<IOException>(() => blocked.SaveAsync(settings));
        File.Delete(root);
        // Once the obstacle is gone, the same instance saves again. The ten-second WaitAsync turns
        // a save left stuck by the earlier failure into a test failure instead of a hang.
        await blocked.SaveAsync(settings).WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Receipt_journal_keeps_one_identity_per_key_and_never_reopens_a_completed_upload()
    {
        using var archive = new TempArchive();
        var journal = new FileContaboUploadJournal(Path.Combine(archive.Paths.RootDirectory, "Recibos"));
        // Sixty-four hex characters give the key the shape of a SHA-256 digest.
        var key = new string('a', 64);
        var receipt = new ContaboUploadReceipt
        {
            IdempotencyKey = key, ObjectKey = "o/1", UploadId = "u1", FileSizeBytes = 10,
            ContentSha256 = new string('b', 64), TotalParts = 1, State = "started"
        };
        Assert.Null(await journal.ReadAsync(key, default));
        await journal.WriteAsync(receipt, default);
        // Moving the same receipt from started to completed is an accepted update.
        await journal.WriteAsync(receipt with { State = "completed" }, default);
        // Reading with the upper-cased key finds the record, so keys are matched
        // case-insensitively.
        Assert.Equal("completed", (await journal.ReadAsync(key.ToUpperInvariant(), default))!.State);

        // Once completed, rewriting the started receipt is refused with a conflict code rather
        // than reopening the upload.
        var conflict = await Assert.ThrowsAsync<UploadTransportException>(() => journal.WriteAsync(receipt, default));
        Assert.Equal("cloud_upload_journal_conflict", conflict.ErrorCode);
        // A completed receipt naming another object key is also refused, since one key may map to
        // only one upload.
        await Assert.ThrowsAsync<UploadTransportException>(() => journal.WriteAsync(receipt with { State = "completed", ObjectKey = "o/2" }, default));
        // A path-like key such as ../x is rejected before any file is touched.
        Assert.Equal("cloud_upload_invalid_key",
            (await Assert.ThrowsAsync<UploadTransportException>(() => journal.ReadAsync("../x", default))).ErrorCode);
        // The journal directory must be an absolute path.
        Assert.Throws<ArgumentException>(() => new FileContaboUploadJournal("relative"));
    }

    [Fact]
    public async Task Retention_policy_waits_at_least_a_day_and_the_transport_stays_unconfigured()
    {
        var confirmed = new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);
        // Shorter delays are raised to the 24-hour floor, so 2 hours becomes 24 while 30 hours is
        // kept.
        Assert.Equal(TimeSpan.FromHours(24), AutomaticLocalRetentionPolicy.GetEffectiveDelay(TimeSpan.FromHours(2)));
        Assert.Equal(TimeSpan.FromHours(30), AutomaticLocalRetentionPolicy.GetEffectiveDelay(TimeSpan.FromHours(30)));
        // 23.9 hours after confirmation is too early, while exactly 24 hours qualifies, so the
        // bound is inclusive.
        Assert.False(AutomaticLocalRetentionPolicy.IsEligible(confirmed, confirmed.AddHours(23.9)));
        Assert.True(AutomaticLocalRetentionPolicy.IsEligible(confirmed, confirmed.AddHours(24)));
        // With no confirmation time, nothing is ever eligible.
        Assert.False(AutomaticLocalRetentionPolicy.IsEligible(null, confirmed));
        // Adding a day to MaxValue cannot be represented, so the result is null rather than an
        // overflow.
        Assert.Null(AutomaticLocalRetentionPolicy.GetEligibleUtc(DateTimeOffset.MaxValue));
        // Upper-case hex counts as a valid digest, and Normalize trims and lower-cases, turning "
        // ABC " into "abc".
        Assert.True(UploadKeyFormat.IsSha256(new string('F', 64)));
        Assert.Equal("abc", UploadKeyFormat.Normalize("  ABC "));

        IUploadTransport transport = UnconfiguredUploadTransport.Instance;
        Assert.Equal("transport_not_configured", (await transport.CheckHealthAsync()).FailureCode);
        // The null request is never dereferenced: the transport fails with its own non-transient
        // error before that.
        var failure = await Assert.ThrowsAsync<UploadTransportException>(() => transport.UploadAsync(null!, Stream.Null));
        Assert.False(failure.IsTransient);
    }
}
