using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Obremex.Core.Licensing;

/// <summary>
/// The licence, verified offline.
///
/// Only the PUBLIC key lives here: this file can check a licence but never issue one.
/// The expiry (paidUntil) and the tenant are inside the signed part, and the clock
/// decides whether the till locks.
/// </summary>
public static class LicenseCore
{
    public enum State { None, Active, Reminder, Grace, Locked, ClockTampered }
    public sealed record Payload(long TenantId, string Slug, string PaidUntil, int GraceDays, long IssuedAt);
    public sealed record Status(State State, string? PaidUntil, int DaysLeft, int GraceLeft)
    {
        /// <summary>The one fact the till acts on. Lives here so the whole
        /// thing is testable without constructing the service.</summary>
        public bool BlocksSales => State is State.Locked or State.ClockTampered;
    }

    public const string PublicKeyB64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE9ASLvpafACRnLou1mIul+GehMZjSDpQepiB/YbSjw6DMOkolGqb18givJm2v52Z76Ycz0onPXrsW4gjW0p0kgw==";

    public const long ClockToleranceMs = 7200000;   // 2 h
    public static readonly int[] ReminderDays = { 7, 3, 1 };

    // ---- the periodic token ---------------------------------------------------

    public static Payload? VerifyToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        string[] parts = token.Trim().Split('.');
        if (parts.Length != 3 || parts[0] != "STL1") return null;

        try
        {
            byte[] payload = B64(parts[1]), sig = B64(parts[2]);
            using ECDsa ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyB64), out _);
            // IEEE P1363 is raw r||s - it will never parse as DER, so the two formats
            // cannot be confused.
            if (!ec.VerifyData(payload, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return null;

            string json = Encoding.UTF8.GetString(payload);
            string? slug = Field(json, @"""s"":""([^""]*)""");
            string? until = Field(json, @"""u"":""(\d{4}-\d{2}-\d{2})""");
            // A token without "g" gets 5 grace days. A missing "t" or "i" makes the parse throw,
            // and the catch then returns null.
            string? grace = Field(json, @"""g"":(\d+)");

            return new Payload(
                long.Parse(Field(json, @"""t"":(\d+)")!, CultureInfo.InvariantCulture),
                slug, until,
                grace is null ? 5 : int.Parse(grace, CultureInfo.InvariantCulture),
                long.Parse(Field(json, @"""i"":(\d+)")!, CultureInfo.InvariantCulture));
        }
        catch
        {
            return null;
        }
    }

    // ---- the short emergency code ---------------------------------------------

    private const string CodeAlphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private static readonly DateOnly CodeEpoch = new(2024, 1, 1);

    /// <summary>Verify a short emergency code. Returns the new paid-until date when
    /// the code was signed for this tenant, else null.</summary>
    public static string? VerifyShortCode(string? code, long tenantId, string secret)
    {
        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrEmpty(secret)) return null;

        string c = Regex.Replace(code.ToUpperInvariant(), @"[\s-]", "")
                        .Replace('O', '0').Replace('I', '1').Replace('L', '1');
        if (c.Length != 12) return null;

        ulong n = 0;
        foreach (char ch in c)
        {
            int v = CodeAlphabet.IndexOf(ch);
            if (v < 0) return null;
            // Twelve characters of five bits each pack 60 bits: the top 15 are a day count from
            // CodeEpoch, the low 45 the truncated MAC.
            n = (n << 5) | (uint)v;
        }
        // At most 32767 days after CodeEpoch, because only 15 bits remain above the MAC.
        int day = (int)(n >> 45);
        ulong mac = n & ((1UL << 45) - 1);

        using HMACSHA256 hmac = new(Encoding.UTF8.GetBytes(secret));
        byte[] want = hmac.ComputeHash(Encoding.UTF8.GetBytes("stratum-unlock|" + tenantId + "|" + day));

        // Takes the first 45 bits of the HMAC: five whole bytes (40 bits) plus the top 5 bits of
        // the sixth. This matches the width of mac.
        ulong have = ((ulong)want[0] << 37) | ((ulong)want[1] << 29) | ((ulong)want[2] << 21)
                   | ((ulong)want[3] << 13) | ((ulong)want[4] << 5) | ((uint)want[5] >> 3);
        if (!CryptographicOperations.FixedTimeEquals(BitConverter.GetBytes(have), BitConverter.GetBytes(mac)))
            return null;

        return CodeEpoch.AddDays(day).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    // ---- the clock ------------------------------------------------------------

    public static bool ClockTampered(long nowMs, long latestSeenMs)
        => nowMs < latestSeenMs - ClockToleranceMs;

    public static Status Evaluate(string? paidUntil, int graceDays, string today, bool clockTampered)
    {
        if (paidUntil is null) return new Status(State.None, null, 0, 0);
        int dl = DayNumber(paidUntil) - DayNumber(today);
        // The clock check runs before any date test, so a set-back clock blocks sales even on a
        // licence that is still paid.
        if (clockTampered) return new Status(State.ClockTampered, paidUntil, dl, 0);
        // DaysLeft 0 through 7 is Reminder, so "ends today" is still a reminder and not yet grace.
        if (dl >= 0) return new Status(dl <= ReminderDays[0] ? State.Reminder : State.Active, paidUntil, dl, 0);
        // GraceLeft counts the current day. With 5 grace days, one day late (dl -1) gives 5 and dl
        // -5 gives 1. At dl -6 the till locks.
        if (-dl <= graceDays) return new Status(State.Grace, paidUntil, dl, graceDays + dl + 1);
        return new Status(State.Locked, paidUntil, dl, 0);
    }

    /// <summary>
    /// Ordinal comparison orders dates only because both are fixed-width yyyy-MM-dd strings.
    /// </summary>
    public static string? Later(string? a, string? b) => a is null ? b : b is null ? a : (string.CompareOrdinal(a, b) < 0 ? b : a);

    public static int DayNumber(string ymd)
        => DateOnly.ParseExact(ymd, "yyyy-MM-dd", CultureInfo.InvariantCulture).DayNumber;

    private static string? Field(string json, string regex)
    {
        // Only the first match counts, so a repeated key takes its first value.
        Match m = Regex.Match(json, regex);
        return m.Success ? m.Groups[1].Value : null;
    }

    private static byte[] B64(string s)
    {
        // Turns base64url into standard base64 and pads it to a multiple of four. For example, 6
        // characters get "==" to make 8.
        s = s.Replace('-', '+').Replace('_', '/').TrimEnd('=').Trim();
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
