/*
 * Defines the licence contract: two enums of feature levels and IActivation, which reports the
 * licence, its state and the limits and features it allows, and activates from an auth token or an
 * offline key.
 */
namespace ZenriVel.DotNetShared.OS.Interfaces;

public enum EnumFeatureLevel
{
    /// <summary>
    /// With no explicit values the members number from 0, so Demo is 0 and Pro is 5.
    /// </summary>
    Demo,
    Basic,
    BasicPlus,
    Standard,
    Advanced,
    Pro,
}

public enum EnumSuperStarFeatureLevel
{
    /// <summary>
    /// Numbered from 0 as well: None is 0 and NonePronSSS9Plus is 10.
    /// </summary>
    None,
    NoneBasicPlus,
    NoneAdvancedPlus,
    NoneProPlus,
    NoneProSSPlus,
    NonePronSSS1Plus,
    NonePronSSS3Plus,
    NonePronSSS5Plus,
    NonePronSSS6Plus,
    NonePronSSS8Plus,
    NonePronSSS9Plus,
}

/// <summary>
/// The licence of this installation and the features it allows.
/// </summary>
public interface IActivation
{
    string FeatureLevelName { get; }
    string LicenseName { get; }
    string LicenseKey { get; }
    bool IsActivated { get; }
    int MaxTracks { get; }
    int MaxTimingGrids { get; }
    bool EncryptSaveFiles { get; }
    bool SupportsDMXIntensity { get; }
    bool SupportsShellCommands { get; }
    bool SupportsCreatingProtectedSequences { get; }
    bool SupportsNetworkExport { get; }
    bool SupportsSubsequence { get; }
    bool SupportsShowBackgroundSequences { get; }
    bool SupportsShowStartSequences { get; }
    bool SupportsShowEndSequences { get; }
    bool SupportsShowInteractiveGroups { get; }
    bool SupportsShowOnDemand { get; }
    bool SupportsLiveShows { get; }
    bool SupportsTimecode { get; }
    bool SupportsIntensityBlobs { get; }
    bool BetaFeatureLevelBumped { get; }
    bool BetaVersionBumped { get; }
    EnumFeatureLevel FeatureLevel { get; }
    EnumSuperStarFeatureLevel SuperStarFeatureLevel { get; }
    string SuperStarFeatureLevelName { get; }
    string ComputerID { get; }
    /// <summary>
    /// A number, not text; the example prints it next to IsActivated after an activation attempt.
    /// </summary>
    int ActivationIssue { get; }

    bool ThisComputerMatchesId(string compId);

    /// <summary>
    /// The example sends values of 96 or more characters here and shorter ones to
    /// ActivateLOROffline.
    /// </summary>
    void ActivateLOR(string authToken, string licenseName, string licenseKey);

    void ActivateLOROffline(string offlineAuthKey, string licenseName, string licenseKey);

    /// <summary>
    /// Takes only the name and key; the example prints it before any activation.
    /// </summary>
    string OfflineRegistrationKey(string licenseName, string licenseKey);
}
