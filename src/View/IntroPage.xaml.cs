using Microsoft.Maui.ApplicationModel;
using System;
using GarreZo.ViewModels;
namespace GarreZo.View;
public partial class IntroPage : ContentPage
{


	IntroViewModel viewModel;
	public string Version => "Version " + VersionTracking.CurrentVersion;

	public IntroPage()
	{
		InitializeComponent();

		viewModel = new IntroViewModel(Navigation);
		BindingContext = viewModel;

		// Languages are set before onLanguageChanged runs.
		viewModel.SetLanguages();
        viewModel.onLanguageChanged();
      
	}

	protected override async void OnAppearing()
	{
		viewModel.onAppearing();
	}

    private void Button_Clicked(object sender, EventArgs e)
    {
        GoToQRScanPage();
    }

    /// <summary>
    /// Closing the overlay applies the chosen accessibility setting, while cancelling only hides
    /// it.
    /// </summary>
    private void AccessiblityOverlayClose(object sender, EventArgs e)
    {
        viewModel.OverLay = false;
        viewModel.setAccessibility();
    }

    private void OverlayCancelRequest(object sender, EventArgs e)
    {
        viewModel.OverLay = false;
    }

    private void OnShowOverlayClicked(object sender, EventArgs e)
    {
        viewModel.OverLay = true;
    }

    public async void GoToQRScanPage()
    {
        // The explanation alert is shown before the system prompt, so the user knows why the
        // camera is needed. If permission is still not granted afterwards, the method just returns
        // and the user stays on this page.
        var status = await Permissions.CheckStatusAsync<Permissions.Camera>();
        if (status != PermissionStatus.Granted)
        {
            await DisplayAlert(viewModel.Cameraaccesstext1, viewModel.Cameraaccesstext2, viewModel.Continue);

            status = await Permissions.RequestAsync<Permissions.Camera>();
        }

        if (status == PermissionStatus.Granted)
        {
            await Navigation.PushAsync(new QRCodeScanPage());
        }
    }

}
