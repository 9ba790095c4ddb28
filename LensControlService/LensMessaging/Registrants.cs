/*
 * Three registrants fill in RegisterApplicationAsync for ApplicationDeviceRegistrant. Each calls a
 * GraphQL mutation, passes the success flag, error, device id, key, id scope and tenant to
 * HandleAppRegistrationResponse, and then returns the tenant id. The loginless one registers an
 * end-user device for a tenant token. The room ones register a room device, and
 * MTRApplicationRegistrant reuses that room call with tokens from protected storage and the fixed
 * type MTR.
 */
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace LensControlService.LensMessaging;

/// <summary>
/// Registers the desktop application for the tenant of a tenant token, without a signed-in user.
/// </summary>
internal class LoginlessRegistrant : ApplicationDeviceRegistrant
{
    private readonly string tenantToken;

    public LoginlessRegistrant(string tenantToken, ILogger<LoginlessRegistrant> logger, IConfiguration configuration, IGraphQlQuery graphQlQuery)
        : base(logger, configuration, graphQlQuery)
    {
        this.tenantToken = tenantToken;
    }

    protected override async Task<string> RegisterApplicationAsync(CancellationToken cancellation)
    {
        var registerModel = await GraphQlQuery.RegisterEndUserDeviceForTenantAsync(DeviceId, tenantToken, cancellation);
        var registered = registerModel.RegisterEndUserDeviceForTenant;
        HandleAppRegistrationResponse(registered.Success, registered.Error, registered.DeviceId, registered.DeviceKey, registered.IdScope, registered.TenantId);
        return registered.TenantId;
    }
}

/// <summary>
/// Registers a room system with the cloud; the room's name and mailbox come from the system
/// information, its token is given.
/// </summary>
internal class MTRLoginlessRegistrant : ApplicationDeviceRegistrant
{
    private readonly string tenantToken;
    private readonly string displayName;
    private readonly string roomType;

    public MTRLoginlessRegistrant(string tenantToken, string displayName, string roomType, ILogger<MTRLoginlessRegistrant> logger,
        IConfiguration configuration, IGraphQlQuery graphQlQuery)
        : base(logger, configuration, graphQlQuery)
    {
        this.tenantToken = tenantToken;
        this.displayName = displayName;
        this.roomType = roomType;
    }

    /// <summary>
    /// The display name goes into the mailbox slot, and the token is passed empty.
    /// </summary>
    protected override Task<string> RegisterApplicationAsync(CancellationToken cancellation) =>
        RegisterRoomAsync(displayName, string.Empty, tenantToken, roomType, cancellation);

    /// <summary>
    /// The argument order is mailbox, token, tenant token, then room type;
    /// MTRApplicationRegistrant, for example, passes systemName as the mailbox.
    /// </summary>
    protected async Task<string> RegisterRoomAsync(string sipMailbox, string token, string roomTenantToken, string type, CancellationToken cancellation)
    {
        // HandleAppRegistrationResponse sees the result before the tenant id is returned, so its
        // handling of a failed registration happens first.
        var registerModel = await GraphQlQuery.RegisterDeviceAsync(DeviceId, systemName, sipMailbox, token, roomTenantToken, type, cancellation);
        var registered = registerModel.RegisterMTRDevice;
        HandleAppRegistrationResponse(registered.Success, registered.Error, registered.DeviceId, registered.DeviceKey, registered.IdScope, registered.TenantId);
        return registered.TenantId;
    }
}

/// <summary>
/// Registers a room system with the token that its installer left in the protected storage.
/// </summary>
internal class MTRApplicationRegistrant : MTRLoginlessRegistrant
{
    private readonly IProtectedStorage protectedStorage;

    public MTRApplicationRegistrant(ILogger<MTRApplicationRegistrant> logger, IConfiguration configuration,
        IEnvironmentProvider environmentProvider, IGraphQlQuery graphQlQuery, IProtectedStorage protectedStorage)
        : base(string.Empty, string.Empty, string.Empty, logger, configuration, graphQlQuery)
    {
        this.protectedStorage = protectedStorage;
    }

    /// <summary>
    /// Both tokens are read from protected storage on every registration attempt, so a value
    /// changed there is used next time; the system name serves as the mailbox.
    /// </summary>
    protected override Task<string> RegisterApplicationAsync(CancellationToken cancellation) =>
        RegisterRoomAsync(systemName, protectedStorage.GetValue("Token"), protectedStorage.GetValue("TenantToken"), "MTR", cancellation);
}
