using JalnoRia.Windows.Models;

namespace JalnoRia.Windows.Services;

/// <summary>
/// Keys for translated interface texts. Members carry no explicit values, so each one's number
/// follows from its position. Inserting or reordering members shifts the numbers of every later
/// key, which matters wherever keys are stored or compared numerically.
/// </summary>
public enum TextKey
{
    Connect,
    Disconnect,
    Update,
    Updating,
    Connection,
    Disconnected,
    Connected,
    Duration,
    Memory,
    Logs,
    Activity,
    Minute,
    WaitingForNetworkActivity,
    Profiles,
    NoProfileSelected,
    ValidateProfile,
    AddProfile,
    EditProfile,
    DeleteProfile,
    CollectDiagnostics,
    CollectingDiagnostics,
    DiagnosticsSaved,
    DiagnosticsFailed,
    RepairTun,
    RepairTunConfirmTitle,
    RepairTunConfirmMessage,
    RepairTunInProgress,
    RepairTunCompleted,
    RepairTunFailed,
    CheckingProfileComponents,
    ProfileComponentsUnavailable,
    ProfileComponentsReady,
    TunCurrent,
    TunExpected,
    UnexpectedVpnStop,
    InstallService,
    UpdateService,
    Installing,
    ServiceUpdateInProgress,
    ServiceUnavailable,
    ServiceUpdateRequired,
    ProfileInUse,
    ProfileInUseMessage,
    AreYouSure,
    Yes,
    No,
    AddVpnProfile,
    EditVpnProfile,
    Save,
    ProfileName,
    RemoteConfigUrl,
    Cancel,
    InvalidHttpsProfileUrl,
    UpdateInstalled,
    Ok,
    Language
}
