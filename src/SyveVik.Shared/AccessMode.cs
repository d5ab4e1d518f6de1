/*
 * Defines access levels and a response record that pairs one level with its support permissions,
 * session limits and a message.
 */
namespace SyveVik.Shared;

public enum AccessMode
{
    GuestAgentOnly,
    ConsumerClient,
    ActiveCustomer,
    TrialUser,
    ExpiredTrialIncomingOnly,
    SupportStaff
}

public sealed record AccessModeResponse(
    AccessMode AccessMode,
    bool CanReceiveSupport,
    bool CanStartOutgoingSupport,
    int MaxOutgoingSessionsPerDay,
    int MaxSessionMinutes,
    string Message);
