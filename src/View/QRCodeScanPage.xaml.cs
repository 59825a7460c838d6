using GarreZo.ViewModels;
using BarcodeScanning;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Platform;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using GarreZo.Common;


namespace GarreZo.View;

public partial class QRCodeScanPage : ContentPage
{
    QRCodeScanViewModel viewModel;
    public QRCodeScanPage()
    {
        this.InitializeComponent();
        viewModel = new QRCodeScanViewModel(this);
        viewModel.Navigation = this.Navigation;
        BindingContext = viewModel;

        On<iOS>().SetUseSafeArea(true);
        Camera.CameraEnabled = true;
    }

    /// <summary>
    /// Opens the scanner from another page. The explanation alert is shown before the system
    /// prompt, so the user knows why the camera is needed. If permission is still not granted
    /// afterwards, the method just returns and the user stays on that page.
    /// </summary>
    public static async Task OpenAsync(ContentPage page, string title, string message, string accept)
    {
        var status = await Permissions.CheckStatusAsync<Permissions.Camera>();
        if (status != PermissionStatus.Granted)
        {
            await page.DisplayAlert(title, message, accept);

            status = await Permissions.RequestAsync<Permissions.Camera>();
        }

        if (status == PermissionStatus.Granted)
        {
            await page.Navigation.PushAsync(new QRCodeScanPage());
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // The camera is turned off and detached whenever the page leaves the screen, and IsBusy is
        // reset so the overlay does not linger.
        Camera.CameraEnabled = false;
        Camera.Handler?.DisconnectHandler();
        viewModel.IsBusy = false;
    }

    void onClick(System.Object sender, System.EventArgs e)
    {
        viewModel.ObjectClicked();
    }

    async void CancelButton_Clicked(System.Object sender, System.EventArgs e)
    {
        Camera.TorchOn = false;
        Camera.Handler?.DisconnectHandler();
        // The short delay lets the camera release before the page is popped.
        await Task.Delay(50);
        await this.Navigation.PopAsync();
    }

    async void SwitchCameraButton_Clicked(System.Object sender, System.EventArgs e)
    {
        Camera.CameraFacing = Camera.CameraFacing == CameraFacing.Back ? CameraFacing.Front : CameraFacing.Back;

        SwitchCameraButton.BackgroundColor = Camera.CameraFacing == CameraFacing.Front ? Color.FromArgb("#C02F7BCC") : Color.FromArgb("#C0000000");

        if (Camera.CameraFacing == CameraFacing.Back && Camera.TorchOn)
        {
            Camera.TorchOn = false;
            // The torch is cycled off and back on after switching to the back camera so it
            // relights there; the 200 ms pause gives the camera time to settle.
            await Task.Delay(200);
            Camera.TorchOn = true;
        }
    }

    void FlashlightButton_Clicked(System.Object sender, System.EventArgs e)
    {
        Camera.TorchOn = !Camera.TorchOn;
        FlashlightButton.BackgroundColor = Camera.TorchOn ? Color.FromArgb("#C02F7BCC") : Color.FromArgb("#C0000000");
    }

    //Event handler for DetectionFinished
    async void CameraView_OnDetectionFinished(System.Object sender, BarcodeScanning.OnDetectionFinishedEventArg e)
    {
        //Get first barcode decoded or null if there is none
        BarcodeScanning.BarcodeResult result = e.BarcodeResults?.FirstOrDefault();

        //Check if there's a result and pass its value to the view model
        if (result != null)
        {
            // RawValue can be null; fall back to an empty string so the RawBytes check below can
            // run.
            var code = result.RawValue ?? string.Empty;
            // The busy overlay is raised for any non-null result, and cleared again when it turns
            // out empty.
            viewModel.IsBusy = true;

            // Thử fallback RawBytes nếu RawValue rỗng
            if (string.IsNullOrEmpty(code) && result.RawBytes != null)
            {
                code = System.Text.Encoding.UTF8.GetString(result.RawBytes);
            }

            if (!string.IsNullOrEmpty(code))
            {
                // Trim strips whitespace or line breaks that some codes carry around their
                // payload.
                code = code.Trim();
                // Detaching the handler and disabling the view stops further detection events, so
                // only the first decoded code reaches the view model.
                Camera.Handler?.DisconnectHandler();
                Camera.IsEnabled = false;
                await viewModel.OnScanAsync(code);
            }
            else
                viewModel.IsBusy = false;
        }
    }
}
