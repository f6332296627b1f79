/*
 * Asks a remote API for the latest release, compares version strings and downloads a release zip
 * into an update folder under the working directory. CheckAsync and DownloadAsync catch every
 * exception and report through their returned tuples instead of throwing. Callers therefore check
 * the error field or the ok flag.
 */
using System.Security.Cryptography;
using System.Text.Json;
using quavevik;

namespace quavevik.Data;

public class UpdateService
{
    private IHttpClientFactory _http;

    public UpdateService(IHttpClientFactory http) { _http = http; }

    // 返回：version, downloadUrl, content, minVersion, md5, forceUpdate, notice, error
    public async Task<(string version, string downloadUrl, string content, string minVersion, string md5, bool forceUpdate, string notice, string error)> CheckAsync()
    {
        try
        {
            // The request is signed by passing ApiSecret followed by the current Unix-seconds
            // timestamp to CyrebexConfig.Md5Hex, and both values are sent.
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            var sign = CyrebexConfig.Md5Hex(CyrebexConfig.ApiSecret + timestamp);
            var url = $"{CyrebexConfig.ApiUrl}/api/v1/init?timestamp={timestamp}&sign={sign}&instance_id={CyrebexConfig.InstanceId}";

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var client = _http.CreateClient();
            var json = await client.GetStringAsync(url, cts.Token);

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing code becomes -1. A code that is not a JSON number makes GetInt32 throw,
            // and the catch below turns that into an error result. Anything other than 200 is a
            // failure.
            var isLicensed = root.TryGetProperty("code", out var codeEl) ? codeEl.GetInt32() : -1;

            if (isLicensed != 200)
            {
                var msg = root.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : "";
                return ("", "", "", "", "", false, "", $"检测失败（{isLicensed}）：{msg}");
            }

            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
            {
                return ("", "", "", "", "", false, "", "服务器响应异常");
            }

            // An empty error string marks success. Absent or null string fields become empty
            // strings, but a force_update that is not a JSON boolean throws, and the whole result
            // becomes an error.
            return (
                data.TryGetProperty("version", out var ver) ? ver.GetString() ?? "" : "",
                data.TryGetProperty("download_url", out var dl) ? dl.GetString() ?? "" : "",
                data.TryGetProperty("update_content", out var uc) ? uc.GetString() ?? "" : "",
                data.TryGetProperty("min_version", out var mv) ? mv.GetString() ?? "" : "",
                data.TryGetProperty("md5", out var mh) ? mh.GetString() ?? "" : "",
                data.TryGetProperty("force_update", out var fu) ? fu.GetBoolean() : false,
                data.TryGetProperty("notice", out var nt) ? nt.GetString() ?? "" : "",
                ""
            );
        }
        catch (Exception ex)
        {
            return ("", "", "", "", "", false, "", $"检测失败：{ex.Message}");
        }
    }

    // 版本号比较
    public static bool HasNewVersion(string latest)
    {
        // Version compares components numerically, so "1.10" is newer than "1.7". Strings that do
        // not parse, such as "v2.0", return false.
        if (!Version.TryParse(latest, out var lv))
        {
            return false;
        }
        if (!Version.TryParse("1.7", out var lvCurrent))
        {
            return false;
        }
        return lv > lvCurrent;
    }

    // 下载更新包到 update 目录
    public async Task<(bool ok, string message)> DownloadAsync(string downloadUrl, string version, string md5)
    {
        try
        {
            var updateDir = Path.Combine(Directory.GetCurrentDirectory(), "update");
            Directory.CreateDirectory(updateDir);
            // The file name depends only on version, so later calls for the same version reuse or
            // overwrite the same zip.
            var fileName = $"quavevik_v{version}.zip";
            var filePath = Path.Combine(updateDir, fileName);

            // 已存在且 MD5 相符（或未给 MD5）则跳过；中断留下的残缺包重新下载
            if (File.Exists(filePath) && (string.IsNullOrWhiteSpace(md5) || string.Equals(ComputeFileMd5(filePath), md5, StringComparison.OrdinalIgnoreCase)))
            {
                return (true, $"更新包已存在：{filePath}");
            }

            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            // ResponseHeadersRead streams the body straight into the file instead of buffering it.
            // The 10-minute token covers both the headers and the copy.
            using var response = await _http.CreateClient().GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            response.EnsureSuccessStatusCode();

            // The file stream is closed before the MD5 check, so the hash reads the complete,
            // flushed file.
            await using (var fs = File.Create(filePath))
            {
                await response.Content.CopyToAsync(fs, cts.Token);
            }

            // MD5 校验
            if (!string.IsNullOrWhiteSpace(md5))
            {
                var actualMd5 = ComputeFileMd5(filePath);
                if (!string.Equals(actualMd5, md5, StringComparison.OrdinalIgnoreCase))
                {
                    // A mismatching file is removed so the next call downloads again instead of
                    // reusing it.
                    File.Delete(filePath);
                    return (false, $"下载失败：MD5 校验不匹配（期望 {md5}，实际 {actualMd5}）");
                }
            }

            var size = new FileInfo(filePath).Length;
            return (true, $"下载成功：{filePath}（{FormatSize(size)}）" +
                          (string.IsNullOrWhiteSpace(md5) ? "" : "，MD5 校验通过"));
        }
        catch (Exception ex)
        {
            return (false, $"下载失败：{ex.Message}");
        }
    }

    private static string ComputeFileMd5(string filePath)
    {
        using var fs = File.OpenRead(filePath);
        var hash = MD5.HashData(fs);
        return Convert.ToHexStringLower(hash);
    }

    private static string FormatSize(long bytes)
    {
        // Sizes below 1 MiB are shown in KB, so 524288 bytes gives "512.0 KB" and 1572864 gives
        // "1.5 MB".
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / (1024.0 * 1024.0):F1} MB";
    }
}
