/*
 * Runs the order lifecycle of a card-selling shop against MySQL through Dapper. Create checks the
 * product, input and unsold-card stock, prices the order on the server, applies an optional coupon
 * and inserts a pending row. PaySuccess, AutoShip and ManualShip lock the order row inside a
 * transaction before changing it. PaySuccess and AutoShip move cards to the order through
 * AllocateCards, and PaySuccess only marks manual-ship products as paid. Each public method opens
 * and disposes its own connection. Buyer mail is sent only after the transaction commits.
 */
using Dapper;
using MySqlConnector;

namespace quavevik.Data;

public class OrderService
{
    /// <summary>
    /// Injected once; each call asks db for a new connection, so no connection is shared between
    /// calls.
    /// </summary>
    private readonly DbHelper db;
    private readonly MailService mail;
    private readonly CouponService coupons;

    public OrderService(DbHelper db, MailService mail, CouponService coupons)
    {
        this.db = db;
        this.mail = mail;
        this.coupons = coupons;
    }

    /// <summary>创建待支付订单；库存校验与价格均在后端完成。</summary>
    public (string? OrderNo, string? Error) Create(int productId, int quantity, string contact, string payType, string couponCode = "")
    {
        using var conn = db.GetConnection();
        conn.Open();

        // The product lookup runs before the argument checks, so an inactive or missing product is
        // reported first.
        var p = conn.QueryFirstOrDefault<Product>("SELECT * FROM `product` WHERE `id`=@productId AND `is_active`=1", new { productId });
        if (p is null) return (null, "商品不存在或已下架");
        // Quantity must be between 1 and 999 inclusive.
        if (quantity < 1 || quantity > 999) return (null, "购买数量不合法");
        if (string.IsNullOrWhiteSpace(contact)) return (null, "请填写联系方式");
        if (string.IsNullOrWhiteSpace(payType)) return (null, "暂无可用的支付方式，请联系管理员");

        // This count is a snapshot taken outside any transaction, and no cards are reserved here.
        // AllocateCards checks the stock again when the order ships.
        var stock = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM `card` WHERE `product_id`=@productId AND `is_sold`=0", new { productId });
        if (stock < quantity) return (null, $"库存不足，仅剩 {stock} 件");

        // UnitPrice gets the quantity as well as the product. For example, a unit price of 9.99
        // and quantity 3 give 29.97.
        decimal amount = Math.Round(ProductService.UnitPrice(p, quantity) * quantity, 2);

        // 优惠券（可选）：后端重新校验并计算折扣
        decimal discount = 0;
        string? couponCodeUsed = null;
        if (!string.IsNullOrWhiteSpace(couponCode))
        {
            // The coupon is validated against the amount before the discount. A failed check
            // returns its message and no order is written.
            var (ok, msg, d, cp) = coupons.Validate(couponCode, amount, productId, p.CategoryId);
            if (!ok) return (null, msg);
            discount = d;
            couponCodeUsed = cp!.Code;
            // For example, 29.97 minus a 5.00 discount gives 24.97. A discount larger than the
            // amount brings the total down to 0.
            amount = Math.Round(amount - discount, 2);
            if (amount < 0) amount = 0;
        }

        // 订单号全局唯一（UNIQUE 约束）；极少数情况下与历史订单撞号，重试即可
        string orderNo = "";
        bool created = false;
        // Up to three order numbers are tried. Only MySQL error 1062 (duplicate key) is caught, so
        // any other database error propagates to the caller.
        for (int attempt = 0; attempt < 3 && !created; attempt++)
        {
            orderNo = DbHelper.GenOrderNo();
            try
            {
                // The product name and cover are written into the order row. An empty string is
                // stored when no coupon was used.
                conn.Execute(@"INSERT INTO `orders` (`order_no`,`product_id`,`product_name`,`product_cover`,`quantity`,`amount`,`contact`,`pay_type`,`status`,`coupon_code`,`discount_amount`,`created_at`)
                    VALUES (@orderNo,@productId,@productName,@productCover,@quantity,@amount,@contact,@payType,'pending',@coupon,@discount,@createdAt)",
                    new
                    {
                        orderNo, productId, productName = p.Name, productCover = p.Cover,
                        quantity, amount, contact, payType,
                        coupon = couponCodeUsed ?? "", discount, createdAt = BeijingTime.Now
                    });
                created = true;
            }
            catch (MySqlException ex) when (ex.Number == 1062) { /* Duplicate key，换个单号重试 */ }
        }
        if (!created) return (null, "下单失败，请重试");

        // 优惠券用量 +1
        if (!string.IsNullOrEmpty(couponCodeUsed)) coupons.Consume(couponCodeUsed);

        mail.NotifyNewOrder(orderNo, p.Name, quantity, amount);
        return (orderNo, null);
    }

    /// <summary>标记支付成功并自动发货；返回 (成功, 错误信息)。</summary>
    public (bool Ok, string? Error) PaySuccess(string orderNo)
    {
        using var conn = db.GetConnection();
        conn.Open();
        // The transaction and the FOR UPDATE row lock make concurrent calls for the same order run
        // one after another.
        using var tx = conn.BeginTransaction();

        var o = conn.QueryFirstOrDefault<Order>("SELECT * FROM `orders` WHERE `order_no`=@orderNo FOR UPDATE", new { orderNo }, tx);
        if (o is null) { tx.Rollback(); return (false, "订单不存在"); }
        // Repeated calls on a paid or shipped order succeed without shipping again. The commit
        // releases the lock.
        if (o.Status == "shipped" || o.Status == "paid") { tx.Commit(); return (true, null); }
        if (o.Status == "cancelled") { tx.Rollback(); return (false, "订单已取消"); }

        // 人工发货：只标记已付款，管理员后台手动录入/补充卡密信息即可，不占用库存中的卡密
        if (GetShipType(conn, tx, o.ProductId) == "manual")
        {
            // IFNULL keeps the earlier paid_at if one is already set. No cards are taken.
            conn.Execute("UPDATE `orders` SET `status`='paid', `paid_at`=IFNULL(`paid_at`,@now) WHERE `id`=@id", new { now = BeijingTime.Now, id = o.Id }, tx);
            tx.Commit();
            return (true, null);
        }

        // If allocation fails, the rollback leaves the order in its previous status.
        var (ok, err, cardInfo) = AllocateCards(conn, tx, o);
        if (!ok) { tx.Rollback(); return (false, err ?? "发货失败"); }
        tx.Commit();

        // Mail goes out only after the commit, so the buyer never receives cards from a
        // transaction that was rolled back.
        mail.NotifyBuyer(o.Contact, o.OrderNo, o.ProductName, cardInfo!);
        return (true, null);
    }

    public Order? GetByOrderNo(string orderNo)
    {
        using var conn = db.GetConnection();
        conn.Open();
        return conn.QueryFirstOrDefault<Order>("SELECT * FROM `orders` WHERE `order_no`=@orderNo", new { orderNo });
    }

    /// <summary>买家查单：传入订单号时精确匹配；传入联系方式时列出该邮箱下最近的已支付/已发货订单。</summary>
    public List<Order> QueryList(string? orderNo, string? contact)
    {
        using var conn = db.GetConnection();
        conn.Open();
        if (!string.IsNullOrWhiteSpace(orderNo))
        {
            // Only paid or shipped orders are returned, so pending orders can't be found by order
            // number here. The input is trimmed.
            return conn.Query<Order>("SELECT * FROM `orders` WHERE `order_no`=@orderNo AND `status` IN ('paid','shipped')", new { orderNo = orderNo.Trim() }).ToList();
        }
        if (!string.IsNullOrWhiteSpace(contact))
        {
            // Lists every paid or shipped order for the trimmed contact, newest first, with no
            // limit.
            return conn.Query<Order>("SELECT * FROM `orders` WHERE `contact`=@contact AND `status` IN ('paid','shipped') ORDER BY `id` DESC", new { contact = contact.Trim() }).ToList();
        }
        return new List<Order>();
    }

    /// <summary>
    /// Without a status this returns the newest 200 orders of any status. The status parameter is
    /// always bound, even when the SQL doesn't use it.
    /// </summary>
    public List<Order> GetAll(string? status = null)
    {
        using var conn = db.GetConnection();
        conn.Open();
        var sql = "SELECT * FROM `orders`";
        if (!string.IsNullOrEmpty(status)) sql += " WHERE `status`=@status";
        sql += " ORDER BY `id` DESC LIMIT 200";
        return conn.Query<Order>(sql, new { status }).ToList();
    }

    /// <summary>待支付的 usdt 订单。</summary>
    public List<Order> GetPendingUsdtOrders()
    {
        using var conn = db.GetConnection();
        conn.Open();
        // Returns at most the 100 newest orders that are pending and paid with usdt.
        return conn.Query<Order>("SELECT * FROM `orders` WHERE `status`='pending' AND `pay_type`='usdt' ORDER BY `id` DESC LIMIT 100").ToList();
    }

    /// <summary>近期待支付的支付宝/微信订单。</summary>
    public List<Order> GetPendingEpayOrders(DateTime createdAfter, int limit = 30)
    {
        using var conn = db.GetConnection();
        conn.Open();
        // createdAfter limits the scan to recent orders, and limit caps the result, newest first.
        return conn.Query<Order>(
            "SELECT * FROM `orders` WHERE `status`='pending' AND `pay_type` IN ('alipay','wxpay') AND `created_at` >= @createdAfter ORDER BY `id` DESC LIMIT @limit",
            new { createdAfter, limit }).ToList();
    }

    /// <summary>补发货：为订单自动分配卡密发货，已发货则直接返回成功。</summary>
    public (bool Ok, string? Error) AutoShip(int id)
    {
        using var conn = db.GetConnection();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var o = conn.QueryFirstOrDefault<Order>("SELECT * FROM `orders` WHERE `id`=@id FOR UPDATE", new { id }, tx);
        if (o is null) { tx.Rollback(); return (false, "订单不存在"); }
        // Unlike PaySuccess, this continues for both pending and paid orders. Only shipped returns
        // early.
        if (o.Status == "shipped") { tx.Commit(); return (true, null); }
        if (o.Status == "cancelled") { tx.Rollback(); return (false, "订单已取消"); }
        // For manual-ship products this reports success and leaves the order unchanged.
        if (GetShipType(conn, tx, o.ProductId) == "manual") { tx.Commit(); return (true, null); }

        var (ok, err, cardInfo) = AllocateCards(conn, tx, o);
        if (!ok) { tx.Rollback(); return (false, err ?? "发货失败"); }
        tx.Commit();
        mail.NotifyBuyer(o.Contact, o.OrderNo, o.ProductName, cardInfo!);
        return (true, null);
    }

    /// <summary>管理员人工发货：填入卡密/取货信息（多行，用 # 或换行分隔）。</summary>
    public (bool Ok, string? Error) ManualShip(int id, string? content)
    {
        using var conn = db.GetConnection();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var o = conn.QueryFirstOrDefault<Order>("SELECT * FROM `orders` WHERE `id`=@id FOR UPDATE", new { id }, tx);
        if (o is null) { tx.Rollback(); return (false, "订单不存在"); }
        if (o.Status == "shipped") { tx.Commit(); return (true, null); }
        if (o.Status == "cancelled") { tx.Rollback(); return (false, "订单已取消"); }
        // Only paid orders can be shipped by hand. A pending order is refused.
        if (o.Status != "paid") { tx.Rollback(); return (false, "订单尚未支付，无法发货"); }

        var now = BeijingTime.Now;
        // For example, "A#B" is stored as "A\nB". Blank content is stored as a fixed placeholder
        // text.
        string info = string.IsNullOrWhiteSpace(content) ? "（管理员手动发货）" : content.Trim().Replace("#", "\n");
        conn.Execute("UPDATE `orders` SET `status`='shipped', `card_info`=@info, `paid_at`=IFNULL(`paid_at`,@now) WHERE `id`=@id",
            new { info, now, id }, tx);
        // sale_count is raised by the order quantity in the same transaction as the status change.
        conn.Execute("UPDATE `product` SET `sale_count`=`sale_count`+@qty WHERE `id`=@productId", new { qty = o.Quantity, productId = o.ProductId }, tx);
        tx.Commit();
        mail.NotifyBuyer(o.Contact, o.OrderNo, o.ProductName, info);
        return (true, null);
    }

    /// <summary>
    /// A missing product or a NULL ship_type counts as "auto".
    /// </summary>
    private static string GetShipType(MySqlConnection conn, MySqlTransaction tx, int productId) =>
        conn.ExecuteScalar<string>("SELECT `ship_type` FROM `product` WHERE `id`=@productId", new { productId }, tx) ?? "auto";

    /// <summary>
    /// Runs inside the caller's transaction and never commits or rolls back itself. The caller
    /// decides based on the returned ok flag.
    /// </summary>
    private static (bool ok, string? err, string? cardInfo) AllocateCards(MySqlConnection conn, MySqlTransaction tx, Order o)
    {
        // 取出对应数量的可售卡密（FOR UPDATE：同时发货的另一订单等本事务提交，取不到同一张）
        var cards = conn.Query<Card>("SELECT * FROM `card` WHERE `product_id`=@productId AND `is_sold`=0 ORDER BY `id` ASC LIMIT @qty FOR UPDATE",
            new { productId = o.ProductId, qty = o.Quantity }, tx).ToList();
        // If fewer cards exist than ordered, nothing has been updated yet, and the caller rolls
        // back.
        if (cards.Count < o.Quantity) return (false, "库存不足，无法发货，请联系管理员", null);

        var now = BeijingTime.Now;
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < cards.Count; i++)
        {
            var c = cards[i];
            conn.Execute("UPDATE `card` SET `is_sold`=1, `order_id`=@orderId, `sold_at`=@now WHERE `id`=@cid",
                new { orderId = o.Id, now, cid = c.Id }, tx);
            // Two cards A and B give "【卡密 1】", newline, "A", newline, "【卡密 2】", newline, "B",
            // using Environment.NewLine between the parts.
            if (i > 0) sb.AppendLine();
            sb.Append("【卡密 ").Append(i + 1).Append("】").AppendLine();
            sb.Append(c.Content);
        }
        // The same text is stored on the order and returned for the buyer mail.
        conn.Execute("UPDATE `orders` SET `status`='shipped', `card_info`=@info, `paid_at`=IFNULL(`paid_at`,@now) WHERE `id`=@id",
            new { info = sb.ToString(), now, id = o.Id }, tx);
        conn.Execute("UPDATE `product` SET `sale_count`=`sale_count`+@qty WHERE `id`=@productId", new { qty = o.Quantity, productId = o.ProductId }, tx);
        return (true, null, sb.ToString());
    }

    /// <summary>
    /// Only pending or paid orders change. Other statuses, or an unknown id, are left as they are
    /// without any error.
    /// </summary>
    public void Cancel(int id)
    {
        using var conn = db.GetConnection();
        conn.Open();
        conn.Execute("UPDATE `orders` SET `status`='cancelled' WHERE `id`=@id AND `status` IN ('pending','paid')", new { id });
    }

    /// <summary>
    /// Cards linked to the order are deleted first, in the same transaction, whatever the order's
    /// status.
    /// </summary>
    public void Delete(int id)
    {
        using var conn = db.GetConnection();
        conn.Open();
        using var tx = conn.BeginTransaction();
        conn.Execute("DELETE FROM `card` WHERE `order_id`=@id", new { id }, tx);
        conn.Execute("DELETE FROM `orders` WHERE `id`=@id", new { id }, tx);
        tx.Commit();
    }

    /// <summary>清理指定时间之前创建的全部订单（及关联卡密、管理员操作日志）；返回删除的订单数量。</summary>
    public int DeleteBefore(DateTime cutoff)
    {
        using var conn = db.GetConnection();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // Order ids are collected first so that their cards can be deleted before the orders
        // themselves.
        var ids = conn.Query<int>("SELECT `id` FROM `orders` WHERE `created_at` < @cutoff", new { cutoff }, tx).ToList();
        // Admin log entries before the cutoff are deleted even when no orders match.
        conn.Execute("DELETE FROM `admin_log` WHERE `created_at` < @cutoff", new { cutoff }, tx);
        if (ids.Count == 0) { tx.Commit(); return 0; }
        conn.Execute("DELETE FROM `card` WHERE `order_id` IN @ids", new { ids }, tx);
        // The returned count is the number of order rows deleted, not the number of cards.
        int deleted = conn.Execute("DELETE FROM `orders` WHERE `id` IN @ids", new { ids }, tx);
        tx.Commit();
        return deleted;
    }

    public DashboardStats GetStats()
    {
        using var conn = db.GetConnection();
        conn.Open();
        // Today's order count is keyed on created_at, while today's sales are keyed on paid_at.
        // The queries run without a transaction, so the figures may come from slightly different
        // moments.
        var today = BeijingTime.Today;
        return new DashboardStats
        {
            ProductCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM `product`"),
            CardStock = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM `card` WHERE `is_sold`=0"),
            OrderCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM `orders`"),
            TodayOrderCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM `orders` WHERE `created_at` >= @today", new { today }),
            TotalSales = conn.ExecuteScalar<decimal>("SELECT IFNULL(SUM(`amount`),0) FROM `orders` WHERE `status` IN ('paid','shipped')"),
            TodaySales = conn.ExecuteScalar<decimal>("SELECT IFNULL(SUM(`amount`),0) FROM `orders` WHERE `status` IN ('paid','shipped') AND `paid_at` >= @today", new { today }),
            RecentOrders = conn.Query<Order>("SELECT * FROM `orders` ORDER BY `id` DESC LIMIT 8").ToList()
        };
    }
}
