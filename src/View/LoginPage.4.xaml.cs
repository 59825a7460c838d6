using GarreZo.Settings;
using FFImageLoading;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.Storage;
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;

namespace GarreZo.View;

public partial class LoginPage : ContentPage
{
}
