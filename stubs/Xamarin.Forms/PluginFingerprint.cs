// Stand-in for Plugin.Fingerprint: always available; AuthenticateAsync asks the host (Host question "fingerprint", yes/no).
using System.Threading;
using System.Threading.Tasks;
using Plugin.Fingerprint.Abstractions;

namespace Plugin.Fingerprint.Abstractions
{
    public enum FingerprintAuthenticationResultStatus { Unknown, Succeeded, FallbackRequested, Failed, Canceled, TooManyAttempts, UnknownError, NotAvailable }

    public class AuthenticationRequestConfiguration
    {
        public AuthenticationRequestConfiguration(string title, string reason)
        {
            Title = title;
            Reason = reason;
        }

        public string Title { get; }
        public string Reason { get; }
        public string CancelTitle { get; set; }
        public string FallbackTitle { get; set; }
        public bool AllowAlternativeAuthentication { get; set; }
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
        public static IFingerprint Current { get; } = new Fingerprint();

        sealed class Fingerprint : IFingerprint
        {
            /// <summary>
            /// Always true, unlike the plugin, which checks the device.
            /// </summary>
            public Task<bool> IsAvailableAsync(bool allowAlternativeAuthentication = false) => Task.FromResult(true);

            public async Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration config, CancellationToken cancellationToken = default)
            {
                var answer = (await Xamarin.Forms.Host.Ask("fingerprint", config.Title, config.Reason))?.Trim().ToLowerInvariant();
                var ok = answer == "yes" || answer == "y" || answer == "ok" || answer == "true";
                // Yes, y, ok or true succeed, an empty or missing reply cancels, and anything else
                // fails; the cancellation token is ignored.
                return new FingerprintAuthenticationResult { Status = ok ? FingerprintAuthenticationResultStatus.Succeeded : string.IsNullOrEmpty(answer) ? FingerprintAuthenticationResultStatus.Canceled : FingerprintAuthenticationResultStatus.Failed };
            }
        }
    }
}
