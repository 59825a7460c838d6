using BarcodeScanning;
using CommunityToolkit.Maui.Core.Extensions;
using CommunityToolkit.Maui.Views;
using static System.Formats.Asn1.AsnWriter;
using static System.Net.Mime.MediaTypeNames;
using static System.Net.WebRequestMethods;
using static Java.Security.Cert.CertPath;

namespace GarreZo.View;

public partial class OrganizationsPage : ContentPage
{
    private sealed partial class he
    {
        /// <summary>
        /// Takes no arguments and adds no setup of its own.
        /// </summary>
        public he()
        {
        }
    }
}
