/*
 * Declares a device identifier that can be read or set as a property, or resolved asynchronously.
 */
using System.Threading.Tasks;

public interface IDeviceIdResolver
{
    string DeviceId { get; set; }

    Task<string> ResolveDeviceIdAsync();
}
