/*
 * Loads the dashboard's data once in OnInitialized: order stats, and, only when the stock-warning
 * setting is exactly "1", the products whose Stock is at or below the threshold, lowest stock
 * first.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using quavevik.Data;
namespace quavevik.Components.Pages.Admin;
[Layout(typeof(quavevik.Components.Layout.AdminLayout))]
[Route("/admin")]
[Route("/admin/dashboard")]
public partial class Dashboard : ComponentBase
{
    [Inject] private OrderService Orders { get; set; } = default!;
    [Inject] private ProductService Products { get; set; } = default!;
    [Inject] private SettingService Settings { get; set; } = default!;
    private DashboardStats stats = new();
    private List<Product> lowStock = new();
    private bool stockWarnEnabled;
    private int stockWarnThreshold;
    protected override void OnInitialized()
    {
        stats = Orders.GetStats();
        // 库存预警：找出商品列表中库存 ≤ 阈值的商品
        stockWarnEnabled = Settings.Get("stock_warn_enabled", "0") == "1";
        // An unparsable setting falls back to 10 and a parsed value is raised to at least 1, so
        // "0" or "-3" become 1 and "abc" becomes 10.
        stockWarnThreshold = int.TryParse(Settings.Get("stock_warn_threshold", "10"), out var t) ? Math.Max(t, 1) : 10;
        if (stockWarnEnabled)
        {
            lowStock = Products.GetAll().Where(p => p.Stock <= stockWarnThreshold).OrderBy(p => p.Stock).ToList();
        }
    }
}
