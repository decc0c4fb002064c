/*
 * Exercises the archive's repository and path rules on a throwaway TempArchive for each test. It
 * covers listing and searching procedures, image captions and print order, video records found
 * again by their absolute path, soft deletion of media, and the rule that media paths must stay
 * inside the data area. Each test builds its own archive and disposes it with using.
 */
using OblaVo.Core.Models;
using OblaVo.Core.Storage;

namespace OblaVo.Core.Tests;

public class ArchiveTests
{
    [Fact]
    public async Task Procedures_and_media_are_stored_queried_and_soft_deleted()
    {
        using var archive = new TempArchive();
        var repo = archive.Repository;
        var first = await archive.NewProcedureAsync("Ana");
        var second = await repo.CreateProcedureAsync(new Procedimento { Nome = "Bruno", Telefone = "11 99999-0000", Tipo = "EDA" });

        var all = await repo.QueryProceduresAsync(null);
        // Procedures are listed newest first, so the second one created comes first.
        Assert.Equal(new[] { second, first }, all.Select(p => p.IdProcedimento));
        // Search matches part of the name regardless of case: "brun" finds "Bruno".
        Assert.Single(await repo.QueryProceduresAsync(new ProcedureQuery { SearchText = "brun" }));
        Assert.Equal("11 99999-0000", (await repo.GetProcedureAsync(second, false))!.Telefone);

        var image = new ProcedimentoImagem { IdProcedimento = first, Nome = "a.jpg", Imprimir = 0 };
        var imageId = await repo.CreateImageAsync(image);
        // The caption is trimmed, "  Piloro  " becomes "Piloro", and the print flag true is stored
        // as 1.
        Assert.True(await repo.UpdateImagePresentationAsync(first, imageId, true, 2, "  Piloro  "));
        // Returns false when the image does not belong to the given procedure, and nothing
        // changes.
        Assert.False(await repo.UpdateImagePresentationAsync(second, imageId, true, 1, null));
        var stored = Assert.Single(await repo.GetImagesAsync(first));
        Assert.Equal(("Piloro", 2L, 1L), (stored.Legenda, stored.OrdemImpressao, stored.Imprimir));

        var videoPath = Path.Combine(archive.Paths.GetProcedureDirectory(first), "v.mp4");
        var videoId = await repo.GetOrCreateVideoByAbsolutePathAsync(new ProcedimentoVideo { IdProcedimento = first, Nome = videoPath });
        // The same absolute path yields the same video id, and recording a recovered video for
        // that path reuses it too.
        Assert.Equal(videoId, await repo.GetOrCreateVideoByAbsolutePathAsync(new ProcedimentoVideo { IdProcedimento = first, Nome = videoPath }));
        Assert.Equal(videoId, await repo.CreateRecoveredVideoAsync(new ProcedimentoVideo { IdProcedimento = first, Nome = videoPath }, default));
        // A ".partial.mp4" name is refused, so an unfinished recording is never registered as
        // recovered.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            repo.CreateRecoveredVideoAsync(new ProcedimentoVideo { IdProcedimento = first, Nome = videoPath + ".partial.mp4" }, default));

        Assert.True(await repo.SetImageDeletedAsync(imageId, true));
        Assert.True(await repo.SetVideoDeletedAsync(videoId, true));
        Assert.Empty(await repo.GetImagesAsync(first));
        // Soft-deleted media stay in the database and only appear when includeDeleted is set.
        Assert.Single(await repo.GetVideosAsync(first, includeDeleted: true));
        // The first procedure now has only removed media and is hidden; the second has no media at
        // all and is still listed.
        Assert.Equal(new[] { second }, (await repo.QueryProceduresAsync(new ProcedureQuery { HideProceduresWithOnlyRemovedMedia = true }))
            .Select(p => p.IdProcedimento));
    }

    [Fact]
    public async Task Media_must_name_a_registered_procedure()
    {
        using var archive = new TempArchive();
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() =>
            archive.Repository.CreateImageAsync(new ProcedimentoImagem { IdProcedimento = null, Nome = "a.jpg" }));
        await Assert.ThrowsAsync<ArgumentException>(() =>
            archive.Repository.GetOrCreateVideoByAbsolutePathAsync(new ProcedimentoVideo { IdProcedimento = 1, Nome = "rel.mp4" }));
    }

    [Fact]
    public void Paths_outside_the_data_area_are_refused()
    {
        using var archive = new TempArchive();
        // A relative media path resolves inside the media folder.
        Assert.StartsWith(archive.Paths.MediaDirectory, archive.Paths.ResolveMediaPath("7/a.jpg"));
        // Escaping with ".." is refused, as is pointing at the database file.
        Assert.Throws<InvalidOperationException>(() => archive.Paths.ResolveMediaPath("../settings.json"));
        Assert.Throws<ArgumentException>(() => archive.Paths.ResolveMediaPath(archive.Paths.DatabasePath));
        // A sibling folder whose name merely starts with the media folder's name counts as
        // outside, so the check follows folder boundaries, not string prefixes.
        Assert.Throws<InvalidOperationException>(() => OblaVoPaths.EnsureWithin(archive.Paths.MediaDirectory, archive.Paths.MediaDirectory + "2"));
        // Procedure ids start at 1, so 0 has no folder.
        Assert.Throws<ArgumentOutOfRangeException>(() => archive.Paths.GetProcedureDirectory(0));
    }
}
