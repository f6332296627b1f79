using Dapper;
using MySqlConnector;

namespace quavevik.Data;

public class AdminLogService
{
    private readonly DbHelper _db;
    public AdminLogService(DbHelper db) => _db = db;

    public void Add(string username, string action, string detail, string ip = "") =>
        _db.GetConnection().Execute("INSERT INTO `admin_log` (`username`,`action`,`detail`,`ip`,`created_at`) VALUES (@username,@action,@detail,@ip,@now)",
            new { username, action, detail, ip, now = BeijingTime.Now });

    public List<AdminLog> GetLatest(int count)
    {
        using var conn = _db.GetConnection();
        conn.Open();
        return conn.Query<AdminLog>("SELECT * FROM `admin_log` ORDER BY `id` DESC LIMIT @count", new { count }).ToList();
    }

    public void Clear() => _db.GetConnection().Execute("DELETE FROM `admin_log`");
}
