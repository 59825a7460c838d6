using CommunityToolkit.Mvvm.Messaging;
using GarreZo.Models;
using GarreZo.Models.SQLite;
using GarreZo.ViewModel;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Plugin.Firebase.CloudMessaging;

namespace GarreZo.View;

public partial class OrganizationsPage : ContentPage
{
}
