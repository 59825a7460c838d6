using GarreZo.Helper;
using GarreZo.Models;
using GarreZo.Services;
using GarreZo.ViewModel;

namespace GarreZo.View;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class LoginPage : ContentPage
{
    public LoginPage()
    {
        // Builds the compiled layout; named elements exist only after this call.
        InitializeComponent();
    }
}
