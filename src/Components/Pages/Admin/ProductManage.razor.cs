/*
 * Admin page that lists all products and deletes one after the browser confirms, then logs the
 * deletion and reloads the list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using quavevik.Components.Layout;
using quavevik.Data;

namespace quavevik.Components.Pages.Admin;

[Route("/admin/products")]
[Layout(typeof(AdminLayout))]
public partial class ProductManage
{
    [CascadingParameter(Name = "CurrentAdmin")] private string? CurrentAdmin { get; set; }
    [Inject] private ProductService Products { get; set; } = default!;
    [Inject] private AdminLogService Logs { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    private List<Product> products = [];

    protected override void OnInitialized()
    {
        products = Products.GetAll();
    }

    private async Task Delete(int id)
    {
        // The browser's confirm dialog is called through JS interop, and a cancel returns without
        // changes.
        if (!await JS.InvokeAsync<bool>("confirm", "确定删除该商品吗？商品下的卡密也会一并删除！")) return;
        // The name is read from the loaded list before deleting so the log can show it, with the
        // id used when it is missing.
        var p = products.FirstOrDefault(x => x.Id == id);
        Products.Delete(id);
        Logs.Add(CurrentAdmin ?? "admin", "删除商品", $"「{p?.Name ?? id.ToString()}」（ID {id}）");
        products = Products.GetAll();
    }
}
