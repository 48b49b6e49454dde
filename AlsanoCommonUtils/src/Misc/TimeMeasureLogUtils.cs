/*
 * Logs at Debug level how long an activity took, measured from a start tick the caller keeps to
 * the stopwatch's current elapsed ticks. It returns the end tick so it can serve as the start of
 * the next measurement.
 */
using System;
using System.Diagnostics;
using NLog;

namespace Alsano.CommonUtils.Misc
{
    public static class TimeMeasureLogUtils
    {
        // call it only after measuring time !!!
        public static void LogTimeEllapsed(string activityName, Stopwatch stopwatch, ILogger logger, long actionStartTimeTicks, out long actionEndTimeTicks)
        {
            actionEndTimeTicks = stopwatch.ElapsedTicks;
            // GetElapsedTime works in Stopwatch tick units, so actionStartTimeTicks must also come
            // from ElapsedTicks of the same stopwatch.
            var actionTime = Stopwatch.GetElapsedTime(actionStartTimeTicks, actionEndTimeTicks);
            logger.Debug(" ==>  {0} time: {1}  <==", activityName, actionTime.ToString());
        }
    }
}
