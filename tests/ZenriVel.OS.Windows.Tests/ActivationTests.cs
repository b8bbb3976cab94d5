/*
 * Checks that the activation object stays at the demo feature level whenever no valid licence is
 * present: licence details missing, stored with a junk token, passed in as junk tokens, or given a
 * wrong or malformed offline key. The constructor and Dispose both delete the shared Licensing
 * subkey under HKEY_CURRENT_USER, so each test starts with an empty licence store and leaves one
 * behind. AssertDemo holds the demo expectations in one place. The last tests check that offline
 * registration keys are stable for a name, licence key and machine, and that this machine matches
 * its own id.
 */
using System.Text.RegularExpressions;
using Microsoft.Win32;
using ZenriVel.DotNetShared.OS.Interfaces;
using ZenriVel.OS.Windows.WinActivation;

namespace ZenriVel.OS.Windows.Tests;

/// <summary>
/// The licence check stays in force: these tests use no licence key, junk tokens and junk offline
/// keys only.
/// </summary>
public sealed class ActivationTests : IDisposable
{
    /// <summary>
    /// Resolved once and used to delete the same subkey that the tests below write through
    /// LORRegistry.
    /// </summary>
    private static readonly string LicensingKey = LORRegistry.SharedSubKeyName("Licensing");

    /// <summary>
    /// Passing false makes DeleteSubKeyTree do nothing when the key is absent, which is the usual
    /// case on a clean run.
    /// </summary>
    public ActivationTests() => Registry.CurrentUser.DeleteSubKeyTree(LicensingKey, false);

    public void Dispose() => Registry.CurrentUser.DeleteSubKeyTree(LicensingKey, false);

    private static void AssertDemo(IActivation activation)
    {
        Assert.Equal("Demo", activation.FeatureLevelName);
        Assert.False(activation.IsActivated);
        Assert.Equal(2, activation.MaxTracks);
        Assert.True(activation.EncryptSaveFiles);
        // Reflection picks up every IActivation property whose name starts with Supports, so a
        // feature flag added later must also be false in demo; the property name is passed as the
        // failure message.
        Assert.All(typeof(IActivation).GetProperties().Where(p => p.Name.StartsWith("Supports")),
            p => Assert.False((bool)p.GetValue(activation)!, p.Name));
    }

    [Fact]
    public void WithoutLicenceKeyItIsDemo()
    {
        // The Licensing key was deleted in the constructor, so the reported issue must be the
        // missing registry key.
        IActivation activation = new Activation();

        AssertDemo(activation);
        Assert.Equal(Activation.ACTIVATION_ISSUE_NO_REGISTRY_KEY, activation.ActivationIssue);
    }

    [Fact]
    public void JunkTokenInRegistryStaysDemoAndWritesHints()
    {
        string licensing = LORRegistry.SharedSubKeyName("Licensing");
        // With a name and key stored, the four-character token gets the token-length issue instead
        // of the missing-key one, and the stored name and key are still read back.
        LORRegistry.SetStringValue(licensing, "LicenseName", "Alice");
        LORRegistry.SetStringValue(licensing, "LicenseKey", "KEY-1");
        LORRegistry.SetStringValue(licensing, "LicenseToken", "junk");

        var activation = new Activation();

        AssertDemo(activation);
        Assert.Equal(Activation.ACTIVATION_ISSUE_AUTH_TOKEN_LEN, activation.ActivationIssue);
        Assert.Equal(("Alice", "KEY-1"), (activation.LicenseName, activation.LicenseKey));
        // Even a failed check writes the hints subkey below Licensing: both levels are Demo, and
        // the major version is stored as a DWORD, which the registry returns as int.
        string hints = LORRegistry.SharedSubKeyName(@"Licensing\NonauthoritativeHints");
        Assert.Equal("Demo", LORRegistry.GetStringValue(hints, "UnreliablePossiblyUntrueLicenseLevel"));
        Assert.Equal("Demo", LORRegistry.GetStringValue(hints, "UnreliablePossiblyUntrueSuperStarLevel"));
        using RegistryKey key = Registry.CurrentUser.OpenSubKey(hints)!;
        Assert.IsType<int>(key.GetValue("UnreliablePossiblyUntrueVersionMajor"));
    }

    /// <summary>
    /// The first token fails at the length check. The second gets past it and fails at the HMAC
    /// comparison, so the two cases stop at different stages.
    /// </summary>
    [Theory]
    [InlineData("0123456789ABCDEF", Activation.ACTIVATION_ISSUE_AUTH_TOKEN_LEN)]
    [InlineData("0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF00112233", Activation.ACTIVATION_ISSUE_HMAC_MISMATCH)]
    public void JunkTokenActivatesNothing(string token, int issue)
    {
        var activation = new Activation();

        activation.ActivateLOR(token, "Alice", "KEY-1");

        Assert.Equal(issue, activation.ActivationIssue);
        Assert.False(activation.IsActivated);
        // A rejected token must leave nothing behind: the Licensing subkey is still absent.
        Assert.Null(Registry.CurrentUser.OpenSubKey(LicensingKey));
    }

    [Fact]
    public void WrongOrMalformedOfflineKeyActivatesNothing()
    {
        var activation = new Activation();
        // Ten groups whose check digits are right, but which are no offline key for this licence.
        string[] groups = activation.OfflineRegistrationKey("Alice", "KEY-1").Split('-');
        // Concat drops the dashes and adds the first two groups again, turning the eight groups of
        // a registration key into ten.
        string wellFormed = string.Concat(groups.Concat(groups.Take(2)));

        // The other cases are too short, contain non-hex letters, are the well-formed key shifted
        // by one character with a 0 appended to keep its length, or are empty; none of them may
        // throw or write the licence store.
        foreach (string offlineKey in new[] { wellFormed, "12345", "GGGG0GGGG0", wellFormed.Substring(1) + "0", "" })
        {
            activation.ActivateLOROffline(offlineKey, "Alice", "KEY-1");

            Assert.False(activation.IsActivated);
            Assert.Null(Registry.CurrentUser.OpenSubKey(LicensingKey));
        }
    }

    [Fact]
    public void RegistrationKeyIsFixedForNameKeyAndMachine()
    {
        var activation = new Activation();

        string key = activation.OfflineRegistrationKey("Alice", "KEY-1");

        // Eight groups of five uppercase hex digits, joined by dashes.
        Assert.Matches(new Regex("^([0-9A-F]{5}-){7}[0-9A-F]{5}$"), key);
        // A fresh instance gives the same key, so the key depends on name, licence key and
        // machine, not on per-instance state.
        Assert.Equal(key, new Activation().OfflineRegistrationKey("Alice", "KEY-1"));
        Assert.NotEqual(key, activation.OfflineRegistrationKey("Bob", "KEY-1"));
        // An empty name or licence key is refused with ArgumentNullException, not
        // ArgumentException.
        Assert.Throws<ArgumentNullException>(() => activation.OfflineRegistrationKey("", "KEY-1"));
        Assert.Throws<ArgumentNullException>(() => activation.OfflineRegistrationKey("Alice", ""));
    }

    [Fact]
    public void ThisComputerMatchesItsOwnId()
    {
        var activation = new Activation();

        Assert.True(activation.ThisComputerMatchesId(activation.ComputerID));
    }
}
