/*
 * Covers signing in and approval against the reference users, and the licence: none held, refused
 * tokens and codes, and the states Evaluate gives by date and clock.
 */
using Obremex.Core.Data;
using Obremex.Core.Licensing;
using Obremex.Core.Logic;
using static Obremex.Core.Licensing.LicenseCore;

namespace Obremex.Core.Tests;

public class StaffAndLicenceTests : TillTest
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test runs after its own SeedReference
    /// call.
    /// </summary>
    public StaffAndLicenceTests() => SeedReference();

    [Fact]
    public void SignIn_takes_a_PIN_a_password_or_a_PHP_hash_and_refuses_an_inactive_user()
    {
        Assert.True(Auth.SignIn(Repo.User(1)!, "1234"));
        Assert.True(Auth.SignIn(Repo.User(1)!, "boss-pass"));
        Assert.False(Auth.SignIn(Repo.User(1)!, "4321"));
        Assert.True(Auth.SignIn(Repo.User(2)!, "1111"));
        // User 4 is refused as inactive, and the name list below holds only three names.
        Assert.False(Auth.SignIn(Repo.User(4)!, "3333"));
        Assert.Equal(["Ann", "Grace", "Peter"], Repo.Users().Select(u => u.Name));

        // Approval finds the user by name whatever its case, or by password alone when no name is
        // given; a waiter's PIN approves nothing.
        Assert.Equal(1, Auth.Approve("GRACE", "1234")?.Id);
        Assert.Equal(1, Auth.Approve(null, "boss-pass")?.Id);
        Assert.Null(Auth.Approve(null, "1111"));   // a waiter approves nothing
    }

    [Fact]
    public void Without_a_licence_none_is_held_and_forgeries_and_wrong_codes_are_refused()
    {
        var status = LicenseService.Status();
        Assert.Equal(State.None, status.State);
        Assert.False(LicenseService.BlocksSales);
        Assert.Null(LicenseService.Describe(status));

        Assert.Equal("That isn't a valid licence.", LicenseService.AcceptToken("STL1.Zm9yZ2Vk.Zm9yZ2Vk", null));
        AppSettings.Current.Secret = "hub-secret";
        Assert.Equal("That code isn't valid for this business. Check it and try again.", LicenseService.UnlockWithCode("ABCD-EFGH-JKMN"));
        // Both refusals leave no token and no code date in the settings, so the state stays None.
        Assert.Null(AppSettings.Current.LicenseToken);
        Assert.Null(AppSettings.Current.LicenseCodeUntil);
        Assert.Equal(State.None, LicenseService.Status().State);
    }

    [Fact]
    public void The_licence_state_follows_the_paid_until_date_and_the_clock()
    {
        Assert.Equal(State.Active, Evaluate("2026-03-20", 5, "2026-03-01", false).State);
        var reminder = Evaluate("2026-03-10", 5, "2026-03-08", false);
        Assert.Equal("Your Obremex licence ends in 2 days (10 Mar 2026). Please renew.", LicenseService.Describe(reminder));
        // Paid until 10 March: on the 8th the reminder counts 2 days left, on the 12th sales go on
        // in grace with 4 days left, and on the 16th they stop.
        var grace = Evaluate("2026-03-10", 5, "2026-03-12", false);
        Assert.Equal((State.Grace, 4, false), (grace.State, grace.GraceLeft, grace.BlocksSales));
        Assert.True(Evaluate("2026-03-10", 5, "2026-03-16", false).BlocksSales);
        Assert.True(Evaluate("2026-03-20", 5, "2026-03-01", clockTampered: true).BlocksSales);
        // A gap of the tolerance plus 1 ms between the two times counts as tampering; a gap of
        // exactly the tolerance does not.
        Assert.True(ClockTampered(0, ClockToleranceMs + 1));
        Assert.False(ClockTampered(1, ClockToleranceMs + 1));
    }
}
