using Dapper;
using MySqlConnector;

namespace quavevik.Data;

public class CategoryService
{
    private readonly DbHelper _db;
    public CategoryService(DbHelper db) => _db = db;

    public List<Category> GetAll()
    {
        using var conn = _db.GetConnection();
        conn.Open();
        return conn.Query<Category>("SELECT * FROM `category` ORDER BY `sort` ASC, `id` ASC").ToList();
    }

    public List<Category> GetActive()
    {
        using var conn = _db.GetConnection();
        conn.Open();
        return conn.Query<Category>("SELECT * FROM `category` WHERE `is_active`=1 ORDER BY `sort` ASC, `id` ASC").ToList();
    }

    public void Add(string name, int sort) =>
        _db.GetConnection().Execute("INSERT INTO `category` (`name`,`sort`) VALUES (@name,@sort)", new { name, sort });

    public void Update(int id, string name, int sort, bool isActive) =>
        _db.GetConnection().Execute("UPDATE `category` SET `name`=@name, `sort`=@sort, `is_active`=@isActive WHERE `id`=@id", new { id, name, sort, isActive });

    // 删除分类：其下商品变为未分类
    public void Delete(int id)
    {
        using var conn = _db.GetConnection();
        conn.Open();
        using var tx = conn.BeginTransaction();
        conn.Execute("UPDATE `product` SET `category_id`=NULL WHERE `category_id`=@id", new { id }, tx);
        conn.Execute("DELETE FROM `category` WHERE `id`=@id", new { id }, tx);
        tx.Commit();
    }
}
