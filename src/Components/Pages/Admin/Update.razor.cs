/*
 * Page logic for checking for a newer version and downloading it. CheckUpdate stores the version,
 * download URL and MD5 from the service. DownloadUpdate later passes those stored fields back to
 * the service. Each method sets its busy flag so that repeated clicks are ignored while a call is
 * pending.
 */
using Microsoft.AspNetCore.Components;

namespace quavevik.Components.Pages.Admin;

public partial class Update
{
    [Inject] private Data.UpdateService UpdateSvc { get; set; } = default!;

    private bool checking, hasNew, downloading, downloadOk;
    private string checkResult = "", latestVersion = "", latestDownload = "", latestMd5 = "";
    private string downloadResult = "";
    private string updateContent = "";

    /// <summary>检测是否有新版本。</summary>
    private async Task CheckUpdate()
    {
        if (checking) return;
        checking = true;
        // Clearing the old results means a failed check leaves no stale URL or hash for
        // DownloadUpdate.
        checkResult = "";
        hasNew = false;
        latestDownload = "";
        latestMd5 = "";

        var (version, download, content, minVersion, md5, force, _, error) = await UpdateSvc.CheckAsync();
        checking = false;

        // On error only the message is set; hasNew stays false, while latestVersion keeps any
        // earlier value.
        if (!string.IsNullOrEmpty(error)) { checkResult = error; return; }

        latestVersion = version;
        latestDownload = download;
        latestMd5 = md5;
        // Earlier update notes are kept when the server returns none.
        if (!string.IsNullOrEmpty(content))
            updateContent = content;

        hasNew = Data.UpdateService.HasNewVersion(version);
        var current = Data.CyrebexConfig.CurrentVersion;
        checkResult = hasNew
            ? $"发现新版本：V{version}（当前 V{current}）" + (force ? "，该版本为强制更新" : "")
            : $"当前已是最新版本：V{version}" + (force ? "（服务器标记为强制更新）" : "");
        // The low-version warning is added only when a new version exists and HasNewVersion also
        // reports minVersion as newer.
        if (!string.IsNullOrEmpty(minVersion) && hasNew && Data.UpdateService.HasNewVersion(minVersion))
            checkResult += $" · 注意：新版要求最低版本 V{minVersion}，当前版本过低";
    }

    /// <summary>下载更新包（需填写下载地址）。</summary>
    private async Task DownloadUpdate()
    {
        if (downloading) return;
        downloading = true;
        downloadResult = "";

        var (ok, message) = await UpdateSvc.DownloadAsync(latestDownload, latestVersion, latestMd5);
        downloading = false;
        // Both values come straight from the service result.
        downloadOk = ok;
        downloadResult = message;
    }
}
