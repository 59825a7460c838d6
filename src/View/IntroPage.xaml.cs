/*
 * Code-behind for the intro page: it builds an IntroViewModel around the page's Navigation, binds
 * it and loads languages at construction. Button handlers either toggle the view model's OverLay
 * flag or open the QR scan page, passing texts taken from the view model.
 */
using Microsoft.Maui.ApplicationModel;
using System;
using GarreZo.ViewModels;
using GarreZo.Services;

using Newtonsoft.Json;

namespace GarreZo.View;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class IntroPage : ContentPage
{
    #region "Local Classes"

    private sealed partial class ChildAccount
    {
        public bool Success { get; set; }
    }

    private sealed partial class IntroState
    {
        public IntroState()
        {
        }
    }
    #endregion


	IntroViewModel viewModel;
	public string Version => "Version " + VersionTracking.CurrentVersion;

	public IntroPage()
	{
		InitializeComponent();

		// The view model receives the page's navigation stack, so it can navigate on its own.
		viewModel = new IntroViewModel(Navigation);
		BindingContext = viewModel;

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

    private void AccessiblityOverlayClose(object sender, EventArgs e)
    {
        // Unlike the cancel handler, closing here also applies the accessibility setting after
        // hiding the overlay.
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
        // The camera access texts and the continue label come from the bound view model.
        await QRCodeScanPage.OpenAsync(this, viewModel.Cameraaccesstext1, viewModel.Cameraaccesstext2, viewModel.Continue);
    }

}
