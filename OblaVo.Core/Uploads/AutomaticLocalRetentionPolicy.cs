/*
 * Works out when a confirmed item becomes eligible under a delay of at least 24 hours: the delay
 * is added to the confirmation time, or subtracted from now to get a cutoff. Inputs are converted
 * to UTC, and results that would overflow return null.
 */
namespace OblaVo.Core.Uploads;

public static class AutomaticLocalRetentionPolicy
{
    public static readonly TimeSpan MinimumRetention = TimeSpan.FromHours(24);

    public static TimeSpan GetEffectiveDelay(TimeSpan? configuredDelay = null)
    {
        var delay = configuredDelay ?? TimeSpan.Zero;
        // Null, zero, negative or short delays become 24 hours; 36 hours stays 36.
        return delay > MinimumRetention ? delay : MinimumRetention;
    }

    public static DateTimeOffset? GetEligibleUtc(DateTimeOffset? confirmedUtc, TimeSpan? configuredDelay = null)
    {
        if (confirmedUtc is not { } confirmed)
        {
            return null;
        }

        var confirmedCanonicalUtc = confirmed.ToUniversalTime();
        var delay = GetEffectiveDelay(configuredDelay);
        // Comparing against the remaining ticks means this check cannot itself overflow.
        if (delay.Ticks > DateTimeOffset.MaxValue.Ticks - confirmedCanonicalUtc.Ticks)
        {
            return null;
        }

        return confirmedCanonicalUtc.Add(delay);
    }

    public static DateTimeOffset? GetConfirmationCutoffUtc(
        DateTimeOffset utcNow,
        TimeSpan? configuredDelay = null)
    {
        var utcNowCanonicalUtc = utcNow.ToUniversalTime();
        var delay = GetEffectiveDelay(configuredDelay);
        // Null when now is less than one delay after DateTimeOffset.MinValue, so no cutoff exists.
        return utcNowCanonicalUtc.Ticks < delay.Ticks
            ? null
            : utcNowCanonicalUtc.Subtract(delay);
    }

    public static bool IsEligible(
        DateTimeOffset? confirmedUtc,
        DateTimeOffset utcNow,
        TimeSpan? configuredDelay = null)
    {
        var utcNowCanonicalUtc = utcNow.ToUniversalTime();
        // A null confirmation or an overflowing deadline gives false.
        return GetEligibleUtc(confirmedUtc, configuredDelay) is { } eligibleUtc
            && utcNowCanonicalUtc >= eligibleUtc;
    }
}
