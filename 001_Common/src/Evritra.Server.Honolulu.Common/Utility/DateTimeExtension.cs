/*
 * Converts between DateTime values and decimal timestamp strings counted from MiscUtil.EpochUTC,
 * in milliseconds for the JavaScript pair and in seconds for the UNIX pair. The outgoing methods
 * convert to UTC and then truncate. The incoming methods check the string, parse it and add the
 * count to EpochUTC, so their results keep the Kind that EpochUTC has.
 */
using System;
using System.Linq;

namespace Evritra.Server.Honolulu.Common.Utility
{
    /// <summary>
    /// 日期时间扩展类
    /// </summary>
    public static class DateTimeExtension
    {
        /// <summary>
        /// 转换成JavaScript时间戳（毫秒）
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        public static string ToJavaScriptTimeStamp(this DateTime time)
        {
            // The cast to long truncates toward zero: a time 1.5 seconds after EpochUTC gives
            // "1500" here and "1" from ToUnixTimeStamp. ToUniversalTime leaves Utc values
            // unchanged and treats Local or Unspecified values as local time.
            return ((long)(time.ToUniversalTime().Subtract(MiscUtil.EpochUTC).TotalMilliseconds)).ToString();
        }

        /// <summary>
        /// 转换成UNIX时间戳(秒)
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        public static string ToUnixTimeStamp(this DateTime time)
        {
            return ((long)(time.ToUniversalTime().Subtract(MiscUtil.EpochUTC).TotalSeconds)).ToString();
        }

        /// <summary>
        /// JavaScript时间戳转换成DateTime
        /// </summary>
        /// <param name="timestamp"></param>
        /// <returns></returns>
        public static DateTime JavaScriptTimeStampStringToDateTime(this string timestamp)
        {
            if (string.IsNullOrEmpty(timestamp) || string.IsNullOrWhiteSpace(timestamp))
            {
                throw new ArgumentException("The timestamp string was null or empty!");
            }

            // Only digits pass, so a leading minus or plus sign is rejected and times before the
            // epoch cannot be parsed back.
            if (!timestamp.All(x => char.IsDigit(x)))
            {
                throw new ArgumentException("The timestamp string was not a digit!");
            }

            long timestampDigit = 0L;
            // The TryParse result is not checked, so a digit string too large for a long leaves
            // timestampDigit at 0 and yields EpochUTC itself.
            long.TryParse(timestamp, out timestampDigit);

            return MiscUtil.EpochUTC.AddMilliseconds(timestampDigit);
        }

        /// <summary>
        /// UNIX时间戳(秒)转换成DateTime(UTC)
        /// </summary>
        /// <param name="timestamp"></param>
        /// <returns></returns>
        public static DateTime UnixTimeStampStringToDateTime(this string timestamp)
        {
            if (string.IsNullOrEmpty(timestamp) || string.IsNullOrWhiteSpace(timestamp))
            {
                throw new ArgumentException("The timestamp string was null or empty!");
            }

            if (!timestamp.All(x => char.IsDigit(x)))
            {
                throw new ArgumentException("The timestamp string was not a digit!");
            }

            long timestampDigit = 0L;
            long.TryParse(timestamp, out timestampDigit);

            return MiscUtil.EpochUTC.AddSeconds(timestampDigit);
        }
    }
}
