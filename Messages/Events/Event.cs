/*
 * Defines the event records passed over the bus through the IEvent marker. They cover pending
 * tenant invitations, client registration and unregistration, and telemetry settings for a device.
 * Most string properties start as empty strings, and the invitation list starts empty, so a new
 * instance has those set even when a sender leaves them out.
 */
using System.Collections.Immutable;
using LensControlService.LensServiceApi.Messages;

namespace LensControlService.Events;

public record TenantAccessorPendingInvitationsReceived : IEvent
{
    /// <summary>
    /// Starts as the shared empty immutable list, so an event with no invitations can still be
    /// enumerated without a null check.
    /// </summary>
    public ImmutableList<TenantAccessorPendingInvitationReceived> PendingInvitations { get; init; } = ImmutableList<TenantAccessorPendingInvitationReceived>.Empty;
}

public record TenantAccessorPendingInvitationReceived
{
    public string InvitationId { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    /// <summary>
    /// The two timestamps are nullable, so an unset time stays null rather than becoming a default
    /// date.
    /// </summary>
    public DateTime? CreatedAt { get; init; }
    public string ResourceType { get; init; } = string.Empty;
    public string ResourceId { get; init; } = string.Empty;
    public string RoleName { get; init; } = string.Empty;
    public string InvitedByAccessorId { get; init; } = string.Empty;
    public string InvitedByEmail { get; init; } = string.Empty;
    public string TenantName { get; init; } = string.Empty;
    public DateTime? AcceptedAt { get; init; }
}

public record InvitationResult(string InvitationId, string ErrorMessage);

/// <summary>
/// Has no members, so subscribers act on its type alone.
/// </summary>
public record TenantAccessorPendingInvitationsRequested : IEvent;

/// <summary>
/// Both the bus event and the service's reply to RegisterClient.
/// </summary>
public record ClientRegistered : LensClientApiMessage, IEvent
{
    public string Name { get; init; } = string.Empty;
    public string ServiceProductName { get; init; } = string.Empty;
    public string ServiceVersion { get; init; } = string.Empty;
}

/// <summary>
/// Like ClientRegistered, it carries the LensClientApiMessage members and can also be published as
/// an IEvent.
/// </summary>
public record ClientUnregistered : LensClientApiMessage, IEvent
{
    public string Name { get; init; } = string.Empty;
}

public record TelemetryZooEntityUpdateRequested : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public bool ReportsEnabled { get; init; }
    public string ReportsServer { get; init; }
}
