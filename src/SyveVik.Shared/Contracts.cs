/*
 * Enumerations for session lifecycle states and the two relay participant roles.
 */
namespace SyveVik.Shared;

public enum SessionStatus
{
    WaitingForSupport,
    SupportRequestReceived,
    Connected,
    Denied,
    Disconnected,
    Expired,
    Stopped
}

public enum RelayRole
{
    Customer,
    Viewer
}
