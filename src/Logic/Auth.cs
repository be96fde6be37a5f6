using Obremex.Core.Data;

namespace Obremex.Core.Logic;

/// <summary>
/// Authentication: PIN / password checks and manager approval.
/// </summary>
public static class Auth
{
    /// <summary>
    /// Verify against a stored bcrypt hash. PHP-style "$2y$" hashes are
    /// normalised to the "$2a$" prefix that BCrypt.Net understands.
    /// </summary>
    public static bool Verify(string plain, string? phpHash)
    {
        if (string.IsNullOrEmpty(plain) || string.IsNullOrEmpty(phpHash)) return false;
        try
        {
            // Only the prefix changes; the salt and hash that follow stay the same.
            string h = phpHash.StartsWith("$2y$") ? "$2a$" + phpHash[4..] : phpHash;
            return BCrypt.Net.BCrypt.Verify(plain, h);
        }
        catch { return false; }
    }

    /// Sign-in accepts the PIN (up to 6 characters) OR the account password.
    public static bool SignIn(User u, string secret) =>
        u.IsActive && ((u.PinHash != null && secret.Length <= 6 && Verify(secret, u.PinHash))
                       || Verify(secret, u.PasswordHash));

    /// Manager approval: the first management user that matches the name (if given) and the secret.
    public static User? Approve(string? usernameOrPin, string secret) =>
        Repo.Users(activeOnly: false)
            .Where(u => u.IsManagement)
            .FirstOrDefault(u =>
                (string.IsNullOrEmpty(usernameOrPin) || string.Equals(u.Username, usernameOrPin, StringComparison.OrdinalIgnoreCase))
                && SignIn(u, secret));
}
