using EVNOVIO.Models;
using Xunit;

namespace EVNOVIO.Tests
{
    public class ConfigTests
    {
        [Theory]
        [InlineData("https://api.example.com", "https://api.example.com/v1/chat/completions")]
        [InlineData(" https://api.example.com/v1/ ", "https://api.example.com/v1/chat/completions")]
        [InlineData("https://api.example.com/openai/chat/completions", "https://api.example.com/openai/chat/completions")]
        public void CustomApiUrlIsCompletedToTheChatEndpoint(string input, string expected)
        {
            Assert.True(CustomApiConfig.TryNormalizeApiUrl(input, out var normalized));
            Assert.Equal(expected, normalized);
        }

        [Theory]
        [InlineData("http://api.example.com")]
        [InlineData("https://user:secret@api.example.com")]
        [InlineData("api.example.com/v1")]
        public void CustomApiUrlMustBeHttpsWithoutCredentials(string input)
        {
            Assert.False(CustomApiConfig.TryNormalizeApiUrl(input, out var normalized));
            Assert.Equal(string.Empty, normalized);
        }

        [Fact]
        public void CustomModelsAreTheOnesWithThePrefix()
        {
            Assert.True(CustomApiConfig.IsCustomModelId("Custom:abc"));
            Assert.False(CustomApiConfig.IsCustomModelId("gpt-6"));
        }

        [Theory]
        [InlineData(" GPT-6 ", "gpt-6.1-sol")]
        [InlineData("  My-Model ", "My-Model")]
        [InlineData(null, "auto")]
        public void ModelAliasesMapToCurrentIds(string model, string expected)
        {
            Assert.Equal(expected, ServerConfig.NormalizeModelId(model));
        }
    }
}
