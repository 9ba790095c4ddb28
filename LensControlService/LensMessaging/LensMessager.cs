/*
 * Registers this device with the lens cloud through one of four registrant kinds, keeps the
 * returned device id, key and scope in memory, and uses them to open an IoT device connection.
 * Each public Register method builds a registrant for its credential type and passes it to
 * RegisterWithLensAsync, which stores the credentials only when registration succeeds.
 * ConnectIoTAsync needs a successful registration first. It builds a DeviceClientInitializer whose
 * status callback feeds IotConnectionStateChange. Failures from registration and from connection
 * both reach FailedToConnect, each with its own error code. DisconnectIoT resets the shared device
 * client and can also clear the stored credentials.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.Utilities;
using LensControlService.LensServiceApi.Messages;
using LensControlService.CloudConnectivity.DeviceRegistration;
using LensControlService.Events;
using LensControlService.Interfaces.Database;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.LensMessaging;
using Microsoft.Azure.Devices.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace LensControlService.LensMessaging
{
  public class LensMessager : ILensMessager
  {
    private readonly ILogger<LensMessager> logger;
    private readonly ILoggerFactory loggerFactory;
    private readonly IConfiguration configuration;
    private readonly IEnvironmentProvider environmentProvider;
    private readonly IGraphQlQuery graphQlQuery;
    private readonly IProtectedStorage protectedStorage;
    private readonly IDeviceRegistration deviceRegistration;
    private readonly ILensDeviceClient lensDeviceClient;
    private readonly IKeyValueDatabase database;

    /// <summary>
    /// Together with DeviceKey and IdScope, an empty string here means the service is not
    /// registered. All three are written together in RegisterWithLensAsync and cleared together in
    /// DisconnectIoT.
    /// </summary>
    private string deviceId = string.Empty;
    private string DeviceKey { get; set; } = string.Empty;
    private string IdScope { get; set; } = string.Empty;

    /// <summary>
    /// Carries the failure reason from a registrant or from the client initializer, with
    /// RegisterRoomFailed or IoTConnectionFailed to show which stage failed.
    /// </summary>
    public event Action<string, ErrorCode>? FailedToConnect;

    /// <summary>
    /// Raised from the status callback that InitializeIoTClientAsync passes to the initializer.
    /// </summary>
    public event Action<ConnectionStatus>? IotConnectionStateChange;

    /// <summary>
    /// This throws until registration has stored a device id, key and scope, so callers should
    /// check IsLensRegistered first.
    /// </summary>
    public string DeviceId => IsLensRegistered ? deviceId : throw new InvalidOperationException(message: "Not registered");
    /// <summary>
    /// All three values must be non-empty. If a registrant finishes with an empty key, the service
    /// stays unregistered even though a tenant id was returned.
    /// </summary>
    public bool IsLensRegistered => !string.IsNullOrEmpty(deviceId)
                                    && !string.IsNullOrEmpty(DeviceKey)
                                    && !string.IsNullOrEmpty(IdScope);

    public LensMessager(
      ILoggerFactory loggerFactory,
      IConfiguration configuration,
      IEnvironmentProvider environmentProvider,
      IGraphQlQuery graphQlQuery,
      IProtectedStorage protectedStorage,
      IDeviceRegistration deviceRegistration,
      ILensDeviceClient lensDeviceClient,
      IKeyValueDatabase database)
    {
      // The factory is kept as well, because each registrant and initializer is created per call
      // and gets its own typed logger.
      logger = loggerFactory.CreateLogger<LensMessager>();
      this.loggerFactory = loggerFactory;
      this.configuration = configuration;
      this.environmentProvider = environmentProvider;
      this.graphQlQuery = graphQlQuery;
      this.protectedStorage = protectedStorage;
      this.deviceRegistration = deviceRegistration;
      this.lensDeviceClient = lensDeviceClient;
      this.database = database;
    }

    public async Task<string> RegisterLoginlessWithLensAsync(string tenantToken, SystemInformationData systemInformation, CancellationToken cancellationToken)
    {
      // A loginless tenant token registers without retry on error.
      var registrant = new LoginlessRegistrant(tenantToken, loggerFactory.CreateLogger<LoginlessRegistrant>(), configuration, graphQlQuery);
      return await RegisterWithLensAsync(registrant, systemInformation, false, cancellationToken);
    }

    public async Task<string> RegisterEndUserWithLensAsync(string userJWT, SystemInformationData systemInformation, CancellationToken cancellationToken)
    {
      if (logger.IsEnabled(LogLevel.Information))
      {
        logger.LogInformation("End user register to lens cloud");
      }
      var registrant = new EndUserRegistrant(userJWT, loggerFactory.CreateLogger<EndUserRegistrant>(), configuration, graphQlQuery);
      return await RegisterWithLensAsync(registrant, systemInformation, false, cancellationToken);
    }

    public async Task<string> RegisterRoomLoginlessWithLensAsync(string tenantToken,
      string mtrUserDisplayName,
      string roomType,
      SystemInformationData systemInformation,
      CancellationToken cancellationToken)
    {
      if (logger.IsEnabled(LogLevel.Information))
      {
        logger.LogInformation("Register room to lens cloud using loginless token");
      }
      var registrant = new MTRLoginlessRegistrant(tenantToken, mtrUserDisplayName, roomType, loggerFactory.CreateLogger<MTRLoginlessRegistrant>(), configuration, graphQlQuery);
      return await RegisterWithLensAsync(registrant, systemInformation, false, cancellationToken);
    }

    public async Task<string> RegisterRoomWithLensAsync(SystemInformationData systemInformation, CancellationToken cancellationToken)
    {
      if (logger.IsEnabled(LogLevel.Information))
      {
        logger.LogInformation("Room register to lens cloud");
      }
      var registrant = new MTRApplicationRegistrant(loggerFactory.CreateLogger<MTRApplicationRegistrant>(), configuration, environmentProvider, graphQlQuery, protectedStorage);
      // Only room registration through the application registrant retries on error; the other
      // registration paths pass false.
      return await RegisterWithLensAsync(registrant, systemInformation, true, cancellationToken);
    }

    /// <summary>
    /// retryOnError is passed unchanged to the registrant. The returned string is the tenant id
    /// from the registrant.
    /// </summary>
    private async Task<string> RegisterWithLensAsync(ApplicationDeviceRegistrant registrant, SystemInformationData systemInformation, bool retryOnError, CancellationToken cancellationToken)
    {
      try
      {
        // Every registrant's failure is reported as RegisterRoomFailed, including the end user and
        // loginless paths.
        registrant.Failed += reason => FailedToConnect?.Invoke(reason, ErrorCode.RegisterRoomFailed);
        // The system information is given to the registrant before registration starts.
        registrant.SetSystemInformation(systemInformation);
        // The credentials are copied only after registration completes. If registration throws,
        // the earlier values stay in place.
        var tenantId = await registrant.RegisterApplicationDeviceAsync(retryOnError, cancellationToken);

        // Reached only when registration returned without throwing, so a failed attempt leaves the
        // earlier credentials in place.
        deviceId = registrant.DeviceId;
        IdScope = registrant.IdScope;
        DeviceKey = registrant.DeviceKey;
        return tenantId;
      }
      catch (OperationCanceledException)
      {
        if (logger.IsEnabled(LogLevel.Information))
        {
          logger.LogInformation("Registering to Lens Cloud has been canceled");
        }

        // Cancellation is logged and rethrown to the caller. Other exceptions pass through without
        // being logged here.
        throw;
      }
    }

    public async Task ConnectIoTAsync(CancellationToken cancellationToken)
    {
      if (logger.IsEnabled(LogLevel.Information))
      {
        // The deviceId field is logged rather than the DeviceId property, because the property
        // throws while unregistered.
        logger.LogInformation("Connecting to IoT: {DeviceId} idScope: {IdScope} is registered: {IsLensRegistered}", deviceId, IdScope, IsLensRegistered);
      }

      // Checking here gives a clear error before any client work starts. In the unregistered
      // state, reading DeviceId below would throw anyway.
      if (!IsLensRegistered)
      {
        throw new InvalidOperationException("Cannot connect to IoT if not registered");
      }

      try
      {
        await InitializeIoTClientAsync(DeviceId, DeviceKey, IdScope, cancellationToken);
      }
      catch (OperationCanceledException)
      {
        if (logger.IsEnabled(LogLevel.Information))
        {
          logger.LogInformation("Connecting to IoT has been canceled");
        }

        throw;
      }
    }

    /// <summary>
    /// Without the reset flag the credentials are kept, so ConnectIoTAsync can reconnect without
    /// registering again.
    /// </summary>
    public void DisconnectIoT(bool resetRegistrationWithLens)
    {
      if (resetRegistrationWithLens)
      {
        // Clearing these makes IsLensRegistered false, so ConnectIoTAsync throws until a Register
        // call succeeds again.
        deviceId = string.Empty;
        DeviceKey = string.Empty;
        IdScope = string.Empty;
      }

      // The device client is reset whether or not the credentials are cleared.
      lensDeviceClient.Reset();
    }

    /// <summary>
    /// A new initializer is created for each connect, and its Failed handler is added to that
    /// instance only.
    /// </summary>
    private async Task InitializeIoTClientAsync(string deviceId, string deviceKey, string idScope, CancellationToken cancellationToken)
    {
      // The initializer works on the same lensDeviceClient, deviceRegistration and database that
      // this instance holds. DisconnectIoT resets that same client.
      var clientInitializer = new DeviceClientInitializer(
        loggerFactory.CreateLogger<DeviceClientInitializer>(),
        deviceRegistration,
        lensDeviceClient,
        database);

      // Connection failures are tagged IoTConnectionFailed, unlike registration failures.
      clientInitializer.Failed += reason => FailedToConnect?.Invoke(reason, ErrorCode.IoTConnectionFailed);

      // The initializer takes the scope first, then the id, then the key, which differs from this
      // method's parameter order. The callback logs the reason but passes only the status to
      // IotConnectionStateChange.
      await clientInitializer.InitializeDeviceClientAsync(idScope, deviceId, deviceKey, (status, reason) =>
      {
        if (logger.IsEnabled(LogLevel.Information))
        {
          logger.LogInformation("IoT connection status change, status: {Status} reason: {Reason}", status, reason);
        }
        IotConnectionStateChange?.Invoke(status);
      }, cancellationToken);
    }
  }
}
