namespace quavevik.Data;

/// <summary>网页图标（Favicon）：留空用默认图标；「[文字]」或 emoji 画进同款 SVG；图片 URL 原样使用。</summary>
public static class SiteDefaults
{
    private const string SvgHead = "data:image/svg+xml,%3Csvg%20xmlns='http://www.w3.org/2000/svg'%20viewBox='0%200%2064%2064'%3E%3Cdefs%3E%3ClinearGradient%20id='g'%20x1='0'%20y1='0'%20x2='1'%20y2='1'%3E%3Cstop%20offset='0'%20stop-color='%234285f4'/%3E%3Cstop%20offset='1'%20stop-color='%231a73e8'/%3E%3C/linearGradient%3E%3C/defs%3E%3Crect%20width='64'%20height='64'%20rx='16'%20fill='url(%23g)'/%3E%3Ctext%20x='32'%20y='41'%20font-size='24'%20font-weight='700'%20fill='%23fff'%20text-anchor='middle'%20font-family='PingFang%20SC,%20Microsoft%20YaHei,%20sans-serif'%3E";
    private const string SvgTail = "%3C/text%3E%3C/svg%3E";

    private const string DefaultIconText = "鲤锦";

    public static string Resolve(string? icon)
    {
        var v = (icon ?? "").Trim();
        if (v.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || v.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || v.StartsWith("/") || v.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            return v;
        var text = v.TrimStart('[').TrimEnd(']').Trim();
        if (text.Length == 0) text = DefaultIconText;
        return SvgHead + Uri.EscapeDataString(text) + SvgTail;
    }
}
