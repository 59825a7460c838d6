/*
 * Static helpers shared across the app: localized text lookup from embedded JSON resources, error
 * reports posted to a remote log endpoint, host and API name selection driven by a stored country
 * code, wrappers around device preferences, an AES string encryption round trip, lenient number
 * parsing and file housekeeping. The public static fields hold session-wide state. GetText reads
 * LanguageCode on every call, so a language change takes effect on the next lookup. Preference
 * failures are reported through LogError, which in turn reads the current user from App.Database,
 * so the database must be usable for logs to carry a company code.
 */
namespace GarreZo.Common;
using System.Security.Cryptography;
using System.Text;
using GarreZo.Models;
using GarreZo.Models.SQLite;
using MimeKit;
using Newtonsoft.Json.Linq;

public class Utils
{
    /// <summary>
    /// Selects the embedded resource GetText opens, so "fr" makes it read the content-fr.json
    /// resource.
    /// </summary>
    public static string LanguageCode = "en";
    public static string Token = "";
    public static string Application = "";
    public static string AdultID = "";
    public static string RedirectURL = "";
    public static string UserEmail = "";
    public static string AccessType = "";
    public static string? PDF_PATH = null;
    public static string FontSize = "default";
    public static bool BiometricCancelledByUser = false;
    public static bool AccessibilityTheme = false;
    public static string? WebsiteVersion;
    public static bool DEBUG_MODE = false;

    /// <summary>
    /// The path is a JSON path given to SelectToken, for example "menu.title". Any failure in the
    /// first attempt falls back to the English file: a missing resource yields a null stream, which
    /// makes StreamReader throw, and a path that matches nothing makes value.ToString() throw. The
    /// fallback has no catch, so a path missing from English too throws to the caller.
    /// </summary>
    public static string GetText(string path)
    {
        string json;
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        string resourceName = $"GarreZo.Languages.content-{LanguageCode}.json";
        try
        {
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            using (var reader = new StreamReader(stream))
            {
                json = reader.ReadToEnd();
                JObject jsonObject = JObject.Parse(json);
                JToken value = jsonObject.SelectToken(path);
                // For a string token this gives the bare text without quotes; for an object or
                // array it gives the JSON text.
                json = value.ToString();
            }
        }
        catch (Exception ex)
        {
            var fallbackResourceName = $"GarreZo.Languages.content-en.json";
            using (var stream = assembly.GetManifestResourceStream(fallbackResourceName))
            using (var reader = new StreamReader(stream))
            {
                json = reader.ReadToEnd();
                JObject jsonObject = JObject.Parse(json);
                JToken value = jsonObject.SelectToken(path);
                json = value.ToString();
            }
        }

        return json;
    }

    /// <summary>
    /// The outer catch swallows every failure, including the connectivity check, so logging never
    /// throws back into the caller.
    /// </summary>
    public static void LogError(string message, Exception e)
    {
        try
        {
            if (Connectivity.NetworkAccess == NetworkAccess.Internet) //don't log errors if no internet connection
            {
                try
                {
                    UserLogin user = App.Database.GetCurrentUser();
                    using HttpClient client = new HttpClient();
                    // When no user is signed in, the company segment of the route becomes "demo"
                    // and UserName is sent as null.
                    Uri uri = new Uri($"{App.API_URL}/{App.API_CUST}/{(user == null ? "demo" : user.CompanyCode)}/errorlog");
                    JObject data = new JObject()
                    {
                        { "Device", App.DEVICE_INFO  },
                        { "PageName", message  },    // program or page of error
                        { "Url", ""  },
                        { "PreviousURL", ""  },
                        { "UserName", user?.userName  },
                        { "EventDateTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")  },
                        { "Source", "NativeParentApp - v" + VersionTracking.CurrentVersion  },
                        { "StackTrace", e.Message + " -> " + e.StackTrace  },   // error details
                    };
                    var content = new StringContent(data.ToString(),
                                                            encoding: Encoding.UTF8,
                                                            mediaType: "application/json");

                    // Blocks the calling thread on .Result until the server answers.
                    using var response = client.PostAsync(uri, content).Result;
                    var responseJsonString = response.Content.ReadAsStringAsync().Result;
                }
                catch (Exception ex)
                {
                    if (DEBUG_MODE)
                        Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Error logging Exception - " + ex.Message, e.ToString(), "OK");
                }
                // Shown even when the send failed, so debug mode can produce two alerts in a row.
                if (DEBUG_MODE)
                    Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert(message, e.ToString(), "OK");
            }
        }
        catch (Exception) { }
    }

    public static string ERROR;

    /// <summary>
    /// Only "ca" changes the name: ("Orders", "2") gives "Api2Orders" and ("Customer", "2") gives
    /// "ApiCustomer". Any other country code returns "Orders" unchanged.
    /// </summary>
    public static string GetAPI_Name(string apiName, string releaseVersion = "")
    {
        string countryCode = getSharedPreference("CountryCode");
        if (countryCode == "ca")
            return "Api" + (apiName.Equals("Customer") ? "" : releaseVersion) + (apiName);
        else
            return apiName;
    }
    /// <summary>
    /// Any code other than "ca" or "stg", including an empty preference, gets the default host.
    /// </summary>
    public static string GetBaseURL()
    {
        string countryCode = getSharedPreference("CountryCode");
        switch (countryCode)
        {
            case "ca":
                return $"https://ca.tracker.example";
            case "stg":
                return $"https://www.stgtracker.example";
            default:
                return "https://www.tracker.example";
        }
    }
    /// <summary>
    /// For "stg", an empty release puts "trunk" after "api" in the host, and any other release goes
    /// there instead. The default case splices the release in directly, so "" leaves just "api".
    /// "ca" ignores the release.
    /// </summary>
    public static string GetAPI_URL(string releaseVersion)
    {
        string countryCode = getSharedPreference("CountryCode");
        switch (countryCode)
        {
            case "ca":
                return $"https://ca.tracker.example";
            case "stg":
                string stg = "trunk";
                if (!(releaseVersion.Equals("")))
                    stg = releaseVersion;
                return $"https://api{stg}.tracker.example";
            default:
                return "https://api" + releaseVersion + ".tracker.example";
        }
    }

    /// <summary>
    /// A missing key and a failed read both return an empty string, so callers cannot tell the two
    /// apart.
    /// </summary>
    public static string getSharedPreference(string key)
    {
        try
        {
            return Preferences.Get(key, string.Empty);
        }
        catch (Exception ex)
        {
            LogError("Error getting preference - " + key, ex);

            return string.Empty;
        }

    }


    /// <summary>
    /// Reports failure through the return value instead of throwing.
    /// </summary>
    public static bool SetSharedPreference(string key, string value)
    {

        try
        {
            Preferences.Set(key, value);
            return true;
        }
        catch (Exception ex)
        {
            LogError("Error setting preference - " + key, ex);

            return false;
        }
    }


    /// <summary>
    /// The UTF-8 bytes of the key must be 16, 24 or 32 bytes long, or assigning aes.Key throws.
    /// DecryptString uses the same IV, so the two methods round-trip, and the output is Base64.
    /// </summary>
    public static string EncryptString(string key, string plainText)
    {
        byte[] iv = new byte[16];
        byte[] array;

        using (Aes aes = Aes.Create())
        {
            aes.Key = Encoding.UTF8.GetBytes(key);
            aes.IV = iv;

            ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                {
                    using (StreamWriter streamWriter = new StreamWriter(cryptoStream))
                    {
                        streamWriter.Write(plainText);
                    }

                    // Read only after the StreamWriter is disposed, because disposing it closes
                    // the CryptoStream and writes the final padded block. Reading earlier would
                    // lose that block.
                    array = memoryStream.ToArray();
                }
            }
        }

        return Convert.ToBase64String(array);
    }
    /// <summary>
    /// Input that is not Base64 throws a FormatException. A key that differs from the one used to
    /// encrypt usually fails with a CryptographicException on padding.
    /// </summary>
    public static string DecryptString(string key, string cipherText)
    {
        byte[] iv = new byte[16];
        byte[] buffer = Convert.FromBase64String(cipherText);

        using (Aes aes = Aes.Create())
        {
            aes.Key = Encoding.UTF8.GetBytes(key);
            aes.IV = iv;

            ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

            using (MemoryStream memoryStream = new MemoryStream(buffer))
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                {
                    using (StreamReader streamReader = new StreamReader(cryptoStream))
                    {
                        return streamReader.ReadToEnd();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Null, empty, non-numeric and overflowing input all return 0, so "12" gives 12 while "abc"
    /// and "3000000000" give 0.
    /// </summary>
    public static int ToInt(string s)
    {
        try
        {
            return int.Parse(s);
        }
        catch { return 0; }
    }
    /// <summary>
    /// Behaves like ToInt(s) but returns the caller's default on any parse failure.
    /// </summary>
    public static int ToInt(string s, int defaultValue)
    {
        try
        {
            return int.Parse(s);
        }
        catch { return defaultValue; }
    }
    /// <summary>
    /// Returns 0 on any parse failure, just as ToInt does.
    /// </summary>
    public static long ToLong(string s)
    {
        try
        {
            return long.Parse(s);
        }
        catch { return 0; }
    }

    /// <summary>
    /// Recomputed on each access, under the local application data folder.
    /// </summary>
    public static string DatabasePath
    {
        get
        {
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(docs, "RENLETRA_SQLite.db3");
        }
    }

    /// <summary>
    /// Because the method is async void, the caller gets control back at the first await and cannot
    /// wait for the delete or observe its errors. A missing file is a no-op, and errors such as a
    /// locked file are swallowed.
    /// </summary>
    public static async void DeleteFile(string path)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {


            try
            {
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
            }
            catch (Exception ex) { }
        });
    }

    public static string GetExtensionFromMimeType(string contentType)
    {
        string extension = "";
        // An out argument is always assigned, so the "" above is always replaced and the method
        // returns whatever TryGetExtension leaves there, even when it finds no mapping.
        MimeTypes.TryGetExtension(contentType, out extension);
        return extension;
    }
}
