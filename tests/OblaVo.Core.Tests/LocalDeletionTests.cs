/*
 * Builds one procedure with a small image and video under a fresh "C:/" folder, and checks what
 * the repository allows before local deletion and manual removal. Inspect and Preview calls only
 * report whether an action is allowed, while the Delete calls remove files and rows. Each test
 * deletes its folder in finally, because the archive's disposal does not cover it.
 */
using OblaVo.Core.Models;
using OblaVo.Core.Storage;

namespace OblaVo.Core.Tests;

/// <summary>
/// Local deletion and recovery accept drive-letter paths only; here "C:/..." resolves under the
/// test run's folder, which stands in for the station's local disk. The move to recovery checks
/// the resolved path again, which is a drive-letter path only on Windows, so it is not run here.
/// </summary>
public class LocalDeletionTests
{
    /// <summary>
    /// The returned Folder is the per-run drive root, not the procedure folder, so that the test
    /// can delete everything it made.
    /// </summary>
    private static async Task<(TempArchive Archive, long Procedure, ManualMediaRemovalRequest Image, ManualMediaRemovalRequest Video, string Folder)> ArrangeAsync()
    {
        var archive = new TempArchive();
        var procedure = await archive.NewProcedureAsync();
        // A GUID in the name keeps concurrent or repeated runs from sharing files.
        var drive = "C:/oblavo-" + Guid.NewGuid().ToString("N");
        var folder = drive + "/" + procedure;
        Directory.CreateDirectory(folder);
        File.WriteAllText(folder + "/a.jpg", "img");
        File.WriteAllText(folder + "/v.mp4", "vid");
        // The records store bare file names, while the requests carry full paths under the
        // procedure's folder.
        var image = await archive.Repository.CreateImageAsync(new ProcedimentoImagem { IdProcedimento = procedure, Nome = "a.jpg" });
        var video = await archive.Repository.CreateVideoAsync(new ProcedimentoVideo { IdProcedimento = procedure, Nome = "v.mp4" });
        return (archive, procedure,
            new ManualMediaRemovalRequest(procedure, UploadMediaKind.Image, image, folder + "/a.jpg"),
            new ManualMediaRemovalRequest(procedure, UploadMediaKind.Video, video, folder + "/v.mp4"),
            drive);
    }

    [Fact]
    public async Task Media_is_deleted_locally_then_the_whole_procedure()
    {
        var (archive, procedure, image, video, drive) = await ArrangeAsync();
        using var _ = archive;
        try
        {
            var repo = archive.Repository;
            Assert.True((await repo.InspectLocalMediaDeletionAsync(image)).Allowed);
            // After the deletion the file is gone, so a second inspection refuses it.
            Assert.Equal(new LocalMediaDeletionResult(true, false), await repo.DeleteMediaLocallyAsync(image));
            Assert.False(File.Exists(image.LocalPath));
            Assert.False((await repo.InspectLocalMediaDeletionAsync(image)).Allowed);

            // A plan that still lists the deleted image is refused as a whole.
            var refused = await repo.InspectProcedureLocalDeletionAsync(procedure, new[] { image, video });
            Assert.False(refused.Allowed);
            var plan = await repo.InspectProcedureLocalDeletionAsync(procedure, new[] { video });
            // The plan counts the video as present on disk, none missing, and one never confirmed
            // by the cloud.
            Assert.Equal((true, 1, 0, 1), (plan.Allowed, plan.LocalFiles, plan.MissingFiles, plan.UnconfirmedFiles));
            Assert.Equal(new LocalProcedureDeletionResult(1, 0), await repo.DeleteProcedureLocallyAsync(plan));
            // The procedure is gone even when deleted rows are included, so it is removed outright
            // rather than soft-deleted.
            Assert.Null(await repo.GetProcedureAsync(procedure, includeDeleted: true));
        }
        finally { Directory.Delete(drive, true); }
    }

    [Fact]
    public async Task Recovery_preview_allows_a_finished_file_unless_queued_or_outside_its_folder()
    {
        var (archive, procedure, image, video, drive) = await ArrangeAsync();
        using var _ = archive;
        try
        {
            var repo = archive.Repository;
            Assert.True((await repo.PreviewManualRemovalAsync(image, default)).Allowed);
            Assert.True((await repo.InspectManualMediaRemovalAsync(image)).Allowed);
            // A ".partial" name throws instead of reporting "not allowed".
            await Assert.ThrowsAsync<InvalidOperationException>(() => repo.InspectManualMediaRemovalAsync(image with { LocalPath = drive + "/" + procedure + "/a.partial.jpg" }));

            await repo.EnqueueUploadAsync(new UploadQueueEnqueueRequest
            {
                JobIdempotencyKey = "v", ProcedureId = procedure, MediaKind = UploadMediaKind.Video,
                MediaRecordId = video.MediaRecordId, LocalPath = video.LocalPath
            });
            // Once the video is queued for upload, the manual-removal preview refuses it and says
            // why, with a reason mentioning the queue.
            var queued = await repo.PreviewManualRemovalAsync(video, default);
            Assert.False(queued.Allowed);
            Assert.Contains("fila", queued.Reason);
            // The same queued video may still be deleted locally when allowUnconfiguredCloudQueue
            // is set.
            Assert.True((await repo.InspectLocalMediaDeletionAsync(video, allowUnconfiguredCloudQueue: true)).Allowed);

            // A path in another procedure's folder, or one outside the station's drive, is
            // refused.
            var elsewhere = video with { LocalPath = drive + "/999/v.mp4" };
            Assert.False((await repo.PreviewManualRemovalAsync(elsewhere, default)).Allowed);
            Assert.False((await repo.PreviewManualRemovalAsync(video with { LocalPath = "/tmp/v.mp4" }, default)).Allowed);
        }
        finally { Directory.Delete(drive, true); }
    }
}
