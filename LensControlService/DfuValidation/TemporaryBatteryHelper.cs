namespace LensControlService.DfuValidation
{
    public static class TemporaryBatteryHelper
    {
        /// <summary>
        /// A level of 50 or more is ready, so 49 is not.
        /// </summary>
        private const long BatterySufficientForDFULevel = 50;

        public static bool IsSufficientLevel(long batteryLevel)
        {
            return batteryLevel >= BatterySufficientForDFULevel;
        }
    }
}
