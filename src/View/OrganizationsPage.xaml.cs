using GarreZo.Data;
using GarreZo.Helpers;
using GarreZo.Models;
using GarreZo.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
namespace GarreZo.View
{
    public partial class OrganizationsPage : ContentPage
    {
    }
}
