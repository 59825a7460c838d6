/*
 * Takes a company code, either typed into a prompt or read from scanned QR text, and routes the
 * user. The text is reduced to a code and an optional country, and the country is stored as a
 * shared preference. A saved enrollment for that code is then made current and its login page is
 * opened; without one, the organizations page is opened to enroll it. After the login page opens,
 * the pages below it are removed from the back stack.
 */
using GarreZo.Common;
using GarreZo.ViewModels;
using GarreZo.View;
using Microsoft.Maui.Controls;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace GarreZo.ViewModels
{
    public class QRCodeScanViewModel : BaseViewModel
    {
        ContentPage page;
        public Command onClick { get; }

        public string ScanQR => Utils.GetText("organization.scanqr");
        string _CompanyCode;
        public string CompanyCode
        {
            get => _CompanyCode;
            set => SetProperty(ref _CompanyCode, value);
        }

        /// <summary>
        /// With no current user, the language is taken from the stored preference.
        /// </summary>
        public QRCodeScanViewModel(ContentPage page)
        {
            this.page = page;
            onClick = new Command(ObjectClicked);
            if (user == null)
            {
                var currentLanguage = getLanguagePreferences();
                Utils.LanguageCode = currentLanguage;

            }

        }

        public async void ObjectClicked()
        {
            // A cancelled prompt returns null and an empty answer is ignored. Trimming comes after
            // that check, so an all-space answer reaches OnScanAsync and stops at its blank-code
            // check.
            string companyCode = await page.DisplayPromptAsync("Enroll", "Company code?");
            if (companyCode != null && !companyCode.Equals(""))
            {
                companyCode = companyCode.Trim();
                await OnScanAsync(companyCode);
            }
        }

        string _qrcodeText;
        public string QRcodeText
        {
            get => _qrcodeText;
            set => SetProperty(ref _qrcodeText, value);
        }

        public async Task OnScanAsync(string Text)
        {
            IsBusy = true;
            await Task.Delay(50);
            QRcodeText = Text;
            try
            {
                // Supported forms: a link with ?app=code, a garrezo.com/code/... link, or a bare
                // code. A ca.garrezo host gets the :ca suffix.
                if (Text.Contains("?app="))
                {
                    QRcodeText = Text.Split("?app=")[1];
                }
                else if (Text.Contains("garrezo.com/"))
                {
                    QRcodeText = Text.Split("garrezo.com/")[1].Split("/")[0];
                    if (Text.Contains("ca.garrezo"))
                    {
                        QRcodeText = QRcodeText + ":ca";
                    }
                }
                else
                {
                    QRcodeText = Text;
                }

                // Examples: text ending in ?app=Demo:MX gives CompanyCode demo and country mx; a
                // ca.garrezo host with path acme/x gives acme:ca, so acme and ca; a bare acme
                // gives acme with the default country us.
                if (!string.IsNullOrWhiteSpace(QRcodeText))
                {
                    CompanyCode = QRcodeText.Split(':')[0].ToLower();
                }
                else
                    return;

                string countryCode = QRcodeText.Split(':').Length > 1 ? QRcodeText.Split(':')[1].ToLower() : "us";
                Utils.SetSharedPreference("CountryCode", countryCode);

                // Looks for a saved enrollment with this code under the current base URL. When
                // none exists, or it has no code, OnScanAsync opens OrganizationsPage to enroll it
                // and passes QRCodeScan as the page it came from.
                var user = App.Database.GetUserWithCode(CompanyCode, Utils.GetBaseURL());
                if (user == null || user.CompanyCode == null)
                {
                    await Navigation.PushAsync(new OrganizationsPage(CompanyCode, "QRCodeScan"));
                }
                else
                {
                    App.Database.ClearUserSelection();
                    user.IsCurrentUser = true;
                    App.Database.InsertOrUpdateUserLogin(user);
                    await Navigation.PushAsync(new LoginPage(true, false));
                    clearNavigationStack();
                }
            }
            catch (Exception ex)
            {
                Utils.LogError("OnScanAsync", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public void clearNavigationStack()
        {
            // Clear the back stack
            var existingPages = Navigation.NavigationStack.ToList();

            // Stops one short of the end so the top page, the login page just pushed, stays.
            for (int i = 0; i < existingPages.Count - 1; i++)
            {
                Navigation.RemovePage(existingPages[i]);
            }
        }
    }
}
