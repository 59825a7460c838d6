using GarreZo.Common;

namespace GarreZo.ViewModels
{
    /// <summary>
    /// First start, with no saved enrollment: the kept language, accessibility and the way to the
    /// scanner.
    /// </summary>
    public class IntroViewModel : BaseViewModel
    {
        public string Welcome => Utils.GetText("intro.welcome");
        public string ScanQr => Utils.GetText("organization.scanqr");
        public string Cameraaccesstext1 => Utils.GetText("common.cameraaccesstext1");
        public string Cameraaccesstext2 => Utils.GetText("common.cameraaccesstext2");
        public string Continue => Utils.GetText("common.continue");

        public IntroViewModel(INavigation navigation)
        {
            Navigation = navigation;
            Utils.LanguageCode = getLanguagePreferences();
        }

        public void onAppearing()
        {
            AccessibilityCheck();
        }
    }
}
