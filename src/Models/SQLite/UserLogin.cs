/*
 * Holds one account as a SQLite row keyed by pk_id: company, user identity, credentials, tokens,
 * preferences and per-company endpoint URLs. Computed members derive display text and a host path
 * from the stored fields. Two image properties decode stored base64 text and keep the result.
 */
using System;

using SQLite;
using GarreZo.Common;

namespace GarreZo.Models.SQLite
{
    public class UserLogin
    {
       private ImageSource icon;
       private ImageSource photo;

        [PrimaryKey]
        public string pk_id { get; set; }
        public string CompanyCode { get; set; }
        public string BASE_URL { get; set; }
        public string CompanyName { get; set; }
        public string CompanyProgram { get; set; }
        public string ImageString { get; set; }
        public string PhotoBase64 { get; set; }
        public int user_id { get; set; }
        public string adultID { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string accessType { get; set; }
        /// <summary>
        /// A null lastName leaves a trailing space after the first name, and a null firstName
        /// leaves a leading space.
        /// </summary>
        public string FullName => firstName + " " + (lastName == null ? "" : lastName);
        public string userName { get; set; }
        public string passwordEnc { get; set; }
        public bool MFARequired { get; set; }
        public string URL => (BASE_URL + "/" + CompanyCode).Replace("https://","");
        public string access_token { get; set; }
        public string refresh_token { get; set; }
        public string Language { get; set; }

        public string LanguagesJSON { get; set; }

        public string AccessibilitySettingsJson { get; set; }
        public bool IsCurrentUser { get; set; }
        public bool IsBiometricAsked { get; set; }
        public bool IsBiometricEnabled { get; set; }

        public string AlertMessage { get; set; }

        public ImageSource Icon
        {
            get
            {
                // Built once and cached, so a later change to ImageString does not show here. The
                // base64 is decoded only when the stream is opened, so a bad value is not caught
                // by this try.
                if (icon == null)
                {
                    try
                    {
                        icon = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(ImageString)));
                    }
                    catch { }
                }
                return icon;
            }
        }

        public ImageSource Photo
        {
            get
            {
                if (photo == null)
                {
                    try
                    {
                        // Follows the same rules as Icon: cached after the first read, with
                        // PhotoBase64 decoded only when the stream is opened.
                        photo = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(PhotoBase64)));
                    }
                    catch { }
                }
                return photo;
            }
        }

        // Hybrid App Needed URLs
        public string WEB_APP { get; set; }
        public string API_URL { get; set; }
        public string API_AUTH { get; set; }
        public string API_LOC { get; set; }
        public string API_DEM { get; set; }
        public string API_COM { get; set; }
        public string API_CUST { get; set; }

    }
}
