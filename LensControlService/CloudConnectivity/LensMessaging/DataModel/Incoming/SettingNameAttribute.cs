/*
 * Attribute carrying a settable Name string, applicable to any target.
 */
using System;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

public class SettingNameAttribute : Attribute
{
    /// <summary>
    /// Null unless set as a named argument.
    /// </summary>
    public string Name { get; set; }

    public SettingNameAttribute()
    {
    }
}
