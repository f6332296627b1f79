using Dapper;
using MySqlConnector;

namespace quavevik.Data;

public class AdminService
{
    private readonly DbHelper _db;
    public AdminService(DbHelper db) => _db = db;

    public bool Verify(string username, string password)
    {
        using var conn = _db.GetConnection();
        var stored = conn.ExecuteScalar<string>("SELECT `password` FROM `admin` WHERE `username`=@username", new { username });
        return DbHelper.VerifyPassword(password, stored ?? "");
    }

    public bool ChangePassword(string username, string oldPassword, string newPassword)
    {
        if (!Verify(username, oldPassword)) return false;
        using var conn = _db.GetConnection();
        conn.Execute("UPDATE `admin` SET `password`=@p WHERE `username`=@username", new { p = DbHelper.HashPassword(newPassword), username });
        return true;
    }
}
