/*
 * Two sealed records carry navigator state: a status snapshot covering sign-in, devices and update
 * details, and a journey step pairing the current stage with its primary action and message.
 */
namespace GameNavigator.Contracts;

/// <summary>
/// The last six parameters have defaults, so a status built without them reads AuthenticationState
/// "signed-out", PlayUpdateAvailable false and PlayUpdateClass "consent-required".
/// </summary>
public sealed record NavigatorStatus(
    string Product,
    string Version,
    string DataDirectory,
    bool DatabaseReady,
    string ServerBase,
    string CanonicalBase,
    bool SignedIn,
    string? Email,
    string? CurrentDeviceId,
    IReadOnlyList<DeviceRecord> Devices,
    bool PlayReachable,
    string? PlayBase,
    string LiveState,
    string NextStep,
    string AuthenticationState = "signed-out",
    string? PlayVersion = null,
    bool PlayUpdateAvailable = false,
    string PlayUpdateClass = "consent-required",
    string? ConnectionGuidance = null,
    string? ConnectionAction = null);

/// <summary>
/// PackGuard is the only optional member and is null unless passed; every other value must be
/// supplied positionally.
/// </summary>
public sealed record NavigatorJourney(
    string Stage,
    bool SignedIn,
    string AuthenticationState,
    string LiveState,
    string? GameId,
    string? GameName,
    string? PackId,
    string? PackStatus,
    bool GameHelpAvailable,
    bool NeedsUserConfirmation,
    string PrimaryAction,
    string Message,
    bool NavigatorUpdateAvailable,
    bool PlayUpdateAvailable,
    string QuietNotice,
    GameNavigationPackGuard? PackGuard = null);
