using System.Globalization;
using Obremex.Core.Data;

namespace Obremex.Core.Licensing;

/// <summary>
/// The till's licence: the signed token held in the settings, an optional
/// extension from a short code, and the clock floor that catches a clock set back.
/// </summary>
public static class LicenseService
{
    private static string? _cachedToken;
    private static LicenseCore.Payload? _cachedPayload;

    private static LicenseCore.Payload? Payload()
    {
        string? token = AppSettings.Current.LicenseToken;
        if (token is null) return null;
        // Verification runs once per distinct token string. A token that failed verification stays
        // cached as null until the setting changes.
        if (token != _cachedToken) { _cachedToken = token; _cachedPayload = LicenseCore.VerifyToken(token); }
        return _cachedPayload;
    }

    public static LicenseCore.Status Status()
    {
        LicenseCore.Payload? p = Payload();
        long now = DateTimeOffset.Now.ToUnixTimeMilliseconds();

        // Without a verified paid-until date the state is None, whatever the clock or a code
        // extension says.
        if (p?.PaidUntil is null) return LicenseCore.Evaluate(null, 5, Today(now), false);

        AppSettings s = AppSettings.Current;
        // The day the till treats as today is the latest of: the clock the till
        // already saw, the day the current licence was signed, and now.
        long latest = Math.Max(s.LicenseLastSeenMs, p.IssuedAt * 1000L);

        bool tampered = LicenseCore.ClockTampered(now, latest);
        // The floor only moves forward on an untampered clock, so a clock set back never lowers
        // it.
        if (!tampered && now > s.LicenseLastSeenMs + 60_000)   // at most once a minute: keep the file cool
        {
            s.LicenseLastSeenMs = now;
            s.Save();
        }
        // Today comes from the later of now and the floor, so winding the clock back within the
        // two-hour tolerance gains no days. The code extension counts only when it is later than
        // the token's date.
        return LicenseCore.Evaluate(LicenseCore.Later(p.PaidUntil, s.LicenseCodeUntil), p.GraceDays, Today(Math.Max(now, latest)), tampered);
    }

    /// <summary>The one fact the till acts on. It decides nothing itself.</summary>
    public static bool BlocksSales => Status().BlocksSales;

    /// <summary>Accept a licence handed over directly.
    ///
    /// The token is checked against the public key, so a forged one is refused, and a
    /// licence for a different business is refused too. Without the server's time, a
    /// licence older than the one already held is refused. With it, the seen clock is
    /// moved up to the server's time and any code extension is cleared.
    /// </summary>
    public static string? AcceptToken(string? token, long? serverTimeSec)
    {
        LicenseCore.Payload? p = LicenseCore.VerifyToken(token);
        if (p is null) return "That isn't a valid licence.";

        AppSettings s = AppSettings.Current;
        // The slug is compared only when both sides have one.
        if (s.TenantSlug is not null && p.Slug is not null
            && !s.TenantSlug.Equals(p.Slug, StringComparison.OrdinalIgnoreCase))
            return "That licence is for a different business.";

        LicenseCore.Payload? held = Payload();

        // With the server's time the older-token check is skipped, and the newer clock floor
        // guards instead.
        if (!serverTimeSec.HasValue && held is not null && p.IssuedAt < held.IssuedAt)
            return "This PC already has a newer licence.";

        s.LicenseToken = token!.Trim();
        long latest = Math.Max(s.LicenseLastSeenMs, p.IssuedAt * 1000L);
        if (serverTimeSec.HasValue)
        {
            latest = Math.Max(latest, serverTimeSec.Value * 1000L);
            s.LicenseCodeUntil = null;
        }
        s.LicenseLastSeenMs = latest;
        s.Save();
        return null;
    }

    /// <summary>Redeem a short emergency code. The till enters no tenant number:
    /// the code is signed for exactly one tenant - this till's own.</summary>
    public static string? UnlockWithCode(string? code)
    {
        Tenant? t = Repo.Tenant();
        // With no tenant on record the code is checked against tenant 0.
        string? until = LicenseCore.VerifyShortCode(code, t?.Id ?? 0, AppSettings.Current.Secret);
        if (until is null) return "That code isn't valid for this business. Check it and try again.";
        // The code is refused without a token, because Status reports None whenever no payload is
        // present.
        if (Payload() is null) return "This PC hasn't received its licence yet - connect to the internet once and sync.";

        AppSettings.Current.LicenseCodeUntil = until;
        AppSettings.Current.Save();
        Log.Write("licence unlocked with a code, paid until " + until);
        return null;
    }

    /// <summary>The words a shopkeeper sees. It lives here, next to the dates it turns
    /// into prose, so the wording and the arithmetic cannot drift apart.</summary>
    public static string? Describe(LicenseCore.Status s) => s.State switch
    {
        LicenseCore.State.Reminder => "Your Obremex licence "
            + (s.DaysLeft == 0 ? "ends today." : $"ends in {s.DaysLeft} day{(s.DaysLeft == 1 ? "" : "s")} ({Pretty(s.PaidUntil)}).")
            + " Please renew.",
        LicenseCore.State.Grace => $"Your Obremex licence expired on {Pretty(s.PaidUntil)}."
            + $" New sales stop in {s.GraceLeft} day{(s.GraceLeft == 1 ? "" : "s")} - please renew.",
        LicenseCore.State.Locked => "Your Obremex licence has expired - new sales are paused."
            + " Open tabs can still be closed and paid. Call 0700 000 000 to renew.",
        LicenseCore.State.ClockTampered => "This PC's date and time are behind - new sales are paused."
            + " Set the correct date and time in Windows.",
        _ => null,
    };

    public static string Pretty(string? ymd)
        => ymd is null || !DateOnly.TryParseExact(ymd, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly d)
            ? ymd ?? ""
            : d.ToString("d MMM yyyy", CultureInfo.InvariantCulture);

    private static string Today(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
