using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using GarreZo.Common;
using GarreZo.Models;
using GarreZo.Models.SQLite;
using Newtonsoft.Json;

namespace GarreZo.ViewModels
{
    /// <summary>
    /// State every page's view model shares: the current user, busy flag, language, and the
    /// accessibility settings (font sizes and theme), which apply app-wide.
    /// </summary>
    public class BaseViewModel : ObservableObject
    {
        /// <summary>
        /// One set of font sizes for the whole app, starting at the "default" row of
        /// App.LoadFontSize; a change made through any view model reaches the bindings of all.
        /// </summary>
        static readonly Dictionary<string, double> fontSizes = new()
        {
            [nameof(IntroPageHeaderTextSize)] = 26,
            [nameof(HeaderTextSize)] = 18,
            [nameof(PrimaryBodyTextSize)] = 15,
            [nameof(SecondaryBodyTextSize)] = 13,
            [nameof(TertiaryBodyTextSize)] = 11,
        };

        protected UserLogin user;

        public BaseViewModel()
        {
            user = App.Database.GetCurrentUser();
            LanguageChangeCommand = new Command<Language>(OnLanguageSelected);
            WeakReferenceMessenger.Default.Register<BaseViewModel, PropertyChangedMessage<double>>(this, (viewModel, message) => viewModel.OnPropertyChanged(message.PropertyName));
        }

        bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        string _title;
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public INavigation Navigation { get; set; }

        public AccessibilitySettings settings { get; set; } = new AccessibilitySettings { fontSize = "default" };

        public double IntroPageHeaderTextSize { get => fontSizes[nameof(IntroPageHeaderTextSize)]; set => SetFontSize(value); }
        public double HeaderTextSize { get => fontSizes[nameof(HeaderTextSize)]; set => SetFontSize(value); }
        public double PrimaryBodyTextSize { get => fontSizes[nameof(PrimaryBodyTextSize)]; set => SetFontSize(value); }
        public double SecondaryBodyTextSize { get => fontSizes[nameof(SecondaryBodyTextSize)]; set => SetFontSize(value); }
        public double TertiaryBodyTextSize { get => fontSizes[nameof(TertiaryBodyTextSize)]; set => SetFontSize(value); }

        void SetFontSize(double value, [CallerMemberName] string name = null)
        {
            fontSizes[name] = value;
            WeakReferenceMessenger.Default.Send(new PropertyChangedMessage<double>(this, name, 0, value));
        }

        public Color BlueBackground => Color.FromArgb("#2F7BCC");
        public Color progressBG => Color.FromArgb("#80FFFFFF");

        // Accessibility overlay: what the user picks there is applied only by setAccessibility.
        bool _overLay;
        public bool OverLay
        {
            get => _overLay;
            set
            {
                if (value)
                {
                    FontSizeOption = settings.fontSize;
                    DarkThemeOption = settings.theme;
                }
                SetProperty(ref _overLay, value);
            }
        }

        string _fontSizeOption;
        public string FontSizeOption
        {
            get => _fontSizeOption;
            set => SetProperty(ref _fontSizeOption, value);
        }

        bool _darkThemeOption;
        public bool DarkThemeOption
        {
            get => _darkThemeOption;
            set => SetProperty(ref _darkThemeOption, value);
        }

        public string AccessibilityText => Utils.GetText("accessibility.title");
        public string FontSizeText => Utils.GetText("accessibility.fontsize");
        public string SmallFontText => Utils.GetText("accessibility.small");
        public string DefaultFontText => Utils.GetText("accessibility.default");
        public string MediumFontText => Utils.GetText("accessibility.medium");
        public string LargeFontText => Utils.GetText("accessibility.large");
        public string DarkThemeText => Utils.GetText("accessibility.darktheme");
        public string OkText => Utils.GetText("common.ok");
        public string CancelText => Utils.GetText("common.cancel");

        /// <summary>
        /// Restores the kept settings: the current user's, or the device's when there is no user
        /// or the user has none yet.
        /// </summary>
        public void AccessibilityCheck()
        {
            var json = user?.AccessibilitySettingsJson;
            if (string.IsNullOrEmpty(json))
                json = Utils.getSharedPreference("AccessibilitySettings");
            if (!string.IsNullOrEmpty(json))
                settings = JsonConvert.DeserializeObject<AccessibilitySettings>(json);
            ApplyAccessibility();
        }

        /// <summary>
        /// Keeps the overlay's choice with the current user (or on the device) and applies it.
        /// </summary>
        public void setAccessibility()
        {
            settings = new AccessibilitySettings { fontSize = FontSizeOption, theme = DarkThemeOption };
            var json = JsonConvert.SerializeObject(settings);
            Utils.SetSharedPreference("AccessibilitySettings", json);
            // Kept on the enrollment as it stands now, not on the copy this page started with.
            user = App.Database.GetCurrentUser();
            if (user != null)
            {
                user.AccessibilitySettingsJson = json;
                App.Database.InsertOrUpdateUserLogin(user);
            }
            ApplyAccessibility();
        }

        void ApplyAccessibility()
        {
            if (Application.Current is App app)
            {
                app.settings = settings;
                app.fontSize = settings.fontSize;
                app.LoadFontSize();
                // The theme goes through RequestedThemeChanged, which swaps the dictionaries.
                app.UserAppTheme = settings.theme ? AppTheme.Dark : AppTheme.Unspecified;
            }
        }

        public ObservableCollection<Language> PriorityLanguagesJSON { get; set; }
        public Command LanguageChangeCommand { get; }

        public void SetLanguages()
        {
            PriorityLanguagesJSON = new ObservableCollection<Language>
            {
                new Language { Name = "English", IsSelected = Utils.LanguageCode == "en", Code = "en" },
                new Language { Name = "Español", IsSelected = Utils.LanguageCode == "es", Code = "es" },
            };
            OnPropertyChanged(nameof(PriorityLanguagesJSON));
        }

        /// <summary>
        /// Only a newly selected entry of another language changes the language; it is kept on the
        /// device and with the current user.
        /// </summary>
        void OnLanguageSelected(Language language)
        {
            if (language == null || !language.IsSelected || language.Code == Utils.LanguageCode)
                return;
            Utils.LanguageCode = language.Code;
            setLanguagePreferences(language.Code);
            user = App.Database.GetCurrentUser();
            if (user != null)
            {
                user.Language = language.Code;
                App.Database.InsertOrUpdateUserLogin(user);
            }
            onLanguageChanged();
        }

        public string getLanguagePreferences()
        {
            var code = Utils.getSharedPreference("Language");
            return string.IsNullOrEmpty(code) ? "en" : code;
        }

        public void setLanguagePreferences(string code)
        {
            Utils.SetSharedPreference("Language", code);
        }

        /// <summary>
        /// Every binding of the page reads its text again, in the current language.
        /// </summary>
        public void onLanguageChanged()
        {
            OnPropertyChanged(string.Empty);
        }
    }
}
