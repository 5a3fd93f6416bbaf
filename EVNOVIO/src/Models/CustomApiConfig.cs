/*
 * Keeps user-defined chat API endpoints: the list of configs, without keys, is stored as JSON in
 * roaming settings, while each API key is kept in the Windows PasswordVault under a resource named
 * after the config id. GetAll reads the list, falling back to two older single-endpoint settings
 * while the list is blank, then fills every ApiKey from the vault. TrySave, Remove and ReplaceAll
 * each load through GetAll, change the list, rewrite it whole and then update the vault. A model
 * id is "custom:" plus the config id; the id "api" also reads and clears an older shared vault
 * entry.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Windows.Security.Credentials;
using Windows.Storage;

namespace EVNOVIO.Models
{
    public sealed class CustomApiConfig
    {
        /// <summary>
        /// ModelId is this prefix plus Id, so a config with Id "abc" answers to "custom:abc".
        /// </summary>
        public const string ModelIdPrefix = "custom:";

        /// <summary>
        /// "custom:api", the model id of the entry GetLegacyConfig builds with Id "api"; only that
        /// id reads and clears LegacyApiKeyResource.
        /// </summary>
        private const string LegacyModelId = ModelIdPrefix + "api";
        private const string ApiListKey = "LORLEVEL_CustomApiList";
        private const string LegacyModelNameKey = "LORLEVEL_CustomApiModelName";
        private const string LegacyApiUrlKey = "LORLEVEL_CustomApiUrl";
        private const string ApiKeyResourcePrefix = "EVNOVIO_CustomApiKey_";
        private const string LegacyApiKeyResource = "EVNOVIO_CustomApiKey";
        private const string ApiKeyUserName = "default";

        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string ModelName { get; set; }
        public string ApiUrl { get; set; }

        /// <summary>
        /// Kept out of the roaming JSON; GetAll loads it from the vault and SetApiKey writes it
        /// there.
        /// </summary>
        [JsonIgnore]
        public string ApiKey { get; set; }

        [JsonIgnore]
        public string ModelId => ModelIdPrefix + Id;

        /// <summary>
        /// Every entry returned by GetAll already has the first four fields non-blank, so for those
        /// entries this turns on the vault key alone.
        /// </summary>
        [JsonIgnore]
        public bool IsConfigured =>
            !string.IsNullOrWhiteSpace(Id) &&
            !string.IsNullOrWhiteSpace(DisplayName) &&
            !string.IsNullOrWhiteSpace(ModelName) &&
            !string.IsNullOrWhiteSpace(ApiUrl) &&
            !string.IsNullOrWhiteSpace(ApiKey);

        /// <summary>
        /// A non-blank list setting always wins, and SaveConfigs deletes the legacy settings, so
        /// the legacy path is read only until the first save. Each call builds new objects and
        /// queries the vault once per config.
        /// </summary>
        public static List<CustomApiConfig> GetAll()
        {
            var settings = ApplicationData.Current.RoamingSettings;
            string serializedConfigs = settings.Values[ApiListKey] as string;
            List<CustomApiConfig> configs = string.IsNullOrWhiteSpace(serializedConfigs)
                ? GetLegacyConfig(settings)
                : DeserializeConfigs(serializedConfigs);

            foreach (CustomApiConfig config in configs)
            {
                config.ApiKey = GetApiKey(config.Id);
            }

            return configs;
        }

        /// <summary>
        /// Reloads settings and vault on each call and compares case-insensitively; the first match
        /// wins, otherwise the result is null.
        /// </summary>
        public static CustomApiConfig GetByModelId(string modelId)
        {
            foreach (CustomApiConfig config in GetAll())
            {
                if (string.Equals(config.ModelId, modelId, StringComparison.OrdinalIgnoreCase))
                {
                    return config;
                }
            }

            return null;
        }

        /// <summary>
        /// Checks only the prefix, so "custom:" alone or an id with no stored config still returns
        /// true.
        /// </summary>
        public static bool IsCustomModelId(string modelId)
        {
            return !string.IsNullOrWhiteSpace(modelId) &&
                modelId.StartsWith(ModelIdPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An unknown id gives a null config, and "== true" turns that into false.
        /// </summary>
        public static bool HasValidConfiguration(string modelId)
        {
            return GetByModelId(modelId)?.IsConfigured == true;
        }

        /// <summary>
        /// Fields are checked in order: display name, model name, URL, key. The first failure sets
        /// a user-facing message in error, returns false and writes nothing. The URL is normalized,
        /// not just trimmed.
        /// </summary>
        public static bool TrySave(
            string id,
            string displayName,
            string modelName,
            string apiUrl,
            string apiKey,
            out string savedId,
            out string error)
        {
            savedId = string.Empty;
            error = string.Empty;

            displayName = (displayName ?? string.Empty).Trim();
            modelName = (modelName ?? string.Empty).Trim();
            apiKey = (apiKey ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(displayName))
            {
                error = "请输入显示名称。";
                return false;
            }

            if (string.IsNullOrWhiteSpace(modelName))
            {
                error = "请输入 API 模型 ID。";
                return false;
            }

            if (!TryNormalizeApiUrl(apiUrl, out string normalizedApiUrl))
            {
                error = "请输入有效的 HTTPS API URL。可填写服务根地址、/v1 地址或完整 chat/completions 地址。";
                return false;
            }

            if (string.IsNullOrWhiteSpace(apiKey))
            {
                error = "请输入 API Key。";
                return false;
            }

            List<CustomApiConfig> configs = GetAll();
            CustomApiConfig existing = configs.Find(item =>
                string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
            // A blank id or an unmatched id adds a new entry. A blank id gets a 32-digit hex Guid
            // ("N" format), and an unmatched non-blank id is kept as given. On a case-insensitive
            // match, savedId returns the stored casing.
            if (existing == null)
            {
                existing = new CustomApiConfig
                {
                    Id = string.IsNullOrWhiteSpace(id)
                        ? Guid.NewGuid().ToString("N")
                        : id
                };
                configs.Add(existing);
            }

            existing.DisplayName = displayName;
            existing.ModelName = modelName;
            existing.ApiUrl = normalizedApiUrl;
            existing.ApiKey = apiKey;
            // The list is written before the key is stored, so a vault failure leaves the entry
            // saved but possibly keyless.
            SaveConfigs(configs);
            SetApiKey(existing.Id, apiKey);

            savedId = existing.Id;
            return true;
        }

        /// <summary>
        /// An unknown id leaves the list unchanged, but the list is still rewritten; a missing
        /// vault key is ignored.
        /// </summary>
        public static void Remove(string id)
        {
            List<CustomApiConfig> configs = GetAll();
            configs.RemoveAll(item =>
                string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
            SaveConfigs(configs);
            RemoveApiKey(id);
        }

        /// <summary>
        /// Keys of all currently stored configs are deleted first, so configs left out of the new
        /// list lose their keys. The list is saved as given, with no validation, and keys are
        /// stored only for entries with a non-blank ApiKey. A null list clears everything.
        /// </summary>
        public static void ReplaceAll(List<CustomApiConfig> configs)
        {
            foreach (CustomApiConfig oldConfig in GetAll())
            {
                RemoveApiKey(oldConfig.Id);
            }

            SaveConfigs(configs ?? new List<CustomApiConfig>());

            foreach (CustomApiConfig config in configs ?? new List<CustomApiConfig>())
            {
                if (!string.IsNullOrWhiteSpace(config.ApiKey))
                {
                    SetApiKey(config.Id, config.ApiKey);
                }
            }
        }

        public static bool TryNormalizeApiUrl(string apiUrl, out string normalizedApiUrl)
        {
            normalizedApiUrl = string.Empty;

            if (!Uri.TryCreate(apiUrl?.Trim(), UriKind.Absolute, out Uri uri) ||
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                !string.IsNullOrEmpty(uri.UserInfo))
            {
                return false;
            }

            UriBuilder builder = new UriBuilder(uri);
            string path = (builder.Path ?? string.Empty).TrimEnd('/');
            if (!path.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
            {
                if (path.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
                {
                    path += "/chat/completions";
                }
                else
                {
                    path += "/v1/chat/completions";
                }
            }

            builder.Path = path;
            normalizedApiUrl = builder.Uri.AbsoluteUri;
            return true;
        }

        /// <summary>
        /// A blank DisplayName falls back to ModelName before filtering, and entries still lacking
        /// Id, DisplayName, ModelName or ApiUrl are dropped. JSON "null" or malformed JSON gives an
        /// empty list instead of throwing.
        /// </summary>
        private static List<CustomApiConfig> DeserializeConfigs(string serializedConfigs)
        {
            try
            {
                List<CustomApiConfig> configs =
                    JsonConvert.DeserializeObject<List<CustomApiConfig>>(serializedConfigs) ??
                    new List<CustomApiConfig>();
                foreach (CustomApiConfig config in configs)
                {
                    if (string.IsNullOrWhiteSpace(config?.DisplayName))
                    {
                        config.DisplayName = config?.ModelName;
                    }
                }
                configs.RemoveAll(item => string.IsNullOrWhiteSpace(item?.Id) ||
                    string.IsNullOrWhiteSpace(item.DisplayName) ||
                    string.IsNullOrWhiteSpace(item.ModelName) ||
                    string.IsNullOrWhiteSpace(item.ApiUrl));
                return configs;
            }
            catch (JsonException)
            {
                return new List<CustomApiConfig>();
            }
        }

        /// <summary>
        /// Builds at most one config, and only when both old settings are non-blank. It is not
        /// saved here; it joins the stored list on the next SaveConfigs.
        /// </summary>
        private static List<CustomApiConfig> GetLegacyConfig(ApplicationDataContainer settings)
        {
            string modelName = settings.Values[LegacyModelNameKey] as string ?? string.Empty;
            string apiUrl = settings.Values[LegacyApiUrlKey] as string ?? string.Empty;

            if (string.IsNullOrWhiteSpace(modelName) || string.IsNullOrWhiteSpace(apiUrl))
            {
                return new List<CustomApiConfig>();
            }

            return new List<CustomApiConfig>
            {
                new CustomApiConfig
                {
                    Id = "api",
                    DisplayName = modelName,
                    ModelName = modelName,
                    ApiUrl = apiUrl
                }
            };
        }

        /// <summary>
        /// Writes "[]" for an empty list, which is not blank, so GetAll stays off the legacy path
        /// afterwards.
        /// </summary>
        private static void SaveConfigs(List<CustomApiConfig> configs)
        {
            var settings = ApplicationData.Current.RoamingSettings;
            settings.Values[ApiListKey] = JsonConvert.SerializeObject(configs ?? new List<CustomApiConfig>());
            settings.Values.Remove(LegacyModelNameKey);
            settings.Values.Remove(LegacyApiUrlKey);
        }

        /// <summary>
        /// A blank key under the per-id resource falls back to the shared legacy resource only for
        /// id "api".
        /// </summary>
        private static string GetApiKey(string id)
        {
            string apiKey = GetCredentialPassword(ApiKeyResourcePrefix + id);
            if (string.IsNullOrWhiteSpace(apiKey) &&
                string.Equals(ModelIdPrefix + id, LegacyModelId, StringComparison.OrdinalIgnoreCase))
            {
                return GetCredentialPassword(LegacyApiKeyResource);
            }

            return apiKey;
        }

        /// <summary>
        /// Removing first makes Add replace an existing credential instead of adding a second one.
        /// For id "api", the old shared entry is dropped once the key lives under the per-id
        /// resource.
        /// </summary>
        private static void SetApiKey(string id, string apiKey)
        {
            RemoveApiKey(id);
            var vault = new PasswordVault();
            vault.Add(new PasswordCredential(ApiKeyResourcePrefix + id, ApiKeyUserName, apiKey));

            if (string.Equals(ModelIdPrefix + id, LegacyModelId, StringComparison.OrdinalIgnoreCase))
            {
                RemoveCredential(LegacyApiKeyResource);
            }
        }

        private static void RemoveApiKey(string id)
        {
            RemoveCredential(ApiKeyResourcePrefix + id);
            if (string.Equals(ModelIdPrefix + id, LegacyModelId, StringComparison.OrdinalIgnoreCase))
            {
                RemoveCredential(LegacyApiKeyResource);
            }
        }

        /// <summary>
        /// Any failure, including no stored credential, gives an empty string, so callers cannot
        /// tell "missing" from "error".
        /// </summary>
        private static string GetCredentialPassword(string resource)
        {
            try
            {
                var vault = new PasswordVault();
                PasswordCredential credential = vault.Retrieve(resource, ApiKeyUserName);
                credential.RetrievePassword();
                return credential.Password ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Errors, including a missing entry, are swallowed, so removing an absent key does
        /// nothing.
        /// </summary>
        private static void RemoveCredential(string resource)
        {
            try
            {
                var vault = new PasswordVault();
                vault.Remove(vault.Retrieve(resource, ApiKeyUserName));
            }
            catch (Exception)
            {
            }
        }
    }
}
