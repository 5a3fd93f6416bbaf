/*
 * Checks a scanned QR sign-in code and tracks sign-in and approval attempts. A code is accepted
 * only if it is an https URL on the configured server's host and port, at that server's
 * qr-login.html path, with a fragment holding an id and a scan token. Each attempt object records
 * the server and token in force when it began. It refuses to continue once either has changed or
 * once Close has run. The closed flag is set with Interlocked and read with Volatile, so a Close
 * on one thread is seen by checks on another. Closing cannot be undone.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace EVNOVIO.Services {
    public sealed class QrLoginAttempt {
        private readonly string _initialToken;
        private int _closed;
        public string ServerUrl { get; private set; }
        public QrLoginAttempt(string serverUrl, string initialToken) {
            if (string.IsNullOrWhiteSpace(serverUrl)) throw new ArgumentException("serverUrl");
            // A null token becomes empty, so a start while signed out matches a current token of
            // null or "".
            ServerUrl = serverUrl; _initialToken = initialToken ?? string.Empty;
        }
        /// <summary>
        /// The server compare ignores case; the token must match exactly.
        /// </summary>
        public bool CanAccept(string currentServer, string currentToken) => Volatile.Read(ref _closed) == 0 &&
            string.Equals(ServerUrl, currentServer, StringComparison.OrdinalIgnoreCase) && string.Equals(_initialToken, currentToken ?? string.Empty);
        public void Close() => Interlocked.Exchange(ref _closed, 1);
    }

    public sealed class QrLoginCode {
        /// <summary>
        /// Matches "#", a 43-character URL-safe segment, ".", and another one; \z forbids even a
        /// trailing newline.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex SecretPair = new System.Text.RegularExpressions.Regex(
            @"^#([A-Za-z0-9_-]{43})\.([A-Za-z0-9_-]{43})\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        public string Id { get; private set; }
        public string ScanToken { get; private set; }
        private QrLoginCode(string id, string scanToken) { Id = id; ScanToken = scanToken; }

        public static bool TryParse(string text, string server, out QrLoginCode code) {
            code = null;
            // Texts over 512 characters, or containing spaces, control characters or DEL, are
            // rejected.
            if (string.IsNullOrWhiteSpace(text) || text.Length > 512 || text.Any(c => c <= 32 || c == 127)) return false;
            Uri uri, serverUri; if (!Uri.TryCreate(text, UriKind.Absolute, out uri) || !Uri.TryCreate(server, UriKind.Absolute, out serverUri)) return false;
            // Both URLs must be absolute https; any user info or query string is refused.
            if (uri.Scheme != "https" || serverUri.Scheme != "https" || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query)) return false;
            // Only the server's QR page on the same origin is a valid LORDAVIO-LORLEVEL code. Reject embedded secrets/redirect tricks.
            if (!string.Equals(uri.Host, serverUri.Host, StringComparison.OrdinalIgnoreCase) || uri.Port != serverUri.Port ||
                !string.Equals(uri.AbsolutePath, serverUri.AbsolutePath.TrimEnd('/') + "/qr-login.html", StringComparison.Ordinal)) return false;
            var match = SecretPair.Match(uri.Fragment); if (!match.Success) return false;
            // The first group becomes Id and the second becomes ScanToken.
            code = new QrLoginCode(match.Groups[1].Value, match.Groups[2].Value);
            return true;
        }
    }

    /// <summary>
    /// What a QR image for approving a sign-in must be: one of the image types QrCameraScanner
    /// decodes, holding a code for the server this app is signed in to.
    /// </summary>
    public static class QrLoginSecurity {
        public static readonly string[] SupportedImageExtensions = { ".png", ".jpg", ".jpeg", ".webp" };
        /// <summary>
        /// Parses against the currently configured server, so a code for any other server fails.
        /// </summary>
        public static bool TryCreateCode(string text, out QrLoginCode code) => QrLoginCode.TryParse(text, EVNOVIO.Models.ServerConfig.GetServerUrl(), out code);
    }

    public sealed class QrApprovalAttempt {
        private int _closed;
        public string ServerUrl { get; private set; }
        internal string Token { get; private set; }
        public QrApprovalAttempt(string serverUrl, string token) {
            // Unlike QrLoginAttempt, approval requires an existing token.
            if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(token)) throw new ArgumentException("An authenticated server is required");
            ServerUrl = serverUrl; Token = token;
        }
        /// <summary>
        /// A null current token never matches, because the stored token is non-blank.
        /// </summary>
        public bool CanApprove(string currentServer, string currentToken) => Volatile.Read(ref _closed) == 0 &&
            string.Equals(ServerUrl, currentServer, StringComparison.OrdinalIgnoreCase) && string.Equals(Token, currentToken, StringComparison.Ordinal);
        public void Close() => Interlocked.Exchange(ref _closed, 1);
    }

    public sealed class QrScanExpiredException : Exception {
        public QrScanExpiredException() {}
    }
}
