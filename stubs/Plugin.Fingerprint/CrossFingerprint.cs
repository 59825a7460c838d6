// Stand-in for the Plugin.Fingerprint package (not served here): the phone's fingerprint sensor,
// read from the Device stand-in, whose user touches it, cancels or uses another finger.
using Device;
using Plugin.Fingerprint.Abstractions;

namespace Plugin.Fingerprint.Abstractions
{
    public enum FingerprintAuthenticationResultStatus
    {
        Unknown,
        Succeeded,
        FallbackRequested,
        Failed,
        Canceled,
        TooManyAttempts,
        UnknownError,
        NotAvailable,
        Denied
    }

    public class AuthenticationRequestConfiguration
    {
        public string Title { get; }
        public string Reason { get; }

        public AuthenticationRequestConfiguration(string title, string reason)
        {
            Title = title;
            Reason = reason;
        }
    }

    public class FingerprintAuthenticationResult
    {
        public bool Authenticated => Status == FingerprintAuthenticationResultStatus.Succeeded;
        public FingerprintAuthenticationResultStatus Status { get; set; }
        public string ErrorMessage { get; set; }
    }

    public interface IFingerprint
    {
        Task<bool> IsAvailableAsync(bool allowAlternativeAuthentication = false);
        Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration authRequestConfig, CancellationToken cancellationToken = default);
    }
}

namespace Plugin.Fingerprint
{
    public static class CrossFingerprint
    {
        public static IFingerprint Current { get; } = new Sensor();
    }

    class Sensor : IFingerprint
    {
        /// <summary>
        /// The allowAlternativeAuthentication argument is ignored here. In the plugin, passing true
        /// also counts a device PIN or pattern as available.
        /// </summary>
        public Task<bool> IsAvailableAsync(bool allowAlternativeAuthentication = false) => Task.FromResult(Phone.Fingerprint.Enrolled);

        public Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration authRequestConfig, CancellationToken cancellationToken = default)
        {
            Phone.Screen.Enqueue($"{authRequestConfig.Title}|{authRequestConfig.Reason}");
            Phone.Fingerprint.Asked++;
            var status = !Phone.Fingerprint.Enrolled ? FingerprintAuthenticationResultStatus.NotAvailable : Phone.Fingerprint.Next switch
            {
                Finger.Touch => FingerprintAuthenticationResultStatus.Succeeded,
                Finger.Cancel => FingerprintAuthenticationResultStatus.Canceled,
                _ => FingerprintAuthenticationResultStatus.Failed,
            };
            return Task.FromResult(new FingerprintAuthenticationResult { Status = status });
        }
    }
}
