using BarcodeScanning;
using GarreZo.Models;
using GarreZo.Services;
using GarreZo.ViewModels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace GarreZo.View;

public partial class OrganizationsPage : ContentPage
{
    private sealed partial class he
    {
        /// <summary>
        /// Takes no arguments and adds no setup of its own.
        /// </summary>
        public he()
        {
        }
    }

    OrganizationsViewModel viewModel;

    /// <summary>
    /// View model is injected by the constructor; the page never creates one.
    /// </summary>
    public OrganizationsPage(OrganizationsViewModel vm)
    {
        InitializeComponent();
        // Set after InitializeComponent so XAML bindings resolve against this view model.
        BindingContext = vm;
        viewModel = vm;
    }

    /// <summary>
    /// A code (scanned, typed or from an app link) is looked up at once; without one the page
    /// lists the saved enrollments.
    /// </summary>
    public OrganizationsPage(string code, string previousPage) : this(new OrganizationsViewModel(null))
    {
        viewModel.Navigation = Navigation;
        viewModel.CompanyCode = code;
        viewModel.PreviousPage = previousPage;
        if (!string.IsNullOrWhiteSpace(code))
            _ = viewModel.getProgramInfoAsync();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        viewModel.OnAppearing();
    }

    private void NewLocation_Clicked(object sender, EventArgs e)
    {
        viewModel.IsEnrollDialogeVisible = false;
        viewModel.IsNewLocDialogeVisible = true;
    }

    private void LookUp_Clicked(object sender, EventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(viewModel.CompanyCode))
            _ = viewModel.getProgramInfoAsync();
    }

    private void DialogCancel_Clicked(object sender, EventArgs e)
    {
        viewModel.IsNewLocDialogeVisible = false;
        viewModel.IsEnrollDialogeVisible = false;
    }

    private void ScanQr_Clicked(object sender, EventArgs e)
    {
        _ = QRCodeScanPage.OpenAsync(this, viewModel.Cameraaccesstext1, viewModel.Cameraaccesstext2, viewModel.Continue);
    }
}
