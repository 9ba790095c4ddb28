/*
 * Holds update timing settings as settable doubles, each in the unit its name states; three
 * properties carry Obsolete markers.
 */
namespace LensControlService.Utilities.ConfigurationOptions
{
    public class DfuOptions
    {
        [Obsolete("This property is obsolete, mechanism using this property is no longer used")]
        public double AutomaticNewerDFUCheckRetryIntervalInSeconds { get; set; }

        [Obsolete("This property is obsolete, mechanism using this property is no longer used")]
        public double AutomaticNewerDFUCheckAllowedForceIntervalInSeconds { get; set; }

        [Obsolete("This property is obsolete, mechanism using this property is no longer used")]
        public double AutomaticNewerDFUCheckMinimumIntervalInSeconds { get; set; }

        public double DisableValnenexServicesRetryTimeIntervalInSeconds { get; set; }

        public double WaitForDeviceSettingDataUpdateInSeconds { get; set; }

        public double PostponeDfuInHours { get; set; }

        public double PostponeSoftwareUpdateInHours { get; set; }

        /// <summary>
        /// Defaults to 30 seconds, and the check interval below defaults to 15 minutes; the
        /// properties without initializers start at 0.
        /// </summary>
        public double SilentUpdateInitialDelayInSeconds { get; set; } = 30;

        public double SilentUpdateCheckIntervalInMinutes { get; set; } = 15;

        public double AwaitForPoliciesMaxLengthInSeconds { get; set; }

        public double AwaitForPoliciesRetryIntervalInSeconds { get; set; }
    }
}
