using System;
using EVNOVIO.Services;
using Xunit;

namespace EVNOVIO.Tests
{
    /// <summary>
    /// The rules MainPage's jobs rest on: the QR code another device shows for sign-in approval,
    /// the approval attempt that ends with sign-out, and the folder sync tokens of the sidebar.
    /// </summary>
    public class MainPageRulesTests
    {
        private static readonly string Id = new string('a', 43);
        private static readonly string Secret = new string('B', 42) + "-";

        [Fact]
        public void QrCodeIsTheServersOwnSignInPage()
        {
            Assert.True(QrLoginCode.TryParse($"https://chat.example.com/lorlevel/qr-login.html#{Id}.{Secret}", "https://CHAT.example.com/lorlevel/", out var code));
            Assert.Equal(Id, code.Id);
            Assert.Equal(Secret, code.ScanToken);

            foreach (string text in new[]
            {
                $"http://chat.example.com/qr-login.html#{Id}.{Secret}",          // not https
                $"https://evil.example.com/qr-login.html#{Id}.{Secret}",         // another host
                $"https://chat.example.com:8443/qr-login.html#{Id}.{Secret}",    // another port
                $"https://chat.example.com/login.html#{Id}.{Secret}",            // another page
                $"https://chat.example.com/qr-login.html?next=x#{Id}.{Secret}",  // a query
                $"https://user@chat.example.com/qr-login.html#{Id}.{Secret}",    // user info
                $"https://chat.example.com/qr-login.html#{Id}.{Secret}x",        // longer secret
                $"https://chat.example.com/qr-login.html#{Id}.{Secret}\n",       // control character
                "cx-lorlevel://login",
            })
            {
                Assert.False(QrLoginCode.TryParse(text, "https://chat.example.com", out code), text);
                Assert.Null(code);
            }

            Assert.False(QrLoginCode.TryParse($"https://chat.example.com/qr-login.html#{Id}.{Secret}", "http://chat.example.com", out _));
        }

        [Fact]
        public void ApprovalNeedsASignedInServerAndEndsWithItsTokenOrClose()
        {
            Assert.Throws<ArgumentException>(() => new QrApprovalAttempt("https://chat.example.com", " "));
            Assert.Throws<ArgumentException>(() => new QrApprovalAttempt("", "token"));

            var attempt = new QrApprovalAttempt("https://chat.example.com", "token");
            Assert.True(attempt.CanApprove("https://CHAT.example.com", "token"));
            Assert.False(attempt.CanApprove("https://chat.example.com", "Token"));
            Assert.False(attempt.CanApprove("https://other.example.com", "token"));
            attempt.Close();
            Assert.False(attempt.CanApprove("https://chat.example.com", "token"));
        }

        [Fact]
        public void FolderSyncTokensCompareByInstantOrText()
        {
            string utc = ChatFolderService.NormalizeSyncToken("2026-03-10T00:00:00Z");
            Assert.Equal(utc, ChatFolderService.NormalizeSyncToken("2026-03-10T08:00:00+08:00"));
            Assert.Equal(utc, ChatFolderService.NormalizeSyncToken(" 2026-03-10T00:00:00.000Z "));
            Assert.NotEqual(utc, ChatFolderService.NormalizeSyncToken("2026-03-10T00:00:01Z"));
            Assert.Equal("v7", ChatFolderService.NormalizeSyncToken(" v7 "));
            Assert.Equal("1.2", ChatFolderService.NormalizeSyncToken("1.2"));
            Assert.Null(ChatFolderService.NormalizeSyncToken("  "));

            // A folder's sessions count for the version the folder list named; a page that names
            // another version means the folder changed meanwhile, one that names none does not.
            Assert.True(ChatFolderService.IsSameSyncVersion("2026-03-10T00:00:00Z", "2026-03-10T08:00:00+08:00"));
            Assert.False(ChatFolderService.IsSameSyncVersion("v7", "v8"));
            Assert.True(ChatFolderService.IsSameSyncVersion("v7", null));
            Assert.True(ChatFolderService.IsSameSyncVersion(null, "v8"));
        }

        [Fact]
        public void SettingsSearchFindsVisiblePagesByNameFirst()
        {
            var results = SettingsSearchService.Search("api key");
            Assert.Equal("API Key", results[0].Name);
            Assert.Equal(typeof(EVNOVIO.Views.SettingsCustomApiPage), results[0].PageType);
            Assert.Empty(SettingsSearchService.Search("  "));
            Assert.Empty(SettingsSearchService.Search("API 不存在的词"));

            // The developer options stay out of search and navigation until unlocked.
            Assert.False(SettingsPageNavigation.IsCategoryVisible("server"));
            Assert.DoesNotContain(SettingsSearchService.Search("开发者选项"), result => result.CategoryKey == "server");
            SettingsPageNavigation.UnlockServerMenu();
            Assert.Contains(SettingsSearchService.Search("开发者选项"), result => result.CategoryKey == "server");
            Assert.Equal(typeof(EVNOVIO.Views.SettingsServerPage), SettingsPageNavigation.GetCategory("SERVER").PageType);
            Assert.Null(SettingsPageNavigation.GetCategory("unknown"));
        }
    }
}
