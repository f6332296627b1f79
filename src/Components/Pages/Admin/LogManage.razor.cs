/*
 * Holds the newest 200 log entries; Clear first asks the browser's confirm dialog and, only if
 * accepted, empties the log and reloads the list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using quavevik.Data;

namespace quavevik.Components.Pages.Admin;

[Layout(typeof(quavevik.Components.Layout.AdminLayout))]
[Route("/admin/logs")]
public partial class LogManage : ComponentBase
{
    [Inject] private AdminLogService Logs { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    private List<AdminLog> logs = new();

    protected override void OnInitialized() => Reload();

    private void Reload() => logs = Logs.GetLatest(200);

    private async Task Clear()
    {
        // confirm yields false on cancel, so the method returns with nothing changed.
        if (!await JS.InvokeAsync<bool>("confirm", "确定清空全部操作日志吗？此操作不可恢复！")) return;
        Logs.Clear();
        Reload();
    }
}
