using CommunityToolkit.Maui.Views;
using GarreZo.Data;
using GarreZo.Dialogs;
using GarreZo.Helpers;
using GarreZo.Menu;
using GarreZo.Models;
using GarreZo.Services;
using GarreZo.Utils;
using GarreZo.ViewModel;

namespace GarreZo.View;

public partial class OrganizationsPage : ContentPage
{
    public OrganizationsPage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        // Runs off the UI thread so the page shows at once; the sync result is not awaited, so
        // OnAppearing returns before organizations are refreshed.
        _ = Task.Run(async () =>
        {
            try
            {
                await SyncCommandHandler.SyncOrganizationsFromBackend();
                // Filtering and redraw touch bound UI state, so they must run on the main thread.
                UIHelper.ShowInMainThread(() =>
                {
                    // Filter before refreshing, so the redraw shows only the chosen program's
                    // organizations.
                    ApplyProgramOrganizationFilter();
                    UIHelper.RefreshOrganizationsWithoutScrollReset(CollectionView);
                });
            }
            catch { }
        });
    }
}
