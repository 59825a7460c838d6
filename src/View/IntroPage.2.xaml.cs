using GarreZo.Services;

using Newtonsoft.Json;

namespace GarreZo.View;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class IntroPage : ContentPage
{
    #region "Local Classes"

    private sealed partial class ChildAccount
    {
        /// <summary>
        /// Whether looking up the child's account succeeded; defaults to false until set.
        /// </summary>
        public bool Success { get; set; }
    }
    #endregion
}
