/*
 * Holds the settings, identity and receipt records for multipart uploads, and a journal that keeps
 * one JSON receipt file per 64-hex-digit idempotency key under an absolute directory. Reads and
 * writes of one key are serialised by a per-key semaphore. A write is refused when it would change
 * the stored content hash, size or object key, or would move a completed receipt to another state.
 * Each accepted write goes to a uniquely named temporary file, is flushed to disk, and is then
 * moved over the receipt file rather than rewritten in place.
 */
using System.Text.Json;

namespace OblaVo.Core.Uploads;

public sealed class ContaboUploadOptions
{
    public required Uri Endpoint { get; init; }
    /// <summary>
    /// The default part size is 8 × 1024 × 1024 = 8,388,608 bytes.
    /// </summary>
    public long PartSizeBytes { get; init; } = 8L * 1024L * 1024L;
    public int ParallelParts { get; init; } = 4;
    public int PartAttempts { get; init; } = 3;
    public TimeSpan PartTimeout { get; init; } = TimeSpan.FromMinutes(10);
    public TimeSpan ApiTimeout { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromSeconds(2);
    public string JournalDirectory { get; init; } = string.Empty;
}

public sealed record ContaboUploadIdentity
{
    public required string ActivationCode { get; init; }
    public required string InstallationId { get; init; }
    public required string CustomerCode { get; init; }
    public required string Crm { get; init; }
    public required string FileName { get; init; }
}

public sealed record ContaboUploadReceipt
{
    public required string IdempotencyKey { get; init; }
    public required string ObjectKey { get; init; }
    public required string UploadId { get; init; }
    public required long FileSizeBytes { get; init; }
    public required string ContentSha256 { get; init; }
    public required int TotalParts { get; init; }
    public required string State { get; init; }
    public string ETag { get; init; } = string.Empty;
    public long RemoteSizeBytes { get; init; }
}

public sealed class FileContaboUploadJournal
{
    /// <summary>
    /// Receipts larger than 65,536 bytes are refused both when writing and when reading.
    /// </summary>
    private const int MaximumReceiptBytes = 64 * 1024;
    private readonly string _directory;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> _locks = new(StringComparer.OrdinalIgnoreCase);

    public FileContaboUploadJournal(string directory)
    {
        // Relative paths are rejected before resolving, and the directory is created if it is
        // absent.
        if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathRooted(directory))
        {
            throw new ArgumentException("O diretório de recibos deve ser absoluto.", nameof(directory));
        }
        _directory = Path.GetFullPath(directory);
        Directory.CreateDirectory(_directory);
    }

    public async Task<ContaboUploadReceipt?> ReadAsync(string idempotencyKey, CancellationToken cancellationToken)
    {
        ValidateKey(idempotencyKey);
        // One semaphore per key, whatever its case (the file name is lower-cased), serialises reads
        // and writes of the same receipt, while different keys proceed in parallel.
        var gate = _locks.GetOrAdd(idempotencyKey, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return ReadCore(idempotencyKey); }
        finally { gate.Release(); }
    }

    public async Task WriteAsync(ContaboUploadReceipt receipt, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        ValidateKey(receipt.IdempotencyKey);
        var gate = _locks.GetOrAdd(receipt.IdempotencyKey, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = ReadCore(receipt.IdempotencyKey);
            // && binds tighter than ||, so a conflict is either a changed identity or a completed
            // receipt being given another state. For example, stored "completed" with new
            // "uploading" conflicts, while stored "uploading" with new "completed" and the same
            // hash, size and key is written.
            if (current is not null && (!SameIdentity(current, receipt) || current.State == "completed" && receipt.State != current.State))
            {
                throw new UploadTransportException("cloud_upload_journal_conflict", false);
            }
            // When the state is already recorded, nothing is written, so other new field values
            // such as ETag or UploadId are not saved.
            if (current is not null && current.State == receipt.State)
            {
                return;
            }
            var payload = JsonSerializer.SerializeToUtf8Bytes(receipt);
            if (payload.Length > MaximumReceiptBytes)
            {
                throw new UploadTransportException("cloud_upload_journal_invalid", false);
            }
            var path = GetReceiptPath(receipt.IdempotencyKey);
            // The GUID suffix keeps writers outside this instance's semaphores from sharing a
            // temporary file, and CreateNew fails rather than reuse an existing one.
            var temporaryPath = Path.Combine(_directory, receipt.IdempotencyKey.ToLowerInvariant() + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous | FileOptions.WriteThrough))
                {
                    await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
                    await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                    // Flush(true) also flushes operating-system buffers to disk before the move.
                    stream.Flush(true);
                }
                // The overwrite flag replaces the previous receipt, or creates it on the first
                // write.
                File.Move(temporaryPath, path, true);
            }
            finally
            {
                // After a successful move the temporary file is gone, so this deletes it only when
                // a step above threw.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
        }
        finally { gate.Release(); }
    }

    public static void ValidateKey(string idempotencyKey)
    {
        // This applies the same rule as UploadKeyFormat.IsSha256 but throws instead of returning
        // false.
        if (string.IsNullOrWhiteSpace(idempotencyKey) || idempotencyKey.Length != 64 || !idempotencyKey.All(Uri.IsHexDigit))
        {
            throw new UploadTransportException("cloud_upload_invalid_key", false);
        }
    }

    private ContaboUploadReceipt? ReadCore(string idempotencyKey)
    {
        var path = GetReceiptPath(idempotencyKey);
        // A missing file means no receipt yet, and callers get null.
        if (!File.Exists(path)) return null;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan);
            // The size is checked before parsing, so an oversized file is refused without being
            // deserialized.
            if (stream.Length > MaximumReceiptBytes) throw new UploadTransportException("cloud_upload_journal_invalid", false);
            // A file holding the JSON literal null deserializes to null and is treated as invalid,
            // like malformed JSON below.
            return JsonSerializer.Deserialize<ContaboUploadReceipt>(stream) ?? throw new UploadTransportException("cloud_upload_journal_invalid", false);
        }
        catch (JsonException) { throw new UploadTransportException("cloud_upload_journal_invalid", false); }
    }

    /// <summary>
    /// The hash is compared ignoring case and the object key exactly; UploadId, state and part
    /// count are not part of identity.
    /// </summary>
    private static bool SameIdentity(ContaboUploadReceipt left, ContaboUploadReceipt right) =>
        string.Equals(left.ContentSha256, right.ContentSha256, StringComparison.OrdinalIgnoreCase)
        && left.FileSizeBytes == right.FileSizeBytes
        && string.Equals(left.ObjectKey, right.ObjectKey, StringComparison.Ordinal);

    /// <summary>
    /// Lower-casing maps keys that differ only in case to the same file.
    /// </summary>
    private string GetReceiptPath(string idempotencyKey) =>
        Path.Combine(_directory, idempotencyKey.ToLowerInvariant() + ".contabo.json");
}
