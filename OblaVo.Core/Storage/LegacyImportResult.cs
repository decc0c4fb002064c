/*
 * Immutable outcome of a legacy import, with counts and report location.
 */
namespace OblaVo.Core.Storage;

public sealed record LegacyImportResult(
    bool Imported,
    bool WasSkipped,
    string Message,
    string? ReportPath,
    IReadOnlyDictionary<string, long>? TableRows,
    int MediaCopied,
    int MediaMissing,
    string? Error)
{
    /// <summary>
    /// Skipped results carry only the message, with zero counts and nulls elsewhere.
    /// </summary>
    public static LegacyImportResult Skipped(string message) =>
        new(false, true, message, null, null, 0, 0, null);
}
