using AndroidX.Core.Graphics.Drawable;
using GarreZo.Resources.Strings;
using GarreZo.ViewModel;
using GarreZo.Services;

namespace GarreZo.View
{
    public partial class IntroPage : ContentPage
    {
    }
}
