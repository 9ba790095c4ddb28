/*
 * Turns a duration given as a whole number of seconds, or already written as TimeSpan text, into a
 * TimeSpan.
 */
using System;

namespace LensControlService.DfuExecution
{
    public class DfuExecutionHelperMethods
    {
        public static TimeSpan ConvertSecondsToTime(string secondsInput)
        {
            var sucessfullyParsed = int.TryParse(secondsInput, out int totalSeconds);

            if (sucessfullyParsed)
            {
                //Calculating hours, minutes and seconds
                var hours = totalSeconds / 3600;
                // For 3725 seconds: hours is 1, the remainder is 125, minutes is 2 and seconds is
                // 5, giving 01:02:05.
                var leftOverSeconds = totalSeconds % 3600;

                var minutes = leftOverSeconds / 60;
                leftOverSeconds = leftOverSeconds % 60;

                var seconds = leftOverSeconds;

                //Returns formated timer string
                return new TimeSpan(0, hours, minutes, seconds);
            }

            else
            {
                // Might already have been in time format
                if (TimeSpan.TryParse(secondsInput, out TimeSpan parsedTime))
                {
                    return parsedTime;
                }
                // Input that is neither an integer nor TimeSpan text, null included, ends here.
                throw new Exception($"Error parsing seconds to time, input value: {secondsInput}");
            }

        }
    }
}
