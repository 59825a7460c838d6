namespace GarreZo
{
    /// <summary>
    /// The app's web view as its Android handler sees it: the page to load and the scripts to run.
    /// </summary>
    public interface IHybridWebView : IView
    {
        WebViewSource Source { get; }

        event EventHandler<EvaluateJavaScriptAsyncRequest> RequestEvaluateJavaScript;
    }
}
