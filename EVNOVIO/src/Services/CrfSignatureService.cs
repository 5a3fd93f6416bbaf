/*
 * Signs text documents with ECDSA P-256 through a server and checks those signatures locally,
 * using an HTML-comment marker line inside the text. For signing, only a SHA-256 hash of the
 * content is sent to the server, with marker lines removed first. The server returns a key id, a
 * timestamp and a base64url signature. Verification finds the single marker line, recomputes the
 * content hash, hashes it again together with the timestamp, and checks the signature against a
 * public key. Public keys are downloaded and cached in local app settings per server address and
 * key id, so verification keeps working offline once a key is cached. Every HTTP call shares one
 * client, and a 401 answer triggers one authentication refresh followed by a single retry.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage;
using EVNOVIO.Models;

namespace EVNOVIO.Services
{
    public static class CrfSignatureService
    {
        /// <summary>
        /// A complete marker line is this prefix followed by
        /// "v1.&lt;keyId&gt;.&lt;signature&gt;.&lt;timestamp&gt; --&gt;". It must start at column 0
        /// to be recognised.
        /// </summary>
        internal const string SignaturePrefix = "<!-- crf-signature: ";
        /// <summary>
        /// Lines starting with this prefix are left out of the content hash, just like signature
        /// lines, but verification does not otherwise read them.
        /// </summary>
        internal const string VerifyPrefix    = "<!-- crf-verify: ";
        /// <summary>
        /// Shared by the sign and key requests. After 15 seconds a request throws, and the callers
        /// turn that into a failed result.
        /// </summary>
        private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// Allows only one key download at a time, so concurrent verifications of a missing key do
        /// not fetch and write the same settings in parallel.
        /// </summary>
        private static readonly SemaphoreSlim PublicKeyRefreshLock = new(1, 1);
        private const           string        PublicKeyCachePrefix = "LORLEVEL_CrfPublicKey_";
        /// <summary>
        /// The only key id that can fall back to the embedded public key when neither the cache nor
        /// the server supplies one.
        /// </summary>
        private const           string        BuiltInKeyId = "k1";

        // Public part only. Do not put the private signing key here; signing stays on the server.
        private const string BuiltInK1PublicKeyDerBase64 = "";

        /// <summary>
        /// JSON returned by the sign endpoint. SendSignRequestAsync validates every field before
        /// accepting it.
        /// </summary>
        private sealed class CrfSignResponse
        {
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("signature")] public string Signature { get; set; }
            [JsonProperty("ts")] public long Timestamp { get; set; }
            [JsonProperty("keyId")] public string KeyId { get; set; }
        }

        /// <summary>
        /// Keeps 401/403 apart from other failures, because only those make TrySignAsync refresh
        /// authentication and retry.
        /// </summary>
        private sealed class CrfSignAttemptResult
        {
            public bool Unauthorized { get; set; }
            public CrfSignatureData Signature { get; set; }
        }

        /// <summary>
        /// When the request throws, this holds default values: Success false and StatusCode 0. That
        /// status never matches the 401 retry check.
        /// </summary>
        private sealed class PublicKeyHttpResult
        {
            public bool Success { get; set; }
            public int StatusCode { get; set; }
            public string Body { get; set; }
        }

        private sealed class CrfPublicKeyResponse
        {
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("keys")] public List<CrfPublicKeyEntry> Keys { get; set; }
        }

        /// <summary>
        /// A key may arrive in any of three encodings. GetDerBase64 picks the first non-blank one,
        /// in the order Der, DerBase64, Pem.
        /// </summary>
        private sealed class CrfPublicKeyEntry
        {
            [JsonProperty("keyId")] public string KeyId { get; set; }
            [JsonProperty("pem")] public string Pem { get; set; }
            [JsonProperty("der")] public string Der { get; set; }
            [JsonProperty("derBase64")] public string DerBase64 { get; set; }
        }

        /// <summary>
        /// Scarica e cachia le chiavi pubbliche CRF dal server
        /// cosi' che l'operatore possa rilevare documenti manipolati anche offline.
        /// </summary>
        public static async Task RefreshPublicKeysAsync(string requiredKeyId = null)
        {
            // The lock is released in the finally block, so a failed download cannot leave later
            // refreshes waiting forever.
            await PublicKeyRefreshLock.WaitAsync().ConfigureAwait(false);
            try
            {
                try
                {
                    var token  = ServerConfig.GetToken();
                    var result = await SendPublicKeyRequestAsync(token).ConfigureAwait(false);
                    // The token is refreshed and the request retried only when a token was
                    // actually sent. An anonymous 401 just ends the refresh.
                    if (result.StatusCode == 401 && !string.IsNullOrWhiteSpace(token) &&
                        await AuthService.Instance.TryRefreshAuthenticationAsync().ConfigureAwait(false))
                        result = await SendPublicKeyRequestAsync(ServerConfig.GetToken()).ConfigureAwait(false);
                    if (!result.Success) return;

                    var data = JsonConvert.DeserializeObject<CrfPublicKeyResponse>(result.Body);
                    if (data?.Success != true || data.Keys == null) return;

                    // Each key is validated on its own, so one malformed entry is skipped without
                    // discarding the others. Keys already cached and absent from the response stay
                    // in settings.
                    foreach (var key in data.Keys)
                    {
                        if (!IsValidKeyId(key?.KeyId)) continue;
                        // When a key id is required, only that key is written, even if the server
                        // returns more.
                        if (!string.IsNullOrWhiteSpace(requiredKeyId) &&
                            !string.Equals(key.KeyId, requiredKeyId, StringComparison.Ordinal)) continue;
                        var der = GetDerBase64(key);
                        if (!IsValidPublicKey(der)) continue;
                        // A key is cached only after IsValidPublicKey has imported it
                        // successfully, so readers of the cache can rely on it being a P-256
                        // SubjectPublicKeyInfo.
                        ApplicationData.Current.LocalSettings.Values[GetPublicKeyCacheKey(key.KeyId)] = der;
                    }
                }
                catch { }
            }
            finally
            {
                PublicKeyRefreshLock.Release();
            }
        }

        private static async Task<PublicKeyHttpResult> SendPublicKeyRequestAsync(string token)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get,
                    ServerConfig.GetCrfPublicKeyUrl());
                if (!string.IsNullOrWhiteSpace(token))
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // Adds the same client identity headers as the sign request.
                ClientIdentity.AddHeaders(req);
                using var resp = await HttpClient.SendAsync(req).ConfigureAwait(false);
                return new PublicKeyHttpResult
                {
                    Success    = resp.IsSuccessStatusCode,
                    StatusCode = (int)resp.StatusCode,
                    Body       = await resp.Content.ReadAsStringAsync().ConfigureAwait(false)
                };
            }
            catch
            {
                return new PublicKeyHttpResult();
            }
        }

        /// <summary>
        /// Firma il contenuto se la connessione al server e disponibile. Ritorna null
        /// se non c'e un token valido o se la richiesta di firma fallisce.
        /// </summary>
        internal static async Task<CrfSignatureData> TrySignAsync(string content, string contentHashOverride = null)
        {
            var token = ServerConfig.GetToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                // With no stored token, one authentication refresh is attempted. If that still
                // yields no token, the content is returned unsigned (null) without any network
                // call.
                if (!await AuthService.Instance.TryRefreshAuthenticationAsync().ConfigureAwait(false))
                    return null;
                token = ServerConfig.GetToken();
                if (string.IsNullOrWhiteSpace(token)) return null;
            }

            try
            {
                // A caller that already holds the hash can pass it here. It must be produced the
                // same way ComputeContentHash does, or later verification of the text will report
                // Tampered.
                var contentHash = contentHashOverride ?? ComputeContentHash(content);
                var result = await SendSignRequestAsync(contentHash, token).ConfigureAwait(false);
                // The retry happens at most once, and only for 401/403. Other failures return null
                // straight away.
                if (result.Signature == null && result.Unauthorized &&
                    await AuthService.Instance.TryRefreshAuthenticationAsync().ConfigureAwait(false))
                {
                    token = ServerConfig.GetToken();
                    if (!string.IsNullOrWhiteSpace(token))
                        result = await SendSignRequestAsync(contentHash, token).ConfigureAwait(false);
                }

                return result.Signature;
            }
            catch { }

            return null;
        }

        private static async Task<CrfSignAttemptResult> SendSignRequestAsync(string contentHash, string token)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, ServerConfig.GetCrfSignUrl());
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            ClientIdentity.AddHeaders(req);
            req.Content = new StringContent(
                JsonConvert.SerializeObject(new { contentHash }),
                Encoding.UTF8, "application/json");

            using var resp = await HttpClient.SendAsync(req).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                return new CrfSignAttemptResult { Unauthorized = true };
            if (!resp.IsSuccessStatusCode) return new CrfSignAttemptResult();

            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            var data = JsonConvert.DeserializeObject<CrfSignResponse>(body);
            // A signature is accepted only when it decodes to exactly 64 bytes, matching a raw
            // P-256 signature of two 32-byte values. It must also come with a valid key id and a
            // positive timestamp.
            if (data?.Success != true || !IsValidKeyId(data.KeyId) || data.Timestamp <= 0 ||
                !TryDecodeBase64Url(data.Signature, out var signatureBytes) || signatureBytes.Length != 64)
                return new CrfSignAttemptResult();

            return new CrfSignAttemptResult
            {
                Signature = new CrfSignatureData
                {
                    KeyId = data.KeyId,
                    Signature = data.Signature,
                    Timestamp = data.Timestamp
                }
            };
        }

        /// <summary>
        /// Verifica la firma contenuta nel testo.
        /// L'hash del contenuto viene sempre ricalcolato: se il testo cambia, la firma non coincide.
        /// </summary>
        internal static async Task<CrfSignatureVerificationResult> VerifyAsync(string content)
        {
            try
            {
                // Splitting after normalisation makes CRLF, CR and LF documents produce the same
                // lines.
                var lines = Normalize(content).Split(new[] { '\n' });
                var sigLines = lines.Where(line => line.StartsWith(SignaturePrefix, StringComparison.Ordinal)).ToArray();
                // An indented marker would not be removed by ComputeContentHash, because that only
                // drops lines starting exactly with the prefix. Such a document is therefore
                // reported as Tampered rather than Unsigned.
                if (lines.Any(line => line.TrimStart().StartsWith(SignaturePrefix, StringComparison.Ordinal) &&
                                      !line.StartsWith(SignaturePrefix, StringComparison.Ordinal)))
                    return new CrfSignatureVerificationResult { Status = CrfSignatureStatus.Tampered };
                if (sigLines.Length == 0)
                    return new CrfSignatureVerificationResult { Status = CrfSignatureStatus.Unsigned };
                // Two or more marker lines, or one that fails parsing, count as Tampered.
                if (sigLines.Length != 1 || !TryParseSignatureLine(sigLines[0], out var signature))
                    return new CrfSignatureVerificationResult { Status = CrfSignatureStatus.Tampered };

                // Unavailable is the starting status so that a missing public key reports "cannot
                // check" rather than a mismatch. Key id and timestamp are still returned to the
                // caller.
                var result = new CrfSignatureVerificationResult
                {
                    Status = CrfSignatureStatus.Unavailable,
                    KeyId = signature.KeyId,
                    Timestamp = signature.Timestamp
                };
                // This may download keys, so verification needs the network only when the key is
                // not cached yet.
                var publicKey = await GetPublicKeyDerAsync(signature.KeyId).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(publicKey)) return result;

                if (!TryDecodeBase64Url(signature.Signature, out var signatureBytes) || signatureBytes.Length != 64)
                {
                    result.Status = CrfSignatureStatus.Tampered;
                    return result;
                }

                try
                {
                    var keyBuf = CryptographicBuffer.DecodeFromBase64String(publicKey);
                    var alg = AsymmetricKeyAlgorithmProvider.OpenAlgorithm(
                        AsymmetricAlgorithmNames.EcdsaP256Sha256);
                    var key = alg.ImportPublicKey(keyBuf, CryptographicPublicKeyBlobType.X509SubjectPublicKeyInfo);

                    // The signed payload is "<hex hash>.<timestamp>". For example, hash "ab…" with
                    // ts 1700 gives "ab….1700". The same text therefore signed at a different time
                    // carries a different signature.
                    var payload = ComputeContentHash(content) + "." + signature.Timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    var dataBuf = CryptographicBuffer.ConvertStringToBinary(payload, BinaryStringEncoding.Utf8);
                    var hashAlg = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha256);
                    var hash = hashAlg.HashData(dataBuf);
                    // VerifySignatureWithHashInput expects an already computed digest, which is
                    // why the payload is hashed with SHA-256 on the previous line.
                    var sigBuf = CryptographicBuffer.DecodeFromBase64String(ToPaddedBase64(signature.Signature));

                    result.Status = CryptographicEngine.VerifySignatureWithHashInput(key, hash, sigBuf)
                        ? CrfSignatureStatus.Verified
                        : CrfSignatureStatus.Tampered;
                }
                catch
                {
                    result.Status = CrfSignatureStatus.Unavailable;
                }

                return result;
            }
            catch { }

            return new CrfSignatureVerificationResult { Status = CrfSignatureStatus.Unavailable };
        }

        internal static string ComputeContentHash(string content)
        {
            var normalized = Normalize(content).Split(new[] { '\n' });
            // Removing both marker kinds lets the hash computed at signing time match the hash
            // recomputed after the signature line has been inserted.
            var withoutMarkers = string.Join(
                "\n",
                normalized.Where(line => !line.StartsWith(SignaturePrefix, StringComparison.Ordinal) &&
                                         !line.StartsWith(VerifyPrefix, StringComparison.Ordinal)));
            var data = CryptographicBuffer.ConvertStringToBinary(withoutMarkers, BinaryStringEncoding.Utf8);
            var alg = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha256);
            var hash = alg.HashData(data);
            // Lowercase hex keeps the hash string identical between the sign request and
            // verification.
            return CryptographicBuffer.EncodeToHexString(hash).ToLowerInvariant();
        }

        internal static string Normalize(string content)
            => (content ?? string.Empty).Replace("\r\n", "\n").Replace("\r", "\n");

        /// <summary>
        /// Expects a line that already starts with SignaturePrefix. Only VerifyAsync calls it, and
        /// only after that check.
        /// </summary>
        private static bool TryParseSignatureLine(string line, out CrfSignatureData signature)
        {
            signature = null;
            if (string.IsNullOrEmpty(line) || !line.EndsWith(" -->", StringComparison.Ordinal))
                return false;

            // Removes the prefix and the 4-character " -->" suffix. With the prefix and " -->"
            // around "v1.k1.S.5", the body is "v1.k1.S.5".
            var body = line.Substring(SignaturePrefix.Length, line.Length - SignaturePrefix.Length - 4).Trim();
            var parts = body.Split('.');
            // NumberStyles.None rejects signs, spaces and separators in the timestamp. Base64url
            // never contains '.', so a valid body splits into exactly four parts.
            if (parts.Length != 4 || !string.Equals(parts[0], "v1", StringComparison.Ordinal) ||
                !IsValidKeyId(parts[1]) || !long.TryParse(
                    parts[3],
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var timestamp) || timestamp <= 0 ||
                !TryDecodeBase64Url(parts[2], out var signatureBytes) || signatureBytes.Length != 64)
                return false;

            signature = new CrfSignatureData
            {
                KeyId = parts[1],
                Signature = parts[2],
                Timestamp = timestamp
            };
            return true;
        }

        private static async Task<string> GetPublicKeyDerAsync(string keyId)
        {
            if (!IsValidKeyId(keyId)) return null;
            var cacheKey = GetPublicKeyCacheKey(keyId);
            var cached = ApplicationData.Current.LocalSettings.Values[cacheKey] as string;
            // The cache is tried first, so already verified documents can be checked offline.
            if (IsValidPublicKey(cached)) return cached;

            // Chiave non presente in cache: riprova a scaricare le chiavi.
            await RefreshPublicKeysAsync(keyId).ConfigureAwait(false);
            // The refresh asks only for this key id.
            cached = ApplicationData.Current.LocalSettings.Values[cacheKey] as string;
            if (IsValidPublicKey(cached)) return cached;

            return string.Equals(keyId, BuiltInKeyId, StringComparison.Ordinal) &&
                   IsValidPublicKey(BuiltInK1PublicKeyDerBase64)
                ? BuiltInK1PublicKeyDerBase64
                : null;
        }

        private static string GetDerBase64(CrfPublicKeyEntry key)
        {
            // Whitespace is removed so that keys wrapped over several lines still decode.
            if (!string.IsNullOrWhiteSpace(key.Der)) return RemoveWhitespace(key.Der);
            if (!string.IsNullOrWhiteSpace(key.DerBase64)) return RemoveWhitespace(key.DerBase64);
            if (string.IsNullOrWhiteSpace(key.Pem)) return null;
            return RemoveWhitespace(key.Pem
                .Replace("-----BEGIN PUBLIC KEY-----", string.Empty)
                .Replace("-----END PUBLIC KEY-----", string.Empty));
        }

        private static string GetPublicKeyCacheKey(string keyId)
        {
            var sanitizedServerUrl = new string(ServerConfig.GetCrfSignatureServerUrl().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
            return PublicKeyCachePrefix + sanitizedServerUrl + "_" + keyId;
        }

        private static bool IsValidPublicKey(string der)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(der)) return false;
                var bytes = Convert.FromBase64String(der);
                // Blobs larger than 2048 bytes are rejected before any import is attempted.
                if (bytes.Length == 0 || bytes.Length > 2048) return false;
                var buffer = CryptographicBuffer.DecodeFromBase64String(der);
                var provider = AsymmetricKeyAlgorithmProvider.OpenAlgorithm(AsymmetricAlgorithmNames.EcdsaP256Sha256);
                // Only a successful import as a P-256 SubjectPublicKeyInfo counts as valid. The
                // imported key itself is discarded.
                _ = provider.ImportPublicKey(buffer, CryptographicPublicKeyBlobType.X509SubjectPublicKeyInfo);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsValidKeyId(string keyId)
        {
            // Key ids are limited to 64 characters made of letters, digits, '-' and '_'. This
            // keeps them free of '.', which would break marker parsing.
            if (string.IsNullOrWhiteSpace(keyId) || keyId.Length > 64) return false;
            foreach (char c in keyId)
            {
                if (!char.IsLetterOrDigit(c) && c != '-' && c != '_')
                    return false;
            }
            return true;
        }

        private static bool TryDecodeBase64Url(string value, out byte[] bytes)
        {
            bytes = null;
            try
            {
                // Padding and the standard '+' and '/' characters are refused, so only unpadded
                // base64url text is accepted.
                if (string.IsNullOrWhiteSpace(value) || value.IndexOf('=') >= 0) return false;
                foreach (char c in value)
                {
                    if (!char.IsLetterOrDigit(c) && c != '-' && c != '_')
                        return false;
                }
                bytes = Convert.FromBase64String(ToPaddedBase64(value));
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string ToPaddedBase64(string value)
        {
            var b64 = (value ?? string.Empty).Replace('-', '+').Replace('_', '/');
            // Base64url drops padding, so it is restored from the length. A 64-byte signature is
            // 86 characters, 86 % 4 = 2, so "==" is added to make 88. A remainder of 1 is left as
            // is and fails later when decoded.
            switch (b64.Length % 4)
            {
                case 2: return b64 + "==";
                case 3: return b64 + "=";
                default: return b64;
            }
        }

        private static string RemoveWhitespace(string value)
            => new string((value ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray());
    }
}
