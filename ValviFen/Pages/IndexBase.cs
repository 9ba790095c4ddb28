/*
 * Base for pages that re-render whenever the injected DataModel reports an update and that reload
 * at the root when it reports a service disconnect; Dispose undoes both subscriptions made in
 * OnInitialized.
 */
using ValviFen.Data;

namespace ValviFen.Pages;

public class IndexBase : ComponentBase, IDisposable
{
    [Inject]
    public DataModel? DataModel { get; set; }

    [Inject]
    public NavigationManager? NavigationManager { get; set; }

    protected override void OnInitialized()
    {
        // Both are removed in Dispose, so a page that is gone is not told.
        DataModel!.OnUpdated += OnModelUpdated;
        DataModel!.ServiceDisconnected += OnServiceDisconnected;
    }

    private void OnServiceDisconnected()
    {
        NavigationManager!.NavigateTo("/", true);
    }

    private void OnModelUpdated()
    {
        _ = InvokeAsync(() =>
        {
            StateHasChanged();
        });
    }

    public void Dispose()
    {
        DataModel!.OnUpdated -= OnModelUpdated;
        DataModel!.ServiceDisconnected -= OnServiceDisconnected;
    }
}
