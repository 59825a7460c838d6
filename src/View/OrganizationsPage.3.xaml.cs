using CommunityToolkit.Mvvm.Collections;
using GarreZo.Model;
using Plugin.Firebase.CloudMessaging;
using System;
using System.Text.Json;
using Color = Microsoft.Maui.Graphics.Color;

namespace GarreZo.View;

/// <summary>
/// Page that displays the organizations the logged-in user belongs to.
/// </summary>
public partial class OrganizationsPage : ContentPage
{
    public OrganizationsPage()
    {
        // Any failure during setup is logged, then rethrown so page creation still fails.
        try
        {
            // Ask the system service provider for a transient OrganizationsPageViewModel
            IServiceProvider serviceProvider = ServiceHelper.GetService<IServiceProvider>();
            // The "as" cast yields null when the service is unregistered or of another type, so
            // the page still builds and the home button then has no command.
            OrganizationsPageViewModel? organizationsPageViewModel = serviceProvider.GetService(typeof(OrganizationsPageViewModel)) as OrganizationsPageViewModel;

            // Set the binding context for the page
            BindingContext = organizationsPageViewModel;

            // BindingContext is set before InitializeComponent so XAML bindings resolve against
            // the view model when the page's elements are created.
            InitializeComponent();

            // Add the home 🏡 toolbar button and hide the navigation bar.
            ToolbarItems.Add(new ToolbarItem { Text = "🏡", Order = ToolbarItemOrder.Primary, Priority = 0, Command = organizationsPageViewModel?.GoHomeCommand });
            // Hidden here because this page supplies its own toolbar home button.
            NavigationPage.SetHasNavigationBar(this, false);
        }
        catch (Exception e)
        {
            // Log the exception to the logger with method name context
            Debug.WriteException(e, $"{nameof(OrganizationsPage)}");
            Debug.Error($"Error initializing OrganizationsPage: {e.Message}");
            // rethrow the original exception without modifying the stack trace
            throw;
        }
    }
}
