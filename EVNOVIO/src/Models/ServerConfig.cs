/*
 * Keeps the app's per-device preferences and sign-in secrets in one static class. Plain
 * preferences live in ApplicationData local settings under fixed keys, while access tokens,
 * refresh tokens, saved passwords and mobile refresh sessions live in the Windows PasswordVault,
 * keyed by the stored email. Most getters read a key, check the value against a small set of
 * allowed values and fall back to a default, and the matching setters normalize with the same rule
 * before writing. The stored email ties the secrets together: no secret can be saved without it,
 * and every vault read looks it up. The access token is held in a static field for the process and
 * falls back to the vault copy, and several getters also write, resetting or normalizing settings
 * as they read them.
 */
using System;
using Windows.Security.Credentials;
using Windows.Storage;

namespace EVNOVIO.Models
{
    public static class ServerConfig
    {
        /// <summary>
        /// Base address returned by GetServerUrl whenever nothing is stored. The CRF signing and
        /// public-key getters also use the fixed URLs below while the temporary signature server is
        /// off, whatever SetServerUrl saved.
        /// </summary>
        public const string DefaultServerUrl = "https://chat-server.example";
        public const string DefaultCrfSignUrl = "https://chat-server.example/api/crf/sign";
        public const string DefaultCrfPublicKeyUrl = "https://chat-server.example/api/crf/public-key";
        public const string DefaultCrfVerifyUrl = "https://chat-server.example/verify";
        /// <summary>
        /// Keys into ApplicationData local settings, each holding one preference. The getters below
        /// treat a missing key, or a value of the wrong type, as the default.
        /// </summary>
        private const string ServerUrlKey = "LORLEVEL_ServerUrl";
        /// <summary>
        /// Nothing in this class writes the next three keys; RemoveLegacyPlaintextCredentials only
        /// ever removes them.
        /// </summary>
        private const string LegacyTokenKey = "LORLEVEL_JwtToken";
        private const string LegacySavedEmailKey = "LORLEVEL_SavedEmail";
        private const string LegacySavedPasswordKey = "LORLEVEL_SavedPassword";
        private const string UsernameKey = "LORLEVEL_Username";
        private const string EmailKey = "LORLEVEL_Email";
        private const string AvatarUrlKey = "LORLEVEL_AvatarUrl";
        private const string RememberPasswordKey = "LORLEVEL_RememberPassword";
        private const string AutoLoginEnabledKey = "LORLEVEL_AutoLoginEnabled";
        private const string ReplyWindowsNotificationEnabledKey = "LORLEVEL_ReplyWindowsNotificationEnabled";
        private const string ReplyUnreadBadgeEnabledKey = "LORLEVEL_ReplyUnreadBadgeEnabled";
        private const string ImageDownloadNotificationEnabledKey = "LORLEVEL_ImageDownloadNotificationEnabled";
        private const string ToolPermissionNotificationEnabledKey = "LORLEVEL_ToolPermissionNotificationEnabled";
        private const string ToolFileNotificationEnabledKey = "LORLEVEL_ToolFileNotificationEnabled";
        private const string HelperErrorNotificationEnabledKey = "LORLEVEL_HelperErrorNotificationEnabled";
        private const string DefaultModelKey = "LORLEVEL_DefaultModel";
        private const string ThinkingModeEnabledKey = "LORLEVEL_ThinkingModeEnabled";
        private const string ReasoningProfileKey = "LORLEVEL_ReasoningProfile";
        private const string ChatFontSizeKey = "LORLEVEL_ChatFontSize";
        private const string ChatHistoryLimitKey = "LORLEVEL_ChatHistoryLimit";
        private const string EnterToSendEnabledKey = "LORLEVEL_EnterToSendEnabled";
        private const string FolderConversationHeightModeKey = "LORLEVEL_FolderConversationHeightMode";
        private const string FoldersExpandedKey = "LORLEVEL_FoldersExpanded";
        private const string UncategorizedConversationHeightModeKey = "LORLEVEL_UncategorizedConversationHeightMode";
        private const string PinnedConversationHeightModeKey = "LORLEVEL_PinnedConversationHeightMode";
        private const string UncategorizedConversationHeightPreviousKey = "LORLEVEL_UncategorizedConversationHeightPrevious";
        private const string PinnedConversationHeightPreviousKey = "LORLEVEL_PinnedConversationHeightPrevious";
        private const string SidebarMenuFontSizeModeKey = "LORLEVEL_SidebarMenuFontSizeMode";
        private const string FolderNamingModeKey = "LORLEVEL_FolderNamingMode";
        private const string CompatibilityModeEnabledKey = "LORLEVEL_Markdown14393CompatibilityModeEnabled";
        private const string Windows11VisualEffectsEnabledKey = "LORLEVEL_Windows11VisualEffectsEnabled";
        private const string Windows11MicaEffectEnabledKey = "LORLEVEL_Windows11MicaEffectEnabled";
        private const string Windows11MicaOpacityModeKey = "LORLEVEL_Windows11MicaOpacityMode";
        private const string SidebarAcrylicEnabledKey = "LORLEVEL_SidebarAcrylicEnabled";
        private const string SidebarAcrylicTransparencyKey = "LORLEVEL_SidebarAcrylicTransparency";
        private const string BackgroundShowInSidebarKey = "LORLEVEL_BackgroundShowInSidebar";
        private const string BackgroundShowInTitleBarKey = "LORLEVEL_BackgroundShowInTitleBar";
        private const string MobileStatusBarColorKey = "LORLEVEL_MobileStatusBarColor";
        private const string AppThemeModeKey = "LORLEVEL_AppThemeMode";
        private const string InternetSearchEnabledKey = "LORLEVEL_InternetSearchEnabled";
        private const string PetSizeKey = "LORLEVEL_PetSize";
        private const string PetAlwaysOnTopKey = "LORLEVEL_PetAlwaysOnTop";
        private const string PetClickActionKey = "LORLEVEL_PetClickAction";
        private const string PetEnabledKey = "LORLEVEL_PetEnabled";
        private const string PetChatterFrequencyKey = "LORLEVEL_PetChatterFrequency";
        private const string PetBubbleCornerKey = "LORLEVEL_PetBubbleCorner";
        private const string PetAnimEnabledKey = "LORLEVEL_PetAnimEnabled";
        private const string CustomApiLocalChatSavingEnabledKey = "LORLEVEL_CustomApiLocalChatSavingEnabled";
        private const string AutoContextCompressionEnabledKey = "LORLEVEL_AutoContextCompressionEnabled";
        private const string CrfAutoImportEnabledKey = "LORLEVEL_CrfAutoImportEnabled";
        private const string CrfTemporarySignatureServerEnabledKey = "LORLEVEL_CrfTemporarySignatureServerEnabled";
        private const string CrfTemporarySignatureServerUrlKey = "LORLEVEL_CrfTemporarySignatureServerUrl";
        /// <summary>
        /// Marker recorded once the temporary-signature switch has been forced off. It is also
        /// recorded by the setter, so the forced reset happens at most once per device.
        /// </summary>
        private const string CrfFormalSignatureServerMigrationKey = "LORLEVEL_CrfFormalSignatureServerMigrationV1";
        private const string StartupDestinationKey = "LORLEVEL_StartupDestination";
        private const string LastOpenedCloudSessionIdKey = "LORLEVEL_LastOpenedCloudSessionId";
        private const string LastOpenedCloudSessionScopeKey = "LORLEVEL_LastOpenedCloudSessionScope";
        /// <summary>
        /// Resource names in PasswordVault. Each entry is looked up by resource plus the currently
        /// stored email, so entries saved under another email are never found.
        /// </summary>
        private const string TokenCredentialsResource = "EVNOVIO_Token";
        private const string RefreshTokenCredentialsResource = "EVNOVIO_RefreshToken";
        private const string PasswordCredentialsResource = "EVNOVIO_Password";
        private const string MobileRefreshSessionCredentialsResource = "EVNOVIO_MobileRefreshSession";
        /// <summary>
        /// Unlike the vault resources above, this is a plain local-settings flag. Present and true
        /// means enabled, and the setter removes the key rather than storing false.
        /// </summary>
        private const string WebRefreshSessionKey = "LORLEVEL_WebRefreshSession";
        /// <summary>
        /// In-memory access token shared by the whole process. It is lost on restart and takes
        /// precedence over the vault copy in GetToken.
        /// </summary>
        private static string _sessionToken;
        /// <summary>
        /// Becomes true after the first cleanup, so RemoveLegacyPlaintextCredentials touches
        /// settings at most once per process.
        /// </summary>
        private static bool _legacyCredentialsRemoved;

        /// <summary>
        /// Builds a fresh PasswordVault on every access, so each call below works against a new
        /// instance and no vault object is cached or shared.
        /// </summary>
        private static PasswordVault CredentialVault
        {
            get { return new PasswordVault(); }
        }

        /// <summary>
        /// Returns whatever string was saved without validating it again; SetServerUrl is what
        /// keeps the value normalized. A key that exists but holds null still yields the default.
        /// </summary>
        public static string GetServerUrl()
        {
            var settings = ApplicationData.Current.LocalSettings;
            if (settings.Values.ContainsKey(ServerUrlKey))
                return settings.Values[ServerUrlKey]?.ToString() ?? DefaultServerUrl;
            return DefaultServerUrl;
        }

        public static void SetServerUrl(string url)
        {
            string normalized;
            // Invalid input throws instead of being stored, so a bad address never replaces the
            // last good one.
            if (!TryNormalizeServerUrl(url, out normalized))
                throw new ArgumentException("服务器地址必须是有效的 HTTPS 地址。", nameof(url));
            ApplicationData.Current.LocalSettings.Values[ServerUrlKey] = normalized;
        }

        /// <summary>
        /// Accepts only an absolute HTTPS root address with no user info, query, fragment or path
        /// beyond '/'. It rebuilds the address from scheme, host and port, so surrounding spaces
        /// and a trailing slash disappear.
        /// </summary>
        public static bool TryNormalizeServerUrl(string url, out string normalizedUrl)
        {
            // Cleared first so callers see an empty string on every false return.
            normalizedUrl = string.Empty;
            Uri uri;
            // A null input becomes an empty string, which fails TryCreate and returns false.
            if (!Uri.TryCreate((url ?? string.Empty).Trim(), UriKind.Absolute, out uri)
                || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || !string.IsNullOrEmpty(uri.UserInfo)
                || !string.IsNullOrEmpty(uri.Query)
                || !string.IsNullOrEmpty(uri.Fragment)
                || (uri.AbsolutePath != "/" && !string.IsNullOrEmpty(uri.AbsolutePath)))
                return false;
            // Port 443 is dropped because it is the HTTPS default, and any other port is appended.
            // An address given with port 8443 keeps ':8443', while one given with ':443' comes out
            // without a port.
            normalizedUrl = Uri.UriSchemeHttps + "://" + uri.Host;
            if (uri.Port != 443) normalizedUrl += ":" + uri.Port;
            return true;
        }

        /// <summary>
        /// Reading this flag has a side effect. On the first call where the marker is absent, the
        /// switch is forced off and the marker recorded, so an enabled temporary server is turned
        /// off once. Later calls return the stored value. Every CRF URL getter that consults this
        /// flag can trigger that write.
        /// </summary>
        public static bool GetCrfTemporarySignatureServerEnabled()
        {
            var settings = ApplicationData.Current.LocalSettings;
            // A missing or non-bool marker counts as not yet reset.
            var migrated = settings.Values[CrfFormalSignatureServerMigrationKey] as bool? == true;
            if (!migrated)
            {
                settings.Values[CrfTemporarySignatureServerEnabledKey] = false;
                settings.Values[CrfFormalSignatureServerMigrationKey] = true;
            }
            return settings.Values[CrfTemporarySignatureServerEnabledKey] as bool? == true;
        }

        /// <summary>
        /// Also records the marker, so a value chosen here is never overwritten by the one-time
        /// reset in the getter.
        /// </summary>
        public static void SetCrfTemporarySignatureServerEnabled(bool enabled)
        {
            var settings = ApplicationData.Current.LocalSettings;
            settings.Values[CrfTemporarySignatureServerEnabledKey] = enabled;
            settings.Values[CrfFormalSignatureServerMigrationKey] = true;
        }

        /// <summary>
        /// Used when no valid temporary address is stored. Callers receive it without it being
        /// written to settings.
        /// </summary>
        public static string GetDefaultCrfTemporarySignatureServerUrl()
        {
            return "https://chat-server.example:3005";
        }

        /// <summary>
        /// The translation session key is written inline rather than through a constant. The getter
        /// returns null when nothing is stored or the value is not a string.
        /// </summary>
        public static string GetTranslationSessionId()
        {
            return ApplicationData.Current.LocalSettings.Values["LORLEVEL_TranslationSessionId"] as string;
        }

        public static void SetTranslationSessionId(string sessionId)
        {
            // Blank or null input deletes the key instead of storing whitespace, so the getter
            // then returns null.
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                ApplicationData.Current.LocalSettings.Values.Remove("LORLEVEL_TranslationSessionId");
                return;
            }
            ApplicationData.Current.LocalSettings.Values["LORLEVEL_TranslationSessionId"] = sessionId;
        }

        /// <summary>
        /// This toggle and the similar ones below default to true when the key is missing or holds
        /// something other than a bool.
        /// </summary>
        public static bool GetSelectionExplainEnabled()
        {
            return ApplicationData.Current.LocalSettings.Values["LORLEVEL_SelectionExplain"] as bool? ?? true;
        }
        public static void SetSelectionExplainEnabled(bool enabled)
        {
            ApplicationData.Current.LocalSettings.Values["LORLEVEL_SelectionExplain"] = enabled;
        }

        public static bool GetKeepRunningAfterMainWindowClose()
        {
            return ApplicationData.Current.LocalSettings.Values["LORLEVEL_KeepRunningAfterMainWindowClose"] as bool? ?? true;
        }
        public static void SetKeepRunningAfterMainWindowClose(bool enabled)
        {
            ApplicationData.Current.LocalSettings.Values["LORLEVEL_KeepRunningAfterMainWindowClose"] = enabled;
        }

        public static bool GetSelectionTranslateEnabled()
        {
            return ApplicationData.Current.LocalSettings.Values["LORLEVEL_SelectionTranslate"] as bool? ?? true;
        }
        public static void SetSelectionTranslateEnabled(bool enabled)
        {
            ApplicationData.Current.LocalSettings.Values["LORLEVEL_SelectionTranslate"] = enabled;
        }
        public static bool GetTranslationUseTemporaryKind()
        {
            return ApplicationData.Current.LocalSettings.Values["LORLEVEL_TranslationUseTemporaryKind"] as bool? ?? true;
        }
        public static void SetTranslationUseTemporaryKind(bool use)
        {
            ApplicationData.Current.LocalSettings.Values["LORLEVEL_TranslationUseTemporaryKind"] = use;
        }

        /// <summary>
        /// Re-validates the stored value on every read. A missing, non-string or malformed entry
        /// falls back to the default temporary address, which is not saved.
        /// </summary>
        public static string GetCrfTemporarySignatureServerUrl()
        {
            string normalized;
            if (!TryNormalizeCrfSignatureServerUrl(
                ApplicationData.Current.LocalSettings.Values[CrfTemporarySignatureServerUrlKey] as string,
                out normalized))
                return GetDefaultCrfTemporarySignatureServerUrl();
            return normalized;
        }

        public static void SetCrfTemporarySignatureServerUrl(string url)
        {
            string normalized;
            // Throws on invalid input, leaving the previously stored address in place.
            if (!TryNormalizeCrfSignatureServerUrl(url, out normalized))
                throw new ArgumentException("临时签名服务器地址必须是有效的 HTTP 或 HTTPS 根地址。", nameof(url));
            ApplicationData.Current.LocalSettings.Values[CrfTemporarySignatureServerUrlKey] = normalized;
        }

        /// <summary>
        /// When the temporary server is off, this returns the fixed default base address rather
        /// than GetServerUrl, so changing the chat server does not move CRF signing.
        /// </summary>
        public static string GetCrfSignatureServerUrl()
        {
            return GetCrfTemporarySignatureServerEnabled()
                ? GetCrfTemporarySignatureServerUrl()
                : DefaultServerUrl;
        }

        /// <summary>
        /// Appends the API path to the normalized temporary root. For example, a root made of
        /// scheme, host and ':3005' becomes that root followed by '/api/crf/sign'.
        /// </summary>
        public static string GetCrfSignUrl()
        {
            if (!GetCrfTemporarySignatureServerEnabled()) return DefaultCrfSignUrl;
            return GetCrfTemporarySignatureServerUrl().TrimEnd('/') + "/api/crf/sign";
        }

        public static string GetCrfPublicKeyUrl()
        {
            if (!GetCrfTemporarySignatureServerEnabled()) return DefaultCrfPublicKeyUrl;
            return GetCrfTemporarySignatureServerUrl().TrimEnd('/') + "/api/crf/public-key";
        }

        /// <summary>
        /// Same shape rules as TryNormalizeServerUrl, but HTTP is also allowed. The scheme is
        /// lowercased and the port is kept only when it is not the scheme's default: HTTP on 80 and
        /// HTTPS on 443 both drop it, while HTTPS on 3005 keeps ':3005'.
        /// </summary>
        public static bool TryNormalizeCrfSignatureServerUrl(string url, out string normalizedUrl)
        {
            normalizedUrl = string.Empty;
            Uri uri;
            if (!Uri.TryCreate((url ?? string.Empty).Trim(), UriKind.Absolute, out uri)
                || (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                || !string.IsNullOrEmpty(uri.UserInfo)
                || !string.IsNullOrEmpty(uri.Query)
                || !string.IsNullOrEmpty(uri.Fragment)
                || (uri.AbsolutePath != "/" && !string.IsNullOrEmpty(uri.AbsolutePath)))
                return false;
            normalizedUrl = uri.Scheme.ToLowerInvariant() + "://" + uri.Host;
            if (!uri.IsDefaultPort) normalizedUrl += ":" + uri.Port;
            return true;
        }

        /// <summary>
        /// Always the fixed verify address; the temporary-server switch does not affect it.
        /// </summary>
        public static string GetCrfVerifyUrl()
        {
            return DefaultCrfVerifyUrl;
        }

        /// <summary>
        /// Gets the session token from memory. The daily credential is the durable source
        /// and is used transparently when the in-memory token is missing.
        /// </summary>
        public static string GetToken()
        {
            // Runs before any lookup, so the plaintext token and password keys are removed from
            // settings the first time a token is requested in this process.
            RemoveLegacyPlaintextCredentials();
            // A token set during this run wins even when remembering is off, because SetToken
            // always fills memory.
            if (!string.IsNullOrEmpty(_sessionToken)) return _sessionToken;
            // Without remembering, desktop builds wipe the access token, username and avatar
            // before reporting no token. Mobile builds skip the wipe so their persistent session
            // data stays, but still return empty here.
            if (!GetRememberPassword())
            {
                if (!UsesMobilePersistentAuthentication()) ClearLoginData();
                return string.Empty;
            }
            // Falls back to the vault copy stored under the current email. A missing email or
            // entry gives null and therefore an empty token, which makes IsLoggedIn false.
            var credential = GetCredential();
            if (credential == null) return string.Empty;
            // RetrievePassword loads the secret into Password before it is read.
            credential.RetrievePassword();
            return credential.Password ?? string.Empty;
        }

        /// <summary>
        /// Stores a high-priority token in memory and refreshes the daily fallback
        /// credential while the account is allowed to auto-login.
        /// </summary>
        public static void SetToken(string token)
        {
            var email = GetEmail();
            // Both an email and a non-empty token are required. An empty token does nothing, so
            // ClearAccessToken is the way to drop one.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(token)) return;
            _sessionToken = token;
            // The old vault entry is removed even when remembering is off, so a stale persistent
            // token cannot outlive a newer in-memory one. With remembering on, the new token is
            // then written back.
            RemoveTokenCredential(email);
            if (!GetRememberPassword()) return;
            CredentialVault.Add(new PasswordCredential(TokenCredentialsResource, email, token));
        }

        /// <summary>
        /// Leaves the refresh token, saved password and mobile session in the vault, where their
        /// getters can still read them.
        /// </summary>
        public static void ClearAccessToken()
        {
            RemoveTokenCredential(GetEmail());
            _sessionToken = null;
        }

        /// <summary>
        /// Retrieve throws when no entry matches. That, or any other vault failure, is reported as
        /// an empty string.
        /// </summary>
        public static string GetRefreshToken()
        {
            var email = GetEmail();
            if (string.IsNullOrEmpty(email)) return string.Empty;
            try
            {
                var credential = CredentialVault.Retrieve(RefreshTokenCredentialsResource, email);
                credential.RetrievePassword();
                return credential.Password ?? string.Empty;
            }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>
        /// Unlike SetToken and SetSavedPassword, this is not gated by the remember flag.
        /// Whitespace-only input is ignored, and an exception from Add reaches the caller.
        /// </summary>
        public static void SetRefreshToken(string refreshToken)
        {
            var email = GetEmail();
            if (string.IsNullOrEmpty(email) || string.IsNullOrWhiteSpace(refreshToken)) return;
            RemoveRefreshTokenCredential(email);
            CredentialVault.Add(new PasswordCredential(RefreshTokenCredentialsResource, email, refreshToken));
        }

        public static void ClearRefreshToken()
        {
            RemoveRefreshTokenCredential(GetEmail());
        }

        /// <summary>
        /// Same lookup pattern as GetRefreshToken under its own resource. An absent email or entry
        /// gives an empty string.
        /// </summary>
        public static string GetMobileRefreshSession()
        {
            var email = GetEmail();
            if (string.IsNullOrEmpty(email)) return string.Empty;
            try
            {
                var credential = CredentialVault.Retrieve(MobileRefreshSessionCredentialsResource, email);
                credential.RetrievePassword();
                return credential.Password ?? string.Empty;
            }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>
        /// Returns false instead of throwing: a missing email, a blank session or any vault error
        /// all report failure. If Add fails after the removal, no session remains stored.
        /// </summary>
        public static bool SetMobileRefreshSession(string session)
        {
            var email = GetEmail();
            if (string.IsNullOrEmpty(email) || string.IsNullOrWhiteSpace(session)) return false;
            try
            {
                RemoveMobileRefreshSessionCredential(email);
                CredentialVault.Add(new PasswordCredential(MobileRefreshSessionCredentialsResource, email, session));
                return true;
            }
            catch (Exception) { return false; }
        }

        public static void ClearMobileRefreshSession()
        {
            RemoveMobileRefreshSessionCredential(GetEmail());
        }

        /// <summary>
        /// Only a stored true counts; a missing key or any non-bool value reads as false.
        /// </summary>
        public static bool GetWebRefreshSessionEnabled()
        {
            return ApplicationData.Current.LocalSettings.Values[WebRefreshSessionKey] as bool? == true;
        }

        public static void SetWebRefreshSessionEnabled(bool enabled)
        {
            var settings = ApplicationData.Current.LocalSettings;
            if (enabled) settings.Values[WebRefreshSessionKey] = true;
            else settings.Values.Remove(WebRefreshSessionKey);
        }

        /// <summary>
        /// Returns empty rather than null when the key is missing or holds null.
        /// </summary>
        public static string GetUsername()
        {
            var settings = ApplicationData.Current.LocalSettings;
            if (settings.Values.ContainsKey(UsernameKey))
                return settings.Values[UsernameKey]?.ToString() ?? string.Empty;
            return string.Empty;
        }

        public static void SetUsername(string username)
        {
            ApplicationData.Current.LocalSettings.Values[UsernameKey] = username;
        }

        public static string GetAvatarUrl()
        {
            var settings = ApplicationData.Current.LocalSettings;
            if (settings.Values.ContainsKey(AvatarUrlKey))
                return settings.Values[AvatarUrlKey]?.ToString() ?? string.Empty;
            return string.Empty;
        }

        public static void SetAvatarUrl(string avatarUrl)
        {
            var settings = ApplicationData.Current.LocalSettings;
            // Blank input deletes the key, so the getter reports empty instead of whitespace.
            if (string.IsNullOrWhiteSpace(avatarUrl))
            {
                settings.Values.Remove(AvatarUrlKey);
                return;
            }
            settings.Values[AvatarUrlKey] = avatarUrl;
        }

        /// <summary>
        /// The stored email is the user name for every vault entry and part of the cache scope.
        /// Most credential methods read it first and do nothing when it is empty.
        /// </summary>
        public static string GetEmail()
        {
            var settings = ApplicationData.Current.LocalSettings;
            if (settings.Values.ContainsKey(EmailKey))
                return settings.Values[EmailKey]?.ToString() ?? string.Empty;
            return string.Empty;
        }

        /// <summary>
        /// Changing the email does not move vault entries. Secrets saved under the previous email
        /// stay there and simply stop being found.
        /// </summary>
        public static void SetEmail(string email)
        {
            ApplicationData.Current.LocalSettings.Values[EmailKey] = email;
        }

        /// <summary>
        /// A missing or non-bool value counts as true, so remembering is on until it is explicitly
        /// turned off.
        /// </summary>
        public static bool GetRememberPassword()
        {
            var settings = ApplicationData.Current.LocalSettings;
            return settings.Values[RememberPasswordKey] as bool? ?? true;
        }

        public static void SetRememberPassword(bool remember)
        {
            ApplicationData.Current.LocalSettings.Values[RememberPasswordKey] = remember;
        }

        public static string GetSavedEmail()
        {
            // Hides the stored email when remembering is off, although the email itself stays in
            // settings.
            if (!GetRememberPassword()) return string.Empty;
            return GetEmail();
        }

        public static void SetSavedEmail(string email)
        {
            // Writes the email regardless of the remember flag.
            SetEmail(email);
        }

        public static string GetSavedPassword()
        {
            var email = GetEmail();
            // Returns empty when remembering is off, even if a password entry still exists in the
            // vault.
            if (!GetRememberPassword() || string.IsNullOrEmpty(email)) return string.Empty;
            try
            {
                var credential = CredentialVault.Retrieve(PasswordCredentialsResource, email);
                credential.RetrievePassword();
                return credential.Password ?? string.Empty;
            }
            catch (Exception) { return string.Empty; }
        }

        public static void SetSavedPassword(string password)
        {
            var email = GetEmail();
            // Silently ignored when remembering is off, the email is missing or the password is
            // empty. Otherwise the previous entry is removed and replaced.
            if (!GetRememberPassword() || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password)) return;
            RemovePasswordCredential(email);
            CredentialVault.Add(new PasswordCredential(PasswordCredentialsResource, email, password));
        }

        /// <summary>
        /// A mobile refresh session counts even with remembering off. Otherwise remembering must be
        /// on, and then the web-session flag, a native refresh token or a saved password is enough.
        /// For example, a desktop device with remembering on and the web flag set returns true
        /// without touching the vault.
        /// </summary>
        public static bool HasSavedCredentials()
        {
            if (string.IsNullOrEmpty(GetEmail())) return false;
            if (UsesMobilePersistentAuthentication() && !string.IsNullOrEmpty(GetMobileRefreshSession())) return true;
            if (GetRememberPassword())
                return GetWebRefreshSessionEnabled()
                    || (UsesNativeTokenAuthentication() && !string.IsNullOrEmpty(GetRefreshToken()))
                    || !string.IsNullOrEmpty(GetSavedPassword());
            return false;
        }

        public static bool IsLoggedIn()
        {
            // Goes through GetToken, so on desktop with remembering off, this check also clears
            // the access token, username and avatar.
            return !string.IsNullOrEmpty(GetToken());
        }

        public static void ClearLoginData()
        {
            // Clears only the current session's access token, in memory and vault, plus username
            // and avatar. The refresh token, mobile session and web-session flag are left in place
            // as well.
            var settings = ApplicationData.Current.LocalSettings;
            ClearAccessToken();
            RemoveLegacyPlaintextCredentials();
            settings.Values.Remove(UsernameKey);
            settings.Values.Remove(AvatarUrlKey);
            // 保留 EmailKey、RememberPasswordKey 和 PasswordCredentialsResource，
            // 让下次打开应用时能自动用该邮箱的日常凭据登录。
        }

        public static void ClearSavedCredentials()
        {
            var settings = ApplicationData.Current.LocalSettings;
            // Read before EmailKey is removed, because every vault removal is keyed by it;
            // reversing the order would leave all four entries unreachable. Username, avatar and
            // the remember flag survive, and removing the auto-login key makes it read as true
            // again.
            var email = GetEmail();
            RemoveTokenCredential(email);
            RemoveRefreshTokenCredential(email);
            RemovePasswordCredential(email);
            RemoveMobileRefreshSessionCredential(email);
            _sessionToken = null;
            RemoveLegacyPlaintextCredentials();
            settings.Values.Remove(WebRefreshSessionKey);
            settings.Values.Remove(AutoLoginEnabledKey);
            settings.Values.Remove(EmailKey);
        }

        /// <summary>
        /// Joins the lowercased server URL and the trimmed, lowercased email with '|', giving
        /// separate scopes per account and server. For example, an email typed with capitals and
        /// surrounding spaces yields the URL, '|', then the email in lower case with no spaces.
        /// With no email, the scope is empty.
        /// </summary>
        public static string GetCacheScope()
        {
            var email = GetEmail();
            if (string.IsNullOrEmpty(email)) return string.Empty;
            return GetServerUrl().ToLowerInvariant() + "|" + email.Trim().ToLowerInvariant();
        }

        public static bool GetAutoLoginEnabled()
        {
            var settings = ApplicationData.Current.LocalSettings;
            // Defaults to true when the key is absent, including right after ClearSavedCredentials
            // removes it.
            return settings.Values[AutoLoginEnabledKey] as bool? ?? true;
        }

        public static void SetAutoLoginEnabled(bool enabled)
        {
            ApplicationData.Current.LocalSettings.Values[AutoLoginEnabledKey] = enabled;
        }

        /// <summary>
        /// These notification toggles default to true, except the helper-error one further down,
        /// which defaults to false.
        /// </summary>
        public static bool GetReplyWindowsNotificationEnabled()
        {
            return ApplicationData.Current.LocalSettings.Values[ReplyWindowsNotificationEnabledKey] as bool? ?? true;
        }

        public static void SetReplyWindowsNotificationEnabled(bool enabled)
        {
            ApplicationData.Current.LocalSettings.Values[ReplyWindowsNotificationEnabledKey] = enabled;
        }

        public static bool GetReplyUnreadBadgeEnabled()
        {
            return ApplicationData.Current.LocalSettings.Values[ReplyUnreadBadgeEnabledKey] as bool? ?? true;
        }

        public static void SetReplyUnreadBadgeEnabled(bool enabled)
        {
            ApplicationData.Current.LocalSettings.Values[ReplyUnreadBadgeEnabledKey] = enabled;
        }

        public static bool GetImageDownloadNotificationEnabled()
        {
            return ApplicationData.Current.LocalSettings.Values[ImageDownloadNotificationEnabledKey] as bool? ?? true;
        }

        public static void SetImageDownloadNotificationEnabled(bool enabled)
        {
            ApplicationData.Current.LocalSettings.Values[ImageDownloadNotificationEnabledKey] = enabled;
        }

        public static bool GetToolPermissionNotificationEnabled()
        {
            return ApplicationData.Current.LocalSettings.Values[ToolPermissionNotificationEnabledKey] as bool? ?? true;
        }

        public static void SetToolPermissionNotificationEnabled(bool enabled)
        {
            ApplicationData.Current.LocalSettings.Values[ToolPermissionNotificationEnabledKey] = enabled;
        }

        public static bool GetToolFileNotificationEnabled()
        {
            return ApplicationData.Current.LocalSettings.Values[ToolFileNotificationEnabledKey] as bool? ?? true;
        }

        public static void SetToolFileNotificationEnabled(bool enabled)
        {
            ApplicationData.Current.LocalSettings.Values[ToolFileNotificationEnabledKey] = enabled;
        }

        public static bool GetHelperErrorNotificationEnabled()
        {
            return ApplicationData.Current.LocalSettings.Values[HelperErrorNotificationEnabledKey] as bool? ?? false;
        }

        public static void SetHelperErrorNotificationEnabled(bool enabled)
        {
            ApplicationData.Current.LocalSettings.Values[HelperErrorNotificationEnabledKey] = enabled;
        }

        public static string GetDefaultModel()
        {
            var settings = ApplicationData.Current.LocalSettings;
            if (settings.Values.ContainsKey(DefaultModelKey))
            {
                // Normalizes the stored id and writes the result back, so aliases are rewritten in
                // settings the first time they are read. A custom-model id whose configuration is
                // no longer valid is replaced by 'auto', and that replacement is saved too.
                var normalizedModel = NormalizeModelId(settings.Values[DefaultModelKey]?.ToString());
                if (CustomApiConfig.IsCustomModelId(normalizedModel) && !CustomApiConfig.HasValidConfiguration(normalizedModel))
                    normalizedModel = "auto";
                settings.Values[DefaultModelKey] = normalizedModel;
                return normalizedModel;
            }
            // With no stored key, 'auto' is returned without being written.
            return "auto";
        }

        public static void SetDefaultModel(string model)
        {
            // Only normalized. Custom ids are not checked here, so an invalid custom id is stored
            // and only reset by the next GetDefaultModel.
            ApplicationData.Current.LocalSettings.Values[DefaultModelKey] = NormalizeModelId(model);
        }

        public static bool GetThinkingModeEnabled()
        {
            // Thinking mode defaults to off when nothing is stored.
            return ApplicationData.Current.LocalSettings.Values[ThinkingModeEnabledKey] as bool? ?? false;
        }

        public static void SetThinkingModeEnabled(bool enabled)
        {
            ApplicationData.Current.LocalSettings.Values[ThinkingModeEnabledKey] = enabled;
        }

        public static string GetReasoningProfile()
        {
            var settings = ApplicationData.Current.LocalSettings;
            // A missing key passes null, which normalizes to 'low'.
            return NormalizeReasoningProfile(settings.Values.ContainsKey(ReasoningProfileKey) ? settings.Values[ReasoningProfileKey]?.ToString() : null);
        }

        public static void SetReasoningProfile(string profile)
        {
            ApplicationData.Current.LocalSettings.Values[ReasoningProfileKey] = NormalizeReasoningProfile(profile);
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces: ' HIGH ' maps to 'high'. Any value other
        /// than medium, high or mixed, including null, becomes 'low'.
        /// </summary>
        private static string NormalizeReasoningProfile(string profile)
        {
            switch ((profile ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "medium": return "medium";
                case "high": return "high";
                case "mixed": return "mixed";
                default: return "low";
            }
        }

        /// <summary>
        /// Known aliases are matched after trimming and lowercasing, and mapped to their current
        /// id. An unmatched id is returned trimmed but with its case kept, and null or blank input
        /// becomes 'auto'. Several aliases map to one result, so the alias originally stored cannot
        /// be recovered.
        /// </summary>
        public static string NormalizeModelId(string model)
        {
            switch ((model ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "gpt-5.6":
                case "gpt-5.6-sol":
                case "gpt-6.1-sol":
                case "gpt-6":
                case "gpt-6-sol":
                    return "gpt-6.1-sol";
                case "gpt-5.6-terra":
                case "gpt-5.6-luna":
                case "gpt-6-luna":
                    return "gpt-6-luna";
                case "deepseek-pro": return "deepseek-flash";
                case "gemini-3.6": return "gemini-3.6-flash-low";
                case "deepseek-v4": return "deepseek-flash";
                case "image2": return "gpt-image-2";
            }
            return string.IsNullOrWhiteSpace(model) ? "auto" : model.Trim();
        }

        public static double GetChatFontSize()
        {
            var settings = ApplicationData.Current.LocalSettings;
            if (settings.Values.ContainsKey(ChatFontSizeKey))
            {
                try { return NormalizeChatFontSize(Convert.ToDouble(settings.Values[ChatFontSizeKey])); }
                catch (Exception) { }
            }
            return 14.0;
        }

        public static void SetChatFontSize(double fontSize)
        {
            ApplicationData.Current.LocalSettings.Values[ChatFontSizeKey] = NormalizeChatFontSize(fontSize);
        }

        public static int GetChatHistoryLimit()
        {
            var settings = ApplicationData.Current.LocalSettings;
            if (settings.Values.ContainsKey(ChatHistoryLimitKey))
            {
                // Same pattern: a value that cannot be converted, or one outside the allowed set,
                // yields 60.
                try { return NormalizeChatHistoryLimit(Convert.ToInt32(settings.Values[ChatHistoryLimitKey])); }
                catch (Exception) { }
            }
            return 60;
        }

        public static void SetChatHistoryLimit(int limit)
        {
            ApplicationData.Current.LocalSettings.Values[ChatHistoryLimitKey] = NormalizeChatHistoryLimit(limit);
        }

        /// <summary>Enter 直接发送（true）还是 Shift+Enter 发送（false）。</summary>
        public static bool GetEnterToSendEnabled()
        {
            return ApplicationData.Current.LocalSettings.Values[EnterToSendEnabledKey] as bool? ?? true;
        }

        public static void SetEnterToSendEnabled(bool enabled)
        {
            ApplicationData.Current.LocalSettings.Values[EnterToSendEnabledKey] = enabled;
        }

        /// <summary>启动时打开的会话："new"（新会话）、"last"（上次会话）、"home"（主页）。默认 new。</summary>
        public static string GetStartupDestination()
        {
            var value = ApplicationData.Current.LocalSettings.Values[StartupDestinationKey] as string;
            // Exact, case-sensitive match, so any other value, including 'Last', reads as 'new'.
            return value == "last" || value == "home" ? value : "new";
        }

        public static void SetStartupDestination(string destination)
        {
            ApplicationData.Current.LocalSettings.Values[StartupDestinationKey] =
                destination == "last" || destination == "home" ? destination : "new";
        }

        public static void SetLastOpenedCloudSessionId(string sessionId)
        {
            var settings = ApplicationData.Current.LocalSettings;
            // With no signed-in email there is no scope, so the stored pair is cleared instead of
            // saving an id that no account owns.
            if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(GetCacheScope()))
            {
                ClearLastOpenedCloudSessionId();
                return;
            }
            settings.Values[LastOpenedCloudSessionIdKey] = sessionId;
            // The scope is stored next to the id so the getter can tell which server and account
            // it belongs to.
            settings.Values[LastOpenedCloudSessionScopeKey] = GetCacheScope();
        }

        public static string GetLastOpenedCloudSessionId()
        {
            var settings = ApplicationData.Current.LocalSettings;
            var sessionId = settings.Values[LastOpenedCloudSessionIdKey] as string;
            var scope = settings.Values[LastOpenedCloudSessionScopeKey] as string;
            // A scope mismatch, such as after switching account or server, clears both keys and
            // returns empty rather than reopening another account's session.
            if (string.IsNullOrWhiteSpace(sessionId)
                || !string.Equals(scope, GetCacheScope(), StringComparison.Ordinal))
            {
                ClearLastOpenedCloudSessionId();
                return string.Empty;
            }
            return sessionId;
        }

        public static void ClearLastOpenedCloudSessionId()
        {
            var settings = ApplicationData.Current.LocalSettings;
            settings.Values.Remove(LastOpenedCloudSessionIdKey);
            settings.Values.Remove(LastOpenedCloudSessionScopeKey);
        }

        /// <summary>对话列表（文件夹对话）固定高度档位："full"、"50"、"30" 或 "10"。默认 50。</summary>
        public static string GetFolderConversationHeightMode()
        {
            var settings = ApplicationData.Current.LocalSettings;
            var value = settings.Values.ContainsKey(FolderConversationHeightModeKey)
                ? settings.Values[FolderConversationHeightModeKey]?.ToString() : null;
            // Unlike the uncategorized and pinned modes, 'collapsed' is not accepted here and
            // reads back as '50'.
            return value == "full" || value == "50" || value == "30" || value == "10" ? value : "50";
        }

        public static void SetFolderConversationHeightMode(string mode)
        {
            ApplicationData.Current.LocalSettings.Values[FolderConversationHeightModeKey] =
                mode == "full" || mode == "50" || mode == "30" || mode == "10" ? mode : "50";
        }

        public static bool GetFoldersExpanded()
        {
            return ApplicationData.Current.LocalSettings.Values[FoldersExpandedKey] as bool? ?? true;
        }

        public static void SetFoldersExpanded(bool expanded)
        {
            ApplicationData.Current.LocalSettings.Values[FoldersExpandedKey] = expanded;
        }

        /// <summary>
        /// Uncategorized and pinned sections share the height helpers below, differing only in
        /// their keys and their defaults ('50' and 'full').
        /// </summary>
        public static string GetUncategorizedConversationHeightMode()
        {
            return GetConversationHeightMode(UncategorizedConversationHeightModeKey, "50");
        }

        public static void SetUncategorizedConversationHeightMode(string mode)
        {
            SetConversationHeightMode(UncategorizedConversationHeightModeKey, mode, "50", UncategorizedConversationHeightPreviousKey);
        }

        public static string GetPinnedConversationHeightMode()
        {
            return GetConversationHeightMode(PinnedConversationHeightModeKey, "full");
        }

        public static void SetPinnedConversationHeightMode(string mode)
        {
            SetConversationHeightMode(PinnedConversationHeightModeKey, mode, "full", PinnedConversationHeightPreviousKey);
        }

        /// <summary>
        /// Returns the last non-collapsed height so a collapsed section has a size to go back to;
        /// see SetConversationHeightMode.
        /// </summary>
        public static string GetUncategorizedConversationHeightPreviousMode()
        {
            return GetConversationHeightPreviousMode(
                UncategorizedConversationHeightPreviousKey, "50");
        }

        public static string GetPinnedConversationHeightPreviousMode()
        {
            return GetConversationHeightPreviousMode(
                PinnedConversationHeightPreviousKey, "full");
        }

        public static string GetSidebarMenuFontSizeMode()
        {
            var settings = ApplicationData.Current.LocalSettings;
            var value = settings.Values.ContainsKey(SidebarMenuFontSizeModeKey)
                ? settings.Values[SidebarMenuFontSizeModeKey]?.ToString() : null;
            // Anything other than 'small' or 'large', including a missing key, reads as 'medium'.
            return value == "small" || value == "large" ? value : "medium";
        }

        public static void SetSidebarMenuFontSizeMode(string mode)
        {
            ApplicationData.Current.LocalSettings.Values[SidebarMenuFontSizeModeKey] =
                mode == "small" || mode == "large" ? mode : "medium";
        }

        public static string GetFolderNamingMode()
        {
            // On build 14393 inline naming is forced and the setter does nothing. On other builds,
            // anything but 'inline' reads as 'dialog'.
            if (Is14393CompatibilityModeForced()) return "inline";
            return ApplicationData.Current.LocalSettings.Values[FolderNamingModeKey] as string == "inline" ? "inline" : "dialog";
        }

        public static void SetFolderNamingMode(string mode)
        {
            if (Is14393CompatibilityModeForced()) return;
            ApplicationData.Current.LocalSettings.Values[FolderNamingModeKey] = mode == "inline" ? "inline" : "dialog";
        }

        public static bool Is14393CompatibilityModeForced()
        {
            // Compares against the build reported by DeviceCompatibilityService; only that exact
            // build forces the compatibility behaviour.
            return GetWindowsBuildNumber() == 14393;
        }

        public static bool UsesMobilePersistentAuthentication()
        {
            return EVNOVIO.Services.DeviceCompatibilityService.IsWindowsMobile;
        }

        public static bool UsesNativeTokenAuthentication()
        {
            // Requires both the mobile path and build 15063 or later. Mobile builds below 15063
            // therefore never count a native refresh token in HasSavedCredentials.
            return UsesMobilePersistentAuthentication() && GetWindowsBuildNumber() >= 15063;
        }

        public static bool Get14393CompatibilityModeEnabled()
        {
            // Forced true on build 14393 whatever is stored. The setter is a no-op there, so the
            // stored value stays as it was.
            if (Is14393CompatibilityModeForced()) return true;
            return ApplicationData.Current.LocalSettings.Values[CompatibilityModeEnabledKey] as bool? ?? false;
        }

        public static void Set14393CompatibilityModeEnabled(bool enabled)
        {
            if (Is14393CompatibilityModeForced()) return;
            ApplicationData.Current.LocalSettings.Values[CompatibilityModeEnabledKey] = enabled;
        }

        /// <summary>Windows 11 云母效果开关。</summary>
        public static bool GetWindows11MicaEffectEnabled()
        {
            return ApplicationData.Current.LocalSettings.Values[Windows11MicaEffectEnabledKey] as bool? ?? true;
        }

        /// <summary>设置页 Windows 11 视觉效果开关；关闭时明确保存云母开关为 false。</summary>
        public static bool GetWindows11VisualEffectsEnabled()
        {
            return ApplicationData.Current.LocalSettings.Values[Windows11VisualEffectsEnabledKey] as bool? ?? true;
        }

        public static void SetWindows11VisualEffectsEnabled(bool enabled)
        {
            var settings = ApplicationData.Current.LocalSettings;
            settings.Values[Windows11VisualEffectsEnabledKey] = enabled;
            // Turning effects back on leaves the mica switch false until
            // SetWindows11MicaEffectEnabled is called.
            if (!enabled)
                settings.Values[Windows11MicaEffectEnabledKey] = false;
        }

        public static void SetWindows11MicaEffectEnabled(bool enabled)
        {
            ApplicationData.Current.LocalSettings.Values[Windows11MicaEffectEnabledKey] = enabled;
        }

        /// <summary>Windows 11 云母不透明度：low/medium/high。</summary>
        public static string GetWindows11MicaOpacityMode()
        {
            var mode = ApplicationData.Current.LocalSettings.Values[Windows11MicaOpacityModeKey] as string;
            // Only 'low' and 'high' are kept; anything else reads as 'medium'.
            return mode == "low" || mode == "high" ? mode : "medium";
        }

        public static void SetWindows11MicaOpacityMode(string mode)
        {
            ApplicationData.Current.LocalSettings.Values[Windows11MicaOpacityModeKey] =
                mode == "low" || mode == "high" ? mode : "medium";
        }

        /// <summary>侧边栏/标题栏是否启用亚克力（模糊 + 背景图/渐变透出）。关闭时均为实心背景。</summary>
        public static bool GetSidebarAcrylicEnabled()
        {
            return ApplicationData.Current.LocalSettings.Values[SidebarAcrylicEnabledKey] as bool? ?? true;
        }

        public static void SetSidebarAcrylicEnabled(bool enabled)
        {
            ApplicationData.Current.LocalSettings.Values[SidebarAcrylicEnabledKey] = enabled;
        }

        public static double GetSidebarAcrylicTransparency()
        {
            const double defaultTransparency = 0.28;
            try
            {
                object value;
                // Only a stored double is accepted. An int or string under this key, or a read
                // failure, returns the default 0.28, and a stored value is clamped again on read.
                if (ApplicationData.Current.LocalSettings.Values.TryGetValue(SidebarAcrylicTransparencyKey, out value)
                    && value is double)
                    return ClampSidebarAcrylicTransparency((double)value);
            }
            catch { }
            return defaultTransparency;
        }

        public static void SetSidebarAcrylicTransparency(double transparency)
        {
            ApplicationData.Current.LocalSettings.Values[SidebarAcrylicTransparencyKey] =
                ClampSidebarAcrylicTransparency(transparency);
        }

        private static double ClampSidebarAcrylicTransparency(double transparency)
        {
            // NaN becomes the 0.28 default and everything else is clamped to 0–1, so 1.5 gives
            // 1.0, -0.2 gives 0.0 and positive infinity gives 1.0.
            if (double.IsNaN(transparency)) return 0.28;
            if (transparency < 0.0) return 0.0;
            return transparency > 1.0 ? 1.0 : transparency;
        }

        /// <summary>背景图片是否显示在侧边栏（桌面端，默认开启，与移动端一致）。</summary>
        public static bool GetBackgroundShowInSidebar()
        {
            return ApplicationData.Current.LocalSettings.Values[BackgroundShowInSidebarKey] as bool? ?? true;
        }

        public static void SetBackgroundShowInSidebar(bool enabled)
        {
            ApplicationData.Current.LocalSettings.Values[BackgroundShowInSidebarKey] = enabled;
        }

        /// <summary>背景图片是否显示在标题栏（桌面端，默认开启，与移动端一致）。</summary>
        public static bool GetBackgroundShowInTitleBar()
        {
            return ApplicationData.Current.LocalSettings.Values[BackgroundShowInTitleBarKey] as bool? ?? true;
        }

        public static void SetBackgroundShowInTitleBar(bool enabled)
        {
            ApplicationData.Current.LocalSettings.Values[BackgroundShowInTitleBarKey] = enabled;
        }

        // ----- 移动端状态栏颜色（默认未设置） -----

        /// <summary>
        /// 已保存的移动端状态栏颜色；未保存或无法解析时返回空。
        /// 常规 catch（非致命）：ApplicationData 读取失败都只能视为未设置。
        /// </summary>
        public static string GetMobileStatusBarColor()
        {
            try
            {
                Windows.UI.Color color;
                // Parsing and re-formatting with ToHex means callers always receive the hex form
                // produced by AccentColorService.
                if (EVNOVIO.Services.AccentColorService.TryParseColor(
                    ApplicationData.Current.LocalSettings.Values[MobileStatusBarColorKey] as string, out color))
                    return EVNOVIO.Services.AccentColorService.ToHex(color);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// 保存颜色并返回 true；无法解析或写入失败时返回 false（不改）。常规 catch（非致命）。
        /// </summary>
        public static bool SetMobileStatusBarColor(string value)
        {
            Windows.UI.Color color;
            // The value is parsed before any write, and the ToHex form is stored rather than the
            // caller's text.
            if (!EVNOVIO.Services.AccentColorService.TryParseColor(value, out color))
                return false;
            try
            {
                ApplicationData.Current.LocalSettings.Values[MobileStatusBarColorKey] =
                    EVNOVIO.Services.AccentColorService.ToHex(color);
                return true;
            }
            catch { return false; }
        }

        public static void ResetMobileStatusBarColor()
        {
            // After removal the getter returns null, meaning no colour is set.
            try { ApplicationData.Current.LocalSettings.Values.Remove(MobileStatusBarColorKey); }
            catch { }
        }

        /// <summary>全局应用主题模式："system"、"light" 或 "dark"。默认 system。</summary>
        public static string GetAppThemeMode()
        {
            var mode = ApplicationData.Current.LocalSettings.Values[AppThemeModeKey] as string;
            return mode == "light" || mode == "dark" ? mode : "system";
        }

        public static void SetAppThemeMode(string mode)
        {
            ApplicationData.Current.LocalSettings.Values[AppThemeModeKey] =
                mode == "light" || mode == "dark" ? mode : "system";
        }

        public static bool GetPetEnabled()
        {
            return ApplicationData.Current.LocalSettings.Values[PetEnabledKey] as bool? ?? true;
        }

        public static void SetPetEnabled(bool enabled)
        {
            ApplicationData.Current.LocalSettings.Values[PetEnabledKey] = enabled;
        }

        public static int GetPetSize()
        {
            var settings = ApplicationData.Current.LocalSettings;
            if (settings.Values.ContainsKey(PetSizeKey))
            {
                try
                {
                    var size = Convert.ToInt32(settings.Values[PetSizeKey]);
                    // Only 128, 192 and 256 are accepted. Any other number, or a value that cannot
                    // be converted, falls back to 192.
                    if (size == 128 || size == 192 || size == 256)
                        return size;
                }
                catch (Exception) { }
            }
            return 192;
        }

        public static void SetPetSize(int size)
        {
            ApplicationData.Current.LocalSettings.Values[PetSizeKey] =
                size == 128 || size == 192 || size == 256 ? size : 192;
        }

        public static bool GetPetAlwaysOnTop()
        {
            return ApplicationData.Current.LocalSettings.Values[PetAlwaysOnTopKey] as bool? ?? true;
        }

        public static void SetPetAlwaysOnTop(bool enabled)
        {
            ApplicationData.Current.LocalSettings.Values[PetAlwaysOnTopKey] = enabled;
        }

        /// <summary>
        /// Shared by the click-action getter and setter, so both accept exactly these five values
        /// and fall back to 'main'.
        /// </summary>
        private static bool IsValidPetClickAction(string action)
        {
            return action == "main" || action == "new"
                || action == "temporary_saved" || action == "temporary"
                || action == "new_window";
        }

        public static string GetPetClickAction()
        {
            var action = ApplicationData.Current.LocalSettings.Values[PetClickActionKey] as string;
            return IsValidPetClickAction(action) ? action : "main";
        }

        public static void SetPetClickAction(string action)
        {
            ApplicationData.Current.LocalSettings.Values[PetClickActionKey] =
                IsValidPetClickAction(action) ? action : "main";
        }

        /// <summary>
        /// Same pattern for chatter frequency; unknown values become 'local'.
        /// </summary>
        private static bool IsValidPetChatterFrequency(string frequency)
        {
            return frequency == "off" || frequency == "local" || frequency == "ai" || frequency == "both";
        }

        public static string GetPetChatterFrequency()
        {
            var frequency = ApplicationData.Current.LocalSettings.Values[PetChatterFrequencyKey] as string;
            return IsValidPetChatterFrequency(frequency) ? frequency : "local";
        }

        public static void SetPetChatterFrequency(string frequency)
        {
            ApplicationData.Current.LocalSettings.Values[PetChatterFrequencyKey] =
                IsValidPetChatterFrequency(frequency) ? frequency : "local";
        }

        public static string GetPetBubbleCorner()
        {
            var corner = ApplicationData.Current.LocalSettings.Values[PetBubbleCornerKey] as string;
            if (corner == "rounded" || corner == "square") return corner;
            // With nothing valid stored, builds below 22000 default to 'square' and later builds
            // to 'rounded'. The setter, however, always falls back to 'rounded', even on older
            // builds.
            return GetWindowsBuildNumber() < 22000 ? "square" : "rounded";
        }

        public static void SetPetBubbleCorner(string corner)
        {
            ApplicationData.Current.LocalSettings.Values[PetBubbleCornerKey] =
                corner == "rounded" || corner == "square" ? corner : "rounded";
        }

        public static bool GetPetAnimEnabled()
        {
            return ApplicationData.Current.LocalSettings.Values[PetAnimEnabledKey] as bool? ?? true;
        }

        public static void SetPetAnimEnabled(bool enabled)
        {
            ApplicationData.Current.LocalSettings.Values[PetAnimEnabledKey] = enabled;
        }

        private static int GetWindowsBuildNumber()
        {
            // Every build-number check in this class goes through here.
            return EVNOVIO.Services.DeviceCompatibilityService.WindowsBuildNumber;
        }

        public static bool GetInternetSearchEnabled()
        {
            return ApplicationData.Current.LocalSettings.Values[InternetSearchEnabledKey] as bool? ?? true;
        }

        public static void SetInternetSearchEnabled(bool enabled)
        {
            ApplicationData.Current.LocalSettings.Values[InternetSearchEnabledKey] = enabled;
        }

        public static bool GetCustomApiLocalChatSavingEnabled()
        {
            return ApplicationData.Current.LocalSettings.Values[CustomApiLocalChatSavingEnabledKey] as bool? ?? true;
        }

        public static void SetCustomApiLocalChatSavingEnabled(bool enabled)
        {
            ApplicationData.Current.LocalSettings.Values[CustomApiLocalChatSavingEnabledKey] = enabled;
        }

        public static bool GetAutoContextCompressionEnabled()
        {
            return ApplicationData.Current.LocalSettings.Values[AutoContextCompressionEnabledKey] as bool? ?? true;
        }

        public static void SetAutoContextCompressionEnabled(bool enabled)
        {
            ApplicationData.Current.LocalSettings.Values[AutoContextCompressionEnabledKey] = enabled;
        }

        public static bool GetCrfAutoImportEnabled()
        {
            return ApplicationData.Current.LocalSettings.Values[CrfAutoImportEnabledKey] as bool? ?? true;
        }

        public static void SetCrfAutoImportEnabled(bool enabled)
        {
            ApplicationData.Current.LocalSettings.Values[CrfAutoImportEnabledKey] = enabled;
        }

        /// <summary>聊天字号只能是 12、14、16、18；其他值回退为 14。</summary>
        private static double NormalizeChatFontSize(double fontSize)
        {
            // Exact double comparison works because only these whole values are valid; 14.5, for
            // example, falls back to 14.
            return fontSize == 12 || fontSize == 14 || fontSize == 16 || fontSize == 18 ? fontSize : 14;
        }

        private static string GetConversationHeightMode(string key, string defaultMode)
        {
            var settings = ApplicationData.Current.LocalSettings;
            var value = settings.Values.ContainsKey(key)
                ? settings.Values[key]?.ToString() : null;
            // Accepts the four heights plus 'collapsed'. Any other stored value, including a
            // non-string converted to text, reads as the given default.
            return value == "full" || value == "50" || value == "30"
                || value == "10" || value == "collapsed" ? value : defaultMode;
        }

        private static void SetConversationHeightMode(
            string key, string mode, string defaultMode,
            string previousKey = null)
        {
            var settings = ApplicationData.Current.LocalSettings;
            // Writes the previous-mode key only for a real height, so collapsing keeps the last
            // expanded one. Setting '30' then 'collapsed' leaves the mode 'collapsed' and the
            // previous mode '30'. An invalid mode stores the default in the main key and leaves
            // the previous key untouched.
            if (!string.IsNullOrEmpty(previousKey)
                && mode != "collapsed"
                && (mode == "full" || mode == "50" || mode == "30" || mode == "10"))
                settings.Values[previousKey] = mode;
            settings.Values[key] = mode == "full" || mode == "50" || mode == "30"
                || mode == "10" || mode == "collapsed" ? mode : defaultMode;
        }

        private static string GetConversationHeightPreviousMode(
            string previousKey, string defaultMode)
        {
            var settings = ApplicationData.Current.LocalSettings;
            var value = settings.Values.ContainsKey(previousKey)
                ? settings.Values[previousKey]?.ToString()
                : null;
            // Never returns 'collapsed', since only expanded heights are accepted; a missing or
            // invalid value gives the default.
            return value == "full" || value == "50"
                || value == "30" || value == "10" ? value : defaultMode;
        }

        /// <summary>历史条数只能是 0、30、60、100、200；其他值回退为 60。</summary>
        private static int NormalizeChatHistoryLimit(int limit)
        {
            // 0 is a valid limit and is kept, not treated as missing; 45, for example, becomes 60.
            switch (limit)
            {
                case 0:
                case 30:
                case 60:
                case 100:
                case 200:
                    return limit;
                default:
                    return 60;
            }
        }

        private static PasswordCredential GetCredential()
        {
            var username = GetEmail();
            // Returns null when there is no email or no token entry, because Retrieve throws on a
            // miss and the catch turns that into null.
            if (string.IsNullOrEmpty(username)) return null;

            try
            {
                return CredentialVault.Retrieve(TokenCredentialsResource, username);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void RemoveTokenCredential(string email)
        {
            // Uses Retrieve, then Remove. A missing entry makes Retrieve throw, which is
            // swallowed, so removing something absent is a no-op. The three helpers below follow
            // the same rule for their own resources.
            if (string.IsNullOrEmpty(email)) return;
            try
            {
                var cred = CredentialVault.Retrieve(TokenCredentialsResource, email);
                CredentialVault.Remove(cred);
            }
            catch (Exception) { }
        }

        private static void RemoveRefreshTokenCredential(string email)
        {
            if (string.IsNullOrEmpty(email)) return;
            try
            {
                var cred = CredentialVault.Retrieve(RefreshTokenCredentialsResource, email);
                CredentialVault.Remove(cred);
            }
            catch (Exception) { }
        }

        private static void RemovePasswordCredential(string email)
        {
            if (string.IsNullOrEmpty(email)) return;
            try
            {
                var cred = CredentialVault.Retrieve(PasswordCredentialsResource, email);
                CredentialVault.Remove(cred);
            }
            catch (Exception) { }
        }
        private static void RemoveMobileRefreshSessionCredential(string email)
        {
            if (string.IsNullOrEmpty(email)) return;
            try
            {
                var cred = CredentialVault.Retrieve(MobileRefreshSessionCredentialsResource, email);
                CredentialVault.Remove(cred);
            }
            catch (Exception) { }
        }

        private static void RemoveLegacyPlaintextCredentials()
        {
            // Deletes the three plaintext keys from local settings, then sets the static flag so
            // later calls in this process return at once. GetToken, ClearLoginData and
            // ClearSavedCredentials all call it.
            if (_legacyCredentialsRemoved) return;
            var settings = ApplicationData.Current.LocalSettings;
            settings.Values.Remove(LegacyTokenKey);
            settings.Values.Remove(LegacySavedEmailKey);
            settings.Values.Remove(LegacySavedPasswordKey);
            _legacyCredentialsRemoved = true;
        }
    }
}
