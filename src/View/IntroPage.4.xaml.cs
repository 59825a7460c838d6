namespace GarreZo.View;

[Microsoft.Maui.Controls.Xaml.XamlCompilation(Microsoft.Maui.Controls.Xaml.XamlCompilationOptions.Skip)]
public partial class IntroPage : ContentPage
{
    public IntroPage()
    {
        // Compilation is skipped, so markup errors surface here at runtime.
        InitializeComponent();
    }
}
