/*
 * Keeps the current softphones in a concurrent map keyed by Id. It raises an event after each
 * registration batch or accepted status update, so a subscriber can republish the resulting state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using LensControlService.Events.Data;
using Microsoft.Extensions.Logging;

namespace LensControlService.CallControl.Softphone.Registry;

public class SoftphoneRegistry : ISoftphoneRegistry
{
    private readonly ILogger<SoftphoneRegistry> logger;

    private readonly ConcurrentDictionary<string, SoftphoneData> softphones = new();
    public event Action<List<SoftphoneData>> SoftphonesRegistered;
    public event Action<SoftphoneData> SoftphoneStatusChanged;

    public SoftphoneRegistry(ILogger<SoftphoneRegistry> logger)
    {
        this.logger = logger;
    }

    public void RegisterSoftphones(List<SoftphoneData> softphones)
    {
        softphones.ForEach(softphone =>
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation($"Registering softphone {softphone.DisplayName}");
            }
            this.softphones[softphone.Id] = softphone;
        });

        // Passes a snapshot of every registered softphone, not only this batch, so an empty list
        // still raises the event with the existing set.
        SoftphonesRegistered?.Invoke(this.softphones.Values.ToList());
    }

    public void UpdateSoftphone(SoftphoneData softphone)
    {
        var softphoneId = softphone.Id;

        // Unknown Ids are dropped here without raising SoftphoneStatusChanged.
        if (!softphones.ContainsKey(softphoneId))
        {
            if (logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning($"Softphone {softphone.DisplayName} is not registered");
            }

            return;
        }

        // Only Enabled and Connected come from the request. Every other field keeps its registered
        // value.
        softphones[softphoneId] = softphones[softphoneId] with { Enabled = softphone.Enabled, Connected = softphone.Connected };

        SoftphoneStatusChanged?.Invoke(softphones[softphoneId]);
    }
}
