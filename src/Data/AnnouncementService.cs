/*
 * Reads and edits rows of the announcement table through Dapper, opening a fresh connection from
 * DbHelper in each method, so no connection or state is shared between calls.
 */
using Dapper;
using MySqlConnector;

namespace quavevik.Data;

public class AnnouncementService
{
    private DbHelper _db;
    public AnnouncementService(DbHelper db) { _db = db; }

    /// <summary>
    /// Returns rows newest first by id. With onlyShow set, only rows whose is_show is 1 are
    /// returned. An empty table gives an empty list, not null.
    /// </summary>
    public List<Announcement> GetAll(bool onlyShow = false)
    {
        using var conn = _db.GetConnection();
        conn.Open();
        var sql = onlyShow ? "SELECT * FROM `announcement` WHERE `is_show`=1 ORDER BY `id` DESC" : "SELECT * FROM `announcement` ORDER BY `id` DESC";
        return conn.Query<Announcement>(sql).ToList();
    }

    public void Add(string title, string content)
    {
        using var conn = _db.GetConnection();
        conn.Execute("INSERT INTO `announcement` (`title`,`content`,`created_at`) VALUES (@title,@content,@now)", new { title, content, now = BeijingTime.Now });
    }

    public void Delete(int id)
    {
        using var conn = _db.GetConnection();
        conn.Execute("DELETE FROM `announcement` WHERE `id`=@id", new { id });
    }

    public void SetShow(int id, bool show)
    {
        using var conn = _db.GetConnection();
        conn.Execute("UPDATE `announcement` SET `is_show`=@show WHERE `id`=@id", new { id, show });
    }
}
