/*
 * Drives the organization picker: it lists saved enrollments from the local database, resolves a
 * company code against the Customer and Location web APIs, and then shows either an enroll dialog
 * for a single organization or a state-grouped program list for a corporate one. OnAppearing loads
 * saved users, organizations and the language choices. Tapping a saved organization or a program
 * sets CompanyCode and calls getProgramInfoAsync, which first runs LoadFeatures to fill
 * ParentAppName and ReleaseVersion, since later URLs and OnEnroll depend on them. Choosing or
 * enrolling an organization marks it as the current user in the database and opens the login page.
 */
using GarreZo.Common;
using GarreZo.Models;
using GarreZo.Models.SQLite;
using GarreZo.View;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace GarreZo.ViewModels
{
    public class OrganizationsViewModel : BaseViewModel
    {
        private UserLogin _selectedItem;
        public string PreviousPage { get; set; }
        /// <summary>
        /// True while the enroll dialog for a non-corporate organization is open;
        /// getProgramInfoAsync sets it and OnEnroll clears it.
        /// </summary>
        bool _IsEnrollDialogeVisible;
        public bool IsEnrollDialogeVisible
        {
            get { return _IsEnrollDialogeVisible; }
            set { SetProperty(ref _IsEnrollDialogeVisible, value); }
        }

        /// <summary>
        /// Hidden at the start of each getProgramInfoAsync call.
        /// </summary>
        bool _IsNewLocDialogeVisible;
        public bool IsNewLocDialogeVisible
        {
            get { return _IsNewLocDialogeVisible; }
            set { SetProperty(ref _IsNewLocDialogeVisible, value); }
        }

        /// <summary>
        /// True once a corporate organization's programs have been grouped by state; reset to false
        /// when the enroll dialog is shown or the lookup throws.
        /// </summary>
        bool _isStateLoaded;
        public bool IsStateLoaded
        {
            get { return _isStateLoaded; }
            set { SetProperty(ref _isStateLoaded, value); }
        }

        /// <summary>
        /// Filled by LoadFeatures from the feature reply, with ReleaseVersion appended; OnEnroll
        /// stores it as WEB_APP.
        /// </summary>
        public string ParentAppName { get; set; }

        /// <summary>
        /// Release version from the feature reply; it selects the API URL and API names used by
        /// getProgramInfoAsync and OnEnroll, and keeps its earlier value if the feature request
        /// fails.
        /// </summary>
        public string ReleaseVersion { get; set; }

        string _CompanyCode;
        /// <summary>
        /// Code being looked up; a tap handler sets it before getProgramInfoAsync, and it appears
        /// in every API path built here.
        /// </summary>
        public string CompanyCode
        {
            get => _CompanyCode;
            set => SetProperty(ref _CompanyCode, value);
        }

        string _Name;
        public string Name
        {
            get => _Name;
            set => SetProperty(ref _Name, value);
        }

        string _Description;
        public string Description
        {
            get => _Description;
            set => SetProperty(ref _Description, value);
        }

        string _ImageString;
        public string ImageString
        {
            get => _ImageString;
            set
            {
                // Changing the Base64 logo also raises Image so the bound view decodes the new
                // logo.
                SetProperty(ref _ImageString, value);
                OnPropertyChanged(nameof(Image));
            }
        }

        /// <summary>
        /// JSON array of programs that ExecuteLoadProgramsCommand groups by state;
        /// getProgramInfoAsync writes the backing field directly, so that write raises no change
        /// notification.
        /// </summary>
        string _ProgramsJson;
        public string ProgramsJson
        {
            get => _ProgramsJson;
            set
            {
                SetProperty(ref _ProgramsJson, value);
                OnPropertyChanged(nameof(Image));
            }
        }

        /// <summary>
        /// Decodes ImageString from Base64 each time the image source opens its stream, so a null
        /// or malformed string throws at that point rather than when ImageString is set.
        /// </summary>
        public ImageSource Image =>
            ImageSource.FromStream(() =>
                    new System.IO.MemoryStream(Convert.FromBase64String(ImageString))
            );

        public ObservableCollection<UserLogin> Items { get; }

        /// <summary>
        /// The top level holds one entry per state, each carrying that state's programs in its
        /// programs list; getProgramInfoAsync replaces it as a whole, while
        /// ExecuteLoadProgramsCommand clears and refills it.
        /// </summary>
        public ObservableCollection<ProgramModel> Programs
        {
            get => programs;
            set
            {
                if (programs != value)
                {
                    programs = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Previously looked-up organizations, read from the database in OnAppearing;
        /// OnOrganizationTapped receives one of them.
        /// </summary>
        public List<OrganizationDB> OrganizationDBs { get; set; }

        public Command LoadItemsCommand { get; }

        public Command LoadProgramsCommand { get; }

        public Command<UserLogin> ItemTapped { get; }

        public Command<UserLogin> DeleteTapped { get; }

        public Command<ProgramModel> StateTapped { get; }

        public Command<ProgramModel> ProgramTapped { get; }

        public Command<OrganizationDB> OrganizationTapped { get; }

        public Command EnrollCommand { get; }

        public ObservableCollection<Language> PriorityLanguagesJSON { get; set; }
        public Command LanguageChangeCommand { get; }

        public string EnrolledOrg => Utils.GetText("organization.enrolledorg");
        public string Delete => Utils.GetText("common.delete");
        public string SchoolDistrict => Utils.GetText("organization.schooldistrict");
        public string NewLocation => Utils.GetText("organization.newlocation");
        public string ChooseLocation => Utils.GetText("organization.chooselocation");
        public string ChooseOrg => Utils.GetText("organization.chooseorg");
        public string ScanQr => Utils.GetText("organization.scanqr");
        public string Copyright => Utils.GetText("organization.copyright");
        public string Cameraaccesstext1 => Utils.GetText("common.cameraaccesstext1");
        public string Cameraaccesstext2 => Utils.GetText("common.cameraaccesstext2");
        public string Continue => Utils.GetText("common.continue");

        /// <summary>
        /// Only wires up commands and collections; no data is loaded until OnAppearing runs, and
        /// the navigation passed in is used for every page push.
        /// </summary>
        public OrganizationsViewModel(INavigation navigation)
        {
            Title = "Enrolled organizations";
            Items = new ObservableCollection<UserLogin>();
            // The load commands start the async loads without awaiting them, so Execute returns
            // before the lists are filled.
            LoadItemsCommand = new Command(() => ExecuteLoadItemsCommand());
            LoadProgramsCommand = new Command(() => ExecuteLoadProgramsCommand());
            Programs = new ObservableCollection<ProgramModel>();
            ItemTapped = new Command<UserLogin>(OnItemSelected);
            DeleteTapped = new Command<UserLogin>(OnDeleteTapped);
            StateTapped = new Command<ProgramModel>(OnStateTapped);
            ProgramTapped = new Command<ProgramModel>(OnProgramTapped);
            OrganizationTapped = new Command<OrganizationDB>(OnOrganizationTapped);
            EnrollCommand = new Command(OnEnroll);
            Navigation = navigation;

            LanguageChangeCommand = new Command<Language>(OnLanguageChange);
        }

        ObservableCollection<ProgramModel> programs;

        private void OnStateTapped(ProgramModel item)
        {
        }

        /// <summary>
        /// A tapped state group carries child programs, and the first child's applicationName
        /// becomes the code; a single program uses its own applicationName. The lookup runs with
        /// districtCall true, so it goes to the enroll dialog even for a corporate code, and it is
        /// started without being awaited.
        /// </summary>
        private void OnProgramTapped(ProgramModel item)
        {
            if (item?.programs != null && item.programs.Any())
            {
                ProgramModel firstProgram = item.programs.FirstOrDefault();
                if (firstProgram != null)
                {
                    string appname = firstProgram.applicationName;
                    CompanyCode = appname;
                }
            }
            else
            {
                CompanyCode = item.applicationName;
            }

            _ = getProgramInfoAsync(true);
        }

        /// <summary>
        /// Re-runs the lookup for a saved organization code with districtCall false, so a corporate
        /// code can open its state list again.
        /// </summary>
        private async void OnOrganizationTapped(OrganizationDB item)
        {
            if (item == null)
                return;
            CompanyCode = item.Code;

            await getProgramInfoAsync(false);
        }
        /// <summary>
        /// Has no awaits, so it runs synchronously to the end on the caller's thread; Items is
        /// cleared and refilled with the stored users in reverse of the order GetUsers returns, and
        /// any exception is logged with Items left as far as it got.
        /// </summary>
        public async Task ExecuteLoadItemsCommand()
        {
            IsBusy = true;
            try
            {
                Items.Clear();
                var items = App.Database.GetUsers();
                if (items != null)
                {
                    items.Reverse();
                    foreach (var item in items)
                    {
                        Items.Add(item);
                    }
                }
                OnPropertyChanged(nameof(Items));
            }
            catch (Exception ex)
            {
                Utils.LogError("ExecuteLoadItemsCommand", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The short delay yields first so the busy indicator can show. An empty ProgramsJson
        /// leaves Programs empty, and a JSON null returns early with Programs cleared; the finally
        /// block still resets IsBusy.
        /// </summary>
        public async Task ExecuteLoadProgramsCommand()
        {
            IsBusy = true;
            await Task.Delay(100);
            try
            {
                Programs.Clear();
                if (!string.IsNullOrEmpty(this.ProgramsJson))
                {
                    var allPrograms = JsonConvert.DeserializeObject<ObservableCollection<ProgramModel>>(ProgramsJson);

                    if (allPrograms == null)
                        return;

                    // States keep the order of their first appearance: programs in states TX, CA,
                    // TX give a TX group with two programs, then a CA group with one. Each group
                    // is a new ProgramModel that holds only the state.
                    List<ProgramModel> statelist = allPrograms.GroupBy(i => i.state).Select(sel => new ProgramModel { state = sel.Key }).ToList();

                    foreach (var v in statelist)
                    {
                        v.programs = new ObservableCollection<ProgramModel>();
                        foreach (ProgramModel item in allPrograms)
                        {
                            // The fallback name is written to the shared program objects, so
                            // repeating it for each state changes nothing after the first pass.
                            if (item.programName == null)
                            {
                                item.programName = item.applicationName;
                            }
                            if (item.state == v.state)
                            {
                                v.programs.Add(item);
                            }
                        }
                        Programs.Add(v);
                    }

                    OnPropertyChanged(nameof(Programs));
                }
            }
            catch (Exception ex)
            {
                Utils.LogError("ExecuteLoadProgramsCommand", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Setting SelectedItem to null still calls OnItemSelected, which returns at once on null,
        /// so no login page is opened here.
        /// </summary>
        public void OnAppearing()
        {
            IsBusy = true;
            SelectedItem = null;
            LoadItemsCommand.Execute(null);
            OrganizationDBs = App.Database.GetOrganizations();
            OnPropertyChanged(nameof(OrganizationDBs));

            user = App.Database.GetCurrentUser();

            // Each option's selected flag mirrors the current language code, so a code other than
            // en or es leaves neither option selected.
            PriorityLanguagesJSON = new ObservableCollection<Language>
            {
                new Language()
                    {Name = "English", IsSelected = Utils.LanguageCode == "en", Code = "en"},
                new Language()
                    {Name = "Español", IsSelected = Utils.LanguageCode == "es", Code = "es"},
            };
            OnPropertyChanged(nameof(PriorityLanguagesJSON));

            // accessibility settings check
            AccessibilityCheck();
            onLanguageChanged();
        }

        /// <summary>
        /// The setter calls OnItemSelected on every assignment, even when the value is unchanged,
        /// so assigning the same saved item again opens the login page again.
        /// </summary>
        public UserLogin SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (_selectedItem != value)
                {
                    _selectedItem = value;
                    OnPropertyChanged(nameof(SelectedItem));
                }
                OnItemSelected(value);
            }
        }

        /// <summary>
        /// Makes the chosen enrollment the current user. The database selection is cleared first,
        /// then this item is marked current, stamped with the current language and the serialized
        /// accessibility settings, saved, and the login page is pushed.
        /// </summary>
        async void OnItemSelected(UserLogin item)
        {
            if (item == null)
                return;

            IsBusy = true;
            await Task.Delay(500);
            await App.Database.ClearUserSelection();
            item.IsCurrentUser = true;
            item.Language = Utils.LanguageCode;
            item.AccessibilitySettingsJson = JsonConvert.SerializeObject(settings);
            await App.Database.InsertOrUpdateUserLogin(item);
            await Navigation.PushAsync(new LoginPage(true, false));
        }

        /// <summary>
        /// Saves the organization in the enroll dialog as a new enrollment, with the portal and
        /// API names built from its feature reply as LoginPage.UpdateFeatures builds them, then
        /// selects it like a saved one.
        /// </summary>
        private void OnEnroll()
        {
            // A fresh GUID as pk_id makes each enrollment its own stored row, and the URL fields
            // come from ReleaseVersion, so LoadFeatures must already have run for this code.
            IsEnrollDialogeVisible = false;
            OnItemSelected(new UserLogin
            {
                pk_id = Guid.NewGuid().ToString(),
                CompanyCode = CompanyCode,
                CompanyName = Name,
                CompanyProgram = Description,
                ImageString = ImageString,
                BASE_URL = Utils.GetBaseURL(),
                WEB_APP = ParentAppName,
                API_URL = Utils.GetAPI_URL(ReleaseVersion),
                API_AUTH = Utils.GetAPI_Name("Authentication", ReleaseVersion),
                API_LOC = Utils.GetAPI_Name("Location", ReleaseVersion),
                API_DEM = Utils.GetAPI_Name("Demographics", ReleaseVersion),
                API_COM = Utils.GetAPI_Name("Communication", ReleaseVersion),
                API_CUST = Utils.GetAPI_Name("Customer", ReleaseVersion),
            });
        }

        /// <summary>
        /// A null item does nothing; otherwise the saved enrollment is deleted and Items is
        /// reloaded.
        /// </summary>
        private async void OnDeleteTapped(UserLogin item)
        {
            try
            {
                if (item == null)
                    return;

                await App.Database.DeleteUserLogin(item);
                ExecuteLoadItemsCommand();
            }
            catch (Exception ex)
            {
                Utils.LogError("OnDeleteTapped", ex);
            }
        }

        /// <summary>
        /// Acts only when the argument's exact type is Language and its IsSelected is already true,
        /// so an option with IsSelected false is ignored. The new code is set in Utils, saved as a
        /// preference and copied into every stored user before the texts are refreshed.
        /// </summary>
        public async void OnLanguageChange(object selectedLanguage)
        {
            try
            {
                if (selectedLanguage != null && selectedLanguage.GetType() == typeof(Language))
                {
                    var obj = selectedLanguage as Language;
                    if (obj.IsSelected)
                    {
                        Utils.LanguageCode = obj.Code;

                        setLanguagePreferences(obj.Code);

                        var users = App.Database.GetUsers();
                        foreach (var user in users)
                        {
                            user.Language = Utils.LanguageCode;
                            App.Database.InsertOrUpdateUserLogin(user);
                        }
                        onLanguageChanged();
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogError("OnLanguageChange()", ex);
            }
        }

        /// <summary>
        /// Synchronously fetches the Customer feature reply for CompanyCode and sets
        /// Utils.WebsiteVersion, ParentAppName and ReleaseVersion from it. A blank CompanyCode, a
        /// failed status or an empty body leaves them unchanged, and exceptions are logged.
        /// </summary>
        public void LoadFeatures()
        {
            try
            {
                HTTP http = new HTTP();
                HttpResponseMessage response;

                String ApiName = Utils.GetAPI_Name("Customer");


                if (!string.IsNullOrWhiteSpace(this.CompanyCode))
                {
                    //Need to set alternate base URL if trunk or tag
                    if (this.CompanyCode.Equals("trunk", StringComparison.OrdinalIgnoreCase) || this.CompanyCode.Equals("tag", StringComparison.OrdinalIgnoreCase))
                    {
                        // Example: with code Trunk, GetAPI_URL receives Trunk and the path ends in
                        // /Trunk/feature; any other code gets the URL for an empty version.
                        response = http.GET($"{Utils.GetAPI_URL(this.CompanyCode)}/{ApiName}/{this.CompanyCode}/feature", null);
                    }
                    else
                    {
                        response = http.GET($"{Utils.GetAPI_URL("")}/{ApiName}/{this.CompanyCode}/feature", null);
                    }


                    if (response.IsSuccessStatusCode)
                    {
                        string json = response.Content.ReadAsStringAsync().Result;
                        if (!string.IsNullOrWhiteSpace(json))
                        {
                            JObject apiresponse = JObject.Parse(json);
                            Utils.WebsiteVersion = (string)apiresponse.GetValue("versionNumber");

                            ParentAppName = (string)apiresponse.GetValue("parentAppName");
                            ReleaseVersion = (string)apiresponse.GetValue("releaseVersion");

                            // Example: parentAppName portal and releaseVersion 2 give portal2,
                            // while a missing releaseVersion leaves just portal, because
                            // concatenating null adds nothing.
                            ParentAppName += ReleaseVersion;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogError("LoadWebsiteVersion", ex);
            }
        }

        /// <summary>
        /// Looks up CompanyCode and decides which view follows. LoadFeatures runs first because the
        /// program URLs use the ReleaseVersion it sets. Only a 200 reply is accepted, and any other
        /// status shows the invalid-code toast. Any exception shows the no-internet toast and
        /// clears IsStateLoaded.
        /// </summary>
        public async Task getProgramInfoAsync(bool districtCall = false)
        {
            IsBusy = true;
            await Task.Delay(100);
            IsNewLocDialogeVisible = false;
            IsEnrollDialogeVisible = false;
            ObservableCollection<ProgramModel> tempPrograms;
            try
            {
                LoadFeatures();

                HTTP http = new HTTP();
                HttpResponseMessage response = http.GET($"{Utils.GetAPI_URL(this.ReleaseVersion)}/{Utils.GetAPI_Name("Location", this.ReleaseVersion)}/{this.CompanyCode}/program", null);
                if (response.IsSuccessStatusCode && response.StatusCode == HttpStatusCode.OK)
                {
                    string Json = await response.Content.ReadAsStringAsync();
                    JObject jObject = JObject.Parse(Json);
                    // A missing or non-true isCorporate counts as not corporate, and districtCall
                    // true skips this branch, so a program tapped from the state list always leads
                    // to the enroll dialog.
                    if (!districtCall && (bool?)jObject["isCorporate"] == true)
                    {
                        IsBusy = true;
                        // Programs is emptied at once, while the grouped list is built in
                        // tempPrograms and swapped in afterwards.
                        Programs = new ObservableCollection<ProgramModel>();
                        response = http.GET($"{Utils.GetAPI_URL(this.ReleaseVersion)}/{Utils.GetAPI_Name("Location", this.ReleaseVersion)}/{this.CompanyCode}/program/all-programs", null);
                        if (response.IsSuccessStatusCode)
                        {
                            string json = await response.Content.ReadAsStringAsync();
                            this._ProgramsJson = json;
                            var allPrograms = JsonConvert.DeserializeObject<ObservableCollection<ProgramModel>>(json);
                            List<ProgramModel> statelist = allPrograms.GroupBy(i => i.state).Select(sel => new ProgramModel { state = sel.Key }).ToList();
                            tempPrograms = new ObservableCollection<ProgramModel>();
                            foreach (var v in statelist)
                            {
                                v.programs = new ObservableCollection<ProgramModel>();
                                foreach (ProgramModel item in allPrograms)
                                {
                                    if (item.programName == null)
                                    {
                                        item.programName = item.applicationName;
                                    }
                                    // As in ExecuteLoadProgramsCommand, programs with a null
                                    // state are grouped together.
                                    if (item.state == v.state)
                                    {
                                        v.programs.Add(item);
                                    }
                                }
                                tempPrograms.Add(v);
                            }
                            // BeginInvokeOnMainThread does not wait, so the database save below
                            // can run before the view shows the new list.
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                Programs = tempPrograms;
                                OnPropertyChanged(nameof(Programs));
                            });
                            // Only the code is stored, so the organization appears in
                            // OrganizationDBs on the next OnAppearing and can be looked up again.
                            var orgobj = new OrganizationDB();
                            orgobj.Code = CompanyCode;
                            await App.Database.InsertOrUpdate(orgobj);

                            IsBusy = true;
                            await Task.Delay(500);
                            IsStateLoaded = true;
                            PreviousPage = null;
                        }
                        else
                        {
                            await CommunityToolkit.Maui.Alerts.Toast.Make(Utils.GetText("organization.invalidqrcode"), CommunityToolkit.Maui.Core.ToastDuration.Long, 14.0).Show();
                        }
                    }
                    else
                    {
                        // For a single organization, its name, program name and logo fill the
                        // enroll dialog, which OnEnroll turns into a saved enrollment.
                        Name = (string)jObject.GetValue("organization");
                        Description = (string)jObject.GetValue("programName");
                        ImageString = (string)jObject.GetValue("logoFile");

                        IsEnrollDialogeVisible = true;
                        IsStateLoaded = false;
                        PreviousPage = null;
                    }
                }
                else
                {
                    await CommunityToolkit.Maui.Alerts.Toast.Make(Utils.GetText("organization.invalidqrcode"), CommunityToolkit.Maui.Core.ToastDuration.Long, 14.0).Show();
                }
            }
            catch (Exception ex)
            {
                await CommunityToolkit.Maui.Alerts.Toast.Make(Utils.GetText("organization.nointernet"), CommunityToolkit.Maui.Core.ToastDuration.Long, 14.0).Show();
                Utils.LogError("getProgramInfoAsync", ex);
                IsStateLoaded = false;
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
