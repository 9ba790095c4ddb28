namespace LensControlService.DfuValidation
{
    public static class TemporaryBatteryHelper
    {
        /// <summary>
        /// Readiness flips down at 49 or less and up at 50 or more; for example 49 turns a ready
        /// device not ready, and 50 turns it ready again.
        /// </summary>
        private const long BatteryInsufficientForDFULevel = 49;
        private const long BatterySufficientForDFULevel = 50;

        /// <summary>
        /// deviceId is not used in the decision.
        /// </summary>
        public static bool HasBatteryReadinessChanged(long batteryLevel, bool previousValue, string deviceId)
        {
            return BatteryNoLongerSufficient(batteryLevel, previousValue) || BatterySufficientAgain(batteryLevel, previousValue);
        }

        public static bool IsSufficientLevel(long batteryLevel)
        {
            return batteryLevel >= BatterySufficientForDFULevel;
        }

        private static bool BatteryNoLongerSufficient(long batteryLevel, bool previousValue)
        {
            return batteryLevel <=  BatteryInsufficientForDFULevel && previousValue;
        }

        private static bool BatterySufficientAgain(long batteryLevel, bool previousValue)
        {
            return batteryLevel >= BatterySufficientForDFULevel && previousValue == false;
        }
    }
}
