/*
 * Opens MySQL connections, creates and migrates the shop schema, seeds default settings and demo
 * rows, and hashes and checks admin passwords. At startup the connection string comes from
 * db.json, then from configuration, then from a built-in default. EnsureDatabase creates the
 * database and tables, adds missing columns to older tables and seeds once, guarded by a
 * `seed_done` setting. The installer path, InstallWith, builds the schema from form input, seeds
 * with the submitted values, and only then writes db.json and the `_installed` marker that
 * IsInstalled checks. Every helper receives an already opened connection from its caller.
 */
using Dapper;
using MySqlConnector;
using System.Text.Json;

namespace quavevik.Data
{
    /// <summary>
    /// Instances hold one connection string; the hashing, code and marker helpers are static and
    /// keep no state.
    /// </summary>
    public class DbHelper
    {
        /// <summary>
        /// Not readonly because InstallWith replaces it, so later GetConnection calls on the same
        /// instance reach the newly installed database.
        /// </summary>
        private string _connStr;
        /// <summary>
        /// The `??` chain moves to the next source only on null, so an empty string from db.json or
        /// configuration is used as it is.
        /// </summary>
        public DbHelper(IConfiguration config)
        {
            // 连接串优先级: db.json（安装器写的）> appsettings ConnectionStrings:Default
            _connStr = ReadDbJson()
                       ?? config.GetConnectionString("Default")
                       ?? "Server=localhost;Port=3306;Database=faka;User=faka;Password=YOUR_DB_PASSWORD;CharSet=utf8mb4;SslMode=None;AllowPublicKeyRetrieval=True;TreatTinyAsBoolean=True";
        }

        /// <summary>
        /// Returns the `Default` value from the first candidate db.json that parses and has that
        /// property. A file that does not parse, or whose `Default` is not a JSON string, throws
        /// inside the try and is skipped. A JSON null returns null at once without trying the
        /// second path.
        /// </summary>
        private static string? ReadDbJson()
        {
            // The same two paths that WriteAppSettings writes to, so a file written by the
            // installer is found here on the next start.
            var candidates = new[] {
                Path.Combine(AppContext.BaseDirectory, "db.json"),
                Path.Combine(Directory.GetCurrentDirectory(), "db.json")
            };
            foreach (var p in candidates)
            {
                if (File.Exists(p))
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(File.ReadAllText(p));
                        if (doc.RootElement.TryGetProperty("Default", out var v))
                            return v.GetString();
                    }
                    catch { }
                }
            }
            return null;
        }

        /// <summary>
        /// Each call returns a new connection that is not yet open; the caller opens and disposes
        /// it. It reads `_connStr` at call time, so it follows any change made by InstallWith.
        /// </summary>
        public MySqlConnection GetConnection() => new MySqlConnection(_connStr);

        /// <summary>
        /// Unsalted digest kept for the old password format. UTF-8 bytes are hashed and shown as 64
        /// lowercase hex characters, the exact form VerifyPassword compares against.
        /// </summary>
        public static string Sha256(string input)
        {
            var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(input));
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        // PBKDF2-SHA256 盐化哈希（新）
        public static string HashPassword(string password)
        {
            // A fresh 16-byte random salt on each call, so hashing the same password twice gives
            // two different stored strings.
            var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
            var hash = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(password, salt, 100000,
                       System.Security.Cryptography.HashAlgorithmName.SHA256, 32);
            // Format is `pbkdf2$iterations$salt$hash`. Base64 gives 24 characters for the 16-byte
            // salt and 44 for the 32-byte hash, 84 characters in all, which fits the VARCHAR(100)
            // admin password column. Base64 never contains `$`, so VerifyPassword can split on it.
            return "pbkdf2$100000$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(hash);
        }

        // 兼容旧 SHA256 哈希与新 PBKDF2 哈希
        public static bool VerifyPassword(string password, string stored)
        {
            // Null or empty stored values never match, which keeps the legacy branch from
            // comparing against an empty digest.
            if (string.IsNullOrEmpty(stored)) return false;
            var parts = stored.Split('$');
            // Only a four-part string starting with `pbkdf2` takes the PBKDF2 branch. Any other
            // shape, such as a 64-character hex digest with no `$`, falls through to the legacy
            // comparison.
            if (parts.Length == 4 && parts[0] == "pbkdf2")
            {
                try
                {
                    var salt = Convert.FromBase64String(parts[2]);
                    var hash = Convert.FromBase64String(parts[3]);
                    // The iteration count and output length come from the stored string, not from
                    // HashPassword's constants, so hashes made with other counts or lengths still
                    // verify.
                    var test = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(password, salt,
                               int.Parse(parts[1]), System.Security.Cryptography.HashAlgorithmName.SHA256, hash.Length);
                    // Compares the full byte arrays in constant time, so the time taken does not
                    // depend on how many leading bytes match.
                    return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(test, hash);
                }
                catch { return false; }
            }
            // The legacy path compares lowercase hex with ordinary string equality. A stored
            // digest in uppercase hex would therefore not match.
            return Sha256(password) == stored; // 旧格式兼容
        }

        /// <summary>
        /// A 14-digit timestamp down to the second followed by a random integer in [100000,
        /// 999999), 20 characters in all, which fits `order_no` VARCHAR(32). Two orders in the same
        /// second differ only in the random part, and the `uk_order_no` unique key rejects an exact
        /// repeat.
        /// </summary>
        public static string GenOrderNo() => BeijingTime.Now.ToString("yyyyMMddHHmmss") + System.Security.Cryptography.RandomNumberGenerator.GetInt32(100000, 999999);

        // 首次运行：自动建库 + 建表 + 默认数据
        public void EnsureDatabase()
        {
            // Copies the configured string so the database name can be removed for a server-level
            // connection without changing `_connStr`.
            var builder = new MySqlConnectionStringBuilder(_connStr);
            var dbName = builder.Database;
            // The target database may not exist yet, so opening a connection that names it could
            // fail. This first connection names no database.
            builder.Database = null;
            using (var root = new MySqlConnection(builder.ConnectionString))
            {
                root.Open();
                // Doubling backticks keeps the name inside one quoted identifier, so a name such
                // as a`b becomes `a``b`.
                root.Execute($"CREATE DATABASE IF NOT EXISTS `{dbName?.Replace("`", "``")}` DEFAULT CHARSET utf8mb4 COLLATE utf8mb4_unicode_ci");
            }
            // A second connection on the original string, which now names the database created
            // just above.
            using var db = GetConnection();
            db.Open();
            // IF NOT EXISTS leaves existing tables untouched, including their columns. Columns
            // added to these definitions later reach older databases only through
            // EnsureProductCode and EnsureColumns below.
            db.Execute(@"CREATE TABLE IF NOT EXISTS `category` (
            `id` INT NOT NULL AUTO_INCREMENT,
            `name` VARCHAR(100) NOT NULL,
            `sort` INT NOT NULL DEFAULT 0,
            `is_active` TINYINT(1) NOT NULL DEFAULT 1,
            PRIMARY KEY (`id`)
        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci");
            db.Execute(@"CREATE TABLE IF NOT EXISTS `product` (
            `id` INT NOT NULL AUTO_INCREMENT,
            `code` VARCHAR(16) NOT NULL DEFAULT '',
            `category_id` INT NULL,
            `name` VARCHAR(200) NOT NULL,
            `description` TEXT NULL,
            `cover` VARCHAR(500) NOT NULL DEFAULT '',
            `price` DECIMAL(10,2) NOT NULL DEFAULT 0,
            `sale_count` INT NOT NULL DEFAULT 0,
            `sort` INT NOT NULL DEFAULT 0,
            `is_active` TINYINT(1) NOT NULL DEFAULT 1,
            `ship_type` VARCHAR(10) NOT NULL DEFAULT 'auto',
            PRIMARY KEY (`id`),
            UNIQUE KEY `uk_code` (`code`),
            KEY `idx_category` (`category_id`)
        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci");
            db.Execute(@"CREATE TABLE IF NOT EXISTS `card` (
            `id` INT NOT NULL AUTO_INCREMENT,
            `product_id` INT NOT NULL,
            `content` TEXT NOT NULL,
            `is_sold` TINYINT(1) NOT NULL DEFAULT 0,
            `order_id` INT NULL,
            `sold_at` DATETIME NULL,
            PRIMARY KEY (`id`),
            KEY `idx_product` (`product_id`),
            KEY `idx_sold` (`is_sold`)
        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci");
            db.Execute(@"CREATE TABLE IF NOT EXISTS `orders` (
            `id` INT NOT NULL AUTO_INCREMENT,
            `order_no` VARCHAR(32) NOT NULL,
            `product_id` INT NOT NULL,
            `product_name` VARCHAR(200) NOT NULL DEFAULT '',
            `product_cover` VARCHAR(500) NOT NULL DEFAULT '',
            `quantity` INT NOT NULL DEFAULT 1,
            `amount` DECIMAL(10,2) NOT NULL DEFAULT 0,
            `contact` VARCHAR(200) NOT NULL DEFAULT '',
            `pay_type` VARCHAR(20) NOT NULL DEFAULT '',
            `status` VARCHAR(20) NOT NULL DEFAULT 'pending',
            `card_info` TEXT NULL,
            `created_at` DATETIME NOT NULL,
            `paid_at` DATETIME NULL,
            PRIMARY KEY (`id`),
            UNIQUE KEY `uk_order_no` (`order_no`)
        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci");
            db.Execute(@"CREATE TABLE IF NOT EXISTS `setting` (
            `k` VARCHAR(50) NOT NULL,
            `v` TEXT NULL,
            PRIMARY KEY (`k`)
        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci");
            db.Execute(@"CREATE TABLE IF NOT EXISTS `admin` (
            `id` INT NOT NULL AUTO_INCREMENT,
            `username` VARCHAR(50) NOT NULL,
            `password` VARCHAR(100) NOT NULL,
            `nickname` VARCHAR(100) NOT NULL DEFAULT '',
            PRIMARY KEY (`id`),
            UNIQUE KEY `uk_username` (`username`)
        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci");
            db.Execute(@"CREATE TABLE IF NOT EXISTS `announcement` (
            `id` INT NOT NULL AUTO_INCREMENT,
            `title` VARCHAR(200) NOT NULL DEFAULT '',
            `content` TEXT NULL,
            `is_show` TINYINT(1) NOT NULL DEFAULT 1,
            `created_at` DATETIME NOT NULL,
            PRIMARY KEY (`id`)
        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci");
            db.Execute(@"CREATE TABLE IF NOT EXISTS `coupon` (
            `id` INT NOT NULL AUTO_INCREMENT,
            `code` VARCHAR(50) NOT NULL,
            `type` VARCHAR(10) NOT NULL DEFAULT 'percent',
            `value` DECIMAL(10,2) NOT NULL DEFAULT 0,
            `min_amount` DECIMAL(10,2) NOT NULL DEFAULT 0,
            `max_uses` INT NOT NULL DEFAULT 0,
            `used_count` INT NOT NULL DEFAULT 0,
            `enabled` TINYINT(1) NOT NULL DEFAULT 1,
            `expires_at` DATETIME NULL,
            `created_at` DATETIME NOT NULL,
            `scope_type` VARCHAR(10) NOT NULL DEFAULT 'all',
            `target_id` INT NOT NULL DEFAULT 0,
            PRIMARY KEY (`id`),
            UNIQUE KEY `uk_code` (`code`)
        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci");
            db.Execute(@"CREATE TABLE IF NOT EXISTS `admin_log` (
            `id` INT NOT NULL AUTO_INCREMENT,
            `username` VARCHAR(50) NOT NULL DEFAULT '',
            `action` VARCHAR(100) NOT NULL,
            `detail` VARCHAR(500) NOT NULL DEFAULT '',
            `ip` VARCHAR(50) NOT NULL DEFAULT '',
            `created_at` DATETIME NOT NULL,
            PRIMARY KEY (`id`),
            KEY `idx_created` (`created_at`)
        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci");

            // 兼容老库：按需补列（code 先加同时回填，再加唯一索引）
            EnsureProductCode(db);
            // Runs after EnsureProductCode and after all tables exist, because each ALTER needs
            // its table to be present.
            EnsureColumns(db);


            // 旧库清理：库存预警默认时间早先从 09:05 改为 09:00，把仍是旧默认值的迁移过来
            // （条件 v='09:05' 保证只动旧默认值，用户若手动改过就不覆盖）
            db.Execute("UPDATE `setting` SET `v`='09:00' WHERE `k`='stock_warn_time' AND `v`='09:05'");

            // 默认后台路径与示例数据
            Seed(db);
        }

        // 安装与启动共用：按需补列
        private static void EnsureColumns(MySqlConnection db)
        {
            // Each column is added only when missing, so calling this again, or on tables that
            // already have the column from CREATE TABLE, does nothing. Order placement can rely on
            // these columns after either startup or install.
            EnsureColumn(db, "orders", "coupon_code", "`coupon_code` VARCHAR(50) NOT NULL DEFAULT ''");
            EnsureColumn(db, "orders", "discount_amount", "`discount_amount` DECIMAL(10,2) NOT NULL DEFAULT 0");
            EnsureColumn(db, "product", "tier_config", "`tier_config` VARCHAR(500) NOT NULL DEFAULT ''");
            EnsureColumn(db, "product", "ship_type", "`ship_type` VARCHAR(10) NOT NULL DEFAULT 'auto'");
            EnsureColumn(db, "coupon", "scope_type", "`scope_type` VARCHAR(10) NOT NULL DEFAULT 'all'");
            EnsureColumn(db, "coupon", "target_id", "`target_id` INT NOT NULL DEFAULT 0");
        }

        /// <summary>
        /// `table` and `column` are placed directly into the information_schema query, and `ddl`
        /// directly into the ALTER, so callers pass fixed literals only.
        /// </summary>
        private static void EnsureColumn(MySqlConnection db, string table, string column, string ddl)
        {
            // `DATABASE()` limits the check to the database this connection opened. Without it, a
            // same-named table in another schema on the server could make the column look present.
            var exists = db.ExecuteScalar<int>(
                $"SELECT COUNT(*) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA=DATABASE() AND TABLE_NAME='{table}' AND COLUMN_NAME='{column}'") > 0;
            if (!exists) db.Execute($"ALTER TABLE `{table}` ADD COLUMN {ddl}");
        }

        // 商品 code：随机 6 位，纯展示用；老商品无 code 即回填（与 id 无关）
        private static void EnsureProductCode(MySqlConnection db)
        {
            // Only product tables created without `code` get past this check; new tables already
            // have the column and unique key, so this returns early.
            var exists = db.ExecuteScalar<int>(
                "SELECT COUNT(*) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA=DATABASE() AND TABLE_NAME='product' AND COLUMN_NAME='code'") > 0;
            if (exists) return;
            // The column starts as '' on every row. Adding the unique key at this point would fail
            // once two or more rows share that empty value.
            db.Execute("ALTER TABLE `product` ADD COLUMN `code` VARCHAR(16) NOT NULL DEFAULT ''");
            var ids = db.Query<int>("SELECT `id` FROM `product`").ToList();
            // Each existing row gets its own code before the index is built. GenProductCode checks
            // against codes already written in earlier passes of this loop, so the backfill avoids
            // duplicates.
            foreach (var pid in ids)
                db.Execute("UPDATE `product` SET `code`=@c WHERE `id`=@id", new { c = GenProductCode(db), id = pid });
            // Added last, once every row has a code, so later inserts with a repeated code are
            // rejected by the database.
            db.Execute("ALTER TABLE `product` ADD UNIQUE KEY `uk_code` (`code`)");
        }

        /// <summary>
        /// Returns a random 6-character code not present in `product` at the time of the check. The
        /// check and the caller's later insert are separate statements, so the `uk_code` unique key
        /// is what finally rejects a repeat.
        /// </summary>
        public static string GenProductCode(MySqlConnection db)
        {
            // 23 lowercase, 23 uppercase and 8 digits, 54 symbols in all, giving 54^6 (about 24.8
            // billion) possible codes.
            const string ch = "abcdefghjkmnpqrstuvwxyzABCDEFGHJKMNPQRSTUVWXYZ23456789"; // 去掉易混的 l/i/0/1/O
            for (int attempt = 0; attempt < 20; attempt++)
            {
                var sb = new System.Text.StringBuilder(6);
                // Cryptographic RNG, with GetInt32's exclusive upper bound, so every index from 0
                // to 53 can be drawn.
                for (int i = 0; i < 6; i++) sb.Append(ch[System.Security.Cryptography.RandomNumberGenerator.GetInt32(ch.Length)]);
                var code = sb.ToString();
                if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM `product` WHERE `code`=@c", new { c = code }) == 0) return code;
            }
            // Reached only after 20 taken codes in a row. Returns `p` plus a 9-digit time of day,
            // 10 characters, which still fits VARCHAR(16) but does not match the 6-character
            // pattern.
            return "p" + BeijingTime.Now.ToString("HHmmssfff");
        }

        // ===== 图形化安装器专用 =====
        public void InstallWith(InstallConfig config)
        {
            // Built from the installer's fields rather than from configuration. TreatTinyAsBoolean
            // keeps TINYINT(1) flag columns read as booleans, like the default string in the
            // constructor.
            var builder = new MySqlConnectionStringBuilder
            {
                Server = config.DbHost,
                Port = (uint)config.DbPort,
                Database = config.DbName,
                UserID = config.DbUser,
                Password = config.DbPassword,
                CharacterSet = "utf8mb4",
                SslMode = MySqlSslMode.None,
                AllowPublicKeyRetrieval = true,
                TreatTinyAsBoolean = true
            };
            var connStr = builder.ConnectionString;
            // Set before any table is created, so GetConnection below and on this instance
            // afterwards points at the new database even if a later step throws.
            _connStr = connStr; // 安装期间立即使用新连接
            builder.Database = null;
            // Opens and closes a server-level connection as a connectivity check. Wrong host or
            // credentials throw here, before anything is created.
            using (var root = new MySqlConnection(builder.ConnectionString)) { root.Open(); }
            using (var root = new MySqlConnection(builder.ConnectionString))
            {
                root.Open();
                // Quotes the name the same way as in EnsureDatabase. Unlike EnsureDatabase, this
                // path does not call EnsureProductCode or the `stock_warn_time` update.
                root.Execute($"CREATE DATABASE IF NOT EXISTS `{config.DbName?.Replace("`", "``")}` DEFAULT CHARSET utf8mb4 COLLATE utf8mb4_unicode_ci");
            }
            using var db = GetConnection();
            db.Open();
            db.Execute(@"CREATE TABLE IF NOT EXISTS `category` (
            `id` INT NOT NULL AUTO_INCREMENT, `name` VARCHAR(100) NOT NULL, `sort` INT NOT NULL DEFAULT 0, `is_active` TINYINT(1) NOT NULL DEFAULT 1,
        PRIMARY KEY (`id`) ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci");
            db.Execute(@"CREATE TABLE IF NOT EXISTS `product` (
            `id` INT NOT NULL AUTO_INCREMENT, `code` VARCHAR(16) NOT NULL DEFAULT '', `category_id` INT NULL, `name` VARCHAR(200) NOT NULL, `description` TEXT NULL,
            `cover` VARCHAR(500) NOT NULL DEFAULT '', `price` DECIMAL(10,2) NOT NULL DEFAULT 0, `sale_count` INT NOT NULL DEFAULT 0,
            `sort` INT NOT NULL DEFAULT 0, `is_active` TINYINT(1) NOT NULL DEFAULT 1, `ship_type` VARCHAR(10) NOT NULL DEFAULT 'auto',
        PRIMARY KEY (`id`), UNIQUE KEY `uk_code` (`code`), KEY `idx_category` (`category_id`) ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci");
            db.Execute(@"CREATE TABLE IF NOT EXISTS `card` (
            `id` INT NOT NULL AUTO_INCREMENT, `product_id` INT NOT NULL, `content` TEXT NOT NULL, `is_sold` TINYINT(1) NOT NULL DEFAULT 0,
            `order_id` INT NULL, `sold_at` DATETIME NULL, PRIMARY KEY (`id`), KEY `idx_product` (`product_id`), KEY `idx_sold` (`is_sold`) ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci");
            db.Execute(@"CREATE TABLE IF NOT EXISTS `orders` (
            `id` INT NOT NULL AUTO_INCREMENT, `order_no` VARCHAR(32) NOT NULL, `product_id` INT NOT NULL, `product_name` VARCHAR(200) NOT NULL DEFAULT '',
            `product_cover` VARCHAR(500) NOT NULL DEFAULT '', `quantity` INT NOT NULL DEFAULT 1, `amount` DECIMAL(10,2) NOT NULL DEFAULT 0,
            `contact` VARCHAR(200) NOT NULL DEFAULT '', `pay_type` VARCHAR(20) NOT NULL DEFAULT '', `status` VARCHAR(20) NOT NULL DEFAULT 'pending',
            `card_info` TEXT NULL, `created_at` DATETIME NOT NULL, `paid_at` DATETIME NULL, PRIMARY KEY (`id`), UNIQUE KEY `uk_order_no` (`order_no`) ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci");
            db.Execute(@"CREATE TABLE IF NOT EXISTS `setting` ( `k` VARCHAR(50) NOT NULL, `v` TEXT NULL, PRIMARY KEY (`k`) ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci");
            db.Execute(@"CREATE TABLE IF NOT EXISTS `admin` ( `id` INT NOT NULL AUTO_INCREMENT, `username` VARCHAR(50) NOT NULL, `password` VARCHAR(100) NOT NULL,
            `nickname` VARCHAR(100) NOT NULL DEFAULT '', PRIMARY KEY (`id`), UNIQUE KEY `uk_username` (`username`) ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci");
            db.Execute(@"CREATE TABLE IF NOT EXISTS `announcement` ( `id` INT NOT NULL AUTO_INCREMENT, `title` VARCHAR(200) NOT NULL DEFAULT '', `content` TEXT NULL,
            `is_show` TINYINT(1) NOT NULL DEFAULT 1, `created_at` DATETIME NOT NULL, PRIMARY KEY (`id`) ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci");
            db.Execute(@"CREATE TABLE IF NOT EXISTS `coupon` (
            `id` INT NOT NULL AUTO_INCREMENT,
            `code` VARCHAR(50) NOT NULL,
            `type` VARCHAR(10) NOT NULL DEFAULT 'percent',
            `value` DECIMAL(10,2) NOT NULL DEFAULT 0,
            `min_amount` DECIMAL(10,2) NOT NULL DEFAULT 0,
            `max_uses` INT NOT NULL DEFAULT 0,
            `used_count` INT NOT NULL DEFAULT 0,
            `enabled` TINYINT(1) NOT NULL DEFAULT 1,
            `expires_at` DATETIME NULL,
            `created_at` DATETIME NOT NULL,
            `scope_type` VARCHAR(10) NOT NULL DEFAULT 'all',
            `target_id` INT NOT NULL DEFAULT 0,
            PRIMARY KEY (`id`),
            UNIQUE KEY `uk_code` (`code`)
        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci");
            db.Execute(@"CREATE TABLE IF NOT EXISTS `admin_log` (
            `id` INT NOT NULL AUTO_INCREMENT,
            `username` VARCHAR(50) NOT NULL DEFAULT '',
            `action` VARCHAR(100) NOT NULL,
            `detail` VARCHAR(500) NOT NULL DEFAULT '',
            `ip` VARCHAR(50) NOT NULL DEFAULT '',
            `created_at` DATETIME NOT NULL,
            PRIMARY KEY (`id`),
            KEY `idx_created` (`created_at`)
        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci");
            // 与 EnsureDatabase 相同的补列，安装后无需重启即可下单
            EnsureColumns(db);
            // Seeds before any file is written, so a failure while seeding leaves no db.json and
            // no marker.
            SeedInstall(db, config);
            // Writes the connection string that ReadDbJson prefers on the next start.
            WriteAppSettings(connStr);
            // Last step, so IsInstalled turns true only after schema, seed data and db.json are
            // all in place.
            WriteInstalledMarker();
        }

        /// <summary>
        /// Unlike Seed, this does not return early on `seed_done`. Rerunning install into a
        /// populated database is still harmless, because every insert below first checks whether
        /// the row or table already exists.
        /// </summary>
        private static void SeedInstall(MySqlConnection db, InstallConfig config)
        {
            // 管理员（用安装器填的账号）
            if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM `admin`") == 0)
                db.Execute("INSERT INTO `admin` (`username`,`password`,`nickname`) VALUES (@u,@p,@n)", new { u = config.AdminUser, p = DbHelper.HashPassword(config.AdminPass), n = "站长" });
            // 默认设置 + 支付开关 + 收款 + 微信联系 + 页脚
            var settings = new Dictionary<string, string>{
            ["site_name"] = "锦鲤发卡",
            ["site_notice"] = "<p>🎉 欢迎光临 <b>锦鲤发卡</b>！本平台所有商品均为全自动发货，付款后秒到账。</p>",
            ["pay_alipay"] = "1", ["pay_wxpay"] = "1", ["pay_usdt"] = "1",
            ["footer_text"] = "锦鲤发卡 · 全自动发货",
            ["order_keep_days"] = "1", ["admin_path"] = "admin",
            ["popup_title"] = "锦鲤发卡 · 欢迎光临",
            ["popup_content"] = "<p>🎉 欢迎使用 <b>锦鲤发卡</b>！</p><p>本平台所有商品均为<b>全自动发货</b>，付款成功即可秒到账，7×24 小时稳定运行。</p><p>详情见 <a href=\"/announcements\">公告中心</a>，祝您购物愉快！</p>",
            ["popup_enabled"] = "1",
            ["popup_interval"] = "0",
            ["smtp_host"] = config.SmtpHost,
            ["smtp_port"] = config.SmtpPort.ToString(),
            ["smtp_user"] = config.SmtpUser,
            ["smtp_pass"] = config.SmtpPass,
            ["smtp_from"] = config.SmtpFrom,
            ["notify_email"] = config.NotifyEmail,
            ["notify_new_order"] = "1",
            ["notify_admin_login"] = "1",
            ["epay_gateway"] = config.EpayGateway, ["epay_merchant_id"] = config.EpayMerchantId, ["epay_key"] = config.EpayKey,
            ["usdt_address"] = config.UsdtAddress,
            ["usdt_rate"] = config.UsdtRate,
            ["usdt_monitor_enabled"] = "0",
            ["usdt_monitor_interval"] = "30",
            ["usdt_api_url"] = "",
            ["usdt_rate_auto"] = "0",
            ["usdt_rate_api"] = "",
            ["stock_warn_enabled"] = "0",
            ["stock_warn_threshold"] = "10",
            ["stock_warn_time"] = "09:00",
            ["service_qq"] = "",
            ["service_email"] = "",
            ["site_bg_image"] = "",
            ["site_bg_enabled"] = "0",
            ["site_bg_transparent"] = "0",
            ["site_bg_alpha"] = "80",
            ["buy_captcha_enabled"] = "0",
        };
            // Insert-if-missing per key, so values an admin already saved are never overwritten by
            // installer input or defaults.
            foreach (var kv in settings)
                if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM `setting` WHERE `k`=@k", new { k = kv.Key }) == 0)
                    db.Execute("INSERT INTO `setting` (`k`,`v`) VALUES (@k,@v)", new { k = kv.Key, v = kv.Value });
            // Each demo table is filled only when empty, so existing shop data is left alone.
            InsertDemoData(db);
            // Written last so Seed, on later startups through EnsureDatabase, skips its defaults.
            if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM `setting` WHERE `k`='seed_done'") == 0)
                db.Execute("INSERT INTO `setting` (`k`,`v`) VALUES ('seed_done','1')");
        }

        /// <summary>
        /// Produces `{"Default": "&lt;connection string&gt;"}`, the only property ReadDbJson looks
        /// for.
        /// </summary>
        private static void WriteAppSettings(string connStr)
        {
            var obj = new Dictionary<string, string> { ["Default"] = connStr };
            var json = System.Text.Json.JsonSerializer.Serialize(obj, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            var candidates = new[] {
            Path.Combine(AppContext.BaseDirectory, "db.json"),
            Path.Combine(Directory.GetCurrentDirectory(), "db.json")
        };
            // Writes to the first candidate whose directory exists and then stops, so only one
            // copy of db.json is created.
            foreach (var p in candidates)
            {
                var dir = Path.GetDirectoryName(p);
                if (dir != null && Directory.Exists(dir)) { File.WriteAllText(p, json); return; }
            }
        }

        /// <summary>
        /// Uses the same candidate paths and first-existing-directory rule as WriteAppSettings. Its
        /// public static form lets code outside the installer mark the install as done.
        /// </summary>
        public static void WriteInstalledMarker()
        {
            var candidates = new[] {
            Path.Combine(AppContext.BaseDirectory, "_installed"),
            Path.Combine(Directory.GetCurrentDirectory(), "_installed")
        };
            foreach (var p in candidates)
            {
                var dir = Path.GetDirectoryName(p);
                // The timestamp is written only as content; IsInstalled checks whether the file
                // exists, never what it contains.
                if (dir != null && Directory.Exists(dir)) { File.WriteAllText(p, BeijingTime.Now.ToString("yyyy-MM-dd HH:mm:ss")); return; }
            }
        }

        /// <summary>
        /// True when either location has the marker, matching where WriteInstalledMarker may have
        /// written it.
        /// </summary>
        public static bool IsInstalled()
        {
            return File.Exists(Path.Combine(AppContext.BaseDirectory, "_installed"))
                || File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "_installed"));
        }

        /// <summary>
        /// First-run seeding for the startup path, guarded by the `seed_done` row.
        /// </summary>
        private static void Seed(MySqlConnection db)
        {
            // 首次建表时写入一次 marker：之后管理员自行清空所有数据也不会重新出演示数据
            if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM `setting` WHERE `k`='seed_done'") > 0) return;

            // Adds a default admin with a fixed username and a PBKDF2 hash of a fixed password,
            // only when no admin exists.
            if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM `admin`") == 0)
                db.Execute("INSERT INTO `admin` (`username`,`password`,`nickname`) VALUES (@u,@p,@n)", new { u = "admin", p = HashPassword("admin123"), n = "站长" });
            // Same keys as SeedInstall, with empty gateway, mail and address values and a fixed
            // `usdt_rate`. Only `footer_text` differs in wording.
            var settings = new Dictionary<string, string>
            {
                ["site_name"] = "锦鲤发卡",
                ["site_notice"] = "<p>🎉 欢迎光临 <b>锦鲤发卡</b>！本平台所有商品均为全自动发货，付款后秒到账。</p>",
                ["pay_alipay"] = "1", ["pay_wxpay"] = "1", ["pay_usdt"] = "1",
                ["footer_text"] = "锦鲤发卡系统 · 全自动发货",
                ["order_keep_days"] = "1",
                ["admin_path"] = "admin",
                ["popup_title"] = "锦鲤发卡 · 欢迎光临",
                ["popup_content"] = "<p>🎉 欢迎使用 <b>锦鲤发卡</b>！</p><p>本平台所有商品均为<b>全自动发货</b>，付款成功即可秒到账，7×24 小时稳定运行。</p><p>详情见 <a href=\"/announcements\">公告中心</a>，祝您购物愉快！</p>",
                ["popup_enabled"] = "1",
                ["popup_interval"] = "0",
                ["smtp_host"] = "", ["smtp_port"] = "465", ["smtp_user"] = "", ["smtp_pass"] = "", ["smtp_from"] = "",
                ["notify_email"] = "", ["notify_new_order"] = "1", ["notify_admin_login"] = "1",
                ["epay_gateway"] = "", ["epay_merchant_id"] = "", ["epay_key"] = "",
                ["usdt_address"] = "",
                ["usdt_rate"] = "7.2",
                ["usdt_monitor_enabled"] = "0",
                ["usdt_monitor_interval"] = "30",
                ["usdt_api_url"] = "",
                ["usdt_rate_auto"] = "0",
                ["usdt_rate_api"] = "",
                ["stock_warn_enabled"] = "0",
                ["stock_warn_threshold"] = "10",
                ["stock_warn_time"] = "09:00",
                ["service_qq"] = "",
                ["service_email"] = "",
                ["site_bg_image"] = "",
                ["site_bg_enabled"] = "0",
                ["site_bg_transparent"] = "0",
                ["site_bg_alpha"] = "80",
                ["buy_captcha_enabled"] = "0"
            };
            // Insert-if-missing per key, so settings that already exist keep their values.
            foreach (var kv in settings)
                if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM `setting` WHERE `k`=@k", new { k = kv.Key }) == 0)
                    db.Execute("INSERT INTO `setting` (`k`,`v`) VALUES (@k,@v)", new { k = kv.Key, v = kv.Value });
            // Each demo table gets rows only when it is empty, so on a database that already holds
            // data this adds nothing to the non-empty tables.
            InsertDemoData(db);

            // Marked only after all inserts above have succeeded. If seeding throws midway, the
            // next startup runs it again, and rows already present are skipped.
            if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM `setting` WHERE `k`='seed_done'") == 0)
                db.Execute("INSERT INTO `setting` (`k`,`v`) VALUES ('seed_done','1')");
        }

        /// <summary>
        /// Fills each of the four tables only when it has no rows, checking each table separately.
        /// </summary>
        private static void InsertDemoData(MySqlConnection db)
        {
            if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM `category`") == 0)
            {
                // Four categories in sort order 1–4. The product rows below use literal category
                // ids 1–4, which match these when the table's auto-increment starts at 1.
                db.Execute("INSERT INTO `category` (`name`,`sort`) VALUES ('游戏账号',1),('影音会员',2),('软件激活',3),('其他',4)");
            }
            if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM `product`") == 0)
            {
                // 商品直接写生成好的 6 位 code
                var c1 = GenProductCode(db); var c2 = GenProductCode(db); var c3 = GenProductCode(db); var c4 = GenProductCode(db);
                var c5 = GenProductCode(db); var c6 = GenProductCode(db); var c7 = GenProductCode(db); var c8 = GenProductCode(db);
                // Codes come from the fixed alphabet in GenProductCode, or the `p`+digits
                // fallback, so none contains a quote and direct interpolation keeps the SQL
                // intact.
                db.Execute($@"INSERT INTO `product` (`code`,`category_id`,`name`,`description`,`cover`,`price`,`sale_count`,`sort`) VALUES
                ('{c1}',1,'Steam 热门游戏账号','热门游戏成品账号，邮箱可换绑，下单自动发货','',128.00,326,1),
                ('{c2}',1,'Epic 游戏平台账号','Epic 平台成品账号，含多款免费游戏','',38.00,158,2),
                ('{c3}',2,'爱奇艺黄金会员 月卡','爱奇艺黄金VIP月卡，全设备通用，自动充值到账','',25.00,893,1),
                ('{c4}',2,'腾讯视频VIP 月卡','腾讯视频VIP会员月卡，手机电脑平板通用','',20.00,742,2),
                ('{c5}',2,'网易云音乐黑胶月卡','网易云音乐黑胶VIP月卡，可升级豪华版','',12.00,561,3),
                ('{c6}',3,'Office 365 一年激活码','Microsoft 365 个人版一年订阅激活码','',199.00,234,1),
                ('{c7}',3,'Windows 11 专业版密钥','Windows 11/10 专业版永久激活密钥，支持重装','',35.00,1205,2),
                ('{c8}',4,'网盘超级会员 周卡','网盘超级会员周卡，秒充值到账','',9.90,445,1)");
            }
            // Adds 50 cards per product, such as 8 demo products × 50 = 400 rows, one INSERT per
            // card.
            if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM `card`") == 0)
            {
                // 给商品库存批量塞真实风格卡密（测试下单即可直接到账）
                var pairs = db.Query<(int Id, string Name)>("SELECT `id`,`name` FROM `product`").ToList();
                // Non-cryptographic randomness is enough here because the values only fill demo
                // card text.
                var rnd = new Random();
                foreach (var p in pairs)
                    for (int i = 0; i < 50; i++)
                    {
                        string content;
                        var pn = p.Name;
                        // The card format depends on words in the product name: account-style
                        // names get login fields, activation-key names get a five-group key, and
                        // all others get a card number and PIN. A product matching both checks
                        // uses the account format because it is tested first.
                        if (pn.Contains("账号"))
                            content = $"账号：user_{rnd.Next(10000, 99999)}@qq.com\n密码：acg{rnd.Next(1000, 9999)}faka\n邮箱：tieba_{rnd.Next(100000, 999999)}@163.com\n邮箱密码：email{rnd.Next(1000, 9999)}!!";
                        else if (pn.Contains("激活码") || pn.Contains("密钥"))
                            content = $"激活码：XXXXX-{rnd.Next(10000, 99999)}-{rnd.Next(10000, 99999)}-{rnd.Next(10000, 99999)}-{rnd.Next(10000, 99999)}";
                        else
                            content = $"卡号：{rnd.Next(1000000000, 2147483646)}\n密码：{rnd.Next(100000, 999999)}";
                        // Cards start unsold (`is_sold` default 0, no `order_id`), so they are
                        // available for test orders at once.
                        db.Execute("INSERT INTO `card` (`product_id`,`content`) VALUES (@pid,@content)", new { pid = p.Id, content });
                    }
            }
            // Two announcements share one timestamp taken once, so both show the same creation
            // time.
            if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM `announcement`") == 0)
            {
                var now = BeijingTime.Now;
                db.Execute("INSERT INTO `announcement` (`title`,`content`,`created_at`) VALUES (@t1,@c1,@now),(@t2,@c2,@now)",
                    new
                    {
                        t1 = "欢迎使用锦鲤发卡",
                        c1 = "<p>欢迎使用 <b>锦鲤发卡</b>！</p><p>本站所有商品均为全自动发货，拍下付款后卡密将立即展示，请注意查收。如有任何问题请联系客服处理。</p>",
                        t2 = "支付说明",
                        c2 = "<p>本站支持 <b>支付宝、微信、USDT</b> 三种支付方式。</p><p>USDT 按 1:7.2 汇率计算，付款后自动到账发卡，无需人工审核。</p>",
                        now
                    });
            }
        }
    }
}
