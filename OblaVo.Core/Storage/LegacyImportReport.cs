/*
 * Mutable record of one legacy import run: start and end times, source and backup paths with their
 * SHA-256 hashes, status, per-table row counts, media tallies and any error.
 */
namespace OblaVo.Core.Storage;

public sealed class LegacyImportReport
{
    public DateTimeOffset StartedUtc { get; set; }
    public DateTimeOffset? CompletedUtc { get; set; }
    public string SourcePath { get; set; } = string.Empty;
    public string SourceSha256 { get; set; } = string.Empty;
    public string BackupPath { get; set; } = string.Empty;
    public string BackupSha256 { get; set; } = string.Empty;
    public string Status { get; set; } = "running";
    /// <summary>
    /// Keys compare ordinal case-insensitively, so "Users" and "users" share one entry.
    /// </summary>
    public Dictionary<string, long> TableRows { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public int MediaCopied { get; set; }
    public int MediaMissing { get; set; }
    public int MediaFailed { get; set; }
    public bool SourceChangedDuringImport { get; set; }
    public string? Error { get; set; }
}
