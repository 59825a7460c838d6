using GarreZo.Events;
using GarreZo.Services;
using GarreZo.Util;


namespace GarreZo.View;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class LoginPage : ContentPage
{
}
