/*
 * Registers an end-user application by calling the GraphQL end-user device registration with the
 * JWT from construction, handing the response fields to the base class handler and returning the
 * tenant id.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.CloudConnectivity.GraphQl;

namespace LensControlService.LensMessaging
{
  internal class EndUserRegistrant : ApplicationDeviceRegistrant
  {
    /// <summary>
    /// Held for the object's lifetime and sent with each registration attempt.
    /// </summary>
    private readonly string jwt;
    public EndUserRegistrant(string jwt, ILogger<EndUserRegistrant> logger, IConfiguration configuration, IGraphQlQuery graphQlQuery)
      : base(logger, configuration, graphQlQuery)
    {
      this.jwt = jwt;
    }

    protected override async Task<string> RegisterApplicationAsync(CancellationToken cancellation)
    {
      if (Logger.IsEnabled(LogLevel.Debug))
      {
        Logger.LogDebug("Trying to register end user application " + DeviceId);
      }

      var registerModel = await GraphQlQuery.RegisterEndUserDeviceAsync(jwt, DeviceId, default, cancellation);
      // The base class handler gets the success flag, error and credential fields before the
      // tenant id is returned to the caller.
      HandleAppRegistrationResponse(
        registerModel.RegisterEndUserDevice.Success,
        registerModel.RegisterEndUserDevice.Error,
        registerModel.RegisterEndUserDevice.DeviceId,
        registerModel.RegisterEndUserDevice.DeviceKey,
        registerModel.RegisterEndUserDevice.IdScope,
        registerModel.RegisterEndUserDevice.TenantId);

      return registerModel.RegisterEndUserDevice.TenantId;
    }
  }
}
