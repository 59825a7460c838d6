using GarreZo.Common;
using GarreZo.Services;
#if ANDROID
using BarcodeScanning;
using CommunityToolkit.Maui;
using FFImageLoading.Maui;
using GarreZo.Controls;
using GarreZo.Platforms.Android.Handlers;
#endif

namespace GarreZo
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder.UseMauiApp<App>();
#if ANDROID
            builder.UseMauiCommunityToolkit()
                .UseBarcodeScanning()
                .UseFFImageLoading()
                .ConfigureMauiHandlers(handlers =>
                {
                    handlers.AddHandler<EZWebView, EZWebViewHandler>();
                    handlers.AddHandler<ImageEntry, ImageEntryHandler>();
                });
            builder.Services.AddSingleton<IDeviceSpecificService, DeviceSpecificService>();
#endif
            builder.Services.AddSingleton<IRestClient, RestClient>();
            builder.Services.AddSingleton<IApiService, ApiService>();

            var app = builder.Build();
            ServiceHelper.Initialize(app.Services);
            return app;
        }
    }
}
