/*
 * Holds shared string constants: two folder names, a media URI prefix, two device-setting tag
 * keys, four form-factor values, a priority key and an SVG image file name.
 */
namespace LensControlService.DeviceImages.Helpers
{
    public class DeviceImageBackgroundServiceConsts
    {
        public const string PRODUCT_IMAGES_FOLDER = "device-images";
        /// <summary>
        /// With three slashes, the authority part is empty, so a path appended directly forms the
        /// rest.
        /// </summary>
        public const string MEDIA_PREFIX = "media:///";
        public const string DEVICE_SETTING_TAG_KEY_FORM_FACTOR = "FORM_FACTOR";
        public const string DEVICE_SETTING_TAG_KEY_COLOR = "COLOR";
        /// <summary>
        /// The form-factor values start here.
        /// </summary>
        public const string DEVICE_SETTING_FORM_FACTOR_HIGHEST_PRIORITY = "HIGHEST_PRIORITY";
        public const string DEVICE_SETTING_FORM_FACTOR_LEFT = "LEFT";
        public const string DEVICE_SETTING_FORM_FACTOR_RIGHT = "RIGHT";
        public const string DEVICE_SETTING_FORM_FACTOR_PAIR = "PAIR";
        public const string PRIORITY = "priority";

        public const string NO_DEVICE_IMAGE = "no-device-image.svg";
        public const string ASSETS_FOLDER = "assets";
    }
}
