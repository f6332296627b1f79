/*
 * Sends HTML email over SMTP with MailKit, reading host, port, credentials and sender from the
 * `setting` table on every send. SendAsync and SendTestAsync share the same connect, authenticate
 * and send sequence; the first reports only true or false, the second returns the error text. The
 * Notify methods build an HTML body and route it through SendAsync, addressing admin mail to
 * notify_email or, failing that, smtp_user. SMTP failures are caught and reported as false, or as
 * a message from the test send.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Dapper;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace quavevik.Data
{
    public class MailService
    {
        private readonly DbHelper _db;

        public MailService(DbHelper db)
        {
            _db = db;
        }

        /// <summary>
        /// Read on every call, so setting changes apply to the next email.
        /// </summary>
        private string GetSetting(string key)
        {
            return _db.GetConnection().ExecuteScalar<string>("SELECT `v` FROM `setting` WHERE `k`=@k", new { k = key }) ?? "";
        }

        private string SiteName
        {
            get
            {
                var v = GetSetting("site_name");
                // A blank site_name falls back to the default shop name used in subjects.
                return string.IsNullOrWhiteSpace(v) ? "锦鲤发卡" : v;
            }
        }

        /// <summary>轻量校验地址是否像一个合法邮箱（@ 前有内容，@ 之后有点号）。</summary>
        private static bool IsValidEmail(string? email)
        {
            if (string.IsNullOrWhiteSpace(email)) return false;
            if (!email.Contains('@') || email.IndexOf('@') <= 0) return false;
            if (email.IndexOf('.', email.IndexOf('@')) <= email.IndexOf('@')) return false;
            return true;
        }

        /// <summary>尝试解析发信人：支持 `xxx@qq.com`、带昵称的 `昵称&lt;xxx@qq.com&gt;`，或只填发件人名称（发信地址用登录邮箱 user）。</summary>
        private static MailboxAddress? ParseFrom(string from, string user)
        {
            // A blank sender yields null, which callers report as a missing sender.
            if (string.IsNullOrWhiteSpace(from)) return null;
            if (!from.Contains('@') && IsValidEmail(user)) return new MailboxAddress(from.Trim(), user.Trim());
            if (MailboxAddress.TryParse(from, out var addr)) return addr;
            if (!IsValidEmail(from)) return null;
            try { return MailboxAddress.Parse(from); } catch (ParseException) { return null; }
        }

        /// <summary>
        /// Send email using current SMTP settings.
        /// Returns true on success.
        /// </summary>
        public async Task<bool> SendAsync(string to, string subject, string body)
        {
            // An invalid recipient or a missing host returns false before any connection is made.
            if (!IsValidEmail(to)) return false;

            var host = GetSetting("smtp_host");
            if (string.IsNullOrWhiteSpace(host)) return false;

            // A missing or non-numeric smtp_port defaults to 465.
            int port = int.TryParse(GetSetting("smtp_port"), out int p) ? p : 465;
            var user = GetSetting("smtp_user");
            var pass = GetSetting("smtp_pass");
            var from = GetSetting("smtp_from");

            // An empty smtp_from falls back to smtp_user, so a login address alone is enough.
            if (string.IsNullOrWhiteSpace(from)) from = user;
            var fromAddr = ParseFrom(from, user);
            if (fromAddr == null) return false;

            try
            {
                using var smtp = new SmtpClient();
                // MailKit measures this in milliseconds: 15 seconds per operation.
                smtp.Timeout = 15_000;

                // Port 465 uses TLS from the start of the connection; any other port upgrades with
                // STARTTLS only if the server offers it.
                var security = port == 465
                    ? SecureSocketOptions.SslOnConnect
                    : SecureSocketOptions.StartTlsWhenAvailable;

                await smtp.ConnectAsync(host, port, security);
                // Authentication is skipped when no user is set.
                if (!string.IsNullOrWhiteSpace(user))
                    await smtp.AuthenticateAsync(user, pass);

                var message = new MimeMessage();
                message.From.Add(fromAddr);
                // Parse can still throw on input that passed IsValidEmail; the catch turns that
                // into false.
                message.To.Add(MailboxAddress.Parse(to));
                message.Subject = subject;
                // The body is sent as given, as HTML; escaping any inserted values is left to each
                // caller.
                message.Body = new TextPart("html") { Text = body };

                await smtp.SendAsync(message);
                await smtp.DisconnectAsync(true);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[邮件发送失败] " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 发送测试邮件，返回 true 表示成功；失败时返回 error message 字符串。
        /// </summary>
        public async Task<(bool Ok, string Message)> SendTestAsync(string to)
        {
            // Same checks and connection sequence as SendAsync, except each failure returns a
            // message describing it.
            if (!IsValidEmail(to))
                return (false, "收件地址格式无效：" + to);

            var host = GetSetting("smtp_host");
            if (string.IsNullOrWhiteSpace(host))
                return (false, "未配置 SMTP 主机");

            int port = int.TryParse(GetSetting("smtp_port"), out int p) ? p : 465;
            var user = GetSetting("smtp_user");
            var pass = GetSetting("smtp_pass");

            // from: 用户可填纯邮箱、「昵称<邮箱>」形式，或只填昵称
            var from = GetSetting("smtp_from");
            if (string.IsNullOrWhiteSpace(from)) from = user;
            var fromAddr = ParseFrom(from, user);
            if (fromAddr == null)
                return (false, "发件邮箱未配置或格式无效（支持 xxx@qq.com 或 昵称<xxx@qq.com>）");

            try
            {
                using var smtp = new SmtpClient();
                smtp.Timeout = 15_000;
                var security = port == 465
                    ? SecureSocketOptions.SslOnConnect
                    : SecureSocketOptions.StartTlsWhenAvailable;

                await smtp.ConnectAsync(host, port, security);
                if (!string.IsNullOrWhiteSpace(user))
                    await smtp.AuthenticateAsync(user, pass);

                var message = new MimeMessage();
                message.From.Add(fromAddr);
                message.To.Add(MailboxAddress.Parse(to));
                message.Subject = SiteName + " - 邮件测试";
                message.Body = new TextPart("html") { Text = "这是一封测试邮件，如果您收到此邮件说明邮件服务配置正确。" };

                await smtp.SendAsync(message);
                await smtp.DisconnectAsync(true);
                // An empty message signals success.
                return (true, "");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Send order notification to admin when new paid order arrives.
        /// Only triggers when notify_new_order setting = 1.
        /// </summary>
        public async Task NotifyNewOrder(string orderNo, string productName, int quantity, decimal amount)
        {
            // Only the exact string "1" enables this notice.
            if (GetSetting("notify_new_order") != "1") return;

            var to = GetSetting("notify_email");
            // Recipient order is notify_email, then smtp_user; if neither looks like an address,
            // nothing is sent.
            if (!IsValidEmail(to))
                to = GetSetting("smtp_user"); // fallback: send to SMTP user

            if (!IsValidEmail(to)) return;

            var body = $"<h3>新订单通知</h3>" +
                       $"<p>订单编号：{orderNo}</p>" +
                       $"<p>商品：{productName} × {quantity}</p>" +
                       $"<p>金额：¥{amount:F2}</p>" +
                       $"<p>请登录后台查看详情。</p>";

            // SendAsync's result is discarded, so a failure shows only in its console log.
            await SendAsync(to, SiteName + " - 新订单 " + orderNo, body);
        }

        /// <summary>
        /// 后台登录通知（管理员登录时邮件提醒）。
        /// </summary>
        public async Task NotifyAdminLogin(string username, string ip)
        {
            if (GetSetting("notify_admin_login") != "1") return;

            var to = GetSetting("notify_email");
            if (!IsValidEmail(to))
                to = GetSetting("smtp_user");
            if (!IsValidEmail(to)) return;

            // One timestamp is used in both the body and the subject.
            var time = BeijingTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var body = $"<h3>后台登录提醒</h3>" +
                       $"<p>管理员账号：{System.Net.WebUtility.HtmlEncode(username)}</p>" +
                       $"<p>登录时间：{time}</p>" +
                       $"<p>登录 IP：{System.Net.WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(ip) ? "未知" : ip)}</p>" +
                       $"<p>如非本人操作，请立即检查账号安全。</p>";

            await SendAsync(to, SiteName + " - 后台登录提醒 " + time, body);
        }

        /// <summary>
        /// 通用管理员通知邮件（库存不足等场景）。
        /// </summary>
        public async Task NotifyAdminAlert(string subject, string body)
        {
            // Unlike the other admin notices, this one has no on/off setting and sends whenever a
            // recipient resolves.
            var to = GetSetting("notify_email");
            if (!IsValidEmail(to))
                to = GetSetting("smtp_user");
            if (!IsValidEmail(to)) return;

            await SendAsync(to, SiteName + " - " + subject, body);
        }

        /// <summary>
        /// Send delivery email to customer with card info.
        /// </summary>
        public async Task<bool> NotifyBuyer(string to, string orderNo, string productName, string cardInfo)
        {
            // A looser check than IsValidEmail; SendAsync applies IsValidEmail again, so "a@b"
            // passes here but returns false there.
            if (string.IsNullOrWhiteSpace(to)) return false;
            if (!to.Contains("@")) return false;

            // Card info is HTML-encoded inside a pre block, which keeps its line breaks.
            var body = $"<h3>发货通知</h3>" +
                       $"<p>您的订单 {orderNo} 已发货！</p>" +
                       $"<p>商品：{productName}</p>" +
                       $"<p>卡密信息：</p>" +
                       $"<pre style='background:#f5f5f5;padding:12px;border-radius:6px;'>{WebUtility.HtmlEncode(cardInfo)}</pre>" +
                       $"<p>请妥善保管卡密信息。</p>";

            return await SendAsync(to, SiteName + " - 订单发货 " + orderNo, body);
        }
    }
}
