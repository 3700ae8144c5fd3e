/*
 * Exercises NetSapiensProvider sign-in, token handling, MFA, profiles, policies, configuration and
 * credentials, and RestClient's contact calls, against the server. Tokens live in
 * Preferences.Default under a tag built per user and server. The tests edit that tag directly to
 * force expiry or rejection. Console.SetIn supplies the MFA code the provider reads from standard
 * input. Changed branding settings are reset in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Device.NetSapiens;
using Device.NetSapiens.Client;
using UC.Common.Branding;
using UC.Common.Core;
using UC.Common.Device;
using UC.Common.Exceptions;
using UC.Common.Preferences;
using Xunit;

[Collection("server")]
public class ProviderTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test starts with a fresh provider.
    /// </summary>
    private readonly NetSapiensProvider _provider = new NetSapiensProvider();

    private static string Tag(string user) => NetSapiensProvider.CreatePrefTag(user + "@uc.example", Servers.Url);

    [Fact]
    public async Task SignInKeepsTheTokenRefreshesItWhenExpiredAndSignsInAgainWhenRejected()
    {
        var creds = Host.Creds("1004", "dave-pass");
        await _provider.GetUserProfile(creds);
        var first = NetSapiensProvider.GetAccessToken(creds.Username, creds.Server);
        Assert.False(string.IsNullOrEmpty(first.Value));

        // Setting the expiry one minute in the past makes the next GetUserProfile refresh the
        // token instead of reusing it.
        Preferences.Default.SetDateTime(Branding.NetSapiensConfigKey.ExpiresIn, DateTime.UtcNow.AddMinutes(-1), Tag("1004"));
        await _provider.GetUserProfile(creds);
        var refreshed = NetSapiensProvider.GetAccessToken(creds.Username, creds.Server);
        // A refresh must yield a different token value that is not yet expired.
        Assert.NotEqual(first.Value, refreshed.Value);
        Assert.False(refreshed.IsExpired);

        // The stored token is replaced by one the server does not know. The provider is then
        // expected to sign in again with the password and store a new token.
        Preferences.Default.SetString(Branding.NetSapiensConfigKey.AccessToken, "unknown-token", Tag("1004"));
        Assert.Equal("1004", (await _provider.GetUserProfile(creds)).InternalTel);
        Assert.NotEqual("unknown-token", NetSapiensProvider.GetAccessToken(creds.Username, creds.Server).Value);
    }

    [Fact]
    public async Task MfaCodeIsAskedFromTheUser()
    {
        // User 1002's sign-in asks for an MFA code, and the provider reads it as a line from
        // standard input.
        Console.SetIn(new StringReader("246810\n"));
        Assert.Equal("Bob Jones", (await _provider.GetUserProfile(Host.Creds("1002", "bob-pass"))).Name);
    }

    [Fact]
    public async Task WrongPasswordOrMfaCodeIsInvalidCredentials()
    {
        var wrongPassword = await Assert.ThrowsAsync<AuthoritiveFailureException>(() => _provider.GetUserProfile(Host.Creds("1003", "wrong")));
        Assert.Equal(AuthoritiveFailureException.FailureType.InvalidCredentials, wrongPassword.Failure);

        // The stored token for 1002 is cleared so the provider must sign in with the password
        // again and ask for a code, instead of reusing a token from an earlier test.
        Preferences.Default.SetString(Branding.NetSapiensConfigKey.AccessToken, null, Tag("1002"));
        // This code is not accepted, and the failure maps to InvalidCredentials just like a wrong
        // password.
        Console.SetIn(new StringReader("000000\n"));
        var wrongCode = await Assert.ThrowsAsync<AuthoritiveFailureException>(() => _provider.GetUserProfile(Host.Creds("1002", "bob-pass")));
        Assert.Equal(AuthoritiveFailureException.FailureType.InvalidCredentials, wrongCode.Failure);
    }

    [Fact]
    public async Task UserProfile()
    {
        var profile = await _provider.GetUserProfile(Host.Creds("1001", "alice-pass"));

        // ExternalTel keeps the "sip:" scheme, while InternalTel is the bare extension.
        Assert.Equal(("Alice Smith", "Sales", "1001", "sip:12125551001", "alice.smith@uc.example"),
            (profile.Name, profile.Department, profile.InternalTel, profile.ExternalTel, profile.Email));
    }

    [Fact]
    public async Task DeviceProfilesHoldTheRegisteredEndpointsTheVideoDeviceAndTheSuffixDevice()
    {
        var creds = Host.Creds("1001", "alice-pass");
        var profiles = await _provider.GetDeviceProfiles(creds);

        // The first profile is expected to be the SIP device carrying the registered endpoints.
        var sip = profiles[0];
        Assert.Equal((DeviceType.Sip, "uc.example", "1001"), (sip.DeviceType, sip.Domain, sip.Extension));
        Assert.Equal(new[] { "sip:1001mac@uc.example", "sip:1001wp@uc.example" }, sip.DialingEndpoints.Select(e => e.Aor).OrderBy(a => a));
        Assert.Contains(profiles, p => p.DeviceType == DeviceType.VideoSnapTo && p.Id == "sip:1001vid@uc.example");
        var suffix = profiles.Single(p => p.DeviceType == DeviceType.Snapdragon);
        // Without an assigned PBX setting, the suffix device is named extension plus "uc" and uses
        // ndp.uc.example on port 5060.
        Assert.Equal(("1001uc", "ndp.uc.example", 5060), (suffix.Username, suffix.Server, suffix.Port));

        var again = await _provider.GetDeviceProfiles(creds);
        // A second fetch returns the same password, so the existing suffix device is reused rather
        // than created again.
        Assert.Equal(suffix.Password, again.Single(p => p.DeviceType == DeviceType.Snapdragon).Password);

        // With "host:port" in AssignedPBXServer, a device created now takes that host and port.
        // For example, pbx.uc.example:5080 gives server pbx.uc.example and port 5080.
        Branding.Current.Set(Branding.EnvironmentSetting.AssignedPBXServer, "pbx.uc.example:5080");
        try
        {
            var created = (await _provider.GetDeviceProfiles(Host.Creds("1004", "dave-pass"))).Single(p => p.DeviceType == DeviceType.Snapdragon);
            Assert.Equal(("1004uc", "pbx.uc.example", 5080), (created.Username, created.Server, created.Port));
        }
        finally
        {
            Branding.Current.Set(Branding.EnvironmentSetting.AssignedPBXServer, null);
        }
    }

    [Fact]
    public async Task PoliciesAndCountry()
    {
        var policies = await _provider.GetPolicies(Host.Creds("1001", "alice-pass"), null);

        // The order of the policies is checked as well as their ids.
        Assert.Equal(new[] { Policies.Free, Policies.Voicemail, Policies.Unlimited, Policies.Parking, Policies.PublicAddress }, policies.Select(p => p.Id));
        Assert.DoesNotContain(policies, p => p.IsActive);
        // GetCountry returns the DE default only for the DE key; any other key, such as
        // "elsewhere", gets the US default.
        Assert.Equal(Branding.RegionalSetting.DeviceImportDEPrefixDefaultValue, NetSapiensProvider.GetCountry(Branding.RegionalSetting.DeviceImportDEPrefixKey));
        Assert.Equal(Branding.RegionalSetting.DeviceImportUSPrefixDefaultValue, NetSapiensProvider.GetCountry("elsewhere"));
    }

    [Fact]
    public async Task ConfigurationIsReadChangedSavedAndDiscarded()
    {
        var creds = Host.Creds("1003", "carol-pass");
        await _provider.InitializeConfig(creds, null);
        Assert.Equal("light", _provider.GetOrAddItem("theme").Value);

        _provider.GetOrAddItem("theme").Value = "blue";
        // Only the theme change is saved; the ringtone change after it stays pending.
        await _provider.SaveConfig();
        _provider.GetOrAddItem("ringtone").Value = "bells";
        // Discarding drops the unsaved ringtone value, so it reads "default" again.
        await _provider.DiscardChanges();
        Assert.Equal("default", _provider.GetOrAddItem("ringtone").Value);

        // A new provider re-reads from the server, showing that the saved theme persisted and the
        // discarded ringtone did not.
        var reread = new NetSapiensProvider();
        await reread.InitializeConfig(creds, null);
        Assert.Equal(new[] { "ringtone=default", "theme=blue" }, reread.Items.Select(i => $"{i.Key}={i.Value}").OrderBy(i => i));
    }

    [Fact]
    public async Task CredentialsCarryTheLicensingUserWhenIntercomInfoIsOff()
    {
        var creds = Host.Creds("1001", "alice-pass");
        // With the default branding, no licensing username is supplied.
        Assert.Null((await _provider.ProvideCredentials(creds, null, false)).LicensingUsername);

        Branding.Current.Set(Branding.DeviceSetting.AddIntercomInfo, "false");
        try
        {
            var provided = await _provider.ProvideCredentials(creds, null, false);
            Assert.Equal(("1001@uc.example", "1001@uc.example"), (provided.Username, provided.LicensingUsername));
        }
        finally
        {
            Branding.Current.Set(Branding.DeviceSetting.AddIntercomInfo, null);
        }
    }

    [Fact]
    public async Task ContactsAreCreatedUpdatedReadAndDeleted()
    {
        var uri = await NetSapiensUriProvider.Create(Servers.Url);
        // Without a lookup name the provider has one URL, and MoveNext(false) makes it the BaseUri
        // before Authenticate uses it.
        uri.MoveNext(false);
        // User 1004 is not asked for an MFA code, so the callback just returns null.
        using var client = await RestClient.Authenticate("1004@uc.example", "dave-pass", "uc-desktop", "uc-secret", uri, () => Task.FromResult<string>(null));

        // Without a contactId the call creates a new contact, whose id is used for the update and
        // delete.
        var created = await client.CreateOrUpdateContact("1004", "Gina", "Gray", cellPhone: "5550101");
        // Passing the id updates the existing contact. The cell phone set on creation is still
        // expected afterwards even though this call omits it.
        await client.CreateOrUpdateContact("1004", "Gina", "Grey", email: "gina@example.test", contactId: created.ContactId);
        var contact = (await client.ReadContacts("1004", false)).Single(c => c.ContactId == created.ContactId);
        Assert.Equal(("Grey", "5550101", "gina@example.test"), (contact.LastName, contact.CellPhone, contact.Email));

        await client.DeleteContact("1004", "Gina", "Grey", created.ContactId);
        // After the delete, a fresh read must no longer list the contact.
        Assert.DoesNotContain(await client.ReadContacts("1004", false), c => c.ContactId == created.ContactId);
    }
}
