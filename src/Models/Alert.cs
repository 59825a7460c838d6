/*
 * Alert data: plain text and an HTML body for a WebView.
 */
namespace GarreZo.Models
{
    public class Alert
    {
        public string? AlertText { get; set; }
        public HtmlWebViewSource MessagesHTMLBody { get; set; }
    }
}
