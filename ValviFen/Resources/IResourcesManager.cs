/*
 * Maps device product ids to image file names and paths, looked up by int or string id.
 */
using System.Collections.Generic;

namespace ValviFen.Resources
{
    public interface IResourcesManager
    {
        public Dictionary<int, string> DevicePidImageFileNamePairs { get; }
        string GetDeviceImageFilePath(int? pid);
        string GetDeviceImageFilePath(string pid);
        string GetDeviceImageName(int? pid);
    }
}
