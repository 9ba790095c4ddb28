/*
 * Contract for holding softphones by Id and raising events when a set is registered or one
 * softphone's status changes.
 */
using System;
using System.Collections.Generic;
using LensControlService.Events.Data;

namespace LensControlService.CallControl.Softphone.Registry;

public interface ISoftphoneRegistry
{
    event Action<List<SoftphoneData>> SoftphonesRegistered;
    event Action<SoftphoneData> SoftphoneStatusChanged;
    void RegisterSoftphones(List<SoftphoneData> softphones);
    void UpdateSoftphone(SoftphoneData softphone);
}
