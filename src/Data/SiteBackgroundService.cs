/*
 * Manages one site-wide background image: its settings live in the settings store, and its file
 * lives in the uploads/bg folder under the web root. GetSettings reads the four keys. It blanks an
 * image path that does not point to an existing file under /uploads/bg/ and clamps the alpha, and
 * BuildBodyAttrs turns that result into a body class and two CSS variables. UploadAndApplyAsync
 * streams a new file to disk, stores its path, switches the background on and deletes every other
 * file in the folder. Clear blanks the path, switches it off and deletes every file there, so both
 * write paths change the settings and the folder together.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace quavevik.Data
{
    /// <summary>
    /// 全局背景底图服务（可视化配置的后台背景设置）
    ///
    /// 设置项（app_settings 表）：
    ///   site_bg_image        底图地址（本地上传 /uploads/bg/xxx）
    ///   site_bg_enabled      底图开关（1 开 / 0 关）
    ///   site_bg_transparent  遮罩透明 1： 叠加卡片 div 透明 0： 纯色（默认 0）
    ///   site_bg_alpha        产品栏透明度百分比 20-100（默认 80）
    ///
    /// 行为：
    ///   上传限制 5MB；支持保存 / 重新上传 / 删除 三态；保存即上传即启用（不自动清空）；
    ///   删除仅清空设置并清理上传目录中的旧文件。
    ///
    /// 渲染方式：通过 layout body class + CSS 变量注入。
    /// </summary>
    public class SiteBackgroundService
    {
        /// <summary>上传大小限制：5MB</summary>
        public const long MaxUploadBytes = 5 * 1024 * 1024;

        /// <summary>设置项键名常量</summary>
        public const string ImageKey = "site_bg_image";
        public const string EnabledKey = "site_bg_enabled";
        public const string TransparentKey = "site_bg_transparent";
        public const string AlphaKey = "site_bg_alpha";

        /// <summary>
        /// Lookup ignores case, and the upload path also lowercases the extension, so "PHOTO.JPG"
        /// is accepted and saved with ".jpg".
        /// </summary>
        private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".png", ".webp", ".gif" };

        private const string UploadSubDir = "uploads/bg";   // 相对 wwwroot
        private SettingService _settings;
        private Microsoft.AspNetCore.Hosting.IWebHostEnvironment _env;

        public SiteBackgroundService(SettingService settings, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env)
        {
            _settings = settings;
            _env = env;
        }

        /// <summary>
        /// Falls back to ContentRootPath/wwwroot when the host reports no web root, so uploading,
        /// the existence check and cleanup all resolve to the same folder either way.
        /// </summary>
        private string WebRoot => !string.IsNullOrEmpty(_env.WebRootPath)
            ? _env.WebRootPath
            : Path.Combine(_env.ContentRootPath, "wwwroot");

        /// <summary>
        /// 读取全局底图设置
        /// </summary>
        public (string image, bool enabled, bool transparent, int alpha) GetSettings()
        {
            try
            {
                // A null stored value becomes an empty string, and trimming makes a
                // whitespace-only value count as no image.
                var bg = (_settings.Get(ImageKey, "") ?? "").Trim();
                // 非本站上传或文件不存在时视为无效（开关状态保留）
                if (!string.IsNullOrEmpty(bg) && !IsLocalUploadFile(bg))
                {
                    bg = "";
                }
                var enabled = _settings.Get(EnabledKey, "0") == "1";
                var transparent = _settings.Get(TransparentKey, "0") == "1";
                // A non-numeric alpha falls back to 80, and a number out of range is clamped, e.g.
                // 5 becomes 20 and 150 becomes 100.
                var alpha = int.TryParse(_settings.Get(AlphaKey, "80"), out var a)
                    ? Math.Clamp(a, 20, 100)
                    : 80;
                return (bg, enabled, transparent, alpha);
            }
            catch
            {
                // Any failure while reading settings yields these defaults, which BuildBodyAttrs
                // treats as no background.
                return ("", false, false, 80);
            }
        }

        /// <summary>
        /// 便捷方法：取用于 body 注入的 class 与 style
        /// 返回 (bodyClass, inlineStyle)；无底图或未开启时返回 ("","")
        /// </summary>
        public (string bodyClass, string inlineStyle) BuildBodyAttrs()
        {
            var (image, enabled, transparent, alpha) = GetSettings();
            // Needs both a valid image and the enabled flag; because GetSettings has already
            // emptied a path whose file is gone, a missing file also gives no attributes even when
            // the switch is on.
            if (string.IsNullOrEmpty(image) || !enabled)
                return ("", "");

            // The bg-transparent class is only ever added together with bg-custom, never on its
            // own.
            var bodyClass = transparent ? "bg-custom bg-transparent" : "bg-custom";
            // 写入 CSS 变量供 layout 内联样式 / 组件覆盖卡片使用
            var style = $"--faka-bg-image:url('{image}');--panel-alpha-pct:{alpha}%";
            // For a stored path P and alpha 80 the style reads
            // --faka-bg-image:url('P');--panel-alpha-pct:80%, two variables separated by a
            // semicolon.
            return (bodyClass, style);
        }

        /// <summary>
        /// 处理上传（替换旧图）
        /// 返回 (ok, message, relativePath)
        /// onProgress 回调在每次写入后调用，供前端显示实时上传进度
        /// </summary>
        public async Task<(bool ok, string msg, string path)> UploadAndApplyAsync(
            Stream stream, string originalFileName, Action<long>? onProgress = null)
        {
            // Only the extension is checked; a null file name gives an empty extension, which is
            // rejected before anything touches the disk.
            var ext = Path.GetExtension(originalFileName ?? "").ToLowerInvariant();
            if (!AllowedExtensions.Contains(ext))
                return (false, "仅支持 jpg/jpeg/png/webp/gif 图片", "");

            string relative = "";
            string? fullPath = null;
            try
            {
                var uploadDir = Path.Combine(WebRoot, UploadSubDir);
                Directory.CreateDirectory(uploadDir);

                // A fresh GUID in N format names each upload, so a new file never overwrites the
                // current image while being written; the old file is removed only after the
                // settings point at the new one.
                var fileName = $"bg_{Guid.NewGuid():N}{ext}";
                fullPath = Path.Combine(uploadDir, fileName);
                relative = "/" + UploadSubDir + "/" + fileName;

                // The stream is closed at the end of this block, before the settings are written,
                // so the file is complete by the time its path is stored.
                await using (var fs = new FileStream(fullPath, FileMode.Create, FileAccess.Write))
                {
                    var buffer = new byte[64 * 1024];
                    long totalWritten = 0;
                    int read;
                    // Copies in 64 KB chunks until the source returns 0; onProgress gets the
                    // running total, e.g. a 150 KB upload read in full chunks reports 65536,
                    // 131072, then 153600.
                    while ((read = await stream.ReadAsync(buffer)) > 0)
                    {
                        await fs.WriteAsync(buffer.AsMemory(0, read));
                        totalWritten += read;
                        onProgress?.Invoke(totalWritten);
                    }
                }

                // 上传成功 = 保存启用（保存即上传即启用），替换旧图
                _settings.Set(ImageKey, relative);
                _settings.Set(EnabledKey, "1");
                // Runs after both settings are written, keeping only the file just stored; every
                // other file in the folder, including the previous background, is deleted.
                CleanupOthers(relative);

                return (true, "上传成功", relative);
            }
            catch (Exception ex)
            {
                // 上传失败时删除半成品文件
                if (!string.IsNullOrEmpty(fullPath))
                {
                    // fullPath is set only once the file name is built, so a failure before that
                    // point, such as creating the folder, deletes nothing.
                    try { if (File.Exists(fullPath)) File.Delete(fullPath); } catch { /* 清理失败忽略 */ }
                }
                return (false, "上传失败: " + ex.Message, "");
            }
        }

        /// <summary>
        /// 删除底图：清空设置 + 清理上传目录旧文件
        /// </summary>
        public (bool ok, string msg) Clear()
        {
            try
            {
                _settings.Set(ImageKey, "");
                _settings.Set(EnabledKey, "0");
                // A null keep path makes cleanup delete every file in the upload folder; if a
                // settings write throws first, no files are touched and a failure message is
                // returned.
                CleanupOthers(null);
                return (true, "底图已删除");
            }
            catch (Exception ex)
            {
                return (false, "删除失败: " + ex.Message);
            }
        }

        /// <summary>判断存储的 URL 是否为本站上传文件（文件存在）</summary>
        private bool IsLocalUploadFile(string path)
        {
            // Only paths under /uploads/bg/ count, matched without regard to case; anything else,
            // such as an external URL, is rejected without touching the disk.
            if (!path.StartsWith("/uploads/bg/", StringComparison.OrdinalIgnoreCase)) return false;
            try
            {
                // The leading slash is stripped so Path.Combine appends to the web root instead of
                // returning a rooted path, and slashes become the platform separator; e.g.
                // /uploads/bg/a.png maps to WebRoot/uploads/bg/a.png.
                var disk = Path.Combine(WebRoot, path.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
                return File.Exists(disk);
            }
            catch { return false; }
        }

        /// <summary>清理上传目录中不是当前保留文件的旧文件（如果传null则全部清空）</summary>
        private void CleanupOthers(string? keepPath)
        {
            var uploadDir = Path.Combine(WebRoot, UploadSubDir);
            if (!Directory.Exists(uploadDir)) return;

            string keepName = "";
            // A keep path outside /uploads/bg/ leaves keepName empty, which causes every file to
            // be deleted.
            if (!string.IsNullOrEmpty(keepPath) &&
                keepPath.StartsWith("/uploads/bg/", StringComparison.OrdinalIgnoreCase))
            {
                keepName = Path.GetFileName(keepPath);
            }

            try
            {
                foreach (var f in Directory.EnumerateFiles(uploadDir))
                {
                    var name = Path.GetFileName(f);
                    // Only file names are compared, ignoring case; with an empty keepName the
                    // condition is true for every file.
                    if (string.IsNullOrEmpty(keepName) || !string.Equals(name, keepName, StringComparison.OrdinalIgnoreCase))
                    {
                        // Each delete is attempted on its own, so one file that cannot be removed
                        // is logged and the rest are still deleted.
                        try { File.Delete(f); } catch (Exception ex) { Console.WriteLine("[全局底图] 删除旧图失败: " + ex.Message); }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[全局底图] 清理上传目录失败: " + ex.Message);
            }
        }
    }
}
