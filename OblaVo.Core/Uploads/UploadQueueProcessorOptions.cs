/*
 * Holds init-only settings for the upload queue processor, with defaults of a ten-second idle
 * poll, a five-minute lease, a thirty-minute upload timeout, batches of 64 and five preparation
 * attempts.
 */
namespace OblaVo.Core.Uploads;

/// <summary>
/// Options controlling queue polling, upload durability, and deletion safety.
/// </summary>
public sealed record UploadQueueProcessorOptions
{
    public TimeSpan IdlePollInterval { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan? RetryDelay { get; init; }
    public TimeSpan LeaseDuration { get; init; } = TimeSpan.FromMinutes(5);
    /// <summary>
    /// By default this delegate reports uploads as enabled and completes synchronously.
    /// </summary>
    public Func<CancellationToken, ValueTask<bool>> IsUploadEnabledAsync { get; init; } = static _ => ValueTask.FromResult(true);
    public Action<string>? DiagnosticSink { get; init; }
    public Func<CancellationToken, ValueTask<bool>>? IsAutomaticDeletionEnabledAsync { get; init; }
    public TimeSpan UploadTimeout { get; init; } = TimeSpan.FromMinutes(30);
    /// <summary>
    /// The default comes from the retention policy's minimum rather than a literal, so the two
    /// values stay in step.
    /// </summary>
    public TimeSpan DeletionDelay { get; init; } = AutomaticLocalRetentionPolicy.MinimumRetention;
    public int PreparationBatchSize { get; init; } = 64;
    public int MaximumPreparationAttempts { get; init; } = 5;
    public int DeletionBatchSize { get; init; } = 64;
    /// <summary>
    /// Defaults to an empty collection rather than null.
    /// </summary>
    public IReadOnlyCollection<string> AllowedDeletionRoots { get; init; } = Array.Empty<string>();
}
