/*
 * Shared upload types: a destination path, a transport health result built through its two factory
 * methods, and helpers that check and normalize 64-character hexadecimal keys.
 */
namespace OblaVo.Core.Uploads;

public sealed record UploadDestination
{
    public required string RelativePath { get; init; }
}

public sealed record UploadTransportHealth
{
    public required bool IsAvailable { get; init; }
    public TimeSpan? RetryAfter { get; init; }
    public string? FailureCode { get; init; }

    public static UploadTransportHealth Available() => new() { IsAvailable = true };
    public static UploadTransportHealth Unavailable(string? failureCode = null, TimeSpan? retryAfter = null) =>
        new() { IsAvailable = false, FailureCode = failureCode, RetryAfter = retryAfter };
}

public static class UploadKeyFormat
{
    /// <summary>
    /// Upper- and lower-case hex digits both pass; there is no trimming here, so a padded key fails
    /// until Normalize is applied.
    /// </summary>
    public static bool IsSha256(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length == 64 && value.All(Uri.IsHexDigit);

    public static string Normalize(string value) => value.Trim().ToLowerInvariant();
}
