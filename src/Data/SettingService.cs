/*
 * Reads and writes the key/value setting table, and from it decides which payment methods can be
 * offered. Each Get opens its own connection, so EnabledPays issues several queries per call.
 */
using Dapper;
using MySqlConnector;

namespace quavevik.Data;

public class SettingService
{
    private DbHelper _db;
    public SettingService(DbHelper db) { _db = db; }

    public string Get(string key, string def = "")
    {
        using var conn = _db.GetConnection();
        conn.Open();
        return conn.ExecuteScalar<string>("SELECT `v` FROM `setting` WHERE `k`=@k", new { k = key }) ?? def;
    }

    public void Set(string key, string value)
    {
        using var conn = _db.GetConnection();
        conn.Open();
        // The upsert relies on k being a unique or primary key; an existing key has its value
        // replaced.
        conn.Execute("INSERT INTO `setting` (`k`,`v`) VALUES (@k,@v) ON DUPLICATE KEY UPDATE `v`=@v", new { k = key, v = value });
    }

    public bool IsPayEnabled(string payType)
    {
        // A missing row or NULL value counts as enabled. Only the exact string "1" enables, so
        // "0", "true" or an empty value disable the type.
        var val = Get("pay_" + payType, "1");
        return val == "1";
    }

    public List<(string Type, string Name, string Icon, string Color)> EnabledPays()
    {
        var all = new List<(string, string, string, string)>
        {
            ("alipay", "支付宝", "alipay", "#1677ff"),
            ("wxpay", "微信支付", "wxpay", "#07c160"),
            ("usdt", "USDT", "usdt", "#26a17b"),
        };
        // A method is listed only when its pay_ switch is on and the settings its channel needs
        // are non-blank. The order of the list above is kept.
        return all.Where(p => IsPayEnabled(p.Item1) && IsPayChannelConfigured(p.Item1)).ToList();
    }

    private bool IsPayChannelConfigured(string payType)
    {
        return payType switch
        {
            "alipay" or "wxpay" => !string.IsNullOrWhiteSpace(Get("epay_gateway", "")) &&
                                   !string.IsNullOrWhiteSpace(Get("epay_merchant_id", "")) &&
                                   !string.IsNullOrWhiteSpace(Get("epay_key", "")),
            "usdt" => !string.IsNullOrWhiteSpace(Get("usdt_address", "")),
            _ => false
        };
    }
}
