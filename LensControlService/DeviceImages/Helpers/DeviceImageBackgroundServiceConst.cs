/*
 * String constants for the image service, including the folder name under program data and the
 * prefix marking local media URLs.
 */
namespace LensControlService.DeviceImages.Helpers;

public class DeviceImageBackgroundServiceConst
{
    public const string PRODUCT_IMAGES_FOLDER = "device-images";
    /// <summary>
    /// The downloader prepends this to local paths, and FileExists strips it to get back to the
    /// path.
    /// </summary>
    public const string MEDIA_PREFIX = "media:///";
    public const string PRIORITY = "priority";
    public const string NO_DEVICE_IMAGE = "no-device-image.svg";
    public const string ASSETS_FOLDER = "assets";
}
