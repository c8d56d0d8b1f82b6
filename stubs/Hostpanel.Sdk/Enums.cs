// Stand-in for the hosting panel's SDK: the enums a plug-in answers with.
namespace Hostpanel.Sdk.Plugins.Enums;

public enum PanelRefusalReason
{
    UnsupportedPanelOperation,
    AccessDenied,
    ServiceSuspended,
    InvalidState,
    InvalidInstanceName,
    UnknownPlan,
    UnknownImage,
    DeployFailed,
    Validation,
}

public enum PanelConnectionOutcome
{
    NotConfigured,
    AuthenticationFailed,
    ConnectionFailed,
}

public enum PanelAccountStatus
{
    Active,
    Suspended,
}

public enum VirtualServerPowerState
{
    On,
    Off,
    Installing,
    Suspended,
}
