using System.Management;

namespace LensControlService.Utilities.Wrappers.ObjectSearcher;

/// <summary>
/// A WMI query's results, behind an interface that tests can replace.
/// </summary>
public interface IManagementObjectSearcher : IDisposable
{
    IEnumerable<IManagementObject> Get();
}

/// <summary>
/// One WMI object; a property reads as its text, null when it has no value.
/// </summary>
public interface IManagementObject : IDisposable
{
    string GetPropertyValue(string propertyName);
}

public class ManagementObjectSearcherWrapper(string query) : IManagementObjectSearcher
{
    private readonly ManagementObjectSearcher searcher = new(query);

    public IEnumerable<IManagementObject> Get() => searcher.Get().Cast<ManagementObject>().Select(o => new ManagementObjectWrapper(o));

    public void Dispose() => searcher.Dispose();
}

public class ManagementObjectWrapper(ManagementObject managementObject) : IManagementObject
{
    public string GetPropertyValue(string propertyName) => managementObject[propertyName]?.ToString();

    public void Dispose() => managementObject.Dispose();
}
