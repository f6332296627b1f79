/*
 * Admin page that creates a product when the route has no id, or edits an existing one otherwise.
 * On init it loads the categories and, when editing, the product, whose tier JSON is turned into
 * editable lines. Save checks the name and price, rebuilds the tier JSON from the text, calls
 * Update or Add, logs the action under the current admin and returns to the product list.
 */
using Microsoft.AspNetCore.Components;
using quavevik.Components.Layout;
using quavevik.Data;

namespace quavevik.Components.Pages.Admin;

[Route("/admin/products/edit/{Id:int?}")]
[Layout(typeof(AdminLayout))]
public partial class ProductEdit
{
    [Parameter] public int? Id { get; set; }
    [Inject] private ProductService Products { get; set; } = default!;
    [Inject] private CategoryService CategoriesSvc { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AdminLogService Logs { get; set; } = default!;
    [CascadingParameter(Name = "CurrentAdmin")] private string? CurrentAdmin { get; set; }

    private Product model = new();
    private List<Category> categories = [];
    private bool isEdit;
    private bool saving;
    private string error = "";
    /// <summary>价格阶梯的可编辑文本（数量#折扣系数 每行一个）</summary>
    private string tierText = "";

    protected override void OnInitialized()
    {
        // Only the presence of Id decides the mode, and Save later chooses Update or Add from this
        // flag.
        isEdit = Id.HasValue;
        categories = CategoriesSvc.GetAll();
        if (isEdit)
        {
            var m = Products.GetById(Id!.Value);
            // An unknown id redirects to the list and stops, so the blank new model is never
            // filled.
            if (m == null) { Nav.NavigateTo("/admin/products"); return; }
            model = m;
            tierText = TiersToText(m.TierConfig);
        }
    }

    /// <summary>将阶梯 JSON 转为可编辑文本：3#0.9 一行一个</summary>
    private static string TiersToText(string config)
        => string.Join("\n", ProductService.ParseTiers(config)
            .Select(t => $"{t.Qty}#{t.Discount.ToString("0.##")}"));

    /// <summary>将可编辑文本转为阶梯 JSON（格式非法的行忽略）</summary>
    private static string TextToTiers(string text)
    {
        var items = new List<string>();
        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var p = line.Split('#');
            if (p.Length != 2) continue;
            // Quantities from 2 to 999 are kept, so "1#0.9" is dropped.
            if (!int.TryParse(p[0].Trim(), out var qty) || qty < 2 || qty > 999) continue;
            // Only a factor strictly between 0 and 1 is a discount, so 0.9 means 10% off; 0 and 1
            // are both dropped. The check runs on the two decimals that are stored, so 0.999 is
            // dropped as 1.
            if (!decimal.TryParse(p[1].Trim(), out var d) || (d = Math.Round(d, 2, MidpointRounding.AwayFromZero)) <= 0 || d >= 1) continue;
            // Invariant culture keeps a dot separator in the JSON on any server culture, so
            // "3#0.90" becomes {"qty":3,"discount":0.9}.
            items.Add($"{{\"qty\":{qty},\"discount\":{d.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}}}");
        }
        // With no valid lines the config is an empty string, not "[]".
        return items.Count == 0 ? "" : "[" + string.Join(",", items) + "]";
    }

    private async Task Save()
    {
        // While a save is running, further clicks are ignored.
        if (saving) return;
        error = "";
        if (string.IsNullOrWhiteSpace(model.Name)) { error = "请输入商品名称"; return; }
        if (model.Price < 0) { error = "价格不能为负数"; return; }
        // The tiers are rebuilt from the text on every save, so malformed lines drop out of the
        // stored config.
        model.TierConfig = TextToTiers(tierText);
        saving = true;
        await Task.Delay(200);
        if (isEdit) Products.Update(model);
        else Products.Add(model);
        // When no admin name cascades in, the log entry is recorded under "admin".
        Logs.Add(CurrentAdmin ?? "admin", isEdit ? "修改商品" : "新增商品", $"商品「{model.Name}」（ID {model.Id}）");
        saving = false;
        Nav.NavigateTo("/admin/products");
    }
}
