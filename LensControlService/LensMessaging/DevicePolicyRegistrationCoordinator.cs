using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Utilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace LensControlService.LensMessaging;

/// <summary>
/// Handles registration for Device Policy messages
/// </summary>
internal class DevicePolicyRegistrationCoordinator: IDisposable
  {
    /// <summary>
    /// Registrations move from ongoing (Pending, then WaitingForResponse) to completed when the
    /// cloud answers; both maps are keyed by device id, so a device has at most one entry in each.
    /// </summary>
    private readonly ILogger<DevicePolicyRegistrationCoordinator> logger;
    /// <summary>
    /// HTTP status code indicating device policy registration was successful but no Policy Apply Message will be delivered since no policy is in place.
    /// </summary>
    readonly int devicePolicyRegistrationSuccessButNoPolicyCode = 204;

    /// <summary>
    /// 200 and 204 both count as Registered; any other response code marks the registration Failed.
    /// </summary>
    private readonly int devicePolicyRegistrationSuccessCode = 200;
    private bool disposed;
    private readonly TimeSpan loopInterval = TimeSpan.FromSeconds(3);
    private readonly TimeSpan responseTimeout = TimeSpan.FromSeconds(60);
    private bool registrationTaskStarted;

    /// <summary>
    /// ongoing is read and replaced from both the loop task and the response handlers, which is why
    /// concurrent dictionaries are used.
    /// </summary>
    private readonly ConcurrentDictionary<string, RegistrationData> ongoing = new();
    private readonly ConcurrentDictionary<string, RegistrationData> completed = new();
    private Task registrationTask = Task.CompletedTask;
    private CancellationTokenSource cancellation = new();
    public event Action<Guid, string, string>? RequestSendingRegistrationMessage;

    public event Action<string>? RequestDfuScheduleWhenNoPolicyInPlace;

    public DevicePolicyRegistrationCoordinator(ILogger<DevicePolicyRegistrationCoordinator> logger, IConfiguration configuration)
    {
      this.logger = logger;
      // The defaults match the field initializers, so a missing setting keeps a 3 second loop and
      // a 60 second response timeout.
      double loopIntervalInSeconds = configuration.GetValue("Lens:PolicyRegistration:LoopIntervalInSeconds", 3.0);
      loopInterval = TimeSpan.FromSeconds(loopIntervalInSeconds);
      double responseTimeoutInSeconds = configuration.GetValue("Lens:PolicyRegistration:ResponseTimeoutInSeconds", 60.0);
      responseTimeout = TimeSpan.FromSeconds(responseTimeoutInSeconds);
    }

    public void Start()
    {
      if (registrationTaskStarted)
      {
        if (logger.IsEnabled(LogLevel.Information))
        {
          logger.LogInformation("Not Starting new registration task for DevicePolicyRegistrationCoordinator as it is already started");
        }
        return;
      }
      // The flag is set before the task runs, so a second Start call made right away returns early
      // instead of starting a second loop.
      registrationTaskStarted = true;
      // Each start gets a new token source, because a source that has been cancelled cannot be
      // reset.
      cancellation = new CancellationTokenSource();
      registrationTask = Task.Run(async () =>
        {
          while (true)
          {
            if (cancellation.IsCancellationRequested)
            {
              break;
            }

            try
            {
              // This call is synchronous, so any exception from it, including one thrown by an
              // event subscriber, is caught here and the loop keeps running unless cancellation
              // was requested.
              LoopRegisterForPolicyChangesAsync();
            }
            catch
            {
              if (cancellation.IsCancellationRequested)
              {
                break;
              }
            }

            try
            {
              // Cancelling the token ends the wait at once, so Stop does not have to wait out a
              // full loop interval.
              await Task.Delay(loopInterval, cancellation.Token);
            }
            catch
            {
              // Cancellation token triggered while waiting
              if (cancellation.IsCancellationRequested)
              {
                break;
              }
            }
          }

          // Cleared when the loop ends, so Start can run the loop again after a Stop.
          registrationTaskStarted = false;
        });
    }

    public void Stop()
    {
      // Both maps are cleared, so after a restart every device has to be scheduled again before it
      // registers.
      ongoing.Clear();
      completed.Clear();
      cancellation.Cancel();
      // This blocks the caller until the loop has exited.
      registrationTask.Wait();
    }

    /// <summary>
    /// Schedules devices for device policy registration.
    /// When first time connecting to lens all devices are scheduled for policy registration.
    /// </summary>
    public void ScheduleDevices(List<DeviceInfoStateEntityData> devices)
    {
      devices.ForEach(d => ScheduleDevice(d.DeviceId, d.ProductId, d.Connected));
    }

    public void ScheduleDevice(DeviceInfoUpdateData device)
    {
      ScheduleDevice(device.DeviceId, device.ProductId, device.Connected);
    }

    public void HandleLensCloudResponse(Guid frameId, int responseCode)
    {
      var status = (responseCode == devicePolicyRegistrationSuccessCode || responseCode == devicePolicyRegistrationSuccessButNoPolicyCode) ?
        DevicePolicyRegistrationStatus.Registered : DevicePolicyRegistrationStatus.Failed;

      // Looking for registrations in both ongoing and completed dictionaries as the registration could have been completed
      // as a result of connect event or request of current policy. If none found we can ignore the response.
      var registration = ongoing.Values.FirstOrDefault(x => x.FrameId == frameId) ?? completed.Values.FirstOrDefault(x => x.FrameId == frameId);
      if (registration == null)
      {
        return;
      }

      // The record is replaced with a copy, so the Registered or Failed status and the response
      // time are stored in completed under the device id.
      var completedRegistration = registration with { Status = status, Timestamp = DateTime.UtcNow };
      completed[registration.DeviceId] = completedRegistration;
      ongoing.TryRemove(registration.DeviceId, out _);

      // This runs after the move to completed, because the no-policy handler only searches
      // completed.
      if (responseCode == devicePolicyRegistrationSuccessButNoPolicyCode)
      {
        HandleNoPolicyDfuResponseCode(frameId);
      }
    }

    private void ScheduleDevice(string deviceId, string lensProductId, bool connected)
    {
      if (logger.IsEnabled(LogLevel.Information))
      {
        logger.LogInformation("ScheduleDevice: {DeviceId} product id: {ProductId} connected: {Connected}", deviceId, lensProductId, connected);
      }
      // Offline devices are not tracked at all, so they must be scheduled again once they connect.
      if (!connected)
      {
        // No need to register for policies for offline devices
        return;
      }

      // Only a Registered result stops a new registration; a Failed entry in completed lets the
      // device be scheduled again with a new frame id.
      if (completed.TryGetValue(deviceId, out var completedRegistration) && completedRegistration.Status == DevicePolicyRegistrationStatus.Registered)
      {
        if (logger.IsEnabled(LogLevel.Debug))
        {
          logger.LogDebug("Device {DeviceId} already registered for policy updates. Skipping re-registration.", deviceId);
        }

        return;
      }

      if (ongoing.ContainsKey(deviceId))
      {
        // Already on going for the device
        return;
      }

      // DateTime.MinValue is never compared while the status is Pending; the loop stamps the real
      // send time when it moves the entry to WaitingForResponse.
      ongoing.TryAdd(deviceId, new RegistrationData
      {
        DeviceId = deviceId,
        LensProductId = lensProductId,
        FrameId = Guid.NewGuid(),
        Status = DevicePolicyRegistrationStatus.Pending,
        Timestamp = DateTime.MinValue
      });
    }

    /// <summary>
    /// Retries reuse the same frame id, so a late answer to an earlier send still matches. For
    /// example, with a 60 second timeout, a request sent at 10:00:00 is sent again on the first
    /// pass after 10:01:00.
    /// </summary>
    private void LoopRegisterForPolicyChangesAsync()
    {
      // Handle timed out requests
      foreach (var registration in ongoing.Values
                 .Where(r =>
                   r.Status == DevicePolicyRegistrationStatus.WaitingForResponse && r.Timestamp.Add(responseTimeout) < DateTime.UtcNow))
      {
        if (logger.IsEnabled(LogLevel.Information))
        {
          logger.LogInformation("Retrying policy registration for {DeviceId}", registration.DeviceId);
        }

        RequestSendingRegistrationMessage?.Invoke(registration.FrameId, registration.DeviceId, registration.LensProductId);
        UpdateRegistrationStatusAndTimestamp(registration, DevicePolicyRegistrationStatus.WaitingForResponse, DateTime.UtcNow);
      }

      // Handle new waiting
      foreach (var registration in ongoing.Values.Where(r => r.Status == DevicePolicyRegistrationStatus.Pending))
      {
        if (logger.IsEnabled(LogLevel.Information))
        {
          logger.LogInformation("Registering for policy updates for {DeviceId}", registration.DeviceId);
        }

        RequestSendingRegistrationMessage?.Invoke(registration.FrameId, registration.DeviceId, registration.LensProductId);
        UpdateRegistrationStatusAndTimestamp(registration, DevicePolicyRegistrationStatus.WaitingForResponse, DateTime.UtcNow);
      }
    }

    private void UpdateRegistrationStatus(RegistrationData registration, DevicePolicyRegistrationStatus status)
    {
      ongoing[registration.DeviceId] = registration with { Status = status };
    }

    private void UpdateRegistrationStatusAndTimestamp(RegistrationData registration, DevicePolicyRegistrationStatus status, DateTime timestamp)
    {
      ongoing[registration.DeviceId] = registration with { Status = status, Timestamp = timestamp };
    }

    /// <summary>
    /// Retrieves a device from the ongoing device policy registration.
    /// </summary>
    /// <param name="frameId">Corresponding frameId used for the registration request.</param>
    /// <returns>
    /// The device policy registration data associated with the given frameId
    /// or null if no device was found.
    /// </returns>
    public RegistrationData? GetDeviceRegistrationData(Guid frameId)
    {
      // This searches ongoing only, so it returns null once a response has moved the registration
      // to completed.
      return ongoing.Values.FirstOrDefault(x => x.FrameId == frameId);
    }

    /// <summary>
    /// Handles the response code for device policy registration with no policy in place.
    /// This method is called when a message containing a DevicePolicyRegistrationSuccessButNoPolicyCode is received.
    /// It triggers the RequestDfuScheduleWhenNoPolicyInPlace event to schedule a firmware update for the device.
    /// </summary>
    /// <remarks>
    /// This method is specifically for handling the case where a device policy registration has succeeded,
    /// but no policy is currently in place for the device.
    /// </remarks>
    public void HandleNoPolicyDfuResponseCode(Guid frameId)
    {
      // At this time, device policy registration status is completed
      RegistrationData? registration = completed.Values.FirstOrDefault(x => x.FrameId == frameId);
      if (registration == null)
      {
        return;
      }

      RequestDfuScheduleWhenNoPolicyInPlace?.Invoke(registration.DeviceId);
    }

    /// <summary>
    /// Ask current policies for the connected devices.
    /// </summary>
    /// <param name="devices"></param>
    public void AskForPoliciesForConnectedDevices(IEnumerable<KeyValuePair<string, string>> devices)
    {
      foreach (var (deviceId, productId) in devices)
      {
        if (logger.IsEnabled(LogLevel.Information))
        {
          logger.LogInformation("AskForPoliciesForConnectedDevices: devices: {DeviceId} product id: {ProductId}", deviceId, productId);
        }
        // Removing the completed entry lets a device that is already registered be scheduled
        // again, so the cloud is asked for its current policy.
        completed.TryRemove(deviceId, out _);
        ScheduleDevice(deviceId, productId, true);
      }
    }


    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (disposed)
      {
        return;
      }

      if (disposing)
      {
        // This cancels the loop but does not wait for it to finish; Stop is the method that waits.
        cancellation?.Cancel();
        cancellation?.Dispose();
      }

      // Set the disposed flag to true after disposing resources
      disposed = true;
    }
  }
