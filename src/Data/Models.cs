namespace quavevik.Data;

// 数据模型：列名 snake_case 经 Dapper（MatchNamesWithUnderscores）映射到同名 PascalCase 属性

public class Order
{
    public int Id { get; set; }
    public string OrderNo { get; set; } = "";
    public int ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public int Quantity { get; set; }
    public decimal Amount { get; set; }
    public decimal DiscountAmount { get; set; }
    public string Contact { get; set; } = "";
    public string PayType { get; set; } = "";
    public string Status { get; set; } = "";
    public string? CardInfo { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? PaidAt { get; set; }

    public string StatusText => Status switch
    {
        "pending" => "待支付",
        "paid" => "已支付",
        "shipped" => "已发货",
        "cancelled" => "已取消",
        _ => Status
    };

    public string PayTypeName => PayType switch
    {
        "alipay" => "支付宝",
        "wxpay" => "微信支付",
        "usdt" => "USDT",
        _ => PayType
    };
}

public class Product
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public int? CategoryId { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Cover { get; set; } = "";
    public decimal Price { get; set; }
    public int SaleCount { get; set; }
    public int Sort { get; set; }
    public bool IsActive { get; set; } = true;
    public string ShipType { get; set; } = "auto";
    public string TierConfig { get; set; } = "";
    public string? CategoryName { get; set; }
    public int Stock { get; set; }
}

public class Category
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int Sort { get; set; }
    public bool IsActive { get; set; }
}

public class Card
{
    public int Id { get; set; }
    public string Content { get; set; } = "";
    public bool IsSold { get; set; }
    public DateTime? SoldAt { get; set; }
    public string ProductName { get; set; } = "";
}

public class Coupon
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Type { get; set; } = "";
    public decimal Value { get; set; }
    public decimal MinAmount { get; set; }
    public int MaxUses { get; set; }
    public int UsedCount { get; set; }
    public bool Enabled { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string ScopeType { get; set; } = "";
    public int TargetId { get; set; }
}

public class Announcement
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Content { get; set; } = "";
    public bool IsShow { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class AdminLog
{
    public string Username { get; set; } = "";
    public string Action { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Ip { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}

public class DashboardStats
{
    public int ProductCount { get; set; }
    public int CardStock { get; set; }
    public int OrderCount { get; set; }
    public int TodayOrderCount { get; set; }
    public decimal TotalSales { get; set; }
    public decimal TodaySales { get; set; }
    public List<Order> RecentOrders { get; set; } = new();
}

/// <summary>安装向导填写的配置。</summary>
public class InstallConfig
{
    public string DbHost { get; set; } = "";
    public int DbPort { get; set; } = 3306;
    public string DbUser { get; set; } = "";
    public string DbPassword { get; set; } = "";
    public string DbName { get; set; } = "";
    public string AdminUser { get; set; } = "";
    public string AdminPass { get; set; } = "";
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 465;
    public string SmtpUser { get; set; } = "";
    public string SmtpPass { get; set; } = "";
    public string SmtpFrom { get; set; } = "";
    public string NotifyEmail { get; set; } = "";
    public string EpayGateway { get; set; } = "";
    public string EpayMerchantId { get; set; } = "";
    public string EpayKey { get; set; } = "";
    public string UsdtAddress { get; set; } = "";
    public string UsdtRate { get; set; } = "";
}
