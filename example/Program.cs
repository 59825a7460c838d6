// Starts GarreZo as Android does: the phone (the Device stand-in) is there first, MauiProgram
// builds the app, MAUI asks the App for its window, and the window goes on the screen. Prints the
// page that opened and the texts it shows.
using Device;
using GarreZo;
using Microsoft.Extensions.DependencyInjection;

Phone.Start(Path.Combine(AppContext.BaseDirectory, "phone"));
var mauiApp = MauiProgram.CreateMauiApp();
var window = (Window)mauiApp.Services.GetRequiredService<IApplication>().CreateWindow(null);
Phone.Show(window);

var page = ((NavigationPage)window.Page).CurrentPage;
Console.WriteLine(page.GetType().Name);
Print(page);

static void Print(Element element)
{
    if (element is VisualElement { IsVisible: false })
        return;
    var text = element switch
    {
        Label label => label.Text,
        Button button => button.Text,
        Entry entry => entry.Placeholder,
        RadioButton radio => radio.Content as string,
        _ => null,
    };
    if (!string.IsNullOrEmpty(text))
        Console.WriteLine($"  {element.GetType().Name}: {text}");
    foreach (var child in ((IElementController)element).LogicalChildren)
        Print(child);
}
