/*
 * Converts UTC instants into UTC+8 wall-clock DateTime values through one TimeZoneInfo that is
 * resolved on first use and cached in _tz.
 */
namespace quavevik.Data;

/// <summary>
/// 全局时间工具 - 统一使用 北京时间（UTC+8）。
/// 程序里一律用 BeijingTime.Now 取时间（内部存 UTC，不受服务器所在时区影响）。
/// </summary>
public static class BeijingTime
{
    private static TimeZoneInfo? _tz;

    private static TimeZoneInfo Tz
    {
        get
        {
            if (_tz != null) return _tz;
            try
            {
                // Windows knows the zone by a Windows ID, other systems by the IANA ID; either
                // lookup throws when zone data is missing.
                _tz = TimeZoneInfo.FindSystemTimeZoneById(OperatingSystem.IsWindows() ? "China Standard Time" : "Asia/Shanghai");
            }
            catch
            {
                // 系统无时区库时兜底用固定 +8
                _tz = TimeZoneInfo.CreateCustomTimeZone("China Standard Time", TimeSpan.FromHours(8), "中国标准时间", "中国标准时间");
            }
            return _tz;
        }
    }

    /// <summary>当前北京时间（服务器无论在哪里都返回 UTC+8 时间）</summary>
    public static DateTime Now => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Tz);

    /// <summary>北京时间的"今天"</summary>
    public static DateTime Today => Now.Date;

    /// <summary>
    /// Example: 0 seconds is midnight UTC on the Unix epoch day, returned as 08:00 that day.
    /// </summary>
    public static DateTime FromUnixTimeSeconds(long seconds)
        => TimeZoneInfo.ConvertTimeFromUtc(DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime, Tz);

    public static DateTime FromUnixTimeMilliseconds(long milliseconds)
        => TimeZoneInfo.ConvertTimeFromUtc(DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).UtcDateTime, Tz);
}
