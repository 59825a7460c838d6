using GarreZo.ViewModel;
using Microsoft.Maui.Controls;

namespace GarreZo.View;

public partial class OrganizationsPage : ContentPage
{
    /// <summary>
    /// View model is injected by the constructor; the page never creates one.
    /// </summary>
    public OrganizationsPage(OrganizationsViewModel vm)
    {
        InitializeComponent();
        // Set after InitializeComponent so XAML bindings resolve against this view model.
        BindingContext = vm;
    }
}
